namespace Oblelor.Core.Dosyalar;

/// <summary>UYAP avukat portalındaki talep grupları (portalın grup kodları).</summary>
public enum TalepGrubu { Haciz = 0, Tebligat = 1, Genel = 2, Harc = 3 }

/// <summary>Bir dosya için istenebilecek talep türü.</summary>
public sealed record TalepTipi(int Kod, string Ad, string KisaAd, decimal Masraf, int PostaMasrafId)
{
    /// <summary>
    /// Only Ad is returned, so string conversion shows the full name instead of every record
    /// member.
    /// </summary>
    public override string ToString() => Ad;
}
