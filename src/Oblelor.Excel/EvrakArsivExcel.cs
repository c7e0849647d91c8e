/*
 * Builds a new workbook with a single "Evraklar" sheet. It holds a bold title and an info line, a
 * frozen header on row 4, and one row per Satir from row 5 onward, sorted by Sira. Columns are
 * then fitted to their contents and an autofilter is set over the table before saving.
 */
using ClosedXML.Excel;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Excel;

/// <summary>
/// Evrak arşiv özet tablosu üretir.
/// </summary>
public static class EvrakArsivExcel
{
    /// <param name="GoreliYol">Göreli yol; klasör ve dosya adı sütunlarına ayrılır.</param>
    public sealed record Satir(int Sira, Evrak Evrak, string GoreliYol, string Durum, string? Hata);

    public static void Yaz(string yol, string dosyaTanimi, IReadOnlyList<Satir> satirlar)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Evraklar");
        ws.Cell(1, 1).Value = dosyaTanimi;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 12;
        ws.Cell(2, 1).Value = $"Arşivlenme: {DateTime.Now:dd.MM.yyyy HH:mm}   ·   {satirlar.Count} evrak   ·   Kaynak: UYAP Avukat Portalı";
        ws.Cell(2, 1).Style.Font.Italic = true;

        string[] basliklar = ["Sıra", "Tarih", "Evrak Türü", "Ek", "Üst Evrak", "Açıklama", "Gönderen", "UYAP Evrak No", "Klasör", "Dosya Adı", "Durum", "Hata"];
        for (var i = 0; i < basliklar.Length; i++)
            ws.Cell(4, i + 1).Value = basliklar[i];
        ws.Row(4).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(4);

        var satirNo = 5;
        foreach (var s in satirlar.OrderBy(x => x.Sira))
        {
            var e = s.Evrak;
            ws.Cell(satirNo, 1).Value = s.Sira;
            ws.Cell(satirNo, 2).Value = e.Tarih ?? "";
            // For an attachment the type column uses EkTuru, falls back to Tur, then to empty.
            // Only attachments fill the Ek and Üst Evrak columns.
            ws.Cell(satirNo, 3).Value = e.EkMi ? e.EkTuru ?? e.Tur ?? "" : e.Tur ?? "";
            ws.Cell(satirNo, 4).Value = e.EkMi ? $"Ek {e.Sira}" : "";
            ws.Cell(satirNo, 5).Value = e.EkMi ? e.UstTur ?? "" : "";
            ws.Cell(satirNo, 6).Value = e.Aciklama ?? "";
            ws.Cell(satirNo, 7).Value = e.Gonderen ?? "";
            ws.Cell(satirNo, 8).Value = e.BirimEvrakNo ?? "";
            ws.Cell(satirNo, 8).Style.NumberFormat.Format = "@"; // metin olarak (baştaki yıl "2024..." sayıya çevrilmesin)
            // For example, "2024/Karar.pdf" gives folder "2024" and file name "Karar.pdf", while a
            // bare file name gives an empty folder.
            ws.Cell(satirNo, 9).Value = Path.GetDirectoryName(s.GoreliYol) ?? "";
            ws.Cell(satirNo, 10).Value = Path.GetFileName(s.GoreliYol);
            ws.Cell(satirNo, 11).Value = s.Durum;
            ws.Cell(satirNo, 12).Value = s.Hata ?? "";
            // Only a Durum of exactly "hata" colours the whole row dark red.
            if (s.Durum == "hata")
                ws.Row(satirNo).Style.Font.FontColor = XLColor.DarkRed;
            satirNo++;
        }

        // Widths are measured over rows 4 to at most 300 and kept between 6 and 70, so rows past
        // 300 do not change them.
        ws.Columns().AdjustToContents(4, Math.Min(satirNo, 300), 6, 70);
        // The filter runs from the header row to the last data row, satirNo - 1.
        if (satirlar.Count > 0)
            ws.Range(4, 1, satirNo - 1, basliklar.Length).SetAutoFilter();

        wb.SaveAs(yol);
    }
}
