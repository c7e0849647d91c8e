using System;

namespace Oblelor.Uyap;

/// <summary>
/// Türkçe metin yardımcıları.
/// </summary>
internal static class TurkceMetin
{
    /// <summary>Metni büyük harfe çevirir ve Türkçe harfleri sade Latin harflerine indirger.</summary>
    public static string Sadelestir(string? metin) =>
        (metin ?? "").ToUpperInvariant()
            .Replace('ı', 'I').Replace('İ', 'I')
            .Replace('Ş', 'S').Replace('Ğ', 'G').Replace('Ü', 'U').Replace('Ö', 'O').Replace('Ç', 'C')
            .Replace('Ģ', 'S').Replace('Ġ', 'I').Replace('Ì', 'I');
}
