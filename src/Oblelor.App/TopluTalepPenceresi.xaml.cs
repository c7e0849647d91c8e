/*
 * Window that produces e-notification request documents in bulk for the given query results. It
 * reads the smart card's certificates once on opening and takes one optional PIN, then hands every
 * result to TopluTalepAkisi, which works through them while reporting progress. The _iptal token
 * source doubles as the running flag: it exists only during a run, and SecimiDegerlendir enables
 * Start only while it is null. The last run's results are kept in _sonSonuclar so the send window
 * can be opened with them, and nothing is sent to UYAP here.
 */
using System.Windows;
using Oblelor.Core;
using Oblelor.Core.Sorgular;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Seçili sorgu sonuçları için TOPLU e-Tebligat talep evrakı. Kartın PIN'ini
/// bir kez ister; her dosya için: evrak → imza → kayıt ("hazır"). UYAP'a gönderim
/// yapılmaz — gönderim ayrı bir ekranda yapılır.
/// </summary>
public partial class TopluTalepPenceresi : Window
{
    /// <summary>
    /// Results as passed in; both the initial grid rows and the bulk run use this same list.
    /// </summary>
    private readonly IReadOnlyList<SorguSonucu> _sonuclar;
    private CancellationTokenSource? _iptal;
    /// <summary>
    /// Empty until a run finishes, so opening the send window before that passes no rows.
    /// </summary>
    private IReadOnlyList<TopluSonuc> _sonSonuclar = Array.Empty<TopluSonuc>();

    public TopluTalepPenceresi(IReadOnlyList<SorguSonucu> sonuclar)
    {
        InitializeComponent();
        _sonuclar = sonuclar;
        BaslikMetni.Text = $"{sonuclar.Count} dosya için talep evrakı";
        // One placeholder row per result, marked as queued, so the grid shows the whole batch
        // before any work starts; a null debtor becomes an empty string.
        SonucGrid.ItemsSource = sonuclar.Select(s =>
            new TopluSonuc(s.DosyaNo, s.Borclu ?? "", true, "sırada")).ToList();
    }

    /// <summary>Sahibi sabitleyerek göster; açılır açılmaz sertifikaları oku.</summary>
    public static void Goster(Window? sahip, IReadOnlyList<SorguSonucu> sonuclar)
    {
        var p = new TopluTalepPenceresi(sonuclar) { Owner = sahip };
        p.Show();
        // Not awaited: the window is already visible, and the status text reports the outcome;
        // only KartHatasi is caught inside.
        _ = p.SertifikalariYukleAsync();
    }

    private IReadOnlyList<KartSertifikasi> _sertifikalar = Array.Empty<KartSertifikasi>();

    private async Task SertifikalariYukleAsync()
    {
        DurumMetni.Text = "Kart okunuyor...";
        try
        {
            // Card access runs on the thread pool so the window stays responsive; the await
            // resumes on the UI thread before any controls are touched.
            var liste = await Task.Run(() => new KartImzalayici().Sertifikalar());
            _sertifikalar = liste;
            SertifikaKutusu.ItemsSource = _sertifikalar.Select(s => s.Gosterim).ToList();
            if (_sertifikalar.Count > 0) SertifikaKutusu.SelectedIndex = 0;
            DurumMetni.Text = _sertifikalar.Count == 0
                ? "Kart bulunamadı — evraklar yalnızca indirilebilir."
                : $"{_sertifikalar.Count} sertifika bulundu.";
        }
        catch (KartHatasi ex)
        {
            DurumMetni.Text = "Karta erişilemedi — evraklar yalnızca indirilebilir. " + ex.Message;
        }
        finally
        {
            // Runs even when reading fails, because a batch can still start with no certificate,
            // in which case kimlik stays null.
            SecimiDegerlendir();
        }
    }

    private void Secim_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => SecimiDegerlendir();
    private void Pin_Changed(object sender, RoutedEventArgs e) => SecimiDegerlendir();

    private void SecimiDegerlendir()
    {
        // Neither the PIN nor the certificate is checked here; the rule pairing them is enforced
        // only when Start is clicked.
        BaslatButonu.IsEnabled = _iptal == null && _sonuclar.Count > 0;
    }

    private async void YenileButonu_Click(object sender, RoutedEventArgs e) => await SertifikalariYukleAsync();

    private void IptalButonu_Click(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; the token source is disposed in the running handler's
        // finally block.
        _iptal?.Cancel();
        DurumMetni.Text = "Durduruluyor — işlenen dosya tamamlanacak...";
    }

    private string? _kokKlasor;

    private void KlasorButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_kokKlasor != null) EvrakKlasoru.Ac(_kokKlasor);
    }

    private void GonderimButonu_Click(object sender, RoutedEventArgs e)
    {
        GonderimPenceresi.Goster(this, _sonSonuclar);
    }

    private async void BaslatButonu_Click(object sender, RoutedEventArgs e)
    {
        var idx = SertifikaKutusu.SelectedIndex;
        var pin = PinKutusu.Password;
        // A selection of -1 or one out of range, for example with an empty card list, leaves
        // kimlik null.
        byte[]? kimlik = idx >= 0 && idx < _sertifikalar.Count ? _sertifikalar[idx].Kimlik : null;

        // An empty PIN with a certificate is let through; only a PIN without a certificate is
        // rejected.
        if (pin.Length > 0 && kimlik == null)
        {
            MessageBox.Show(this, "PIN girildi ama sertifika seçilmedi.", "Eksik", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _kokKlasor = Path.Combine(UrunKimligi.BelgeKlasoru, "Talepler");
        Directory.CreateDirectory(_kokKlasor);
        _iptal = new CancellationTokenSource();
        BaslatButonu.IsEnabled = false;
        IptalButonu.IsEnabled = true;
        IlerlemeCubugu.Value = 0;

        var ilerleme = new Progress<TopluIlerleme>(p =>
        {
            // Progress<T> posts to the UI thread it was created on. Example: Sira 3 with Toplam 10
            // gives 100 * 2 / 10 = 20; the Toplam check avoids dividing by zero.
            IlerlemeCubugu.Value = p.Toplam == 0 ? 0 : 100.0 * (p.Sira - 1) / p.Toplam;
            DurumMetni.Text = $"[{p.Sira}/{p.Toplam}] {p.DosyaNo} — {p.Adim}";
        });

        try
        {
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            var akis = new TopluTalepAkisi(istemci);
            var sonuc = await akis.YurutAsync(_sonuclar, kimlik, pin, _kokKlasor, ilerleme, _iptal.Token);

            _sonSonuclar = sonuc;
            SonucGrid.ItemsSource = sonuc;
            IlerlemeCubugu.Value = 100;
            var basarili = sonuc.Count(s => s.Basarili);
            // A result counts as ready only if it has a signed file path, and only then can the
            // send window be opened.
            var hazir = sonuc.Count(s => s.ImzaliYol != null);
            DurumMetni.Text = $"Bitti: {basarili}/{sonuc.Count} başarılı, {hazir} imzalı. " +
                              "UYAP'a hiçbir şey gönderilmedi.";
            KlasorButonu.IsEnabled = true;
            GonderimButonu.IsEnabled = hazir > 0;
        }
        catch (OperationCanceledException)
        {
            DurumMetni.Text = "Durduruldu.";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Toplu işlem başarısız.";
            MessageBox.Show(this, "Toplu işlem başarısız: " + ex.Message +
                "\n\nOturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapın.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _iptal?.Dispose();
            // Clearing the field marks the run as over, which SecimiDegerlendir needs in order to
            // re-enable Start.
            _iptal = null;
            IptalButonu.IsEnabled = false;
            SecimiDegerlendir();
        }
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
