/*
 * Lets the user pick one UYAP case summary for a given unit in a modal window, loading the list
 * page by page and filtering it locally. Sec builds the window, shows it modally and returns
 * Secilen once it closes. The Loaded event starts the first fetch, the more button appends the
 * next page, and toggling the closed-cases box starts again from page one. Every fetched page is
 * added to one shared list, and the grid only ever shows a filtered copy of it. Pressing the
 * select button or double-clicking a row sets Secilen and closes the window.
 */
using Oblelor.Core;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Metin;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>Birimi seçili UYAP'ta açık veya kapalı dosyaları liste alanından seçtirir.</summary>
public partial class DosyaSecimPenceresi : Window
{
    /// <summary>
    /// Holds every page fetched so far, in the order it arrived; FiltreyiUygula reads from this
    /// list and never binds it to the grid directly.
    /// </summary>
    private readonly List<DosyaOzeti> _tumu = new();
    private readonly string _birimId;
    private readonly string _birimTuru2;
    private readonly string _birimTuru3;
    /// <summary>
    /// Counts the pages already loaded; the next request asks for page _sayfa + 1, so after two
    /// loads it asks for page 3.
    /// </summary>
    private int _sayfa;
    private int _toplam;
    private const int SayfaBoyu = 50;

    /// <summary>Kullanıcının seçtiği dosya (iptalde null).</summary>
    public DosyaOzeti? Secilen { get; private set; }

    private DosyaSecimPenceresi(string baslik, string birimId, string birimTuru2, string birimTuru3)
    {
        InitializeComponent();
        _birimId = birimId;
        _birimTuru2 = birimTuru2;
        _birimTuru3 = birimTuru3;
        BaslikMetni.Text = baslik;
        AltBaslikMetni.Text = "Listeden bir dosya seçin; çift tıklama da seçer.";
        Loaded += async (_, _) =>
        {
            await YukleAsync(sifirla: true);
        };
    }

    /// <summary>Dosya seçiciyi modal olarak açar; seçilen dosya ya da null döner.</summary>
    public static DosyaOzeti? Sec(Window? sahip, string baslik, string birimId, string birimTuru2, string birimTuru3)
    {
        var pencere = new DosyaSecimPenceresi(baslik, birimId, birimTuru2, birimTuru3) { Owner = sahip };
        pencere.ShowDialog();
        return pencere.Secilen;
    }

    /// <summary>
    /// When sifirla is true, this clears the list and counters before fetching page one; when
    /// false, it adds the next page to what is already loaded.
    /// </summary>
    private async Task YukleAsync(bool sifirla)
    {
        if (sifirla)
        {
            _tumu.Clear();
            _sayfa = 0;
            _toplam = 0;
        }
        DahaFazlaButonu.IsEnabled = false;
        KapaliKutusu.IsEnabled = false; // iki yükleme aynı listeye eklemesin
        DurumMetni.Text = "Dosyalar alınıyor...";
        try
        {
            var saglayici = UyapOturumu.Ornek.CerezSaglayici;
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(saglayici);
            var servis = new UyapDosyaAramaServisi(istemci);
            var hamYol = Path.Combine(UrunKimligi.BelgeKlasoru, "Teshis", "_son_dosya_listesi.json");
            var (liste, toplam) = await servis.DosyalariListeleAsync(
                _birimId, _birimTuru2, _birimTuru3, KapaliKutusu.IsChecked == true, _sayfa + 1, SayfaBoyu, hamYol);
            // The counters move forward only after the call succeeds, so a failed load asks for
            // the same page again next time.
            _sayfa++;
            _toplam = toplam;
            _tumu.AddRange(liste);
            FiltreyiUygula();
            // More stays enabled while fewer rows than the total are loaded and the last page was
            // not empty; for example, 100 of 120 loaded enables it. After a failure it stays
            // disabled.
            DahaFazlaButonu.IsEnabled = _tumu.Count < _toplam && liste.Count > 0;
            DurumMetni.Text = _tumu.Count == 0
                ? "Bu birimde listelenecek dosya yok."
                : $"{_tumu.Count} / {_toplam} dosya yüklendi.";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Liste alınamadı: " + ex.Message;
        }
        finally
        {
            KapaliKutusu.IsEnabled = true;
        }
    }

    /// <summary>
    /// Matches the simplified query against the simplified Gosterim + BirimAdi text; an empty query
    /// shows all rows.
    /// </summary>
    private void FiltreyiUygula()
    {
        var sade = TurkceMetin.SorguyuSadelestir(FiltreKutusu.Text);
        var gosterilen = sade.Length == 0
            ? _tumu.ToList() // aynı liste nesnesi yeniden atanırsa tablo yenilenmez
            : _tumu.Where(d => TurkceMetin.Sadelestir(d.Gosterim + " " + d.BirimAdi).Metin.Contains(sade)).ToList();
        DosyaGrid.ItemsSource = gosterilen;
    }

    private void FiltreKutusu_TextChanged(object sender, TextChangedEventArgs e) => FiltreyiUygula();

    private async void KapaliKutusu_Changed(object sender, RoutedEventArgs e)
    {
        // Before the window is loaded, no reload runs here; the Loaded handler does the first
        // fetch.
        if (IsLoaded) await YukleAsync(sifirla: true); // Liste açık/kapalı anahtarı değiştiyse baştan al.
    }

    private async void DahaFazlaButonu_Click(object sender, RoutedEventArgs e) => await YukleAsync(sifirla: false);

    private void DosyaGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => SecButonu.IsEnabled = DosyaGrid.SelectedItem is DosyaOzeti;

    private void DosyaGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DosyaGrid.SelectedItem is DosyaOzeti) SecButonu_Click(sender, e);
    }

    private void SecButonu_Click(object sender, RoutedEventArgs e)
    {
        Secilen = DosyaGrid.SelectedItem as DosyaOzeti;
        // DialogResult is true only when a row is actually selected.
        DialogResult = Secilen is not null;
        Close();
    }

    private void IptalButonu_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
