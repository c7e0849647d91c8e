/*
 * Writes a KurumDosyaRaporu to an Excel workbook with ClosedXML and saves it to the given path.
 * The workbook holds a "Rapor" summary sheet, then one detail sheet for each of five report
 * sections, then one sheet for the excluded files. Yaz drives the whole run: RaporSayfasi places
 * four section blocks in two side-by-side column groups through Blok, and AyrintiSayfasi writes
 * one row per file with every field. Blok returns its last filled row, so the lower pair of blocks
 * starts below whichever upper block ends lower. Cerceve and Para are formatting helpers used by
 * both kinds of sheet.
 */
using System.Collections.Generic;
using System.Linq;
using Oblelor.Core.Dosyalar;
using ClosedXML.Excel;

namespace Oblelor.Excel;

// Kurum (kamu alacaklısı) raporu: özet sayfası, bölüm ayrıntı sayfaları ve hariç tutulan dosyalar.
public static class KurumRaporuExcelYazici
{
    /// <summary>
    /// The left group starts at column 1 and the right group at column 8, so column 7 stays empty
    /// as a narrow gap.
    /// </summary>
    private const int SolBaslangic = 1;   // Bölüm A–F
    /// <summary>
    /// Each block spans six columns, one for each of the six card headers that Blok writes.
    /// </summary>
    private const int SutunSayisi = 6;
    private const int SagBaslangic = 8;   // Bölüm H–M
    // Mektuba GİRMEYEN (diğer haciz/rehin alacaklısı) dosyalar: tüm rapordan ayrı bir sayfa.
    private const string HaricSayfaAdi = "Diğer Haciz-Rehin";

    /// <summary>
    /// Sheets are added in a fixed order: summary first, then the five sections in the listed
    /// order, then the excluded sheet. The names from SayfaAdi and HaricSayfaAdi must all differ,
    /// because ClosedXML does not allow two worksheets with the same name.
    /// </summary>
    public static void Yaz(KurumDosyaRaporu rapor, string dosyaYolu)
    {
        using var kitap = new XLWorkbook();
        RaporSayfasi(kitap, rapor);

        // Ayrıntı sayfaları: her rapor bölümü için ayrı bir sayfa.
        foreach (var bolum in new[]
        {
            RaporBolumu.AleyheDava, RaporBolumu.LehineDava,
            RaporBolumu.AleyheIcra, RaporBolumu.LehineIcra,
            RaporBolumu.Haricten,
        })
        {
            // ToList materialises the section because AyrintiSayfasi needs Count for its title
            // line.
            AyrintiSayfasi(kitap, KurumDosyaSatiri.SayfaAdi(bolum), rapor.Ozne, rapor.Bolum(bolum).ToList(), KurumDosyaSatiri.BolumAdiVer(bolum, rapor.Ozne));
        }
        // Passing the last argument fixes the Bölüm column text for every excluded row, instead of
        // deriving it per row from d.Bolum.
        AyrintiSayfasi(kitap, HaricSayfaAdi, rapor.Ozne, rapor.HaricTutulan,
            rapor.Ozne + " diğer haciz/rehin alacaklısı (mektuba girmez)", "Diğer haciz/rehin alacaklısı");

        // The file is written only here, after every sheet is built, and the using declaration
        // disposes the workbook afterwards.
        kitap.SaveAs(dosyaYolu);
    }

    // Rapor başında kimlik şeridi: kurum ise VERGİ + MERSİS (TC Kimlik YOK); şahıs ise TC + Ad.
    private static string KimlikMetni(TarafTanimi t)
    {
        // Parts are joined with a spaced middle dot. An empty result means no identity part was
        // available, and RaporSayfasi then leaves out the leading separator.
        var p = new List<string>();
        if (t.KurumMu)
        {
            if (!string.IsNullOrWhiteSpace(t.VergiNo)) p.Add("Vergi No: " + t.VergiNo);
            if (!string.IsNullOrWhiteSpace(t.MersisNo)) p.Add("MERSİS No: " + t.MersisNo);
            // The title is used only as a fallback when neither Vergi No nor MERSİS No is present.
            if (p.Count == 0 && !string.IsNullOrWhiteSpace(t.Ad)) p.Add("Unvan: " + t.Ad);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(t.TcKimlikNo)) p.Add("TC Kimlik No: " + t.TcKimlikNo);
            // GirilenAd is read through Length, so it must not be null. The name appears only when
            // no TC number is present.
            if (p.Count == 0 && t.GirilenAd.Length > 0) p.Add("Ad Soyad: " + t.GirilenAd);
        }
        return string.Join("   ·   ", p);
    }

    private static void RaporSayfasi(XLWorkbook kitap, KurumDosyaRaporu rapor)
    {
        // Font settings on the sheet style act as the default for every cell written below.
        var s = kitap.Worksheets.Add("Rapor");
        s.Style.Font.FontName = "Times New Roman";
        s.Style.Font.FontSize = 10;

        var ozne = rapor.Ozne;
        // When KurumAdi is empty, the subject text itself becomes the heading.
        s.Cell(1, 1).Value = rapor.KurumAdi.Length > 0 ? rapor.KurumAdi : ozne;
        s.Cell(1, 1).Style.Font.Bold = true;
        s.Cell(1, 1).Style.Font.FontSize = 12;

        var kimlik = KimlikMetni(rapor.Taraf);
        s.Cell(2, 1).Value =
            (kimlik.Length > 0 ? kimlik + "   ·   " : "") +
            $"Rapor tarihi: {rapor.Tarih:dd.MM.yyyy}   ·   Kaynak: UYAP Avukat Portalı (yalnızca açık dosyalar)";
        s.Cell(2, 1).Style.Font.Italic = true;

        // Builds the role header by appending a fixed suffix and then correcting two forms. For
        // example, "Şirket" first becomes "Şirketın Rolü" and the replace turns it into "Şirketin
        // Rolü".
        var rolBasligi = (ozne + "ın Rolü").Replace("Şirketın", "Şirketin").Replace("Şahısın", "Şahsın");

        // Both upper blocks start at row 4, which leaves row 3 blank inside the frozen area.
        var bitisSol = Blok(s, 4, SolBaslangic,
            ozne + " Aleyhine Açılmış ve Halen Devam Eden Davalar",
            "Davacı", rolBasligi, "Dava Konusu", "Dava Tutarı", "Davanın Bulunduğu Aşamaya İlişkin Açıklama",
            rapor.Bolum(RaporBolumu.AleyheDava));

        var bitisSag = Blok(s, 4, SagBaslangic,
            ozne + " Tarafından Açılmış ve Halen Devam Eden Davalar",
            "Davalı", rolBasligi, "Dava Konusu", "Dava Tutarı", "Davanın Bulunduğu Aşamaya İlişkin Açıklama",
            rapor.Bolum(RaporBolumu.LehineDava));

        // Example: if the left block ends at row 10 and the right one at row 7, both lower blocks
        // start at row 12, with one blank row between.
        var ustBitis = System.Math.Max(bitisSol, bitisSag);
        var ikinciBlok = ustBitis + 2;
        Blok(s, ikinciBlok, SolBaslangic,
            ozne + " Aleyhine Açılmış ve Halen Devam Eden İcra Takipleri",
            "Alacaklı", rolBasligi, "Dava Konusu", "Dava Tutarı", "Takibin Bulunduğu Aşamaya İlişkin Açıklama",
            rapor.Bolum(RaporBolumu.AleyheIcra));

        Blok(s, ikinciBlok, SagBaslangic,
            ozne + " Tarafından Açılmış ve Halen Devam Eden İcra Davaları",
            "Borçlu", rolBasligi, "Dava Konusu", "Dava Tutarı", "Takibin Bulunduğu Aşamaya İlişkin Açıklama",
            rapor.Bolum(RaporBolumu.LehineIcra));

        // Both column groups get identical widths, so the two card layouts line up.
        foreach (var baslangic in new[] { SolBaslangic, SagBaslangic })
        {
            s.Column(baslangic).Width = 34;
            s.Column(baslangic + 1).Width = 30;
            s.Column(baslangic + 2).Width = 18;
            s.Column(baslangic + 3).Width = 28;
            s.Column(baslangic + 4).Width = 16;
            s.Column(baslangic + 5).Width = 48;
        }
        s.Column(7).Width = 3;

        // Rows 1–3 are frozen, which keeps the heading, the identity line and the spacer row
        // visible.
        s.SheetView.FreezeRows(3);
        s.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // Fits the width to one page and leaves the height unlimited, so long lists flow onto as
        // many pages as they need.
        s.PageSetup.FitToPages(1, 0);
    }

    // Bir bölüm bloğu: gri başlık + kart başlıkları + satırlar. Dönüş: son dolu satır.
    private static int Blok(IXLWorksheet s, int satir, int sutun, string baslik, string tarafBasligi, string rolBasligi,
        string konuBasligi, string tutarBasligi, string asamaBasligi, IEnumerable<KurumDosyaSatiri> satirlar)
    {
        // Example: for the right group, sutun 8 gives son 13, the last of its six columns.
        var son = sutun + SutunSayisi - 1;
        var baslikAlan = s.Range(satir, sutun, satir, son);
        baslikAlan.Merge();
        baslikAlan.Style.Fill.BackgroundColor = XLColor.FromHtml("#D9D9D9");
        baslikAlan.Style.Font.Bold = true;
        baslikAlan.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        // A merged range shows only its top-left cell's value, so the title goes into that cell.
        s.Cell(satir, sutun).Value = baslik;
        s.Row(satir).Height = 22;
        Cerceve(baslikAlan);
        satir++;

        var basliklar = new[] { tarafBasligi, "Dosya No", rolBasligi, konuBasligi, tutarBasligi, asamaBasligi };
        for (var i = 0; i < basliklar.Length; i++)
        {
            var c = s.Cell(satir, sutun + i);
            c.Value = basliklar[i];
            c.Style.Font.Bold = true;
            c.Style.Alignment.WrapText = true;
            c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
        s.Row(satir).Height = 48;
        Cerceve(s.Range(satir, sutun, satir, son));
        satir++;

        var bos = true;
        foreach (var d in satirlar)
        {
            bos = false;
            s.Cell(satir, sutun).Value = d.KarsiTaraf.Length > 0 ? d.KarsiTaraf : "(taraf okunamadı)";
            s.Cell(satir, sutun + 1).Value = d.DosyaKimligi;
            s.Cell(satir, sutun + 2).Value = d.KurumRolu.Length > 0 ? d.KurumRolu : "-";
            s.Cell(satir, sutun + 3).Value = d.Konu;
            var tutarHucre = s.Cell(satir, sutun + 4);
            // A known amount is stored as a number with a TL-suffixed format. A missing one shows
            // a centred dash.
            if (d.Tutar is { } t) { tutarHucre.Value = t; tutarHucre.Style.NumberFormat.Format = "#,##0.00 \"TL\""; }
            else { tutarHucre.Value = "-"; tutarHucre.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; }
            s.Cell(satir, sutun + 5).Value = d.Asama;

            var alan = s.Range(satir, sutun, satir, son);
            alan.Style.Alignment.WrapText = true;
            alan.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            Cerceve(alan);
            // Rows that carry an error message are drawn in dark red.
            if (d.Hata is { Length: > 0 }) alan.Style.Font.FontColor = XLColor.DarkRed;
            satir++;
        }
        // An empty section still gets one merged placeholder row, so every block has at least
        // three rows.
        if (bos)
        {
            var alan = s.Range(satir, sutun, satir, son);
            alan.Merge();
            s.Cell(satir, sutun).Value = "Bu kapsamda derdest dosya bulunmamaktadır.";
            s.Cell(satir, sutun).Style.Font.Italic = true;
            Cerceve(alan);
            satir++;
        }
        // satir already points past the last written row, so the method returns one less.
        return satir - 1;
    }

    private static void Cerceve(IXLRange r)
    {
        // Draws thin borders both around the range and between its cells.
        r.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        r.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
    }

    // Ayrıntı sayfası: YARGI TÜRÜ dahil TÜM bilgiler (rapor özetinde yargı kolonu yok).
    private static void AyrintiSayfasi(XLWorkbook kitap, string ad, string ozne, IReadOnlyList<KurumDosyaSatiri> satirlar, string aciklama, string? bolumMetni = null)
    {
        var s = kitap.Worksheets.Add(ad);
        // The title includes the file count. When the list is empty the count is 0 and a
        // placeholder row follows.
        s.Cell(1, 1).Value = $"{aciklama} — {satirlar.Count} dosya";
        s.Cell(1, 1).Style.Font.Bold = true;
        s.Cell(1, 1).Style.Font.FontSize = 12;

        // Only an exact match on "Şirket" gives the company header. Any other subject gets the
        // person form.
        var rolBasligi = ozne == "Şirket" ? "Şirketin Rolü" : "Şahsın Rolü";
        var basliklar = new[] { "Bölüm", "Birim", "Dosya No", "Yargı Türü", "Dosya Türü", "Dosya Durumu",
            "Açılış Tarihi", rolBasligi, "Karşı Taraf", "Konu",
            "Asıl Alacak", "Toplam Alacak", "Bakiye Borç", "Aşama", "Son Evrak", "Son Evrak Tarihi",
            "Tüm Taraflar", "Hata", "Birim ID" };
        // The 19 headers occupy row 2, and the row loop below writes columns 1–19 in the same
        // order.
        for (var i = 0; i < basliklar.Length; i++) s.Cell(2, i + 1).Value = basliklar[i];
        s.Row(2).Style.Font.Bold = true;
        s.SheetView.FreezeRows(2);

        var satir = 3;
        // Rows are sorted by section, then by unit name, then by file number.
        foreach (var d in satirlar.OrderBy(x => x.Bolum).ThenBy(x => x.BirimAdi).ThenBy(x => x.DosyaNo))
        {
            s.Cell(satir, 1).Value = bolumMetni ?? KurumDosyaSatiri.BolumAdiVer(d.Bolum, ozne);
            s.Cell(satir, 2).Value = d.BirimAdi;
            s.Cell(satir, 3).Value = d.DosyaNo;
            // Looks up the display name by code in YargiTuru.Hepsi. An unknown code falls back to
            // the raw value's text.
            s.Cell(satir, 4).Value = YargiTuru.Hepsi.FirstOrDefault(t => t.Kod == d.YargiTuru)?.Ad ?? d.YargiTuru.ToString();
            s.Cell(satir, 5).Value = d.DosyaTuru;
            s.Cell(satir, 6).Value = d.DosyaDurumu;
            // The cell is written only when a date exists, so a missing opening date leaves it
            // blank.
            if (d.AcilisTarihi is { } acilis) { s.Cell(satir, 7).Value = acilis; s.Cell(satir, 7).Style.DateFormat.Format = "dd.MM.yyyy"; }
            s.Cell(satir, 8).Value = d.KurumRolu;
            s.Cell(satir, 9).Value = d.KarsiTaraf;
            s.Cell(satir, 10).Value = d.Konu;
            Para(s.Cell(satir, 11), d.Tutar);
            Para(s.Cell(satir, 12), d.ToplamAlacak);
            Para(s.Cell(satir, 13), d.BakiyeBorc);
            s.Cell(satir, 14).Value = d.Asama;
            s.Cell(satir, 15).Value = d.SonEvrakTuru ?? "";
            if (d.SonEvrakTarihi is { } sonEvrak) { s.Cell(satir, 16).Value = sonEvrak; s.Cell(satir, 16).Style.DateFormat.Format = "dd.MM.yyyy"; }
            s.Cell(satir, 17).Value = string.Join(" | ", d.Taraflar.Select(t => t.Rol + ": " + t.Ad));
            s.Cell(satir, 18).Value = d.Hata ?? "";
            s.Cell(satir, 19).Value = d.BirimId;
            // The "@" text format keeps Excel from showing the unit ID as a number.
            s.Cell(satir, 19).Style.NumberFormat.Format = "@";
            // Rows from the Haricten section get a pale yellow fill that sets them apart in mixed
            // lists.
            if (d.Bolum == RaporBolumu.Haricten) s.Row(satir).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF2CC");
            if (d.Hata is { Length: > 0 }) s.Row(satir).Style.Font.FontColor = XLColor.DarkRed;
            satir++;
        }
        if (satirlar.Count == 0) { s.Cell(satir, 1).Value = "Bu kapsamda dosya bulunmamaktadır."; s.Cell(satir, 1).Style.Font.Italic = true; }

        // Content is measured only from row 2 up to row 200, and widths are held between 8 and 60.
        // Example: with 500 files, satir is 503 and only rows 2–200 are measured.
        s.Columns().AdjustToContents(2, System.Math.Min(satir, 200), 8, 60);
        // The filter covers the header row through the last data row, satir - 1. It is skipped
        // when there are no files, so it never covers the placeholder row.
        if (satirlar.Count > 0) s.Range(2, 1, satir - 1, basliklar.Length).SetAutoFilter();
    }

    private static void Para(IXLCell c, decimal? deger)
    {
        // A null value leaves the cell empty. A present value gets a plain number format without
        // the TL suffix used on the summary sheet.
        if (deger is null) return;
        c.Value = deger.Value;
        c.Style.NumberFormat.Format = "#,##0.00";
    }
}
