using System.Text.RegularExpressions;

namespace Oblelor.Ictihat;

/// <summary>
/// Ham mevzuat metninde madde sınırlarını bulur, metin içinde arama yapar ve eşleşmeden önizleme üretir.
/// </summary>
public static class MevzuatAyristirici
{
    /// <summary>
    /// Characters shown after the end of the match; a fixed 40 characters are shown before it.
    /// </summary>
    private const int OnizlemeUzunlugu = 150;

    /// <summary>
    /// MADDE / EK MADDE / GEÇİCİ MADDE ile başlayan her yeri madde sınırı kabul eder;
    /// ardından numara gelmeyen tek başına "Madde" sözcüğü madde başlığı sayılmaz.
    /// </summary>
    internal static readonly Regex MaddeDeseni = new(
        @"(?m)^[ \t]*(?:(?<tur>EK|Ek|GEÇİCİ|Geçici)[ \t\r\n]+)?(?:MADDE|Madde)[ \t\r\n]*(?<no>\d+(?:[ \t]*/[ \t]*[A-Za-zÇĞİÖŞÜçğıöşü])?)[ \t]*(?:[-–—.:]|$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Metindeki tüm madde başlıkları; her bir madde o başlıktan sonraki metindir.</summary>
    public static IReadOnlyList<MevzuatMaddesi> MaddeleriBul(string metin)
    {
        if (string.IsNullOrEmpty(metin))
            return Array.Empty<MevzuatMaddesi>();
        // Matches come back in text order, so Bas values ascend; the binary search in
        // MaddeyiKapsayan relies on this.
        var eslesmeler = MaddeDeseni.Matches(metin);
        var sonuc = new List<MevzuatMaddesi>(eslesmeler.Count);
        for (int i = 0; i < eslesmeler.Count; i++)
        {
            var m = eslesmeler[i];
            int bas = m.Index;
            // Each madde runs up to the next heading, and the last one to the end of the text.
            // Text before the first heading belongs to no madde.
            int son = i + 1 < eslesmeler.Count ? eslesmeler[i + 1].Index : metin.Length;
            // tr-TR casing turns "Geçici" into "GEÇİCİ" with a dotted İ, matching the constant
            // MaddeBul compares against. Invariant casing would give "GEÇICI".
            var tur = m.Groups["tur"].Value.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            // Spaces inside the number are removed, so "12 / A" is stored as "12/A".
            var no = Regex.Replace(m.Groups["no"].Value, @"[ \t]", "");
            sonuc.Add(new MevzuatMaddesi(no, tur, KenarBasligi(metin, bas), bas, son));
        }
        return sonuc;
    }

    /// <summary>
    /// Madde başından hemen önceki bölüm başlığı (ALTINCI AYIRIM - Usul, Gerekçe vb.)
    /// kenar başlığı olarak döndürülür; bulunamazsa ya da 120 karakteri aşarsa boş.
    /// </summary>
    private static string KenarBasligi(string metin, int maddeBasi)
    {
        // madde başından önceki en çok 400 karakter satırlara ayrılıp geriye doğru taranır;
        // uzun satırda, noktalamayla biten ilk satırda ya da başlık satırında durulur.
        int baslangic = Math.Max(0, maddeBasi - 400);
        // The slice ends at the start of the heading line, so its last piece is empty and gets
        // skipped.
        string[] satirlar = metin[baslangic..maddeBasi].Split('\n');
        var aday = new List<string>();
        foreach (string ham in satirlar.AsEnumerable().Reverse())
        {
            string s = ham.Replace('\u00A0', ' ').Trim();
            if (s.Length == 0)
                continue;
            // A line over 90 characters is taken as body text and ends the search.
            if (s.Length > 90)
                break;
            // If the nearest non-blank line ends in punctuation, it closes the previous madde's
            // text, so there is no heading.
            if (aday.Count == 0 && ".:;,".Contains(s[^1]))
                break;
            aday.Add(s);
            // A line starting uppercase or with a short list marker is taken as the top of the
            // heading. At most four lines are gathered.
            if (BaslangicSatiriMi(s))
                break;
            if (aday.Count >= 4)
                break;
        }
        // Lines were gathered bottom-up; reversing them restores reading order.
        aday.Reverse();
        var baslik = string.Join(" ", aday).Trim();
        return baslik.Length <= 120 ? baslik : "";
    }

    /// <summary>
    /// The empty check guards satir[0]. KenarBasligi never passes an empty line, because it skips
    /// those first.
    /// </summary>
    private static bool BaslangicSatiriMi(string satir)
    {
        if (satir.Length == 0)
            return true;
        // "BİRİNCİ AYIRIM", "IV. ", "a) " gibi başlıklar
        return Regex.IsMatch(satir, @"^[A-Za-zÇĞİÖŞÜçğıöşü0-9]{1,4}\s*[.)]\s") || char.IsUpper(satir[0]);
    }

    /// <summary>Arama sonuçlarını üretir: eşleşme konumu, içeren madde ve önizleme.</summary>
    public static IReadOnlyList<MevzuatEslesmesi> EslesmeleriBul(
        string metin, string aranan, IReadOnlyList<MevzuatMaddesi> maddeler, int azami = 300)
    {
        if (string.IsNullOrEmpty(metin) || string.IsNullOrWhiteSpace(aranan))
            return Array.Empty<MevzuatEslesmesi>();
        // The search runs on the simplified text. sade.Konumlar maps each simplified index back
        // into metin, so reported positions and previews refer to the original.
        var sade = Core.Metin.TurkceMetin.Sadelestir(metin);
        var sadeAranan = Core.Metin.TurkceMetin.SorguyuSadelestir(aranan);
        // A query that simplifies to nothing returns no results.
        if (sadeAranan.Length == 0)
            return Array.Empty<MevzuatEslesmesi>();
        var konumlar = Core.Metin.TurkceMetin.TumKonumlar(sade.Metin, sadeAranan);
        var sonuc = new List<MevzuatEslesmesi>(Math.Min(konumlar.Count, azami));
        // At most azami hits are kept (300 by default), in the order TumKonumlar returns them.
        foreach (int k in konumlar.Take(azami))
        {
            int bas = sade.Konumlar[k];
            // The original span runs from the first to the last matched character's mapped
            // position, so its length can differ from the query's. The index is clamped to the end
            // of the map.
            int sonIndeks = Math.Min(k + sadeAranan.Length - 1, sade.Konumlar.Length - 1);
            int uzunluk = sade.Konumlar[sonIndeks] - bas + 1;
            sonuc.Add(new MevzuatEslesmesi(bas, uzunluk, MaddeyiKapsayan(maddeler, bas), Onizleme(metin, bas, uzunluk)));
        }
        return sonuc;
    }

    private static MevzuatMaddesi? MaddeyiKapsayan(IReadOnlyList<MevzuatMaddesi> maddeler, int konum)
    {
        // ikili arama: maddeler konuma göre sıralı
        int alt = 0, ust = maddeler.Count - 1;
        // Ranges are half-open [Bas, Son). An empty list, or a position before the first heading,
        // returns null.
        while (alt <= ust)
        {
            int orta = (alt + ust) / 2;
            var m = maddeler[orta];
            if (konum < m.Bas)
                ust = orta - 1;
            else if (konum >= m.Son)
                alt = orta + 1;
            else
                return m;
        }
        return null;
    }

    /// <summary>Madde numarasına göre tam eşleşme; "MADDE 443" → 443, ama 443/A DEĞİL.</summary>
    public static MevzuatMaddesi? MaddeBul(IReadOnlyList<MevzuatMaddesi> maddeler, string istenen)
    {
        // Spaces and the word "madde" are stripped. A leading "ek" or "gecici" then selects the
        // type, and the rest must equal the folded number exactly.
        var temiz = Core.Metin.TurkceMetin.Katlastir(istenen).Replace(" ", "").Replace("madde", "");
        string tur = "";
        if (temiz.StartsWith("ek", StringComparison.Ordinal))
        {
            tur = "EK"; temiz = temiz[2..];
        }
        else if (temiz.StartsWith("gecici", StringComparison.Ordinal))
        {
            tur = "GEÇİCİ"; temiz = temiz[6..];
        }
        // Without a type prefix only plain maddeler match, so "1" never returns GEÇİCİ MADDE 1.
        // When numbers repeat, the earliest one in the text wins.
        return maddeler.FirstOrDefault(m =>
            Core.Metin.TurkceMetin.Katlastir(m.No).Replace(" ", "") == temiz &&
            (tur.Length == 0 ? m.Tur.Length == 0 : m.Tur == tur));
    }

    /// <summary>Eşleşmenin 40 karakter öncesinden OnizlemeUzunlugu karakter sonrasına kadar önizleme metni.</summary>
    private static string Onizleme(string metin, int konum, int uzunluk)
    {
        // Example: konum 100 and uzunluk 5 in a 1000-character text give the range 60..255, with
        // "…" added only at the front.
        int bas = Math.Max(0, konum - 40);
        int bitis = Math.Min(metin.Length, konum + uzunluk + OnizlemeUzunlugu);
        var parca = metin[bas..bitis].Replace('\u00A0', ' ');
        // boşluklar tek boşluğa indirilir; kırpılan uçlar "…" ile gösterilir.
        parca = Regex.Replace(parca, @"\s+", " ").Trim();
        return (bas > 0 ? "…" : "") + parca + (bitis < metin.Length ? "…" : "");
    }
}

/// <summary>
/// Kimi mevzuat metinleri kısa satırlara kırılmış, paragrafları boş satırlarla ayrılmış halde gelir.
/// Bu sınıf metni paragraf bazlı biçimlendirir; kırılmamış metne dokunmaz.
/// </summary>
public static class MevzuatBicimlendirici
{
    /// <summary>
    /// Needs at least two blank lines, that is three newlines; a single blank line stays inside a
    /// paragraph. It only matches "\n", so line endings must be normalised first.
    /// </summary>
    private static readonly Regex ParagrafAyraci = new(@"\n[ \t]*\n[ \t]*\n\s*", RegexOptions.Compiled);
    private static readonly Regex FazlaBosluk = new(@"[ \t]{2,}", RegexOptions.Compiled);

    /// <summary>
    /// Metin en az 500 karakter, en az beş paragraf ayracı ve 20 dolu satır içeriyor,
    /// ortalama satır da 110 karakterden kısaysa kırılmış sayılır.
    /// </summary>
    public static bool KirilmisMi(string metin)
    {
        // Example: 30 non-empty lines of about 60 characters with six separators count as broken.
        // The same text on five long lines does not.
        if (metin.Length < 500)
            return false;
        if (ParagrafAyraci.Matches(metin).Count < 5)
            return false;
        var satirlar = metin.Split('\n').Select(s => s.Replace('\u00A0', ' ').Trim()).Where(s => s.Length > 0).ToList();
        if (satirlar.Count < 20)
            return false;
        return satirlar.Average(s => s.Length) < 110;
    }

    /// <summary>Kırılmış metnin satırlarını paragraf içinde birleştirir; paragraflar çift satır sonuyla ayrılır.</summary>
    public static string Bicimlendir(string ham)
    {
        if (string.IsNullOrEmpty(ham))
            return ham;
        // Normalising comes first because the separator and the splits only know "\n". The
        // normalised text is returned even when it is not broken.
        var duzgun = ham.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ');
        if (!KirilmisMi(duzgun))
            return duzgun;
        var sb = new System.Text.StringBuilder(duzgun.Length);
        foreach (var paragraf in ParagrafAyraci.Split(duzgun))
        {
            // madde başı kendi satırında kalır; üstündeki kenar başlığı ondan önce durur
            var tek = string.Join(" ", paragraf.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => MevzuatAyristirici.MaddeDeseni.IsMatch(s) ? "\n" + s : s));
            // Removing " \n" drops the joining space before a madde start. Trim removes the
            // leading newline when a paragraph begins with a madde.
            tek = FazlaBosluk.Replace(tek, " ").Replace(" \n", "\n").Trim();
            // Whitespace-only paragraphs are skipped so no extra separators appear.
            if (tek.Length == 0)
                continue;
            if (sb.Length > 0)
                sb.Append("\n\n");
            sb.Append(tek);
        }
        return sb.ToString();
    }
}
