namespace Oblelor.Kopru;

using Oblelor.Ictihat;
using Oblelor.Uyap;

/// <summary>Araçların UYAP oturumu, içtihat servisi ve evrak klasörü için ihtiyaç duyduğu arayüz.</summary>
public interface IKopruBaglami
{
    /// <summary>
    /// A null provider means no UYAP login; tools turn it into a reconnect prompt.
    /// </summary>
    Task<IUyapCerezSaglayici?> UyapCerezleriAsync(CancellationToken ct);
    string? UyapKullanicisi { get; }
    Task<IIctihatServisi> IctihatAsync(CancellationToken ct);
    /// <summary>Evrak klasörünün yolu.</summary>
    string EvrakKlasoru { get; }
}
