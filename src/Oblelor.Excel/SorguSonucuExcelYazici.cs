/*
 * Writes a query report to a new workbook with one sheet listing every report row under a fixed
 * twelve-column header, plus a second sheet of registrations only when the report has any. Each
 * sheet gets a bold frozen header row, auto-fitted columns and an auto-filter over its used range,
 * and the workbook is saved to the given path at the end.
 */
using Oblelor.Core.Sorgular;
using ClosedXML.Excel;

namespace Oblelor.Excel;

/// <summary>Sorgu raporunu ayrı bir çalışma dosyasına yazar (otomasyonun rapor ekranı gibi).</summary>
public static class SorguSonucuExcelYazici
{
    public static void Yaz(SorguRaporu rapor, string dosyaYolu)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Sorgu Sonuçları");
        string[] basliklar =
        {
            "İcra Dairesi", "Dosya No", "Karşı yan", "Karşı yan T.C. No", "Sorgu Türü",
            "Sorgu Tarihi", "Sonuç", "İşyeri Sicil No", "İşe Giriş", "Durum", "Hata", "Birim ID"
        };
        for (var i = 0; i < basliklar.Length; i++)
            ws.Cell(1, i + 1).Value = basliklar[i];
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);

        // Data starts at row 2, and each report row fills columns 1 to 12 in the same order as
        // basliklar, so the two must change together.
        var satir = 2;
        foreach (var r in rapor.Satirlar)
        {
            ws.Cell(satir, 1).Value = r.IcraDairesi;
            ws.Cell(satir, 2).Value = r.DosyaNo;
            ws.Cell(satir, 3).Value = r.Borclu;
            ws.Cell(satir, 4).Value = r.BorcluTcVn;
            ws.Cell(satir, 5).Value = r.SorguTuruAdi;
            ws.Cell(satir, 6).Value = r.SorguTarihi;
            ws.Cell(satir, 6).Style.DateFormat.Format = "dd.MM.yyyy HH:mm";
            ws.Cell(satir, 7).Value = r.Sonuc;
            ws.Cell(satir, 8).Value = r.IsyeriSicilNo;
            ws.Cell(satir, 8).Style.NumberFormat.Format = "@"; // metin olarak biçimle
            ws.Cell(satir, 9).Value = r.IseGiris;
            ws.Cell(satir, 10).Value = r.Durum;
            ws.Cell(satir, 11).Value = r.Hata;
            ws.Cell(satir, 12).Value = r.BirimId;
            ws.Cell(satir, 12).Style.NumberFormat.Format = "@";
            // Only rows whose Durum is exactly "HATA" are coloured, and the colour covers the
            // whole row.
            if (r.Durum == "HATA")
                ws.Row(satir).Style.Font.FontColor = XLColor.DarkRed;
            satir++;
        }
        ws.Columns().AdjustToContents();
        // Auto-fit runs first, then the Sonuç column is capped at width 90 so long result texts do
        // not widen it further.
        ws.Column(7).Width = Math.Min(ws.Column(7).Width, 90);
        // The header row is always in the used range, so the filter is set even when the report
        // has no rows.
        ws.RangeUsed()?.SetAutoFilter();

        // With no registrations the second sheet is not created at all.
        if (rapor.Tesciller.Count > 0)
        {
            var tescilSayfasi = wb.Worksheets.Add("SGK Tescilleri");
            string[] tescilBasliklari = { "İcra Dairesi", "Dosya No", "Karşı yan", "İşyeri", "Sicil No", "İşe Giriş", "İşten Çıkış", "Durum" };
            for (var i = 0; i < tescilBasliklari.Length; i++) tescilSayfasi.Cell(1, i + 1).Value = tescilBasliklari[i];
            tescilSayfasi.Row(1).Style.Font.Bold = true;
            tescilSayfasi.SheetView.FreezeRows(1);
            var tescilSatiri = 2;
            foreach (var t in rapor.Tesciller)
            {
                tescilSayfasi.Cell(tescilSatiri, 1).Value = t.IcraDairesi;
                tescilSayfasi.Cell(tescilSatiri, 2).Value = t.DosyaNo;
                tescilSayfasi.Cell(tescilSatiri, 3).Value = t.Borclu;
                tescilSayfasi.Cell(tescilSatiri, 4).Value = t.Isyeri;
                tescilSayfasi.Cell(tescilSatiri, 5).Value = t.Sicil;
                tescilSayfasi.Cell(tescilSatiri, 5).Style.NumberFormat.Format = "@";
                tescilSayfasi.Cell(tescilSatiri, 6).Value = t.Giris;
                tescilSayfasi.Cell(tescilSatiri, 7).Value = t.Cikis;
                tescilSayfasi.Cell(tescilSatiri, 8).Value = t.Durum;
                // Only rows whose Durum is exactly "ÇALIŞIYOR" are set in bold.
                if (t.Durum == "ÇALIŞIYOR") tescilSayfasi.Row(tescilSatiri).Style.Font.Bold = true;
                tescilSatiri++;
            }
            tescilSayfasi.Columns().AdjustToContents();
            tescilSayfasi.RangeUsed()?.SetAutoFilter();
        }

        wb.SaveAs(dosyaYolu);
    }
}
