/*
 * Turns plain text into a BelgeTaslagi by mapping each block from BasitBicim.Ayristir to one or
 * more paragraphs in the order the blocks arrive. Headings become single bold paragraphs, list
 * items become indented paragraphs led by a bullet or a running number, and every other block
 * becomes a body paragraph. Body alignment for list items and other blocks follows the given
 * YazimBicimi.
 */
using Oblelor.Core.Danisma;

namespace Oblelor.Core.Belgeler;

/// <summary>
/// Yapay zekânın ürettiği düz metni (## başlık, madde, **kalın**) verilen biçimde bir
/// <see cref="BelgeTaslagi"/>'na çevirir; ayrıştırma <see cref="BasitBicim"/>'indir.
/// </summary>
public static class DuzMetinCozumleyici
{
    public static BelgeTaslagi Cozumle(string metin, YazimBicimi bicim, string baslik)
    {
        var taslak = new BelgeTaslagi { Baslik = baslik, Bicim = bicim };
        // Body alignment is chosen once: justified when IkiYanaYasla is set, otherwise left.
        // Headings ignore it.
        var govde = bicim.IkiYanaYasla ? ParagrafHizasi.Yasla : ParagrafHizasi.Sol;
        foreach (var blok in BasitBicim.Ayristir(metin))
        {
            switch (blok.Tur)
            {
                case BasitBicim.BlokTuru.Baslik:
                    // Bold markers are stripped and the whole heading becomes one bold part. Level
                    // 1 or lower is centred and deeper levels are left-aligned. A first-line
                    // indent of 0 keeps the style's body indent off headings.
                    taslak.Paragraflar.Add(new Paragraf(new[] { new Parca(BasitBicim.KalinSoy(blok.Metin), Kalin: true) })
                        { Hiza = blok.Seviye <= 1 ? ParagrafHizasi.Orta : ParagrafHizasi.Sol, IlkSatirGirintisi = 0 });
                    break;
                case BasitBicim.BlokTuru.MaddeListesi:
                case BasitBicim.BlokTuru.NumaraliListe:
                    // The counter restarts for each list block, so every numbered list begins at
                    // 1; two items get "1. " and "2. ".
                    var sira = 0;
                    foreach (var madde in blok.Maddeler)
                    {
                        var isaret = blok.Tur == BasitBicim.BlokTuru.NumaraliListe ? $"{++sira}. " : "• ";
                        // The marker is prepended as a plain, non-bold part. A left indent of 1
                        // with a first-line indent of -0.5 pulls the marker line back, giving a
                        // hanging indent.
                        taslak.Paragraflar.Add(new Paragraf(Parcalar(madde).Prepend(new Parca(isaret)))
                            { Hiza = govde, SolGirinti = 1, IlkSatirGirintisi = -0.5 });
                    }
                    break;
                default:
                    // Any other block type becomes a body paragraph that keeps its inline bold
                    // runs.
                    taslak.Paragraflar.Add(new Paragraf(Parcalar(blok.Metin)) { Hiza = govde });
                    break;
            }
        }
        return taslak;
    }

    /// <summary>
    /// Converts BasitBicim's text/bold pieces into Parca records, keeping their order.
    /// </summary>
    private static IEnumerable<Parca> Parcalar(string metin) =>
        BasitBicim.Parcala(metin).Select(p => new Parca(p.Parca, p.Kalin));
}
