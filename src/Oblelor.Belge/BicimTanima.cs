namespace Oblelor.Belge;

/// <summary>Belgenin biçimini AD'DAN DEĞİL, dosyanın bayt düzeninden saptar; UYAP asıl
/// dosyayı çoğu kez <c>.udf</c> uzantısı olmadan veya <c>.bin/.tmp</c> adla verir.</summary>
public static class BicimTanima
{
    /// <summary>İçerikten tanınamayan girdiler için yedek: uzantıdan biçim eşlemesi.</summary>
    private static readonly Dictionary<string, Bicim> UzantiBicimleri = new(StringComparer.OrdinalIgnoreCase)
    {
        [".udf"] = Bicim.Udf,
        [".pdf"] = Bicim.Pdf,
        [".docx"] = Bicim.Docx,
        [".xlsx"] = Bicim.Xlsx,
        [".rtf"] = Bicim.Rtf,
        [".odt"] = Bicim.Odt,
        [".html"] = Bicim.Html,
        [".htm"] = Bicim.Html,
        [".eml"] = Bicim.Eml,
        [".txt"] = Bicim.Txt,
        [".md"] = Bicim.Txt,
        [".csv"] = Bicim.Txt,
        [".json"] = Bicim.Txt,
        [".xml"] = Bicim.Txt,
        [".log"] = Bicim.Txt,
        [".tif"] = Bicim.Goruntu,
        [".tiff"] = Bicim.Goruntu,
        [".jpg"] = Bicim.Goruntu,
        [".jpeg"] = Bicim.Goruntu,
        [".png"] = Bicim.Goruntu,
        [".bmp"] = Bicim.Goruntu,
    };

    /// <summary>Windows-1254 (Türkçe) kodlaması; kod sayfası sağlayıcısının kaydını gerektirir.</summary>
    public static readonly System.Text.Encoding Windows1254 = Kodlama1254();

    private static System.Text.Encoding Kodlama1254()
    {
        // The provider must be registered before code page 1254 can be fetched; the static field
        // runs this once.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(1254);
    }

    /// <summary>Bilerek hafif: tam okuma yapmaz, yalnız ilk baytların imzalarına
    /// + zip içindeki adlara bakar.</summary>
    public static Bicim Tani(string yol)
    {
        byte[] bas;
        using (var fs = File.OpenRead(yol))
        {
            // At most the first 2048 bytes are read.
            bas = new byte[Math.Min(2048, fs.Length)];
            fs.Read(bas, 0, bas.Length);
        }
        if (bas.Length == 0) return Bicim.Txt; // boş: metin sayılsın, okuyucu zaten boş döndürür

        // Order matters: fixed signatures come first, zip contents next, and text heuristics last.
        if (Baslar(bas, "%PDF")) return Bicim.Pdf;
        if (Baslar(bas, @"{\rt")) return Bicim.Rtf;                 // yalın RTF biçimi
        if (Baslar(bas, [0x49, 0x49, 0x2A, 0x00]) || Baslar(bas, [0x4D, 0x4D, 0x00, 0x2A])) return Bicim.Goruntu;
        if (Baslar(bas, [0xFF, 0xD8, 0xFF])) return Bicim.Goruntu;
        if (Baslar(bas, [0x89, 0x50, 0x4E, 0x47])) return Bicim.Goruntu;
        // "BM" alone could start plain text, so reserved bytes 6 to 9 must also be zero.
        if (Baslar(bas, "BM") && bas.Length > 14 && bas.AsSpan(6, 4).SequenceEqual(new byte[4])) return Bicim.Goruntu;
        if (Baslar(bas, "GIF8")) return Bicim.Goruntu;
        // RIFF is a general container; only the WEBP form counts as an image.
        if (Baslar(bas, "RIFF")
            && bas.Length > 12 && System.Text.Encoding.ASCII.GetString(bas, 8, 4) == "WEBP")
            return Bicim.Goruntu;

        // OLE2 bileşik belgesi — eski .doc/.xls/.msg.
        if (Baslar(bas, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]))
            return Bicim.Ole2;

        // PK\x03\x04 → zip tabanlı bir şey; türü zip İÇİNDEN ayırt edilir.
        if (Baslar(bas, [0x50, 0x4B, 0x03, 0x04]))
        {
            try
            {
                // Here the whole file is opened as a zip to list its entry names.
                using var zip = System.IO.Compression.ZipFile.OpenRead(yol);
                var adlar = zip.Entries.Select(e => e.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // ODT önce: UDF de `content.xml` kullanıyor, ama `mimetype=...opendocument`
                // işareti yalnız ODT'de.
                var mimeGirdi = zip.GetEntry("mimetype");
                // A missing mimetype entry counts as empty.
                var mime = mimeGirdi is not null ? Oku(mimeGirdi) : "";
                if (adlar.Contains("content.xml") && mime.Contains("opendocument"))
                    return Bicim.Odt;
                if (adlar.Contains("content.xml") || adlar.Contains("DocumentProperties.xml"))
                    return Bicim.Udf;
                if (adlar.Any(a => a.StartsWith("word/", StringComparison.OrdinalIgnoreCase)))
                    return Bicim.Docx;
                if (adlar.Any(a => a.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)))
                    return Bicim.Xlsx;
                // Küçük evrak paketi: içinde `ana_evrak.*` bulunur.
                if (adlar.Any(a => a.StartsWith("ana_evrak.",
                                                StringComparison.OrdinalIgnoreCase)))
                    return Bicim.Paket;
            }
            catch (Exception e) when (e is System.IO.InvalidDataException or System.IO.IOException)
            {
                // Başlık `PK\x03\x04` ama zip yapısı bozuk: biçim bilinmiyor.
                return Bicim.Bilinmiyor;
            }
            // A zip with none of these markers is unknown, so the reader falls back to the
            // extension.
            return Bicim.Bilinmiyor;
        }

        // A character cut at the 2048-byte edge only decodes to a replacement character. The
        // checks below look only at prefixes and short markers.
        var metin = System.Text.Encoding.UTF8.GetString(bas).TrimStart();
        // E-posta başlıklarıyla başlıyorsa .eml (gövdesi HTML olsa da).
        var onBolum = metin.Length > 400 ? metin[..400].ToLowerInvariant() : metin.ToLowerInvariant();
        if (onBolum.StartsWith("from:") || onBolum.StartsWith("return-path:") ||
            onBolum.StartsWith("received:") || onBolum.StartsWith("message-id:") ||
            onBolum.StartsWith("mime-version:"))
            return Bicim.Eml;
        // İmzasız, zipsiz UDF: düz XML <template>.
        if (onBolum.StartsWith("<?xml") && metin.Contains("<template", StringComparison.Ordinal)) return Bicim.Udf;

        // <!DOCTYPE html / <html / <?xml — HTML (çoğu kez giriş/hata sayfası).
        var kisaOnBolum = metin.Length > 64 ? metin[..64].ToLowerInvariant() : metin.ToLowerInvariant();
        // "<html" anywhere in the first 2048 bytes also counts as HTML.
        if (kisaOnBolum.StartsWith("<!doctype") || kisaOnBolum.StartsWith("<html") || kisaOnBolum.StartsWith("<?xml") ||
            metin.Contains("<html", StringComparison.OrdinalIgnoreCase))
            return Bicim.Html;

        // Sıfır bayt içeren içerik ikili sayılır ve "bilinmiyor" döner.
        if (bas.Count(b => b == 0) > 0) return Bicim.Bilinmiyor; // ikili (foto/exe vb.)
        return Bicim.Txt;
    }

    /// <summary>Uzantıdan tanıma — yalnız içerikten tanınamayan girdiler için,
    /// <see cref="Tani"/>'den sonra kullanılır.</summary>
    public static Bicim UzantidanTani(string yol) =>
        UzantiBicimleri.TryGetValue(Path.GetExtension(yol), out var b) ? b : Bicim.Bilinmiyor;

    /// <summary>ASCII imzasıyla bayt başlangıcı kontrolü (PDF/RTF gibi imza biçimleri için).</summary>
    private static bool Baslar(byte[] bas, string imza) =>
        bas.Length >= imza.Length &&
        System.Text.Encoding.ASCII.GetString(bas, 0, imza.Length) == imza;

    private static bool Baslar(byte[] bas, byte[] imza) =>
        bas.Length >= imza.Length &&
        bas.AsSpan(0, imza.Length).SequenceEqual(imza);

    private static string Oku(System.IO.Compression.ZipArchiveEntry e)
    {
        using var st = e.Open();
        using var sr = new StreamReader(st, System.Text.Encoding.ASCII);
        return sr.ReadToEnd();
    }

    /// <summary>Baytları önce katı UTF-8 olarak çözer; geçersiz bayt varsa Windows-1254'e döner.</summary>
    public static string MetinCoz(byte[] ham)
    {
        // throwOnInvalidBytes makes bad sequences throw instead of becoming U+FFFD, which is what
        // lets the 1254 fallback run.
        try { return new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(ham); }
        catch (System.Text.DecoderFallbackException) { return Windows1254.GetString(ham); }
    }
}
