using System.Net;
using System.Text.Json;
using Microsoft.Web.WebView2.Wpf;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// UYAP oturum çerezlerinin tek sahibi. Çerezler ya e-imza girişinden (<see cref="EImzaGirisiniAl"/>)
/// ya da UYAP'ın kendi giriş sayfasının açıldığı portal penceresinden (WebView2) gelir; bütün
/// servisler onları <see cref="CerezSaglayici"/> üzerinden alır.
/// </summary>
public sealed class UyapOturumu
{
    /// <summary>
    /// Single process-wide instance; the constructor is private.
    /// </summary>
    public static UyapOturumu Ornek { get; } = new();

    /// <summary>
    /// Guards _cerezler. The list is replaced whole, never changed in place, and is read only as a
    /// copy.
    /// </summary>
    private readonly object _kilit = new();
    private List<(string Ad, string Deger)> _cerezler = new();
    private string? _kullanici;
    private WebView2? _portal;

    private UyapOturumu() => CerezSaglayici = new Saglayici(this);

    /// <summary>Geçerli çerezleri her istekte yeniden veren sağlayıcı; hiçbir zaman null değildir.</summary>
    public IUyapCerezSaglayici CerezSaglayici { get; }

    /// <summary>Giriş başlatıldı mı (portal penceresi açıldı ya da e-imzayla giriş yapıldı)?</summary>
    public bool OturumBaslatildi { get; private set; }

    public async Task<bool> OturumAcikMiAsync()
    {
        using var istemci = await UyapHttpIstemcisi.OlusturAsync(CerezSaglayici);
        return await istemci.OturumAcikMiAsync();
    }

    /// <summary>Giriş yapan avukatın adı; e-imza girişinde bilinir, değilse portaldan sorulur.</summary>
    public async Task<string?> KullaniciAdiAsync()
    {
        // Only a found name is cached. A null result is asked for again on the next call.
        if (_kullanici is not null) return _kullanici;
        try
        {
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(CerezSaglayici);
            using var yanit = await istemci.PostAsync(UyapEndpoints.KimlikBilgisi, new { });
            // The reply may be an array or an object; for an array, the first element is used.
            var kok = yanit.RootElement.ValueKind == JsonValueKind.Array && yanit.RootElement.GetArrayLength() > 0 ? yanit.RootElement[0] : yanit.RootElement;
            var ad = string.Join(" ", new[] { "adi", "soyadi" }.Select(a => kok.TryGetProperty(a, out var d) ? d.ToString() : "")).Trim();
            return _kullanici = ad.Length > 0 ? ad : null;
        }
        catch (Exception)
        {
            // Any failure, including a dropped session, yields null rather than an exception.
            return null;
        }
    }

    /// <summary>E-imza girişinin çerezlerini oturuma alır.</summary>
    public void EImzaGirisiniAl(EImzaGirisSonucu giris)
    {
        lock (_kilit)
            _cerezler = giris.Cerezler.Select(c => (c.Name, c.Value)).ToList();
        _kullanici = $"{giris.Adi} {giris.Soyadi}".Trim();
        OturumBaslatildi = true;
    }

    /// <summary>Çerezlerin o anki kopyası; oturum açılmamışsa null. Portal penceresi açıksa çerezler önce oradan tazelenir.</summary>
    public async Task<IUyapCerezSaglayici?> CerezAnlikGoruntusuAsync(CancellationToken ct)
    {
        // Pulls fresh cookies from an open portal first, so the snapshot is not older than the
        // browser's.
        await PortalCerezleriniAlAsync();
        ct.ThrowIfCancellationRequested();
        lock (_kilit)
            return _cerezler.Count == 0 ? null : new SabitCerezler(_cerezler.ToList());
    }

    /// <summary>UYAP'ın kendi giriş sayfasını bir pencerede açar; orada açılan oturumun çerezleri bu oturumun olur.</summary>
    public void GirisPenceresiniGoster(Window sahip)
    {
        // Only one portal window is kept; a second call brings the open one forward.
        if (_portal is not null && Window.GetWindow(_portal) is { } acik)
        {
            acik.Activate();
            return;
        }
        var tarayici = new WebView2 { Source = new Uri(UyapEndpoints.TabanAdres) };
        // Cookies are taken after each navigation and again on closing, so the ones set by the
        // login page reach the session.
        tarayici.NavigationCompleted += async (_, _) => await PortalCerezleriniAlAsync();
        var pencere = new Window
        {
            Title = "UYAP Avukat Portalı — Giriş", Owner = sahip, Width = 1100, Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = tarayici,
        };
        pencere.Closing += async (_, _) => await PortalCerezleriniAlAsync();
        // Closing drops the window but keeps its cookies.
        pencere.Closed += (_, _) => _portal = null;
        _portal = tarayici;
        // Set when the window opens, before any login has happened.
        OturumBaslatildi = true;
        pencere.Show();
    }

    private async Task PortalCerezleriniAlAsync()
    {
        // Does nothing until WebView2 has initialised its core.
        if (_portal?.CoreWebView2 is not { } cekirdek) return;
        var cerezler = await cekirdek.CookieManager.GetCookiesAsync(UyapEndpoints.TabanAdres);
        // An empty cookie set leaves the existing cookies in place.
        if (cerezler.Count == 0) return;
        lock (_kilit)
            _cerezler = cerezler.Select(c => (c.Name, c.Value)).ToList();
    }

    private IEnumerable<(string Ad, string Deger)> Kopya()
    {
        lock (_kilit)
            return _cerezler.ToList();
    }

    private sealed class Saglayici(UyapOturumu oturum) : IUyapCerezSaglayici
    {
        public Task<IEnumerable<(string Ad, string Deger)>> CerezleriGetirAsync(CancellationToken ct) => Task.FromResult(oturum.Kopya());
    }

    private sealed class SabitCerezler(IReadOnlyList<(string Ad, string Deger)> cerezler) : IUyapCerezSaglayici
    {
        public Task<IEnumerable<(string Ad, string Deger)>> CerezleriGetirAsync(CancellationToken ct) => Task.FromResult<IEnumerable<(string, string)>>(cerezler);
    }
}
