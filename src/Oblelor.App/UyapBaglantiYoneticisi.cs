/*
 * Singleton that holds the UYAP session state for the whole app and notifies subscribers through
 * Degisti whenever it is set. GirisBaslat starts either the e-signature login or the portal login.
 * After that, a DispatcherTimer keeps calling YoklaAsync, which asks UyapOturumu whether the
 * session is open and moves between the UyapBaglantiDurumu states. A new connection or a drop is
 * detected as a change from the previous poll's result, and a drop stops the timer. Quota text is
 * fetched through a short-lived HTTP client after each new connection.
 */
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Bagli counts as connected; Dustu is a drop seen after being connected; Sorunlu is set from
/// outside through SorunBildirAsync.
/// </summary>
public enum UyapBaglantiDurumu
{
    BagliDegil,
    Baglaniliyor,
    Bagli,
    Dustu,
    Sorunlu
}

/// <summary>
/// UYAP oturumunun tek sahibi. Hiçbir pencere kendi içinde "bağlı mı" tutmaz:
/// tüm göstergeler bu noktaya abone olur. Bağlı kalma denetimi de burada.
/// </summary>
public sealed class UyapBaglantiYoneticisi
{
    /// <summary>
    /// Because creation is lazy, the timer below is made on whichever thread first reads Ornek, and
    /// a DispatcherTimer ticks on that thread's dispatcher.
    /// </summary>
    private static readonly Lazy<UyapBaglantiYoneticisi> _tekil = new(() => new UyapBaglantiYoneticisi());
    public static UyapBaglantiYoneticisi Ornek => _tekil.Value;

    public event EventHandler? Degisti;

    public UyapBaglantiDurumu Durum { get; private set; } = UyapBaglantiDurumu.BagliDegil;
    public string DurumMetni { get; private set; } = "Bağlı değil";
    public string Aciklama { get; private set; } = "";
    public string KullaniciAdi { get; private set; } = "";
    public string KotaMetni { get; private set; } = "";

    public bool Bagli => Durum == UyapBaglantiDurumu.Bagli;

    private readonly System.Windows.Threading.DispatcherTimer _sayac = new();
    /// <summary>
    /// Set while a poll is awaiting, so timer ticks and direct calls never overlap; an overlapping
    /// call simply returns.
    /// </summary>
    private bool _yoklamaSuruyor;
    /// <summary>
    /// Session state seen by the previous poll, used to tell a new connection or a drop apart from
    /// an unchanged state.
    /// </summary>
    private bool _sonBagliDurumu;
    /// <summary>
    /// Counts consecutive polls that found no session; it drives the back-off interval and is reset
    /// on success or on a new portal login.
    /// </summary>
    private int _basarisizYoklama;

    private UyapBaglantiYoneticisi()
    {
        _sayac.Interval = TimeSpan.FromSeconds(3);
        _sayac.Tick += async (_, _) => await YoklaAsync();
    }

    /// <summary>
    /// E-İmza girişini başlatır: önce EImzaGirisPenceresi açılır. Giriş başarılıysa
    /// oturum bağlı sayılır; kullanıcı portal penceresini isterse UYAP'ın kendi giriş
    /// sayfası açılır ve gösterge yoklamayla güncellenir.
    /// </summary>
    public void GirisBaslat(System.Windows.Window sahip)
    {
        var pencere = new EImzaGirisPenceresi { Owner = sahip };
        if (pencere.ShowDialog() == true)
        {
            KullaniciAdi = pencere.GirisYapan ?? "";
            _sonBagliDurumu = true; // açıkken 45 sn'de bir sessiz sağlık yoklaması
            DurumuAyarla(UyapBaglantiDurumu.Bagli,
                KullaniciAdi.Length > 0 ? "Bağlı — " + KullaniciAdi : "Bağlı",
                "UYAP'a giriş yapıldı: " + KullaniciAdi);
            // A dialog login is taken as connected without polling; the first health check comes
            // only after 45 seconds.
            _sayac.Interval = TimeSpan.FromSeconds(45);
            _sayac.Start();
            _ = KotayiTazeleAsync();
            return;
        }

        // Closing the dialog without asking for the portal leaves the state unchanged.
        if (!pencere.PortalPenceresiIstendi) return;

        UyapOturumu.Ornek.GirisPenceresiniGoster(sahip);
        DurumuAyarla(UyapBaglantiDurumu.Baglaniliyor, "Bağlanılıyor — imza bekleniyor",
            "Portal penceresinde girişi tamamlayın; gösterge kendiliğinden yeşile döner.");
        _basarisizYoklama = 0;
        _sayac.Interval = TimeSpan.FromSeconds(3);
        _sayac.Start();
        // Polls at once instead of waiting for the first 3 s tick.
        _ = YoklaAsync();
    }

    /// <summary>Bir imza/talep başarısız olduğunda: oturumu sorunlu olarak işaretle
    /// ve hemen yokla.</summary>
    public async Task SorunBildirAsync(string mesaj)
    {
        // If a poll is already running, YoklaAsync returns at once and Sorunlu stays until the
        // next poll.
        DurumuAyarla(UyapBaglantiDurumu.Sorunlu, "Oturum sorunlu — yeniden bağlanın", mesaj);
        await YoklaAsync();
    }

    public async Task YoklaAsync()
    {
        if (_yoklamaSuruyor) return;
        _yoklamaSuruyor = true;
        try
        {
            var oturumAcik = await UyapOturumu.Ornek.OturumAcikMiAsync();
            // Example: false before and open now gives a new connection; true before and closed
            // now gives a drop.
            var yeniBaglandi = oturumAcik && !_sonBagliDurumu;
            var dustu = !oturumAcik && _sonBagliDurumu;
            _sonBagliDurumu = oturumAcik;

            if (dustu)
            {
                KotaMetni = "";
                DurumuAyarla(UyapBaglantiDurumu.Dustu, "Oturum düştü — yeniden bağlanın",
                    "UYAP oturumu düştü (başka bir bilgisayardan giriş yapılmış ya da süre dolmuş olabilir). " +
                    "'UYAP'a Bağlan' ile yeniden giriş yapın.");
                // Polling stops after a drop; the timer restarts through GirisBaslat or through a
                // later direct poll that finds the session open.
                _sayac.Stop();
                return;
            }

            if (Durum == UyapBaglantiDurumu.Dustu && !oturumAcik)
                return; // düştü — bunu başka bir şey değiştirene kadar korunmalı

            if (oturumAcik)
            {
                // The user name is fetched only on a new connection when none is recorded, for
                // example after a portal login.
                if (yeniBaglandi && KullaniciAdi.Length == 0)
                    KullaniciAdi = await UyapOturumu.Ornek.KullaniciAdiAsync() ?? "";
                DurumuAyarla(UyapBaglantiDurumu.Bagli,
                    KullaniciAdi.Length > 0 ? "Bağlı — " + KullaniciAdi : "Bağlı", "");
                _basarisizYoklama = 0;
                _sayac.Interval = TimeSpan.FromSeconds(45);
                if (!_sayac.IsEnabled) _sayac.Start();
                // Quota is refreshed only on a new connection, not on every 45 s poll.
                if (yeniBaglandi) await KotayiTazeleAsync();
            }
            else
            {
                KotaMetni = "";
                if (UyapOturumu.Ornek.OturumBaslatildi)
                {
                    DurumuAyarla(UyapBaglantiDurumu.Baglaniliyor, "Bağlanılıyor — imza bekleniyor",
                        "Portal penceresinde girişi tamamlayın.");
                }
                else
                {
                    DurumuAyarla(UyapBaglantiDurumu.BagliDegil, "Bağlı değil", "");
                }
                // Geri çekilmeli yoklama: ilk 20 turda 3 sn, sonra 10 sn, sonra 30 sn
                _basarisizYoklama++;
                // The count is raised before the choice: failures 1 to 19 give 3 s, 20 to 39 give
                // 10 s, and 40 and above give 30 s.
                _sayac.Interval = TimeSpan.FromSeconds(
                    _basarisizYoklama < 20 ? 3 : _basarisizYoklama < 40 ? 10 : 30);
            }
        }
        finally
        {
            _yoklamaSuruyor = false;
        }
    }

    public async Task KotayiTazeleAsync()
    {
        try
        {
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            var bakiye = await new UyapKotaServisi(istemci).BakiyeAsync();
            // The N2 format follows the current culture; a null balance clears the text.
            KotaMetni = bakiye is { } b ? $"Sorgu bakiyesi: ₺{b:N2}" : "";
        }
        catch (Exception)
        {
            // Any failure, including a dropped session, just hides the quota.
            KotaMetni = "";
        }
        // Raised here because setting KotaMetni on its own does not raise Degisti.
        Degisti?.Invoke(this, EventArgs.Empty);
    }

    private void DurumuAyarla(UyapBaglantiDurumu durum, string metin, string aciklama)
    {
        Durum = durum;
        DurumMetni = metin;
        Aciklama = aciklama;
        // Raised after all three properties are set, so subscribers read a consistent state; it
        // also fires when nothing changed, for example on each successful 45 s poll.
        Degisti?.Invoke(this, EventArgs.Empty);
    }
}
