namespace Oblelor.Core.Sorgular;

/// <summary>Borçlu için yapılan sorgunun kaynağı. Sayısal değerler son_sorgu.json'da saklandığından sabittir.</summary>
public enum SorguTuru
{
    /// <summary>
    /// Do not renumber or reuse these values, or saved queries would map to the wrong source.
    /// </summary>
    Mernis = 0,
    Sgk = 1,
    Egm = 2,
    Takbis = 3,
    Banka = 4,
}
