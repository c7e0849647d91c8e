/*
 * Parses the lightweight markup of an AI reply into blocks and splits inline text around bold
 * markers, so the report writers can render one reply both as HTML and as document paragraphs.
 * Ayristir reads the text line by line. It keeps one open paragraph buffer and at most one open
 * list, and moves them into the result whenever a blank line, a heading, a list of the other kind
 * or a plain line arrives. Parcala and KalinSoy then work on the text of a single block.
 */
using System.Text.RegularExpressions;

namespace Oblelor.Core.Danisma;

/// <summary>Yapay zekâ yanıtının "en basit" biçimini (## Başlık, • madde, 1. numara, **kalın**) çözümler.</summary>
public static class BasitBicim
{
    /// <summary>
    /// Matches one to four leading hashes followed by whitespace and drops any trailing hashes, so
    /// "## Özet ##" gives level 2 and text "Özet". A line with no space after the hashes is not a
    /// heading.
    /// </summary>
    private static readonly Regex BaslikDeseni = new(@"^(#{1,4})\s+(.+?)\s*#*$");
    private static readonly Regex MaddeDeseni = new(@"^\s*[-*•]\s+(.+)$");
    /// <summary>
    /// Only one- or two-digit numbers followed by "." or ")" count, and the number is not captured,
    /// so the renderers rebuild the numbering.
    /// </summary>
    private static readonly Regex NumaraDeseni = new(@"^\s*\d{1,2}[.)]\s+(.+)$");
    /// <summary>
    /// The match is lazy, so "**a** and **b**" gives two bold runs rather than one spanning both.
    /// An unpaired ** stays in the text.
    /// </summary>
    private static readonly Regex KalinDeseni = new(@"\*\*(.+?)\*\*");

    public enum BlokTuru
    {
        Paragraf,
        Baslik,
        MaddeListesi,
        NumaraliListe,
    }

    public sealed class Blok
    {
        public BlokTuru Tur { get; init; }
        public string Metin { get; init; } = "";
        /// <summary>
        /// The count of leading hashes. It is only meaningful for headings.
        /// </summary>
        public int Seviye { get; init; } = 1;
        public List<string> Maddeler { get; } = new();
    }

    public static IReadOnlyList<Blok> Ayristir(string metin)
    {
        var bloklar = new List<Blok>();
        var paragraf = new System.Text.StringBuilder();
        Blok? liste = null;

        void ParagrafiKapat()
        {
            if (paragraf.Length == 0)
                return;
            bloklar.Add(new Blok { Tur = BlokTuru.Paragraf, Metin = paragraf.ToString().Trim() });
            paragraf.Clear();
        }
        void ListeyiKapat()
        {
            if (liste is not null)
                bloklar.Add(liste);
            liste = null;
        }

        foreach (var ham in metin.Replace("\r\n", "\n").Split('\n'))
        {
            var satir = ham.TrimEnd();
            // A whitespace-only line closes both the open paragraph and the open list, so two
            // lists separated by a blank line become two blocks.
            if (satir.Trim().Length == 0)
            {
                ParagrafiKapat();
                ListeyiKapat();
                continue;
            }

            var baslik = BaslikDeseni.Match(satir);
            if (baslik.Success)
            {
                ParagrafiKapat();
                ListeyiKapat();
                bloklar.Add(new Blok
                {
                    Tur = BlokTuru.Baslik,
                    Metin = baslik.Groups[2].Value,
                    Seviye = baslik.Groups[1].Value.Length,
                });
                continue;
            }

            var madde = MaddeDeseni.Match(satir);
            // The numbered pattern is tried only when the bullet pattern fails, so "- 1. x" is a
            // bullet item.
            var numara = madde.Success ? null : NumaraDeseni.Match(satir);
            if (madde.Success || (numara is not null && numara.Success))
            {
                ParagrafiKapat();
                var tur = madde.Success ? BlokTuru.MaddeListesi : BlokTuru.NumaraliListe;
                // A switch between bullet and numbered items closes the old list and opens a new
                // one.
                if (liste is null || liste.Tur != tur)
                {
                    ListeyiKapat();
                    liste = new Blok { Tur = tur };
                }
                liste.Maddeler.Add((madde.Success ? madde : numara!).Groups[1].Value.Trim());
                continue;
            }

            // Devam satırı (girintili) — son listeye eklenir; değilse düz paragrafa eklenir.
            if (liste is not null && ham.StartsWith("  "))
            {
                // A list is created together with its first item, so whenever liste is set
                // Maddeler is non-empty and [^1] is valid.
                liste.Maddeler[^1] += " " + satir.Trim();
                continue;
            }

            // A plain line ends any open list. Consecutive plain lines are joined with single
            // spaces, so line breaks inside a paragraph are lost.
            ListeyiKapat();
            if (paragraf.Length > 0)
                paragraf.Append(' ');
            paragraf.Append(satir.Trim());
        }
        ParagrafiKapat();
        ListeyiKapat();
        return bloklar;
    }

    public static IReadOnlyList<(string Parca, bool Kalin)> Parcala(string metin)
    {
        var parcalar = new List<(string, bool)>();
        var son = 0;
        foreach (Match m in KalinDeseni.Matches(metin))
        {
            // Text between bold runs is emitted as non-bold. For example, "a **b** c" gives ("a ",
            // false), ("b", true), (" c", false).
            if (m.Index > son)
                parcalar.Add((metin[son..m.Index], false));
            parcalar.Add((m.Groups[1].Value, true));
            son = m.Index + m.Length;
        }
        if (son < metin.Length)
            parcalar.Add((metin[son..], false));
        // Empty input yields a single empty non-bold part, so callers always get at least one
        // part.
        if (parcalar.Count == 0)
            parcalar.Add(("", false));
        return parcalar;
    }

    /// <summary>Kalın işaretlerini kaldırır; düz metin gereken yerlerde (ör. başlıklar) kullanılır.</summary>
    public static string KalinSoy(string metin) => KalinDeseni.Replace(metin, "$1");
}
