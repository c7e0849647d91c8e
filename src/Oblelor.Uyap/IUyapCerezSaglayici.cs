namespace Oblelor.Uyap;

/// <summary>UYAP oturum çerezlerini veren kaynak (uygulamanın oturumu, köprü ya da e-imza girişi).</summary>
public interface IUyapCerezSaglayici
{
    /// <summary>
    /// Only name and value pairs are returned; domain, path and expiry are not carried.
    /// </summary>
    Task<IEnumerable<(string Ad, string Deger)>> CerezleriGetirAsync(CancellationToken ct);
}
