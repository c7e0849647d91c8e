/*
 * A modal settings window that edits an in-memory copy of the application settings. It covers the
 * AI provider (key, model, base address), the update source, the search service address, the
 * license and the OCR status. Each provider switch first writes the on-screen fields back into
 * that copy, then loads the new provider's fields, so unsaved edits for several providers survive
 * until Kaydet persists them. The test and model-list buttons build a provider from a copy
 * carrying the selected source, without saving. Applying an update saves first.
 */
#pragma warning disable CS1591
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core.Ayarlar;

namespace Oblelor.App;

/// <summary>PELREVIK Asistan ayarları — AI sağlayıcısı, güncelleme, arama servisi, lisans, sürüm, OCR durumu.</summary>
public partial class AyarlarPenceresi : Window
{
    /// <summary>
    /// Replaced through `with` expressions on every edit, and nothing reaches storage until Kaydet
    /// calls its own Kaydet.
    /// </summary>
    private UygulamaAyarlari _ayarlar = UygulamaAyarlari.Yukle();
    /// <summary>
    /// Stays true until the constructor finishes, so the SelectionChanged raised by setting
    /// SelectedIndex below does not copy still-empty boxes into the settings.
    /// </summary>
    private bool _yukleniyor = true;
    /// <summary>
    /// Remembers whose fields are on screen. By the time SelectionChanged runs, SelectedItem
    /// already points at the new provider, so the current selection cannot be used to save the old
    /// provider's fields.
    /// </summary>
    private YapayzekaKaynagi? _gosterilen; // ekranda ayarları yüklenen sağlayıcı

    public AyarlarPenceresi(AyarlarSekmesi sekme)
    {
        InitializeComponent();
        // The list follows the enum's value order, and SelectedIndex is set by casting the enum
        // value, so each provider's list position must equal its numeric value.
        SaglayiciSecimi.ItemsSource = System.Enum.GetValues<YapayzekaKaynagi>()
            .Select(k => new SaglayiciSecenegi(k, YapayzekaSaglayicilari.Etiket(k)))
            .ToList();
        SaglayiciSecimi.SelectedIndex = (int)_ayarlar.Yapayzeka;
        GuncellemeKaynagiKutusu.Text = _ayarlar.GuncellemeKaynagi ?? "";
        AcilistaDenetleKutusu.IsChecked = _ayarlar.AcilistaGuncellemeDenetle;
        AramaAdresiKutusu.Text = _ayarlar.AramaServisiAdresi ?? "";
        SurumMetni.Text = "PELREVIK Asistan v" + UygulamaSurumu.Metin;
        // Only the availability flag and the detail text are shown; the middle element is
        // discarded.
        var (kullanilabilir, _, ayrinti) = Oblelor.Belge.BelgeOkuyucu.OcrDurumu();
        OcrDurumuMetni.Text = (kullanilabilir ? "✓ " : "⚠ ") + ayrinti;
        LisansiGoster();
        // The numeric value of the requested tab enum selects the tab index.
        Sekmeler.SelectedIndex = (int)sekme;
        _yukleniyor = false;
        // Called explicitly because the selection change during construction was ignored by the
        // flag.
        SaglayiciAlanlariniYukle();
    }

    public static void Goster(Window sahip, AyarlarSekmesi sekme = AyarlarSekmesi.Yapayzeka)
        => new AyarlarPenceresi(sekme) { Owner = sahip }.ShowDialog();

    /// <summary>
    /// Falls back to Otomatik when nothing is selected.
    /// </summary>
    private YapayzekaKaynagi SeciliKaynak
        => (SaglayiciSecimi.SelectedItem as SaglayiciSecenegi)?.Kaynak ?? YapayzekaKaynagi.Otomatik;

    private void SaglayiciSecimi_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_yukleniyor) return;
        // The order matters: loading first would overwrite the boxes before the previous
        // provider's values were kept.
        SaglayiciAlanlariniBellegeAl();
        SaglayiciAlanlariniYukle();
    }

    /// <summary>Ekranda gösterilen sağlayıcının alanlarını geçici ayarlara alır (kaydetmeden de kaybolmaz).</summary>
    private void SaglayiciAlanlariniBellegeAl()
    {
        // Otomatik and ClaudeCode have no key, model or base address on this form, so nothing is
        // stored for them.
        if (_gosterilen is null or YapayzekaKaynagi.Otomatik or YapayzekaKaynagi.ClaudeCode) return;
        var kaynak = _gosterilen.Value;
        var mevcut = _ayarlar.Saglayici(kaynak);
        // Anahtar kutusu boşsa mevcut anahtar korunur; yazıldıysa yeni anahtar şifrelenir.
        var anahtar = AnahtarKutusu.Password.Length > 0
            ? GizliDeger.Koru(AnahtarKutusu.Password)
            : mevcut.AnahtarKorumali;
        // Blank model or base address is stored as null rather than an empty string.
        var model = ModelKutusu.Text.Trim();
        var taban = TabanAdresKutusu.Text.Trim();
        // `with` keeps every other field of this provider's setting unchanged.
        _ayarlar = _ayarlar.SaglayiciIle(kaynak, mevcut with
        {
            AnahtarKorumali = anahtar,
            Model = model.Length > 0 ? model : null,
            TabanAdres = taban.Length > 0 ? taban : null,
        });
    }

    private void SaglayiciAlanlariniYukle()
    {
        var kaynak = SeciliKaynak;
        _gosterilen = kaynak;
        var ayar = _ayarlar.Saglayici(kaynak);
        // Only these four providers take a key and model; only Ozel also shows the base address.
        var anahtarli = kaynak is YapayzekaKaynagi.Anthropic or YapayzekaKaynagi.OpenAi or YapayzekaKaynagi.Google or YapayzekaKaynagi.Ozel;
        AnahtarAlani.Visibility = anahtarli ? Visibility.Visible : Visibility.Collapsed;
        TabanAdresAlani.Visibility = kaynak == YapayzekaKaynagi.Ozel ? Visibility.Visible : Visibility.Collapsed;
        ModelKutusu.IsEnabled = anahtarli;

        // The stored key is never shown back; the box is always cleared and the status text only
        // says whether one exists.
        AnahtarKutusu.Password = "";
        AnahtarDurumu.Text = ayar.AnahtarKorumali is null
            ? "Kayıtlı anahtar yok — yazıp Kaydet'e basın."
            : "Kayıtlı bir anahtar var; değiştirmek için yenisini yazın.";
        AnahtarEtiketi.Text = kaynak == YapayzekaKaynagi.Ozel ? "API anahtarı (yerel sunucularda boş bırakılabilir)" : "API anahtarı";
        ModelKutusu.Text = ayar.Model ?? "";
        TabanAdresKutusu.Text = ayar.TabanAdres ?? "";
        ModelIpucu.Text = kaynak switch
        {
            YapayzekaKaynagi.Anthropic => "Örnek: claude-sonnet-5 (varsayılan), claude-opus-5. Anahtar: console.anthropic.com",
            YapayzekaKaynagi.OpenAi => "Boş bırakılırsa hesabınıza açık en yeni GPT modeli seçilir (ör. gpt-5). Anahtar: platform.openai.com",
            YapayzekaKaynagi.Google => "Boş bırakılırsa en yeni Pro model denenir; ücretsiz katmanda Pro kotası olmadığından kendiliğinden Flash'a düşer. Anahtar: aistudio.google.com",
            YapayzekaKaynagi.Ozel => "Ollama için adres http://localhost:11434/v1, model ör. llama3.1; OpenRouter için https://openrouter.ai/api/v1.",
            YapayzekaKaynagi.ClaudeCode => "Bu bilgisayarda kurulu Claude Code oturumunu kullanır; anahtar gerekmez.",
            _ => "Anahtarı girilmiş ilk sağlayıcı kullanılır; hiçbiri yoksa Claude Code.",
        };
        SinamaSonucu.Text = "";
    }

    /// <summary>
    /// Clears the key only in the in-memory settings. A later provider switch keeps it null,
    /// because an empty password box keeps the current value.
    /// </summary>
    private void AnahtarSilButonu_Click(object sender, RoutedEventArgs e)
    {
        var kaynak = SeciliKaynak;
        var ayar = _ayarlar.Saglayici(kaynak);
        _ayarlar = _ayarlar.SaglayiciIle(kaynak, ayar with { AnahtarKorumali = null });
        AnahtarKutusu.Password = "";
        AnahtarDurumu.Text = "Anahtar kaldırıldı (Kaydet ile kalıcı olur).";
    }

    private async void ModelListeButonu_Click(object sender, RoutedEventArgs e)
    {
        // Copies the typed fields first, so a key or model not yet saved is used when building the
        // provider.
        SaglayiciAlanlariniBellegeAl();
        // Only HTTP-based providers can list models; any other result gets a message and the
        // button stays enabled.
        if (YapayzekaSaglayicilari.Olustur(_ayarlar with { Yapayzeka = SeciliKaynak }) is not Oblelor.Yapayzeka.HttpYapayzekaSaglayici saglayici)
        {
            SinamaSonucu.Text = "Bu sağlayıcı için model listesi yok.";
            return;
        }
        ModelListeButonu.IsEnabled = false;
        SinamaSonucu.Text = "Modeller alınıyor…";
        try
        {
            var modeller = await saglayici.OnerilenSiraylaModellerAsync();
            var yazilan = ModelKutusu.Text; // liste doldurulunca yazılan modelin yerine bir öğe seçilmesin
            ModelKutusu.ItemsSource = modeller;
            // No item is selected, so the box keeps free text; the saved text is restored on the
            // next line.
            ModelKutusu.SelectedIndex = -1;
            ModelKutusu.Text = yazilan;
            SinamaSonucu.Text = modeller.Count == 0
                ? "Sağlayıcı model listesi döndürmedi."
                : $"{modeller.Count} model listelendi (önerilen sırada: ilk öğe boş bırakınca denenecek olan); seçebilir ya da boş bırakabilirsiniz.";
        }
        catch (Exception ex) { SinamaSonucu.Text = "Modeller alınamadı: " + ex.Message; }
        finally { ModelListeButonu.IsEnabled = true; }
    }

    private async void SinaButonu_Click(object sender, RoutedEventArgs e)
    {
        SaglayiciAlanlariniBellegeAl();
        // The copy only changes the selected source for this test and leaves _ayarlar as it was.
        var ayarlar = _ayarlar with { Yapayzeka = SeciliKaynak };
        var saglayici = YapayzekaSaglayicilari.Olustur(ayarlar);
        if (!saglayici.Kullanilabilir)
        {
            SinamaSonucu.Text = saglayici.KullanilamamaNedeni;
            return;
        }
        SinaButonu.IsEnabled = false;
        SinamaSonucu.Text = "Sınanıyor…";
        try
        {
            var yanit = await saglayici.UretAsync("Yalnızca 'HAZIR' yaz.");
            var http = saglayici as Oblelor.Yapayzeka.HttpYapayzekaSaglayici;
            // Long replies are cut to 40 characters: a 50-character reply shows its first 40 plus
            // an ellipsis. The model name appears only for HTTP providers.
            SinamaSonucu.Text = "Bağlantı başarılı" + (http is null ? "" : $" (model: {http.KullanilanModel})") + " — yanıt: " + (yanit.Length > 40 ? yanit[..40] + "…" : yanit);
        }
        catch (Exception ex) { SinamaSonucu.Text = "Başarısız: " + ex.Message; }
        finally { SinaButonu.IsEnabled = true; }
    }

    // — Lisans —
    private void LisansiGoster()
    {
        var durum = LisansYoneticisi.Durum;
        // Three states: no license, a valid license, or a license present but invalid.
        LisansBaslik.Text = durum.Lisans is null ? "Serbest sürüm"
            : (durum.Gecerli ? "Lisanslı sürüm" : "Lisans geçersiz");
        LisansAyrinti.Text = durum.Lisans is { } l
            ? $"{l.MusteriAdi} <{l.Eposta}> · Seri {l.Seri}\n{l.Baslangic:dd.MM.yyyy} – {l.Bitis:dd.MM.yyyy} · Özellikler: {string.Join(", ", l.Ozellikler)}"
              + (durum.Hata is null ? "" : "\n" + durum.Hata)
            : "Lisans dosyası yüklü değil. Yalnızca içtihat ve mevzuat araması açık.";
        LisansKaldirButonu.IsEnabled = durum.Lisans is not null;
    }

    private void LisansYukleButonu_Click(object sender, RoutedEventArgs e)
    {
        var p = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Lisans dosyası",
            Filter = "Lisans dosyası (*.lisans)|*.lisans|JSON lisans (*.json)|*.json|Tüm dosyalar (*.*)|*.*",
        };
        if (p.ShowDialog(this) != true) return;
        // The view is refreshed whatever the outcome, and the returned state decides which message
        // box appears.
        var durum = LisansYoneticisi.Kur(p.FileName);
        LisansiGoster();
        if (durum.Gecerli)
            System.Windows.MessageBox.Show(this, $"Lisans kuruldu: {durum.Lisans!.MusteriAdi}, {durum.Lisans.Bitis:dd.MM.yyyy} tarihine kadar.", "Lisans", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            System.Windows.MessageBox.Show(this, "Lisans kabul edilmedi: " + durum.Hata, "Lisans", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void LisansKaldirButonu_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(this, "Lisans kaldırılsın mı? Program serbest sürüme döner.", "Lisans", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        LisansYoneticisi.Kaldir();
        LisansiGoster();
    }

    // — Güncelleme —
    private Velopack.UpdateInfo? _bekleyenGuncelleme;

    /// <summary>
    /// Checks using the update-source box as currently typed, even if unsaved. The result's update
    /// info is stored in _bekleyenGuncelleme for the install button.
    /// </summary>
    private async void GuncellemeDenetleButonu_Click(object sender, RoutedEventArgs e)
    {
        GuncellemeDenetleButonu.IsEnabled = false;
        GuncellemeDurumu.Text = "Denetleniyor…";
        try
        {
            var sonuc = await GuncellemeYoneticisi.DenetleAsync(_ayarlar with { GuncellemeKaynagi = GuncellemeKaynagiKutusu.Text.Trim() });
            GuncellemeDurumu.Text = sonuc.Mesaj;
            _bekleyenGuncelleme = sonuc.Bilgi;
            GuncelleButonu.IsEnabled = sonuc.GuncellemeVar;
            // Elle yapılan denetimde güncelleme varsa sormadan geçilmesin.
            if (sonuc.GuncellemeVar && sonuc.Bilgi is not null
                && System.Windows.MessageBox.Show(this, sonuc.Mesaj + "\n\nŞimdi indirilip program yeniden başlatılsın mı?", "Güncelleme",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // The handler is async void, so it is not awaited; its own try/catch reports
                // failures in the status text.
                GuncelleButonu_Click(GuncelleButonu, new RoutedEventArgs());
            }
        }
        finally { GuncellemeDenetleButonu.IsEnabled = true; }
    }

    private async void GuncelleButonu_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a check has stored update info.
        if (_bekleyenGuncelleme is null) return;
        GuncelleButonu.IsEnabled = false;
        GuncellemeIlerleme.Visibility = Visibility.Visible;
        try
        {
            // Settings are saved before download and apply, so edits made in this window are not
            // lost when the program restarts.
            Kaydet();
            // Progress<int> is created on the UI thread, so its reports update the bar on that
            // thread.
            await GuncellemeYoneticisi.IndirVeUygulaAsync(_bekleyenGuncelleme, new System.Progress<int>(p => GuncellemeIlerleme.Value = p));
        }
        catch (Exception ex)
        {
            GuncellemeDurumu.Text = "Güncelleme uygulanamadı: " + ex.Message;
            // The button is re-enabled only on failure; after a successful start it stays
            // disabled.
            GuncelleButonu.IsEnabled = true;
        }
        finally { GuncellemeIlerleme.Visibility = Visibility.Collapsed; }
    }

    private void Kaydet()
    {
        SaglayiciAlanlariniBellegeAl(); // görünen sekmedeki alanlar da kaydedilsin
        _ayarlar = _ayarlar with
        {
            Yapayzeka = SeciliKaynak,
            GuncellemeKaynagi = GuncellemeKaynagiKutusu.Text.Trim().Length > 0 ? GuncellemeKaynagiKutusu.Text.Trim() : null,
            AcilistaGuncellemeDenetle = AcilistaDenetleKutusu.IsChecked == true,
            AramaServisiAdresi = AramaAdresiKutusu.Text.Trim().Length > 0 ? AramaAdresiKutusu.Text.Trim() : null,
        };
        _ayarlar.Kaydet();
        YapayzekaSaglayicilari.DegisiklikBildir(); // açık programın eski anahtarla tutulan sağlayıcında kalmaması için
    }

    private void KaydetButonu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Kaydet();
            AnahtarKutusu.Password = "";
            // Reloads the fields so the status reflects the just-saved key.
            SaglayiciAlanlariniYukle(); // kayıtlı anahtar durumunu göster
            DurumMetni.Text = "Ayarlar kaydedildi.";
        }
        catch (System.Exception ex)
        {
            // If saving throws, _ayarlar may already hold the new values in memory even though the
            // file was not written.
            System.Windows.MessageBox.Show(this, "Ayarlar kaydedilemedi: " + ex.Message, "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// ToString returns the label, so the combo box displays Etiket for each provider.
    /// </summary>
    private sealed record SaglayiciSecenegi(YapayzekaKaynagi Kaynak, string Etiket)
    {
        public override string ToString() => Etiket;
    }
}
