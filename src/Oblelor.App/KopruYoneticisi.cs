/*
 * Keeps one shared instance that starts and stops the bridge server. As its IKopruBaglami it
 * supplies the server's tools with the port, running state, UYAP user, documents folder, UYAP
 * cookies and case-law search service. Baslat creates the server only when none exists, and a
 * startup failure is kept in Hata.
 */
using System.Windows;
using Oblelor.Core;
using Oblelor.Ictihat;
using Oblelor.Kopru;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Uygulamanın araçlarını dış istemcilere açan köprü sunucusunu başlatır ve durdurur.
/// </summary>
public sealed class KopruYoneticisi : IKopruBaglami
{
    public static KopruYoneticisi Ornek { get; } = new();
    private KopruSunucusu? _sunucu;
    public string? Hata { get; private set; }

    private KopruYoneticisi()
    {
    }

    public void Baslat()
    {
        if (_sunucu is not null) return;
        try
        {
            _sunucu = new KopruSunucusu(new KopruAraclari(this), UygulamaSurumu.Metin);
            _sunucu.Baslat();
            Hata = null;
        }
        catch (Exception e)
        {
            // A server that was created but failed to start is disposed and cleared, so Calisiyor
            // reports false and a later Baslat can retry.
            Hata = e.Message;
            _sunucu?.Dispose();
            _sunucu = null;
        }
    }

    public void Durdur()
    {
        _sunucu?.Dispose();
        _sunucu = null;
    }

    /// <summary>
    /// Zero means no server is running.
    /// </summary>
    public int Port => _sunucu?.Port ?? 0;
    public bool Calisiyor => _sunucu?.Calisiyor ?? false;
    public string? UyapKullanicisi => UyapBaglantiYoneticisi.Ornek.KullaniciAdi;
    public string EvrakKlasoru { get; } = Path.Combine(UrunKimligi.VeriKlasoru, "evraklar");

    /// <summary>
    /// UYAP oturum çerezlerini ana (UI) iş parçacığında alır; uygulama kapalıysa
    /// ya da UYAP kapısı açık değilse null döner.
    /// </summary>
    public async Task<IUyapCerezSaglayici?> UyapCerezleriAsync(CancellationToken ct)
    {
        var ana = Application.Current?.Dispatcher;
        if (ana is null) return null;
        if (!LisansYoneticisi.Acik("uyap")) return null;
        // InvokeAsync yields a task whose result is the cookie task, so it is awaited twice: first
        // to run the call on the UI thread, then to get the snapshot itself.
        return await await ana.InvokeAsync(() => UyapOturumu.Ornek.CerezAnlikGoruntusuAsync(ct));
    }

    public Task<IIctihatServisi> IctihatAsync(CancellationToken ct) => AramaOrtami.Ornek.ServisAsync(ct);
}
