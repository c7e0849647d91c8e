using System.Text;

namespace Oblelor.Core.Metin;

/// <summary>
/// Türkçe metni aramaya uygun ölçüye getirir: küçük harf, Türkçe harfler sade Latin harflerine
/// indirgenmiş ("İĞŞ" → "igs"). Böylece "gecici" araması "GEÇİCİ" ile eşleşir.
/// </summary>
public static class TurkceMetin
{
    /// <summary>Sadeleştirilmiş metin ve her karakterinin özgün metindeki dizini.</summary>
    public sealed record SadeMetin(string Metin, int[] Konumlar);

    private static char Katla(char c) => c switch
    {
        'I' or 'ı' or 'İ' or 'Î' or 'î' => 'i',
        'Ş' or 'ş' => 's',
        'Ğ' or 'ğ' => 'g',
        'Ü' or 'ü' or 'Û' or 'û' => 'u',
        'Ö' or 'ö' => 'o',
        'Ç' or 'ç' => 'c',
        'Â' or 'â' => 'a',
        _ => char.ToLowerInvariant(c),
    };

    /// <summary>Harf harf katlar; uzunluk değişmez, dizinler özgün metinle aynıdır.</summary>
    public static string Katlastir(string? metin)
    {
        // Null is treated as an empty string.
        var s = new StringBuilder(metin ?? "");
        for (var i = 0; i < s.Length; i++)
            s[i] = Katla(s[i]);
        return s.ToString();
    }

    /// <summary>Katlar ve art arda gelen boşlukları (satır sonları dahil) tek boşluğa indirir;
    /// her sade karakterin özgün metindeki dizini <see cref="SadeMetin.Konumlar"/>'dadır.</summary>
    public static SadeMetin Sadelestir(string? metin)
    {
        metin ??= "";
        var s = new StringBuilder(metin.Length);
        var konumlar = new List<int>(metin.Length);
        for (var i = 0; i < metin.Length; i++)
        {
            // U+0307 is dropped below, so an 'I' followed by a combining dot folds to a single
            // 'i'.
            var c = metin[i];
            if (char.IsWhiteSpace(c))
            {
                // Whitespace right after a kept space is dropped, so "a \n b" becomes "a b".
                // Leading whitespace still yields one space.
                if (s.Length > 0 && s[^1] == ' ')
                    continue;
                c = ' ';
            }
            else if (c == '\u0307') // "i̇" gibi ayrık üst nokta
                continue;
            s.Append(Katla(c));
            // Konumlar grows in step with s, so Konumlar[j] is the original index of simplified
            // character j. For example, "a  b" gives Metin "a b" and Konumlar [0, 1, 3].
            konumlar.Add(i);
        }
        return new SadeMetin(s.ToString(), konumlar.ToArray());
    }

    /// <summary>Arama sorgusunu metinle aynı ölçüye getirir; baştaki ve sondaki boşluklar atılır.</summary>
    public static string SorguyuSadelestir(string? sorgu) => Sadelestir(sorgu).Metin.Trim();

    /// <summary>Arananın metindeki örtüşmeyen tüm başlangıç dizinleri.</summary>
    public static IReadOnlyList<int> TumKonumlar(string metin, string aranan)
    {
        var sonuc = new List<int>();
        // An empty search term returns no hits; otherwise the loop would never advance past index
        // 0.
        if (aranan.Length == 0)
            return sonuc;
        // Ordinal search, so both inputs should already be folded. The search resumes after each
        // match, so "aaaa" with "aa" gives [0, 2], not [0, 1, 2].
        for (var i = metin.IndexOf(aranan, StringComparison.Ordinal); i >= 0;
             i = metin.IndexOf(aranan, i + aranan.Length, StringComparison.Ordinal))
            sonuc.Add(i);
        return sonuc;
    }
}
