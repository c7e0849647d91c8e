using System.Text;
using System.Text.RegularExpressions;

namespace Oblelor.Core.Belgeler;

/// <summary>
/// Düz gelen karar metnini paragraflara böler: satır sonlarını birleştirir, satır ortasında
/// kırılmış cümleleri tek paragrafta toplar. Paragraflar boş satırla ("\n\n") ayrılır.
/// </summary>
public static partial class KararBicimleyici
{
    public static string Duzenle(string hamMetin)
    {
        var paragraflar = new List<string>();
        var paragraf = new StringBuilder();
        var oncekiBaslik = false;

        void Kapat()
        {
            if (paragraf.Length > 0)
                paragraflar.Add(paragraf.ToString());
            paragraf.Clear();
        }

        // CRLF and lone CR are normalized so that one split on '\n' covers every line-ending
        // style. Null input is treated as an empty string.
        foreach (var ham in (hamMetin ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Non-breaking spaces become plain spaces, and runs of spaces or tabs collapse to one.
            var satir = Bosluk().Replace(ham.Replace('\u00A0', ' '), " ").Trim();
            if (satir.Length == 0)
            {
                Kapat();
                continue;
            }

            // Önceki satır bir cümleyi bitirdiyse, başlıksa ya da bu satır kendi başına
            // başlık, madde veya etiket satırıysa yeni paragraf başlar.
            var baslik = BuyukHarfli(satir);
            // A heading line stands alone: it closes the paragraph before it, and through
            // oncekiBaslik it also closes itself before the next line.
            if (paragraf.Length > 0 && (oncekiBaslik || baslik || ".:;!?".Contains(paragraf[^1]) || YeniSatir().IsMatch(satir)))
                Kapat();
            if (paragraf.Length > 0)
                paragraf.Append(' ');
            paragraf.Append(satir);
            oncekiBaslik = baslik;
        }
        Kapat();
        return string.Join("\n\n", paragraflar);
    }

    /// <summary>
    /// The line must have at most 80 characters, at least three letters and no lower-case: "HÜKÜM"
    /// qualifies, "1." does not.
    /// </summary>
    private static bool BuyukHarfli(string satir) =>
        satir.Length <= 80 && satir.Count(char.IsLetter) >= 3 && !satir.Any(char.IsLower);

    [GeneratedRegex(@"[ \t]+")]
    private static partial Regex Bosluk();

    /// <summary>Madde ("1)", "a)", "-") ya da "Etiket:" ile başlayan satırlar.</summary>
    [GeneratedRegex(@"^(\d{1,3}[.)-]\s|[a-zçğıöşü][.)]\s|[-•–]\s|[A-ZÇĞİÖŞÜ][\wçğıöşüÇĞİÖŞÜ .]{1,30}\s*:\s)")]
    private static partial Regex YeniSatir();
}
