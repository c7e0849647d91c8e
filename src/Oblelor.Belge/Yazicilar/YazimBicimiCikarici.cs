/*
 * Estimates the dominant formatting of a Word (.docx), UDF or PDF file: font and size, line
 * spacing, first-line indent, space after paragraphs and page margins. Cikar picks a reader by
 * file extension. Each reader starts from a default YazimBicimi and overwrites fields through
 * `with` copies. Cikar then stamps the file name as Kaynak and turns any exception into null. The
 * DOCX and UDF readers skip paragraphs under 40 characters, weight font/size by character count
 * and spacing values by paragraph count, and keep the most frequent key. The PDF reader works from
 * glyphs on its first five pages.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Oblelor.Core.Belgeler;

namespace Oblelor.Belge.Yazicilar;

/// <summary>
/// Yüklenen belgenin (Word/UDF/PDF) mevcut yazım bicimini çıkarır: yazı
/// tipi, yazı boyutu, satır aralığı, ilk satır girintisi, paragraf
/// arası boşluk ve sayfa kenar boşlukları. Çıkarım tam metne dokunmaz;
/// yalnızca paragraf biçimleri sayılır (sağlıklı sayı verebilmesi için
/// en az 40 karakterlik paragraflar kullanılır).
/// DOCX'te örtük (Normal stil / docDefaults) değerler de çözümlenir.
/// </summary>
public static class YazimBicimiCikarici
{
    /// <summary>
    /// Verilen dosyadan yazım bicimini okur; desteklenmiyorsa veya
    /// hata olursa null döner.
    /// </summary>
    public static YazimBicimi? Cikar(string yol)
    {
        // Every exception is swallowed, so a corrupt zip, XML or PDF gives null. This lets the
        // multi-path overload, which evaluates lazily, move on to the next file.
        try
        {
            // Lower-casing lets ".DOCX" or ".Pdf" match the switch arms.
            var uzanti = Path.GetExtension(yol).ToLowerInvariant();
            YazimBicimi? bicim = uzanti switch
            {
                ".docx" => Docx(yol),
                ".udf" => Udf(yol),
                ".pdf" => Pdf(yol),
                _ => null
            };
            // Kaynak is set only on a successful result; an unsupported extension returns null
            // untouched.
            return bicim is null ? null : bicim with { Kaynak = Path.GetFileName(yol) };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sohbete eklenen birden fazla dosyadan yazım bicimini çıkarır
    /// (okunabilen ilk dosyanın bicimi); hiçbiri okunamazsa null.
    /// </summary>
    public static YazimBicimi? Cikar(IEnumerable<string> yollar) =>
        yollar.Select(Cikar).FirstOrDefault(b => b is not null);

    /// <summary>
    /// Values resolve in layers: docDefaults, then the Normal style where it defines a property,
    /// then explicit run/paragraph values. Fixed fallbacks (Times New Roman, 12, single spacing, 0)
    /// apply when every layer is empty.
    /// </summary>
    private static YazimBicimi? Docx(string yol)
    {
        // The archive stays open for the whole method because styles.xml is opened again further
        // down.
        using var arsiv = ZipFile.OpenRead(yol);
        var belgeEntry = arsiv.GetEntry("word/document.xml");
        // Without word/document.xml the package is not treated as a Word document.
        if (belgeEntry is null) return null;

        // Örtük varsayılan — stillerden (Normal/docDefaults)
        string? varsayilanYazi = null; double? varsayilanPunto = null, varsayilanAralik = null;
        var stilEntry = arsiv.GetEntry("word/styles.xml");
        if (stilEntry is not null)
        {
            using var st = stilEntry.Open();
            var stil = XDocument.Load(st);
            var varsayilanRpr = stil.Root?.Element(W + "docDefaults")?.Element(W + "rPrDefault")?.Element(W + "rPr");
            varsayilanYazi = varsayilanRpr?.Element(W + "rFonts")?.Attribute(W + "ascii")?.Value;
            varsayilanPunto = YarimPunto(varsayilanRpr?.Element(W + "sz")?.Attribute(W + "val")?.Value);
            var pDefSpacing = stil.Root?.Element(W + "docDefaults")?.Element(W + "pPrDefault")?.Element(W + "pPr")?.Element(W + "spacing");
            varsayilanAralik = SatirAraligi(pDefSpacing);
            // The Normal style is matched by styleId exactly "Normal"; through `??` its values
            // override docDefaults only where it has them.
            var normal = stil.Root?.Elements(W + "style").FirstOrDefault(e => (string?)e.Attribute(W + "styleId") == "Normal");
            var normalRpr = normal?.Element(W + "rPr");
            varsayilanYazi = normalRpr?.Element(W + "rFonts")?.Attribute(W + "ascii")?.Value ?? varsayilanYazi;
            varsayilanPunto = YarimPunto(normalRpr?.Element(W + "sz")?.Attribute(W + "val")?.Value) ?? varsayilanPunto;
            varsayilanAralik = SatirAraligi(normal?.Element(W + "pPr")?.Element(W + "spacing")) ?? varsayilanAralik;
        }

        XDocument belge;
        using (var s = belgeEntry.Open()) belge = XDocument.Load(s);
        var body = belge.Root?.Element(W + "body");
        if (body is null) return null;

        var yaziSayac = new Dictionary<(string, double), int>();
        var aralikSayac = new Dictionary<double, int>();
        var girintiSayac = new Dictionary<double, int>();
        var aralamaSayac = new Dictionary<double, int>();
        // styles.xml is parsed a second time here. Only the docDefaults paragraph spacing supplies
        // the default space-after, not the Normal style.
        var pVarsayilanAralama = SonraBosluk((stilEntry is null ? null
            : XDocument.Load(arsiv.GetEntry("word/styles.xml")!.Open()).Root?.Element(W + "docDefaults")?.Element(W + "pPrDefault")?.Element(W + "pPr")?.Element(W + "spacing")));

        // Descendants also reaches paragraphs inside tables and other containers.
        foreach (var paragraf in body.Descendants(W + "p"))
        {
            var pPr = paragraf.Element(W + "pPr");
            // Length counts every w:t below the paragraph, but the font tally below sees only
            // direct w:r children. A 30-character heading is skipped entirely and affects no
            // tally.
            if (paragraf.Descendants(W + "t").Sum(t => t.Value.Length) < 40) continue;

            foreach (var run in paragraf.Elements(W + "r"))
            {
                // Runs with no text, such as breaks or field markers, add nothing and are skipped.
                var metin = string.Concat(run.Elements(W + "t").Select(t => t.Value));
                if (metin.Length == 0) continue;
                var rpr = run.Element(W + "rPr");
                var yazi = rpr?.Element(W + "rFonts")?.Attribute(W + "ascii")?.Value ?? varsayilanYazi ?? "Times New Roman";
                var punto = YarimPunto(rpr?.Element(W + "sz")?.Attribute(W + "val")?.Value) ?? varsayilanPunto ?? 12;
                // Weighting is by characters: one 200-character (Arial, 11) run outweighs three
                // 20-character (Times New Roman, 12) runs.
                yaziSayac[(yazi, punto)] = yaziSayac.GetValueOrDefault((yazi, punto)) + metin.Length;
            }

            // Spacing, indent and space-after each count once per paragraph, regardless of its
            // length.
            var aralik = SatirAraligi(pPr?.Element(W + "spacing")) ?? varsayilanAralik ?? 1.0;
            aralikSayac[aralik] = aralikSayac.GetValueOrDefault(aralik) + 1;

            // Only firstLine is read; a paragraph without it counts as 0 cm.
            var girinti = Twip(pPr?.Element(W + "ind")?.Attribute(W + "firstLine")?.Value) ?? 0;
            girintiSayac[girinti] = girintiSayac.GetValueOrDefault(girinti) + 1;

            var aralama = SonraBosluk(pPr?.Element(W + "spacing")) ?? pVarsayilanAralama ?? 0;
            aralamaSayac[aralama] = aralamaSayac.GetValueOrDefault(aralama) + 1;
        }

        var sonuc = new YazimBicimi();
        // MaxBy returns the first entry with the highest count, so ties depend on dictionary
        // enumeration order.
        if (yaziSayac.Count > 0)
        {
            var (yazi, punto) = yaziSayac.MaxBy(kv => kv.Value).Key;
            sonuc = sonuc with { YaziTipi = yazi, Punto = punto };
        }
        else if (varsayilanYazi is not null)
        {
            // This is reached when no paragraph qualified; style defaults are used only if a
            // default font was found.
            sonuc = sonuc with { YaziTipi = varsayilanYazi, Punto = varsayilanPunto ?? 12 };
        }
        // Line spacing is clamped to 1.0–2.0, so 2.5 becomes 2.0. Space-after below is clamped to
        // 0–24 pt.
        if (aralikSayac.Count > 0)
            sonuc = sonuc with { SatirAraligi = Math.Clamp(aralikSayac.MaxBy(kv => kv.Value).Key, 1.0, 2.0) };
        if (girintiSayac.Count > 0)
            sonuc = sonuc with { IlkSatirGirintisi = Math.Round(girintiSayac.MaxBy(kv => kv.Value).Key, 2) };
        if (aralamaSayac.Count > 0)
            sonuc = sonuc with { ParagrafArasi = Math.Clamp(aralamaSayac.MaxBy(kv => kv.Value).Key, 0, 24) };

        // Margins come only from the body-level sectPr. Each missing attribute keeps the value
        // already in the record.
        var pgMar = body.Element(W + "sectPr")?.Element(W + "pgMar");
        if (pgMar is not null)
        {
            sonuc = sonuc with
            {
                SolKenar = Twip(pgMar.Attribute(W + "left")?.Value) ?? sonuc.SolKenar,
                SagKenar = Twip(pgMar.Attribute(W + "right")?.Value) ?? sonuc.SagKenar,
                UstKenar = Twip(pgMar.Attribute(W + "top")?.Value) ?? sonuc.UstKenar,
                AltKenar = Twip(pgMar.Attribute(W + "bottom")?.Value) ?? sonuc.AltKenar
            };
        }
        return sonuc;
    }

    /// <summary>
    /// w:sz is in half-points: "24" gives 12 pt.
    /// </summary>
    private static double? YarimPunto(string? deger) =>
        double.TryParse(deger, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h / 2 : null;

    /// <summary>
    /// Twips are converted to centimetres at about 567 per cm: 1134 gives 2.0 and 1701 gives 3.0.
    /// </summary>
    private static double? Twip(string? deger) =>
        double.TryParse(deger, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? Math.Round(t / 567, 2) : null;

    /// <summary>
    /// w:after is in twentieths of a point: 240 gives 12 pt.
    /// </summary>
    private static double? SonraBosluk(XElement? spacing) =>
        spacing is not null
        && double.TryParse(spacing.Attribute(W + "after")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
            ? Math.Round(t / 20, 1) : null;

    /// <summary>
    /// Under the auto rule, w:line is in 240ths of a line: 360 gives 1.5. Exact or at-least rules
    /// return null, so the caller falls back to defaults.
    /// </summary>
    private static double? SatirAraligi(XElement? spacing)
    {
        if (spacing is null) return null;
        // A missing lineRule is treated as auto.
        var kural = spacing.Attribute(W + "lineRule")?.Value ?? "auto";
        if (kural != "auto") return null; // tam/en az aralıkları ölçüt dışı
        return double.TryParse(spacing.Attribute(W + "line")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var l)
            ? Math.Round(l / 240, 2) : null;
    }

    /// <summary>
    /// A UDF is read as a zip whose content.xml holds styles, paragraph elements and page
    /// properties.
    /// </summary>
    private static YazimBicimi? Udf(string yol)
    {
        using var arsiv = ZipFile.OpenRead(yol);
        var entry = arsiv.GetEntry("content.xml");
        if (entry is null) return null;
        string xml;
        using (var s = entry.Open())
        using (var ms = new MemoryStream())
        {
            s.CopyTo(ms);
            // The bytes are decoded as UTF-8 before parsing.
            xml = System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        var belge = XDocument.Parse(xml).Root!;
        var sonuc = new YazimBicimi();

        // Varsayılan stil nesnesi (hvl-default)
        var stil = belge.Element("styles")?.Elements("style").FirstOrDefault(e => (string?)e.Attribute("name") == "hvl-default");
        // The hvl-default style must be read before the paragraph loop. Its font and size are the
        // fallbacks for content elements and the divisor for point-based line spacing.
        if (stil is not null)
            sonuc = sonuc with { YaziTipi = (string?)stil.Attribute("family") ?? sonuc.YaziTipi, Punto = Sayi((string?)stil.Attribute("size")) ?? sonuc.Punto };

        // Paragraflar
        var yaziSayac = new Dictionary<(string, double), int>();
        var girintiSayac = new Dictionary<double, int>();
        var aralikSayac = new Dictionary<double, int>();
        var aralamaSayac = new Dictionary<double, int>();
        foreach (var p in belge.Element("elements")?.Descendants("paragraph") ?? [])
        {
            // Paragraph length is the sum of the content elements' length attributes, not of
            // actual text.
            if (p.Elements("content").Sum(c => (int)(Sayi((string?)c.Attribute("length")) ?? 0)) < 40) continue;

            foreach (var c in p.Elements("content"))
            {
                var uzunluk = (int)(Sayi((string?)c.Attribute("length")) ?? 0);
                var yazi = (string?)c.Attribute("family") ?? sonuc.YaziTipi;
                var punto = Sayi((string?)c.Attribute("size")) ?? sonuc.Punto;
                yaziSayac[(yazi, punto)] = yaziSayac.GetValueOrDefault((yazi, punto)) + uzunluk;
            }

            // FirstLineIndent is in points: 28.35 gives 1.0 cm.
            var girinti = Pt2Cm(Sayi((string?)p.Attribute("FirstLineIndent")) ?? 0);
            girintiSayac[girinti] = girintiSayac.GetValueOrDefault(girinti) + 1;

            // SpaceBelow is taken as points, rounded to one decimal.
            var aralama = Math.Round(Sayi((string?)p.Attribute("SpaceBelow")) ?? 0, 1);
            aralamaSayac[aralama] = aralamaSayac.GetValueOrDefault(aralama) + 1;

            // UYAP'ta satır aralığı 1'den küçükse ek çarpan olarak,
            // değilse nokta cinsinden ek aralık olarak tutulur; nokta
            // değeri varsayılan stilin puntosuna oranlanır.
            var aralikHam = Sayi((string?)p.Attribute("LineSpacing")) ?? 0;
            // Worked values: LineSpacing 0.5 gives 1.5; LineSpacing 6 with a 12 pt default gives 1
            // + 6/12 = 1.5; a missing value gives 1.0.
            var aralik = Math.Round(aralikHam < 1 ? 1 + aralikHam : 1 + aralikHam / sonuc.Punto, 2);
            aralikSayac[aralik] = aralikSayac.GetValueOrDefault(aralik) + 1;
        }

        if (yaziSayac.Count > 0)
        {
            var (yazi, punto) = yaziSayac.MaxBy(kv => kv.Value).Key;
            sonuc = sonuc with { YaziTipi = yazi, Punto = punto };
        }
        // No further rounding is needed because Pt2Cm already rounds to two decimals.
        if (girintiSayac.Count > 0)
            sonuc = sonuc with { IlkSatirGirintisi = girintiSayac.MaxBy(kv => kv.Value).Key };
        if (aralikSayac.Count > 0)
            sonuc = sonuc with { SatirAraligi = Math.Clamp(aralikSayac.MaxBy(kv => kv.Value).Key, 1.0, 2.0) };
        if (aralamaSayac.Count > 0)
            sonuc = sonuc with { ParagrafArasi = Math.Clamp(aralamaSayac.MaxBy(kv => kv.Value).Key, 0, 24) };

        // Sayfa düzeni (UDF uzantılı belgelerde pt biriminde kenarlar)
        var pageFormat = belge.Element("properties")?.Element("pageFormat");
        // A missing margin attribute keeps the current value by converting it cm→pt and back,
        // which rounds it to two decimals.
        if (pageFormat is not null)
        {
            sonuc = sonuc with
            {
                SolKenar = Pt2Cm(Sayi((string?)pageFormat.Attribute("leftMargin")) ?? Cm2Pt(sonuc.SolKenar)),
                SagKenar = Pt2Cm(Sayi((string?)pageFormat.Attribute("rightMargin")) ?? Cm2Pt(sonuc.SagKenar)),
                UstKenar = Pt2Cm(Sayi((string?)pageFormat.Attribute("topMargin")) ?? Cm2Pt(sonuc.UstKenar)),
                AltKenar = Pt2Cm(Sayi((string?)pageFormat.Attribute("bottomMargin")) ?? Cm2Pt(sonuc.AltKenar))
            };
        }
        return sonuc;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float accepts "12.5", but "12,5" fails and yields null.
    /// </summary>
    private static double? Sayi(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// 72 pt per inch and 2.54 cm per inch, so 72 pt gives 2.54 cm.
    /// </summary>
    private static double Pt2Cm(double pt) => Math.Round(pt * 2.54 / 72, 2);
    private static double Cm2Pt(double cm) => cm * 72 / 2.54;

    /// <summary>
    /// The font/size vote is per non-whitespace glyph. Each margin is the smallest gap between text
    /// and page edge found on any sampled page.
    /// </summary>
    private static YazimBicimi? Pdf(string yol)
    {
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(yol);
        var yaziSayac = new Dictionary<(string, double), int>();
        double sol = double.MaxValue, sag = double.MaxValue, ust = double.MaxValue, alt = double.MaxValue;
        int sayfaSayisi = 0;
        foreach (var sayfa in pdf.GetPages())
        {
            // Incrementing before the test processes pages 1–5 and stops on the sixth.
            if (++sayfaSayisi > 5) break; // ölçüt ilk sayfalardan çıkarılır
            var harfler = sayfa.Letters;
            if (harfler.Count == 0) continue;
            foreach (var harf in harfler)
            {
                // An empty glyph value yields '\0', which is not whitespace, so it is counted.
                if (char.IsWhiteSpace(harf.Value.FirstOrDefault())) continue;
                var harfYazi = FontAdi(harf.FontName ?? "");
                // Sizes are rounded to the nearest half point: 11.8 gives 12 and 11.3 gives 11.5.
                var harfPunto = Math.Round(harf.PointSize * 2) / 2;
                yaziSayac[(harfYazi, harfPunto)] = yaziSayac.GetValueOrDefault((harfYazi, harfPunto)) + 1;
            }
            // PDF coordinates start at the bottom-left, so the top gap is height minus the highest
            // glyph top. A lone footer page number can therefore make the bottom margin small.
            sol = Math.Min(sol, harfler.Min(h => h.GlyphRectangle.Left));
            sag = Math.Min(sag, sayfa.Width - harfler.Max(h => h.GlyphRectangle.Right));
            ust = Math.Min(ust, sayfa.Height - harfler.Max(h => h.GlyphRectangle.Top));
            alt = Math.Min(alt, harfler.Min(h => h.GlyphRectangle.Bottom));
        }
        // Pages with no counted glyphs, such as scanned images, give null.
        if (yaziSayac.Count == 0) return null;

        var (yazi, punto) = yaziSayac.MaxBy(kv => kv.Value).Key;
        var sonuc = new YazimBicimi { YaziTipi = yazi, Punto = punto };
        if (sol < double.MaxValue)
        {
            sonuc = sonuc with
            {
                SolKenar = Kenar(sol),
                SagKenar = Kenar(sag),
                UstKenar = Kenar(ust),
                AltKenar = Kenar(alt)
            };
        }
        return sonuc;
    }

    /// <summary>Sayfa kenarı (pt → santimetre); baskı payı nedeniyle
    /// 1-5 cm aralığına kırpılır — ham değerler güvenilmezdir.</summary>
    private static double Kenar(double pt) => Math.Clamp(Math.Round(pt * 2.54 / 72, 1), 1, 5);

    /// <summary>PDF yazı tipi adını (ör. "EOOFJI+GaramondPremrPro-MedCapt")
    /// okunur aileye indirger: altküme önekini ve yaygın gömülü
    /// ağırlık/üslup son eklerini ayıklayıp boşluklu hâle getirir.</summary>
    private static string FontAdi(string ham)
    {
        // "TimesNewRomanPSMT" is traced as: no prefix or comma, "PSMT" stripped, then spaced into
        // "Times New Roman".
        var ad = ham;
        var arti = ad.IndexOf('+');
        // A '+' within the first eight characters marks a subset tag, which is dropped along with
        // everything before it.
        if (arti >= 0 && arti <= 7) ad = ad[(arti + 1)..];
        var virgul = ad.IndexOf(',');
        // A comma style suffix, as in "Arial,Bold", is cut off.
        if (virgul > 0) ad = ad[..virgul];
        // Suffixes are tried in list order and each strips at most once. At least four characters
        // must remain, so "Arial-BoldMT" becomes "Arial" via "-BoldMT".
        foreach (var ek in new[] { "PSMT", "PS-BoldMT", "-BoldMT", "-ItalicMT", "-BoldItalicMT", "MT", "-Bold", "-Italic", "-BoldItalic", "-Regular", "Bold", "Italic" })
        {
            if (ad.EndsWith(ek, StringComparison.Ordinal) && ad.Length > ek.Length + 3)
            { ad = ad[..^ek.Length]; }
        }
        // "TimesNewRomanPSMT" gibi yapışık sözcüklerde birleşikleri böl
        var sb = new System.Text.StringBuilder(ad.Length + 4);
        for (var i = 0; i < ad.Length; i++)
        {
            // A space goes only between a lower-case letter and the next upper-case one. Hyphens
            // and digits stay as they are.
            if (i > 0 && char.IsUpper(ad[i]) && char.IsLower(ad[i - 1])) sb.Append(' ');
            sb.Append(ad[i]);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Every DOCX element and attribute lookup, including w:val, is qualified with this namespace;
    /// unqualified names would match nothing.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
}
