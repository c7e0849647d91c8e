using System.Text.RegularExpressions;

namespace Oblelor.Yapayzeka;

/// <summary>Modelin düz metin isteğine rağmen yazdığı Markdown işaretlerini ayıklar; metin ve satır düzeni kalır.</summary>
public static partial class MarkdownTemizleyici
{
    public static string Temizle(string metin)
    {
        var satirlar = new List<string>();
        foreach (var ham in (metin ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (ham.TrimStart().StartsWith("```", StringComparison.Ordinal))
                continue;
            var satir = Baslik().Replace(ham, "$1");
            satir = Madde().Replace(satir, "$1• ");
            satir = Baglanti().Replace(satir, "$1 ($2)");
            satir = Vurgu().Replace(satir, "$2");
            satirlar.Add(satir.Replace("`", "").TrimEnd());
        }
        return string.Join("\n", satirlar).Trim();
    }

    [GeneratedRegex(@"^\s{0,3}#{1,6}\s+(.*?)\s*#*\s*$")]
    private static partial Regex Baslik();

    [GeneratedRegex(@"^(\s*)[-*+]\s+")]
    private static partial Regex Madde();

    [GeneratedRegex(@"\[([^\]]+)\]\(([^)\s]+)\)")]
    private static partial Regex Baglanti();

    [GeneratedRegex(@"(\*\*|__|\*)(?=\S)(.+?)(?<=\S)\1")]
    private static partial Regex Vurgu();
}
