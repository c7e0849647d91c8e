/*
 * Signs a UDF document with a certificate read from a smart card and writes the signed copy only
 * after the new signature verifies. Goster shows the window and starts YukleAsync without awaiting
 * it. YukleAsync reads the file into _udf, reports its size, kind and signed state, then loads the
 * card's certificates in the background. SecimiDegerlendir enables signing only when a certificate
 * is selected, a PIN is typed and the file bytes are loaded. Signing extracts the content, signs
 * it on the card and builds the signed package. It then checks the package with UdfImzaDogrulayici
 * and either saves it to the imzali folder or writes diagnostic files.
 */
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// UDF imzalama penceresi. Sertifika okuma ve imzalama kart üzerinden bu pencerede yapılır.
///
/// Sihirbaz akışı: sertifika seçilir + PIN yazılır → imzala → doğrulama raporu
/// gösterilir. İmza doğrulanmadıkça dosyaya hiçbir şey yazılmaz.
///
/// İmzalı kopya aynı dosya adıyla, kaynak dosyanın yanındaki "imzali" klasörüne
/// yazılır, kaynak dosyanın yanına karışmasın diye.
/// </summary>
public partial class ImzalamaPenceresi : Window
{
    /// <summary>
    /// Set only after a verified package has been written to disk, so it stays null if signing
    /// failed, was rejected or never ran, and callers can read it to learn the outcome.
    /// </summary>
    public string? ImzaliDosyaYolu { get; private set; }

    private readonly string _udfYolu;
    /// <summary>
    /// Stays empty until YukleAsync reads the file; SecimiDegerlendir treats length zero as not
    /// loaded, so an unreadable or empty file keeps signing disabled.
    /// </summary>
    private byte[] _udf = Array.Empty<byte>();
    /// <summary>
    /// Kept in the same order as the display strings bound to SertifikaKutusu, so the box's
    /// selected index picks the matching card identity.
    /// </summary>
    private IReadOnlyList<KartSertifikasi> _sertifikalar = Array.Empty<KartSertifikasi>();

    public ImzalamaPenceresi(string udfYolu)
    {
        InitializeComponent();
        _udfYolu = udfYolu;
        EvrakAdi.Text = Path.GetFileName(udfYolu);
    }

    /// <summary>Diyaloğu açar ve sertifikaları okumaya başlar.</summary>
    public static ImzalamaPenceresi Goster(Window? sahip, string udfYolu)
    {
        var pencere = new ImzalamaPenceresi(udfYolu) { Owner = sahip };
        pencere.Show();
        // The task is discarded so loading runs while the window is already visible; read errors
        // are shown in EvrakBilgi and card errors in DurumMetni, not thrown to the caller.
        _ = pencere.YukleAsync();
        return pencere;
    }

    private async Task YukleAsync()
    {
        bool onceden;
        try
        {
            _udf = await File.ReadAllBytesAsync(_udfYolu);
            onceden = UdfPaketi.ImzaliMi(_udf); // bozuk ZIP burada yakalansın; görev beklenmiyor
        }
        catch (Exception e)
        {
            EvrakBilgi.Text = "Evrak okunamadı: " + e.Message;
            // Certificate loading is skipped on this path, so the certificate list stays empty.
            return;
        }

        var tur = UdfPaketi.ZipMi(_udf) ? "ZIP paket" : "düz XML";
        EvrakBilgi.Text = $"{_udf.Length:N0} bayt · {tur}" + (onceden ? " · ZATEN İMZALI" : " · imzasız") + "\n" + _udfYolu;

        if (onceden)
        {
            // An already signed file still goes on to certificate loading; its existing signature
            // is verified and shown first.
            RaporuYaz(UdfImzaDogrulayici.Incele(_udf));
            DurumMetni.Text = "Bu evrak zaten imzalı.";
        }

        await SertifikalariYukleAsync();
    }

    private async Task SertifikalariYukleAsync()
    {
        IlerlemeCubugu.Visibility = Visibility.Visible;
        DurumMetni.Text = "Kart okunuyor...";
        try
        {
            // Kart okuması ana iş parçacığını kilitlemesin.
            var liste = await Task.Run(() => new KartImzalayici().Sertifikalar());
            _sertifikalar = liste;
            SertifikaKutusu.ItemsSource = liste.Select(s => s.Gosterim).ToList();
            // Preselecting the first certificate lets the sign button enable as soon as a PIN is
            // typed.
            if (liste.Count > 0) SertifikaKutusu.SelectedIndex = 0;
            DurumMetni.Text = liste.Count == 0 ? "Kartta sertifika bulunamadı." : $"{liste.Count} sertifika bulundu.";
        }
        catch (Exception e) // KartHatasi dışındakiler de (ör. kütüphane yüklenemedi) gösterilsin
        {
            DurumMetni.Text = "Karta erişilemedi.";
            RaporMetni.Text = e.Message;
        }
        finally
        {
            IlerlemeCubugu.Visibility = Visibility.Hidden;
            // Runs in finally so the button state is recomputed after success and failure alike;
            // the list and the box are replaced together, so a failed reload leaves them in step.
            SecimiDegerlendir();
        }
    }

    private void Secim_Changed(object sender, SelectionChangedEventArgs e) => SecimiDegerlendir();
    private void Pin_Changed(object sender, RoutedEventArgs e) => SecimiDegerlendir();

    private void SecimiDegerlendir()
    {
        ImzalaButonu.IsEnabled = SertifikaKutusu.SelectedIndex >= 0
            && PinKutusu.Password.Length > 0
            && _udf.Length > 0;
    }

    private async void YenileButonu_Click(object sender, RoutedEventArgs e) => await SertifikalariYukleAsync();

    private async void ImzalaButonu_Click(object sender, RoutedEventArgs e)
    {
        var indeks = SertifikaKutusu.SelectedIndex;
        // Guards against an index that does not match _sertifikalar, which would otherwise throw
        // when reading the identity.
        if (indeks < 0 || indeks >= _sertifikalar.Count) return;

        // Disabled for the whole operation so a second click cannot start a parallel signing; the
        // finally block re-enables it through SecimiDegerlendir.
        ImzalaButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        DurumMetni.Text = "İmzalanıyor — kart PIN'i doğrulanıyor...";

        try
        {
            var icerik = UdfPaketi.IcerikCikar(_udf);
            var imzalanacak = icerik;
            // Identity and PIN are read here on the UI thread, before Task.Run, because WPF
            // controls may only be accessed from their own thread.
            var sertifikaKimligi = _sertifikalar[indeks].Kimlik;
            var pin = PinKutusu.Password;

            var imza = await Task.Run(() => new KartImzalayici().Imzala(imzalanacak, sertifikaKimligi, pin));
            // The package is built from the same content bytes that were sent to the card, so the
            // verifier can compare the content digest with the digest inside the signature.
            var imzali = UdfPaketi.ImzaliPaketKur(icerik, imza);

            // Yazmadan önce imzanın bizim içeriğimizle eşleştiğini kendimiz doğruluyoruz.
            var rapor = UdfImzaDogrulayici.Incele(imzali);
            RaporuYaz(rapor);
            // An invalid signature ends the attempt before anything is written next to the source;
            // only the diagnostic files are saved.
            if (!rapor.Gecerli)
            {
                var teshis = TeshisYaz(icerik, imza, imzali);
                DurumMetni.Text = "İmza doğrulanamadı — dosya KAYDEDİLMEDİ." +
                    (teshis is null ? "" : " Teşhis: " + teshis);
                return;
            }

            // For a source at C:\dava\dilekce.udf the copy goes to C:\dava\imzali\dilekce.udf,
            // replacing any earlier signed copy with that name.
            var klasor = Path.Combine(Path.GetDirectoryName(_udfYolu)!, "imzali");
            Directory.CreateDirectory(klasor);
            var ad = Path.GetFileName(_udfYolu);
            var yol = Path.Combine(klasor, ad);
            await File.WriteAllBytesAsync(yol, imzali);

            // Assigned only after the write completes, so a failed write leaves it null.
            ImzaliDosyaYolu = yol;
            DurumMetni.Text = $"İmzalandı: {ad}  ·  {klasor}";
        }
        catch (KartHatasi ex)
        {
            DurumMetni.Text = "İmzalama başarısız.";
            RaporMetni.Text = ex.Message;
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "İmzalama başarısız.";
            RaporMetni.Text = ex.Message;
        }
        finally
        {
            IlerlemeCubugu.Visibility = Visibility.Hidden;
            SecimiDegerlendir();
        }
    }

    /// <summary>
    /// İmza doğrulanamadığında gönderilen içeriği, dönen imzayı ve kurulan paketi
    /// teşhis için belge klasörüne yazar; yazılan klasörü döndürür.
    /// </summary>
    private static string? TeshisYaz(byte[] icerik, byte[] imza, byte[] paket)
    {
        try
        {
            var klasor = Path.Combine(UrunKimligi.BelgeKlasoru, "Teshis", "imza");
            Directory.CreateDirectory(klasor);
            // The second-resolution prefix groups the three files of one attempt; two failures
            // within the same second share names and the later one replaces the earlier files.
            var zaman = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            File.WriteAllBytes(Path.Combine(klasor, zaman + "_gonderilen_icerik.xml"), icerik);
            File.WriteAllBytes(Path.Combine(klasor, zaman + "_donen_imza.sgn"), imza);
            File.WriteAllBytes(Path.Combine(klasor, zaman + "_paket.udf"), paket);
            return klasor;
        }
        catch (IOException) { return null; }   // teşhis yazılamazsa sessiz geç
        catch (UnauthorizedAccessException) { return null; }
    }

    private void RaporuYaz(ImzaRaporu rapor)
    {
        // Builds labelled lines; a missing owner, issuer or signing time is shown as "-", and the
        // time is converted to local time.
        var satirlar = new List<string>
        {
            rapor.Gecerli
                ? "SONUÇ        : İmza geçerli — içerikle birebir uyuşuyor"
                : "SONUÇ        : GEÇERSİZ",
            "İmzalayan    : " + (rapor.Sahip ?? "-"),
            "Sertifika    : " + (rapor.Veren ?? "-"),
            "İmza saati   : " + (rapor.ImzaSaati?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") ?? "-"),
            "Özet         : " + rapor.OzetAlgoritmasi,
            "CAdES-BES    : " + (rapor.CadesBes ? "var (signing-certificate-v2)" : "YOK"),
        };
        // The two digests are listed only when the expected digest is known and differs from the
        // one found in the signature.
        if (rapor.BeklenenOzet is not null && rapor.BeklenenOzet != rapor.BulunanOzet)
        {
            satirlar.Add("");
            satirlar.Add("içerik özeti : " + rapor.BeklenenOzet);
            satirlar.Add("imzadaki özet: " + (rapor.BulunanOzet ?? "-"));
        }
        if (rapor.Sorunlar.Count > 0)
        {
            satirlar.Add("");
            satirlar.Add("SORUNLAR:");
            satirlar.AddRange(rapor.Sorunlar.Select(s => "  • " + s));
        }
        RaporMetni.Text = string.Join("\n", satirlar);
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
