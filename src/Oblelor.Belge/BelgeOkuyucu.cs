/*
 * Turns a document file into plain text wrapped in a BelgeMetni. The format is detected from the
 * file's bytes through BicimTanima.Tani, and the extension is used only when that returns
 * Bilinmiyor. The file is then sent to a reader for that format. Images, and PDFs with almost no
 * text layer, go through Windows OCR unless ocr is false. Zip packages are unpacked next to the
 * file and each entry goes back through the same dispatcher.
 */
using System.IO.Compression;
using Oblelor.Belge.Okuyucular;
using Oblelor.Core.Belgeler;

namespace Oblelor.Belge;

public sealed class BelgeOkuyucu : IBelgeOkuyucu
{
    /// <summary>
    /// One shared instance; the class keeps no per-instance state, so every caller can reuse it.
    /// </summary>
    public static BelgeOkuyucu Ornek { get; } = new();

    /// <summary>
    /// A PDF whose trimmed text is shorter than this counts as scanned. For example, 37 characters
    /// send it to OCR, while 100 or more return the text as is.
    /// </summary>
    private const int TaranmisEsigi = 100;

    public Task<BelgeMetni> OkuAsync(string dosyaYolu, bool ocr = true, CancellationToken ct = default)
    {
        // This check runs before Task.Run, so a missing file throws straight out of OkuAsync and
        // does not come back as a faulted task.
        if (!File.Exists(dosyaYolu))
            throw new BelgeHatasi($"Dosya bulunamadı: {dosyaYolu}");
        // The readers are synchronous, so the work is moved to the thread pool. The token given to
        // Task.Run only stops a task that has not started yet.
        return Task.Run(() => OkuAsyncIc(dosyaYolu, ocr, ct), ct);
    }

    private async Task<BelgeMetni> OkuAsyncIc(string yol, bool ocr, CancellationToken ct)
    {
        // Biçim ADDAN DEĞİL içerikten tanınır (.bin/.tmp/uzantısız gelen UDF de okunsun).
        var bicim = BicimTanima.Tani(yol);
        // The extension is consulted only when the content signatures matched nothing.
        if (bicim == Bicim.Bilinmiyor) bicim = BicimTanima.UzantidanTani(yol); // son çare: uzantı

        switch (bicim)
        {
            case Bicim.Paket:
                return await PaketOkuAsync(yol, ocr, ct);   // küçük evrak paketi
            case Bicim.Html:
                // Gelen şey HTML ise çoğu kez UYAP'ın giriş/hata sayfasıdır;
                // o sayfayı "evrak" diye döndürmemek için reddet.
                var htmlMetni = OfisOkuyucular.Html(yol);
                if (OfisOkuyucular.GirisSayfasiMi(htmlMetni))
                    throw new BelgeHatasi("Belge yerine UYAP giriş/hata sayfası inmiş. Oturum düşmüş olabilir — 'UYAP'a Bağlan' ile yeniden giriş yapıp tekrar deneyin.");
                return Sonuc(htmlMetni, ".html");
            case Bicim.Ole2:
                // Eski .doc/.xls/.msg dosyaları için okuyucu yok; kullanıcı dönüştürüp yollasın.
                throw new BelgeHatasi("Eski Office biçimi (.doc/.xls) ya da Outlook .msg dosyası. Bu biçimler için dönüştürücü yok; belgeyi .docx/.xlsx olarak kaydedip tekrar deneyin.");
            case Bicim.Goruntu:
                // With OCR off, the result is empty text with AtlandiOcr set, not an error, so
                // callers can tell a skipped scan from a failed read.
                if (!ocr)
                    return new BelgeMetni { Metin = "", Uzanti = ".goruntu", Uzunluk = 0, AtlandiOcr = true };
                return Sonuc(await WindowsOcr.GoruntuOkuAsync(yol, ct), ".goruntu", taranmis: true);
            case Bicim.Pdf:
                string pdfMetin;
                try { pdfMetin = PdfOkuyucu.Metin(yol); }
                catch (Exception e) { throw new BelgeHatasi("PDF okunamadı: " + e.Message, e); }
                // Trimming makes a text layer of only spaces or newlines count as scanned.
                if (pdfMetin.Trim().Length >= TaranmisEsigi)
                    return Sonuc(pdfMetin, ".pdf");
                // Taranmış PDF: sayfaları görsele dön + (varsa) OCR.
                if (!ocr)
                    return new BelgeMetni { Metin = "", Uzanti = ".pdf", Uzunluk = 0, AtlandiOcr = true };
                return Sonuc(await PdfOcrAsync(yol, ct), ".pdf", taranmis: true);
            case Bicim.Udf:
                // Guvenli turns any reader exception into a BelgeHatasi labelled with the format
                // name.
                return Sonuc(Guvenli(() => OfisOkuyucular.Udf(yol), "UDF"), ".udf");
            case Bicim.Docx:
                return Sonuc(Guvenli(() => OfisOkuyucular.Docx(yol), "DOCX"), ".docx");
            case Bicim.Xlsx:
                return Sonuc(Guvenli(() => OfisOkuyucular.Xlsx(yol), "XLSX"), ".xlsx");
            case Bicim.Rtf:
                return Sonuc(Guvenli(() => OfisOkuyucular.Rtf(yol), "RTF"), ".rtf");
            case Bicim.Odt:
                return Sonuc(Guvenli(() => OfisOkuyucular.Odt(yol), "ODT"), ".odt");
            case Bicim.Eml:
                return Sonuc(Guvenli(() => OfisOkuyucular.Eml(yol), "E-posta"), ".eml");
            case Bicim.Txt:
                return Sonuc(OfisOkuyucular.Txt(yol), ".txt");
            default:
                var uz = Path.GetExtension(yol);
                // The message shows the extension, or "yok" when the path has none.
                throw new BelgeHatasi($"Belge biçimi tanınamadı (uzantı: {(uz.Length > 0 ? uz : "yok")}).");
        }
    }

    /// <summary>Taranmış PDF: her sayfa görsele dönüp OCR'lanır; en çok 40 sayfa.</summary>
    private static async Task<string> PdfOcrAsync(string yol, CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        // At most PdfOkuyucu.OcrAzamiSayfa pages are rendered. Cancellation is checked before each
        // page is sent to OCR.
        foreach (var bayt in PdfOkuyucu.SayfaGoruntuleri(yol, PdfOkuyucu.OcrAzamiSayfa))
        {
            ct.ThrowIfCancellationRequested();
            sb.AppendLine(await WindowsOcr.BaytlariOkuAsync(bayt, ct));
            // An extra blank line separates the text of consecutive pages.
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>Küçük evrak paketi: içindeki dosyaları yalnız adlarıyla yanına açar, <c>ana_evrak*</c>
    /// önce olmak üzere her birini okur ve hepsini başlıklarla ayırarak birleştirir.</summary>
    private async Task<BelgeMetni> PaketOkuAsync(string yol, bool ocr, CancellationToken ct)
    {
        // Entries are extracted into a sibling folder, so /x/evrak.zip unpacks into
        // /x/evrak_paket.
        var hedef = Path.Combine(
            Path.GetDirectoryName(yol)!,
            Path.GetFileNameWithoutExtension(yol) + "_paket");
        Directory.CreateDirectory(hedef);

        var yollar = new List<string>();
        using (var zip = System.IO.Compression.ZipFile.OpenRead(yol))
        {
            foreach (var e in zip.Entries)
            {
                // Directory entries end with a slash and have nothing to extract.
                if (e.FullName.EndsWith('/')) continue;
                // Yol bileşeni YOK — yalnız dosya adı (zip-slip için).
                var ad = Path.GetFileName(e.FullName.Replace('\\', '/'));
                if (ad.Length == 0) continue;
                var cikis = Path.Combine(hedef, ad);
                // A repeated name within one package gets a counter: the second a.pdf becomes "a
                // (2).pdf", the third "a (3).pdf".
                for (var n = 2; yollar.Contains(cikis); n++) // aynı adlı ikinci girdi ayrı dosyaya
                    cikis = Path.Combine(hedef, $"{Path.GetFileNameWithoutExtension(ad)} ({n}){Path.GetExtension(ad)}");
                // A file already on disk, for example from an earlier read of the same package, is
                // reused rather than extracted again.
                if (!File.Exists(cikis))
                    e.ExtractToFile(cikis);
                yollar.Add(cikis);
            }
        }

        // Ana evrak önce okunsun, ek belgeler arkadan.
        yollar = yollar
            .OrderBy(p => Path.GetFileName(p).StartsWith("ana_evrak", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToList();

        var sb = new System.Text.StringBuilder();
        bool taranmis = false, atlandi = false;
        foreach (var y in yollar)
        {
            var ad = Path.GetFileName(y);
            try
            {
                // Each entry is read through the full dispatcher, so its format is detected the
                // same way as a standalone file. The scan and skipped-OCR flags are ORed across
                // all entries.
                var m = await OkuAsyncIc(y, ocr, ct);
                taranmis |= m.TaranmisMi;
                atlandi |= m.AtlandiOcr;
                sb.AppendLine($"=== {ad} ===");
                sb.AppendLine(m.Metin);
                sb.AppendLine();
            }
            catch (BelgeHatasi e)
            {
                // Tek bozuk/desteklenmeyen eleman paketin bütünüyle okunmasını engellemesin.
                sb.AppendLine($"=== {ad} ===");
                // Only BelgeHatasi is caught here; any other exception still ends the whole
                // package read.
                sb.AppendLine($"[okunamadı: {e.Message}]");
                sb.AppendLine();
            }
        }

        var metin = sb.ToString();
        // Uzunluk counts the combined text, including the "=== name ===" headers.
        return new BelgeMetni
        {
            Metin = metin, Uzanti = ".paket",
            Uzunluk = metin.Length, TaranmisMi = taranmis, AtlandiOcr = atlandi,
        };
    }

    /// <summary>Okuma arızasını <see cref="BelgeHatasi"/>'ne çevir; mantık hatası (BelgeHatasi)
    /// olduğu gibi geçsin.</summary>
    private static string Guvenli(Func<string> oku, string bicim)
    {
        // A BelgeHatasi is rethrown unchanged so its message is not wrapped twice. Anything else
        // becomes, for example, "DOCX okunamadı: …" with the original as inner exception.
        try { return oku(); }
        catch (BelgeHatasi) { throw; }
        catch (Exception e) { throw new BelgeHatasi($"{bicim} okunamadı: " + e.Message, e); }
    }

    /// <summary>
    /// AtlandiOcr is left at its default here; only the OCR-off branches set it.
    /// </summary>
    private static BelgeMetni Sonuc(string metin, string uzanti, bool taranmis = false) =>
        new()
        {
            Metin = metin, Uzanti = uzanti,
            Uzunluk = metin.Length, TaranmisMi = taranmis,
        };

    /// <summary>OCR'un hazır olup olmadığı, dili ve açıklaması.</summary>
    public static (bool Hazir, string? Dil, string? Neden) OcrDurumu()
    {
        // When OCR is not ready, the reason text comes from WindowsOcr and the language is null.
        if (!WindowsOcr.Hazir)
            return (false, null, WindowsOcr.HazirDegilNedeni);
        return (true, WindowsOcr.Dil, "Windows OCR hazır (" + WindowsOcr.Dil + ")");
    }
}
