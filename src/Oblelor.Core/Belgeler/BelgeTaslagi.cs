using System.Text;

namespace Oblelor.Core.Belgeler;

/// <summary>UDF/PDF/DOCX/TXT yazıcılarına verilen, biçimli paragraflardan oluşan belge.</summary>
public sealed class BelgeTaslagi
{
    public string Baslik { get; init; } = "";
    public string AltBilgi { get; init; } = "";
    public YazimBicimi Bicim { get; init; } = YazimBicimi.Varsayilan;
    /// <summary>
    /// The list is get-only: paragraphs are added in place, in print order.
    /// </summary>
    public List<Paragraf> Paragraflar { get; } = new();

    /// <summary>Biçimsiz metin: her paragraf bir satır, sekmeler '\t'.</summary>
    public string DuzMetin
    {
        get
        {
            var s = new StringBuilder();
            foreach (var p in Paragraflar)
                s.AppendLine(string.Concat(p.Parcalar.Select(k => k.Sekme ? "\t" : k.Metin)));
            return s.ToString();
        }
    }
}

public enum ParagrafHizasi { Sol, Orta, Sag, Yasla }

/// <summary>Biçimli metin parçalarından oluşan paragraf. Boş bırakılan değerler belgenin biçiminden gelir.</summary>
public sealed class Paragraf
{
    /// <summary>
    /// Returns a new empty paragraph on every access. It is used as a blank line.
    /// </summary>
    public static Paragraf Bos => new(Array.Empty<Parca>());

    /// <summary>
    /// The parts are copied, so later changes to the source sequence do not reach the paragraph.
    /// </summary>
    public Paragraf(IEnumerable<Parca> parcalar) => Parcalar = parcalar.ToList();

    public IReadOnlyList<Parca> Parcalar { get; }
    public ParagrafHizasi Hiza { get; init; } = ParagrafHizasi.Sol;
    /// <summary>Sol girinti (cm).</summary>
    public double SolGirinti { get; init; }
    /// <summary>İlk satır girintisi (cm); eksi değer asılı girintidir.</summary>
    public double? IlkSatirGirintisi { get; init; }
    /// <summary>Paragraf sonrası boşluk (pt).</summary>
    public double? SonrasiBosluk { get; init; }
    public double? Punto { get; init; }
    /// <summary>Sol sekme durağı (cm).</summary>
    public double? SekmeDuragi { get; init; }
}

/// <summary>Paragraf içinde aynı biçimdeki metin; <see cref="Sek"/> bir sekme karakteridir.</summary>
public sealed record Parca(string Metin, bool Kalin = false, bool Italik = false, bool AltiCizili = false)
{
    public bool Sekme { get; init; }

    /// <summary>
    /// Every tab uses this one instance, and its text is empty.
    /// </summary>
    public static Parca Sek { get; } = new("") { Sekme = true };
}
