using System.Globalization;

namespace Oblelor.Core.Belgeler;

/// <summary>
/// Bir belgenin yazım biçimi: yazı tipi, punto, aralıklar, girinti ve sayfa kenarları (cm).
/// Üslup örneklerinden çıkarılır ya da varsayılan (Times New Roman 12) kullanılır.
/// </summary>
public sealed record YazimBicimi
{
    /// <summary>
    /// One shared instance. With init-only properties, `with` copies it rather than changing it.
    /// </summary>
    public static YazimBicimi Varsayilan { get; } = new();

    /// <summary>
    /// A backing field lets the init setter reject non-positive sizes. An unset Punto stays 12.
    /// </summary>
    private readonly double _punto = 12.0;

    public string YaziTipi { get; init; } = "Times New Roman";

    /// <summary>Gövde puntosu; sıfır ya da eksi verilirse 12 kalır.</summary>
    public double Punto { get => _punto; init => _punto = value > 0 ? value : 12.0; }

    /// <summary>Satır aralığı çarpanı (1.0 tek satır).</summary>
    public double SatirAraligi { get; init; } = 1.15;

    /// <summary>Paragraf sonrası boşluk (pt).</summary>
    public double ParagrafArasi { get; init; } = 6.0;

    /// <summary>İki yana yaslı paragrafların ilk satır girintisi (cm).</summary>
    public double IlkSatirGirintisi { get; init; } = 1.25;

    /// <summary>
    /// DuzMetinCozumleyici justifies body paragraphs when this is true and left-aligns them when it
    /// is false.
    /// </summary>
    public bool IkiYanaYasla { get; init; } = true;

    public double SolKenar { get; init; } = 2.5;
    public double SagKenar { get; init; } = 2.5;
    public double UstKenar { get; init; } = 2.5;
    public double AltKenar { get; init; } = 2.5;

    /// <summary>Biçimin çıkarıldığı belge(ler); varsayılan biçimde boş.</summary>
    public string? Kaynak { get; init; }

    /// <summary>Kullanıcıya gösterilen kısa özet.</summary>
    public string Ozet => string.Format(CultureInfo.GetCultureInfo("tr-TR"),
        "{0} {1:0.#} pt, satır aralığı {2:0.##}, ilk satır girintisi {3:0.##} cm", YaziTipi, Punto, SatirAraligi, IlkSatirGirintisi);
}
