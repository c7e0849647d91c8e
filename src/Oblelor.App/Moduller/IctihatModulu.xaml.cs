/*
 * Searches court decisions through the shared search service. The first time the control loads, it
 * fetches the sources, with "tumu" added, and the index warning; a changed source reloads the
 * court groups. Search builds a query from the text, source, court group and years, then runs a
 * filtered search or a semantic search limited to 30 results. Open hands the document window a
 * loader for the decision text. Save fetches the text, builds a decision draft and writes it to
 * the chosen file.
 */
using Oblelor.Belge.Yazicilar;
using Oblelor.Core.Belgeler;
using Oblelor.Core.Moduller;
using Oblelor.Ictihat;

namespace Oblelor.App.Moduller;

/// <summary>
/// İçtihat araması: anlam bazlı arama ya da (mahkeme/yıl süzgeci verilince) süzgeçli arama. Karar belge
/// penceresinde açılır ("Sisteme Ekle" ile dilekçe kaynaklarına girer) ya da şablon biçiminde belgeye kaydedilir.
/// </summary>
public partial class IctihatModulu : UserControl, IModul
{
    public string Ad => "İçtihat";
    public string Aciklama => "Yargıtay, Danıştay, AYM ve emsal karar araması";
    public string Simge => "\uE721";
    public string Grup => "Araştır";
    public int Sira => 20;

    /// <summary>
    /// A single shared entry placed first in every court list; it carries no courts, the same as
    /// the fallback used when nothing is selected.
    /// </summary>
    private static readonly MahkemeGrubu TumMahkemeler = new() { Ad = "Tüm mahkemeler", Mahkemeler = [] };
    /// <summary>
    /// Set only after a successful load, so a failed load is tried again the next time the control
    /// raises Loaded.
    /// </summary>
    private bool _yuklendi;

    public IctihatModulu()
    {
        InitializeComponent();
        Loaded += async (_, _) => await YukleAsync();
    }

    private async Task YukleAsync()
    {
        if (_yuklendi) return;
        try
        {
            var servis = await AramaOrtami.Ornek.ServisAsync();
            // A source key "tumu" returned by the service would replace this label.
            var kaynaklar = new Dictionary<string, string> { ["tumu"] = "Tüm kaynaklar" };
            foreach (var (anahtar, ad) in await servis.KaynaklariGetirAsync()) kaynaklar[anahtar] = ad;
            KaynakKutusu.ItemsSource = kaynaklar.ToList();
            // Selecting a source raises its SelectionChanged, which loads that source's courts.
            KaynakKutusu.SelectedIndex = 0;
            UyariMetni.Text = (await servis.IndeksDurumuGetirAsync()).Uyari;
            _yuklendi = true;
        }
        catch (Exception ex)
        {
            UyariMetni.Text = "Arama servisine ulaşılamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Falls back to "tumu" when no source is selected.
    /// </summary>
    private string Kaynak => KaynakKutusu.SelectedValue as string ?? "tumu";

    private async void KaynakKutusu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The list is assigned even if the fetch fails, leaving only "Tüm mahkemeler" to choose
        // from.
        var gruplar = new List<MahkemeGrubu> { TumMahkemeler };
        try
        {
            var servis = await AramaOrtami.Ornek.ServisAsync();
            foreach (var (kaynak, mahkemeler) in await servis.MahkemeleriGetirAsync(Kaynak))
                gruplar.AddRange(MahkemeGruplayici.Grupla(kaynak, mahkemeler));
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Mahkeme listesi alınamadı: " + ex.Message;
        }
        MahkemeKutusu.ItemsSource = gruplar;
        MahkemeKutusu.SelectedIndex = 0;
    }

    private void AramaKutusu_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) AraButonu_Click(sender, e);
    }

    private async void AraButonu_Click(object sender, RoutedEventArgs e)
    {
        var sorgu = new KararSorgusu
        {
            Sorgu = AramaKutusu.Text.Trim(),
            Kaynak = Kaynak,
            Mahkemeler = (MahkemeKutusu.SelectedItem as MahkemeGrubu)?.Mahkemeler ?? [],
            BaslangicYil = int.TryParse(BaslangicYilKutusu.Text, out var bas) ? bas : null,
            BitisYil = int.TryParse(BitisYilKutusu.Text, out var bit) ? bit : null,
        };
        if (sorgu.BosMu)
        {
            DurumMetni.Text = "Aranacak bir cümle yazın ya da süzgeç seçin.";
            return;
        }
        AraButonu.IsEnabled = false;
        DurumMetni.Text = "Aranıyor...";
        try
        {
            var servis = await AramaOrtami.Ornek.ServisAsync();
            // SuzgecVarMi selects the filtered search; otherwise only the text and source are
            // used, with at most 30 results.
            var sonuclar = sorgu.SuzgecVarMi
                ? await servis.SuzgecliAraAsync(sorgu)
                : await servis.SemantikAraAsync(sorgu.Sorgu, sorgu.Kaynak, 30);
            SonucListesi.ItemsSource = sonuclar;
            DurumMetni.Text = sonuclar.Count == 0 ? "Sonuç bulunamadı." : $"{sonuclar.Count} karar.";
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

    private async Task<string> MetinAsync(KararOzeti karar) =>
        await (await AramaOrtami.Ornek.ServisAsync()).KararGetirAsync(karar.Kaynak, karar.EsasNo, karar.KararNo) ?? "";

    private void AcButonu_Click(object sender, RoutedEventArgs e)
    {
        if (SonucListesi.SelectedItem is KararOzeti karar)
            BelgePenceresi.Goster(Window.GetWindow(this), karar.Kunye, () => MetinAsync(karar));
    }

    private async void KaydetButonu_Click(object sender, RoutedEventArgs e)
    {
        if (SonucListesi.SelectedItem is not KararOzeti karar) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = BelgeYazici.DosyaSuzgeci,
            FileName = $"{karar.Mahkeme} {karar.EsasNo} E {karar.KararNo} K".Replace('/', '-'),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // A null court or date is passed as an empty string in the citation.
            var taslak = KararTaslagi.Kur(new KararTaslagi.Kunye(karar.Kaynak, karar.Mahkeme ?? "", karar.EsasNo, karar.KararNo, karar.Tarih ?? ""),
                await MetinAsync(karar));
            BelgeYazici.Yaz(taslak, dialog.FileName);
            DurumMetni.Text = "Kaydedildi: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Kaydedilemedi: " + ex.Message;
        }
    }
}
