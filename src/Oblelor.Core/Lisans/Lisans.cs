namespace Oblelor.Core.Lisans;

/// <summary>Yayıncının imzaladığı lisans dosyasının alanları.</summary>
public sealed class Lisans
{
    public string Seri { get; set; } = "";
    public string MusteriAdi { get; set; } = "";
    public string Eposta { get; set; } = "";
    public DateTime Baslangic { get; set; }
    public DateTime Bitis { get; set; }
    public List<string> Ozellikler { get; set; } = new();
    /// <summary>Alanların yayıncı anahtarıyla RSA-SHA256 imzası (base64).</summary>
    public string Imza { get; set; } = "";

    /// <summary>
    /// Feature names match case-insensitively, so "Rapor" and "rapor" enable the same feature.
    /// </summary>
    public bool OzellikAcik(string ozellik) => Ozellikler.Contains(ozellik, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Lisansın denetim sonucu: geçerli değilse nedeni <see cref="Hata"/>'dadır.</summary>
public sealed record LisansDurumu(bool Gecerli, Lisans? Lisans, string? Hata)
{
    /// <summary>
    /// Yok carries no error text, which separates "nothing installed" from a rejected license.
    /// </summary>
    public static LisansDurumu Yok { get; } = new(false, null, null);
}
