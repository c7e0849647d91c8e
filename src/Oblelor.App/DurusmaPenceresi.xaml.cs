/*
 * Fetches UYAP hearings between two typed dates and lists them in a modeless window. The
 * quick-range buttons fill both date boxes. The fetch button checks the dates, confirms the
 * session is open, creates an HTTP client for that one query and binds the result to the grid. The
 * _sorguSuruyor flag keeps a second query from starting while one is still running.
 * Double-clicking a row opens the detail window for that hearing.
 */
using System.Globalization;

using Oblelor.Core;
using Oblelor.Core.Dosyalar;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// UYAP'tan tarih aralığındaki duruşmaları getirir ve tabloda gösterir;
/// satıra çift tıklama ayrıntıyı açar.
/// </summary>
public partial class DurusmaPenceresi : Window
{
    /// <summary>
    /// This is true from the start of a query until its finally block, so a click made while the
    /// query is awaited does nothing.
    /// </summary>
    private bool _sorguSuruyor;
    private IReadOnlyList<Durusma> _durusmalar = Array.Empty<Durusma>();
    /// <summary>
    /// Every query passes this path to the service.
    /// </summary>
    private static readonly string HamYanitYolu = Path.Combine(UrunKimligi.VeriKlasoru, "evraklar", "_son_durusma_yaniti.json");

    public DurusmaPenceresi()
    {
        InitializeComponent();
        // By default the range runs from today to seven days later.
        AraligiYaz(DateTime.Today, DateTime.Today.AddDays(7));
        DurumMetni.Text = "Tarih aralığını seçip 'Duruşmaları Getir' düğmesine basın.";
    }

    /// <summary>Pencereyi modeless olarak açar ve öne getirir.</summary>
    public static void Goster(Window sahip)
    {
        var pencere = new DurusmaPenceresi { Owner = sahip };
        pencere.Show();
        pencere.Activate();
    }

    private void AraligiYaz(DateTime baslangic, DateTime bitis)
    {
        // Invariant culture keeps the dots literal, so the text matches the formats TarihOku
        // accepts.
        BaslangicKutusu.Text = baslangic.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        BitisKutusu.Text = bitis.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    private void AralikButonu_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag holds the day count as a string; if it is missing or not a
        // number, the count is 0 and the range is today to today. For example, "30" gives today to
        // today + 30.
        var gun = int.TryParse((sender as FrameworkElement)?.Tag as string, out var sayi) ? sayi : 0;
        AraligiYaz(DateTime.Today, DateTime.Today.AddDays(gun));
    }

    private async void GetirButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_sorguSuruyor) return;
        if (!TarihOku(BaslangicKutusu.Text, out var baslangic)
            || !TarihOku(BitisKutusu.Text, out var bitis))
        {
            MessageBox.Show(this, "Tarihleri gg.aa.yyyy biçiminde yazın (örn. 15.09.2026).",
                "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Equal dates are allowed, which makes a one-day range.
        if (bitis < baslangic)
        {
            MessageBox.Show(this, "Bitiş tarihi başlangıçtan önce olamaz.",
                "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _sorguSuruyor = true;
        GetirButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        try
        {
            DurumMetni.Text = "UYAP oturumu yoklanıyor...";
            // The session is checked before any client is created; returning early still passes
            // through finally.
            if (!await UyapOturumu.Ornek.OturumAcikMiAsync())
            {
                DurumMetni.Text = "UYAP'a bağlı değilsiniz.";
                MessageBox.Show(this, BagliDegilMesaji,
                    "UYAP'a bağlı değil", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DurumMetni.Text = "Duruşmalar sorgulanıyor...";
            var saglayici = UyapOturumu.Ornek.CerezSaglayici;
            // The client is disposed when the try block exits.
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(saglayici);
            var servis = new UyapDurusmaServisi(istemci);
            _durusmalar = await servis.DurusmalariGetirAsync(baslangic, bitis, HamYanitYolu);
            DurusmaGrid.ItemsSource = _durusmalar;
            DurumMetni.Text = _durusmalar.Count == 0
                ? "Bu aralıkta duruşma bulunamadı."
                : $"{_durusmalar.Count} duruşma listelendi. " +
                  "Ayrıntı için satıra çift tıklayın.";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Sorgu başarısız.";
            MessageBox.Show(this, "Duruşmalar alınamadı: " + ex.Message +
                "\n\nOturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapmayı deneyin.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // This reset runs on every exit path, including the not-connected return and
            // exceptions.
            _sorguSuruyor = false;
            GetirButonu.IsEnabled = true;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
        }
    }

    private void DurusmaGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DurusmaGrid.SelectedItem is Durusma durusma)
            DurusmaAyrintiPenceresi.Goster(this, durusma);
    }

    /// <summary>
    /// Accepts day-first dates with dots or slashes, with or without leading zeros, after trimming
    /// whitespace; "5.9.2026" parses, but "2026-09-05" fails.
    /// </summary>
    private static bool TarihOku(string metin, out DateTime tarih) => DateTime.TryParseExact(
        metin.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy" },
        CultureInfo.InvariantCulture, DateTimeStyles.None, out tarih);

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Because it is internal, other classes in the same assembly can show this same message.
    /// </summary>
    internal const string BagliDegilMesaji =
        "UYAP'a bağlı değilsiniz.\n\n" +
        "Duruşma listesi portaldan çekiliyor; önce 'UYAP'a Bağlan' düğmesiyle e-imzanızla " +
        "giriş yapın. Gösterge yeşile döndükten sonra tekrar deneyin.";
}
