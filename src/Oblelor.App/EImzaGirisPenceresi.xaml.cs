/*
 * Signs in to UYAP with a card certificate. When the window loads it reads the certificates from
 * the e-signature client, fills the list, selects the first one and focuses the PIN box. The login
 * button runs the sign-in flow with the selected certificate and PIN, shows progress messages in
 * the status text and hands the result to the shared session. It then records the signed-in name
 * and closes the window with true. If the contract approval code comes back, the user is offered
 * the portal route. The portal button sets PortalPenceresiIstendi and closes the window with
 * false, so the caller reads that flag to choose the next step.
 */
using System.Text.Json;
using System.Windows.Input;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Adalet e-imza uygulamasındaki sertifikayla UYAP'a giriş: sertifika seçilir, PIN yazılır,
/// <see cref="EImzaGirisAkisi"/> çalışır ve oturum çerezleri <see cref="UyapOturumu"/>'na verilir.
/// Portal kullanım sözleşmesi onayı bekliyorsa giriş, UYAP'ın kendi sayfasına yönlendirilir.
/// </summary>
public partial class EImzaGirisPenceresi : Window
{
    /// <summary>
    /// Index-aligned with the combo box items, which are projected from this list in the same
    /// order; SelectedIndex is used to index into it.
    /// </summary>
    private IReadOnlyList<ImzaSertifikasi> _sertifikalar = [];

    /// <summary>Başarılı girişte avukatın adı soyadı.</summary>
    public string? GirisYapan { get; private set; }

    /// <summary>Kullanıcı UYAP'ın kendi giriş sayfasını istedi (ya da sözleşme onayı için gerekti).</summary>
    public bool PortalPenceresiIstendi { get; private set; }

    public EImzaGirisPenceresi()
    {
        InitializeComponent();
        // Certificates are read only once the window is shown, so the status text is visible while
        // the card is being read.
        Loaded += async (_, _) => await SertifikalariYukleAsync();
    }

    private async Task SertifikalariYukleAsync()
    {
        DurumMetni.Text = "Sertifikalar okunuyor...";
        try
        {
            using var eimza = new EImzaIstemcisi();
            _sertifikalar = await eimza.SertifikalarAsync();
            SertifikaKutusu.ItemsSource = _sertifikalar.Select(s => s.Gosterim).ToList();
            // With no certificates the index stays -1, so the login guard rejects every attempt.
            SertifikaKutusu.SelectedIndex = _sertifikalar.Count > 0 ? 0 : -1;
            DurumMetni.Text = _sertifikalar.Count == 0 ? "Kartta sertifika bulunamadı. Kartın takılı olduğundan emin olun." : "";
            PinKutusu.Focus();
        }
        catch (EImzaHatasi ex)
        {
            DurumMetni.Text = ex.Message;
        }
    }

    private void PinKutusu_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && GirisButonu.IsEnabled) GirisButonu_Click(sender, e); // giriş sürerken ikinci kez değil
    }

    private async void GirisButonu_Click(object sender, RoutedEventArgs e)
    {
        // Both a certificate and a non-empty PIN are required before anything is sent.
        if (SertifikaKutusu.SelectedIndex < 0 || PinKutusu.Password.Length == 0)
        {
            DurumMetni.Text = "Sertifika seçip PIN'i yazın.";
            return;
        }
        // Kept disabled until the finally block, so Enter and clicks cannot start a second sign-in
        // meanwhile.
        GirisButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        try
        {
            var giris = await new EImzaGirisAkisi().GirisYapAsync(_sertifikalar[SertifikaKutusu.SelectedIndex].Kimlik,
                PinKutusu.Password, new Progress<string>(m => DurumMetni.Text = m));
            UyapOturumu.Ornek.EImzaGirisiniAl(giris);
            GirisYapan = $"{giris.Adi} {giris.Soyadi}".Trim();
            if (IsVisible) DialogResult = true; // giriş sürerken pencere kapatıldıysa sonuç yazılamaz
        }
        catch (UyapGirisHatasi ex) when (ex.Kod == EImzaGirisAkisi.SozlesmeOnayKodu)
        {
            if (IsVisible && MessageBox.Show(this, ex.Message + "\n\nUYAP'ın giriş sayfası açılsın mı?", "UYAP",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                PortalButonu_Click(sender, e);
        }
        catch (Exception ex) when (ex is UyapGirisHatasi or EImzaHatasi or HttpRequestException or TaskCanceledException or JsonException)
        {
            DurumMetni.Text = ex.Message;
        }
        finally
        {
            // The PIN is cleared after success and after failure alike, so every retry needs it
            // typed again.
            PinKutusu.Clear();
            GirisButonu.IsEnabled = true;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
        }
    }

    private void PortalButonu_Click(object sender, RoutedEventArgs e)
    {
        PortalPenceresiIstendi = true;
        DialogResult = false;
    }
}
