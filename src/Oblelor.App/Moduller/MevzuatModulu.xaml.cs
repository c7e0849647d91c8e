/*
 * Searches legislation from free text and opens the chosen text in a document window. The type
 * list is filled from the shared search service, with an "all types" entry at index 0. That fill
 * runs on load and again before each search until it succeeds. In title scope a search tries
 * candidate queries in turn and stops at the first that returns results; other scopes send the raw
 * text alone. Double-clicking a result fetches its full text and opens it. It then highlights the
 * requested article or, outside title scope, the first match of the search text.
 */
using Oblelor.Core.Moduller;
using Oblelor.Ictihat;

namespace Oblelor.App.Moduller;

/// <summary>
/// Mevzuat araması: serbest metinden aday sorgular (<see cref="MevzuatSorgusu"/>) sırayla denenir,
/// seçilen mevzuat belge penceresinde açılır; madde verilmişse o madde bulunup işaretlenir.
/// </summary>
public partial class MevzuatModulu : UserControl, IModul
{
    public string Ad => "Mevzuat";
    public string Aciklama => "Kanun ve yönetmelik araması, madde bulma";
    public string Simge => "\uE8F1";
    public string Grup => "Araştır";
    public int Sira => 30;

    /// <summary>
    /// Set only after a successful load, so a failed load is retried by the next search.
    /// </summary>
    private bool _turlerYuklendi;

    public MevzuatModulu()
    {
        InitializeComponent();
        // Loaded can fire again when the control is re-added; the flag in TurleriYukleAsync keeps
        // the list from being rebuilt.
        Loaded += async (_, _) => await TurleriYukleAsync();
    }

    /// <summary>Başka bir modülden (ör. kütüphanedeki kanun kartı) arama başlatır.</summary>
    public void DisaridanAra(string ifade)
    {
        AramaKutusu.Text = ifade;
        // The task is not awaited; AraAsync catches its own exceptions and writes them to the
        // status text.
        _ = AraAsync();
    }

    private async Task TurleriYukleAsync()
    {
        if (_turlerYuklendi) return;
        try
        {
            var servis = await AramaOrtami.Ornek.ServisAsync();
            // The leading placeholder is why AraAsync treats SelectedIndex 0 as no type filter and
            // sends an empty string.
            TurKutusu.ItemsSource = new[] { new MevzuatTuru { Ad = "Tüm türler" } }.Concat(await servis.MevzuatTurleriGetirAsync()).ToList();
            TurKutusu.SelectedIndex = 0;
            _turlerYuklendi = true;
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Arama servisine ulaşılamadı: " + ex.Message;
        }
    }

    private void AramaKutusu_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _ = AraAsync();
    }

    private void AraButonu_Click(object sender, RoutedEventArgs e) => _ = AraAsync();

    /// <summary>
    /// Falls back to title scope when nothing is selected or the selected item has no string Tag.
    /// </summary>
    private string Kapsam => (KapsamKutusu.SelectedItem as ComboBoxItem)?.Tag as string ?? MevzuatKapsami.Baslik;

    private async Task AraAsync()
    {
        var ifade = AramaKutusu.Text.Trim();
        // Blank or whitespace-only input does nothing.
        if (ifade.Length == 0) return;
        // The button stays disabled while the search runs, and the finally block re-enables it
        // even on failure.
        AraButonu.IsEnabled = false;
        DurumMetni.Text = "Aranıyor...";
        try
        {
            await TurleriYukleAsync();
            var servis = await AramaOrtami.Ornek.ServisAsync();
            var tur = TurKutusu.SelectedIndex > 0 ? ((MevzuatTuru)TurKutusu.SelectedItem).Ad : "";
            var adaylar = Kapsam == MevzuatKapsami.Baslik ? MevzuatSorgusu.Adaylar(ifade) : [ifade];
            IReadOnlyList<MevzuatOzeti> sonuclar = [];
            var kullanilan = ifade;
            // Each candidate is queried with a limit of 50. If every candidate returns nothing,
            // the list from the last attempt is shown and the message names the original input,
            // not the last candidate.
            foreach (var aday in adaylar)
            {
                sonuclar = await servis.MevzuatAraAsync(aday, 50, Kapsam, tur);
                kullanilan = aday;
                if (sonuclar.Count > 0) break;
            }
            SonucListesi.ItemsSource = sonuclar;
            DurumMetni.Text = sonuclar.Count == 0 ? $"'{ifade}' için mevzuat bulunamadı." : $"'{kullanilan}' için {sonuclar.Count} sonuç.";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Arama başarısız: " + ex.Message;
        }
        finally
        {
            AraButonu.IsEnabled = true;
        }
    }

    private async void SonucListesi_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SonucListesi.SelectedItem is not MevzuatOzeti secili) return;
        try
        {
            var metin = await (await AramaOrtami.Ornek.ServisAsync()).MevzuatGetirAsync(secili.DosyaYolu);
            var kunye = $"{secili.Baslik} ({secili.Numara})";
            // The window is shown first, and highlighting is applied to it afterwards.
            var pencere = BelgePenceresi.Goster(Window.GetWindow(this), kunye, () => Task.FromResult(metin));
            var maddeler = MevzuatAyristirici.MaddeleriBul(metin);
            var istenen = MaddeKutusu.Text.Trim();
            // A requested article takes precedence over highlighting a search-text match.
            if (istenen.Length > 0)
            {
                var madde = MevzuatAyristirici.MaddeBul(maddeler, istenen);
                if (madde is not null) pencere.BelgeMetni.Vurgula(madde.Bas, madde.Son - madde.Bas);
                DurumMetni.Text = madde is null ? $"'{istenen}' maddesi bu metinde bulunamadı." : madde.Etiket;
            }
            else if (Kapsam != MevzuatKapsami.Baslik
                     && MevzuatAyristirici.EslesmeleriBul(metin, AramaKutusu.Text, maddeler, 1) is [var ilk])
            {
                // Reached only outside title scope, and only when the search for at most one match
                // returned exactly one, which the list pattern requires.
                pencere.BelgeMetni.Vurgula(ilk.Bas, ilk.Uzunluk);
                DurumMetni.Text = ilk.Madde?.Etiket ?? "";
            }
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Metin alınamadı: " + ex.Message;
        }
    }
}
