/*
 * Builds a petition or a legal opinion from a subject, a fact narrative and the sources gathered
 * in the shared AramaOrtami.Ornek instance, passing them to BelgeUretici over the AI provider that
 * YapayzekaSaglayicilari creates. The constructor subscribes to the shared environment's events
 * and re-runs the matching refresh through Dispatcher.Invoke, so the source list, the file context
 * and the style label follow changes made in other modules. Style samples and the extracted
 * document format are kept on the shared environment and written to application settings, which is
 * how they come back on the next start. One generation at a time holds a CancellationTokenSource
 * in _iptal; the cancel button and the provider setup both read it. Saving parses the edited
 * result text with the effective format before writing the file.
 */
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core.Moduller;
using Oblelor.Excel;
using Oblelor.Ictihat;
using Oblelor.Yapayzeka;

namespace Oblelor.App.Moduller;

/// <summary>Seçilen içtihatlara dayalı belge (dilekçe/mütalaa) üretici.</summary>
public partial class DilekceModulu : UserControl, IModul
{
    private BelgeUretici? _uretici;
    private IYapayzekaSaglayici? _saglayici;
    /// <summary>
    /// Non-null only while UretButonu_Click awaits a generation; SaglayiciyiKur reads it to keep
    /// the generate button disabled mid-run, and that method's finally block disposes and clears
    /// it.
    /// </summary>
    private CancellationTokenSource? _iptal;

    public string Ad => "Dilekçe / Mütalaa";
    public string Aciklama => "Seçilen içtihada dayalı belge üretimi";
    public string Simge => "\uE70F";
    public string Grup => "Yaz";
    public int Sira => 40;
    public string? LisansOzelligi => "yaz";

    public DilekceModulu()
    {
        InitializeComponent();
        // Runs before any handler can fire, so _saglayici and _uretici are set before the click
        // handlers dereference them with the null-forgiving operator.
        SaglayiciyiKur();
        // Dispatcher.Invoke runs each handler on this control's UI thread, so the handlers can
        // touch controls even when the event is raised from another thread.
        YapayzekaSaglayicilari.Degisti += (_, _) => Dispatcher.Invoke(SaglayiciyiKur);
        KaynaklariYenile();
        AramaOrtami.Ornek.KaynaklarDegisti += (_, _) => Dispatcher.Invoke(KaynaklariYenile);
        AramaOrtami.Ornek.DosyaBaglamiDegisti += (_, _) => Dispatcher.Invoke(DosyaBaglaminiUygula);
        DosyaBaglaminiUygula();
        AramaOrtami.Ornek.UslupDegisti += (_, _) => Dispatcher.Invoke(UslupEtiketiniGuncelle);
        UslupEtiketiniGuncelle();
        // The task is discarded, and read failures are swallowed inside the method, so a failed
        // load at startup shows no message.
        _ = UslupOrnekleriniYukleAsync();
    }

    /// <summary>Ayarlardaki üslup örnek dosyalarını ve belge biçimini bir kez yükler.</summary>
    private async Task UslupOrnekleriniYukleAsync()
    {
        var ortam = AramaOrtami.Ornek;
        // Returns early when samples are already present, for example after a previous instance of
        // this control loaded them, so the same files are not added twice.
        if (ortam.UslupOrnekleri.Count > 0) return;
        var ayar = Oblelor.Core.Ayarlar.UygulamaAyarlari.Yukle();
        // ??= only fills an empty slot: a format already on the environment wins, then the saved
        // one, and the format extracted from the files below applies only if both are null.
        ortam.BelgeBicimi ??= ayar.BelgeBicimi;
        // Saved paths whose files no longer exist are skipped here but stay in the settings.
        var yollar = ayar.UslupOrnekYollari.Where(File.Exists).ToList();
        // The label is refreshed even with no files, so it shows the format just taken from the
        // settings.
        if (yollar.Count == 0) { UslupEtiketiniGuncelle(); return; }
        try
        {
            var sonuc = await HariciBelge.OkuAsync(yollar);
            foreach (var k in sonuc.Eklenenler)
                ortam.UslupOrnekleri.Add(new Kaynak { Kunye = k.Kunye.Replace("Harici belge", "Üslup örneği"), Metin = k.Metin });
            ortam.BelgeBicimi ??= Oblelor.Belge.Yazicilar.YazimBicimiCikarici.Cikar(yollar);
        }
        catch (Exception) { }
        ortam.UslupDegistiBildir();
    }

    /// <summary>Üslup olarak kendi yazılmış belgelerini (ör. önceki dilekçelerin) ekler; belge biçimi de bunlardan çıkarılır.</summary>
    private async void UslupEkleButonu_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Kendi yazdığınız örnek dilekçe/mütalaaları seçin (üslup ve biçim için)",
            Multiselect = true,
            Filter = "Belgeler (*.udf;*.docx;*.pdf;*.rtf;*.odt;*.txt)|*.udf;*.docx;*.pdf;*.rtf;*.odt;*.txt|Tüm dosyalar|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        // Disabled so a second pick cannot start while reading; the finally block re-enables it.
        UslupEkleButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        try
        {
            var ortam = AramaOrtami.Ornek;
            // A Progress<string> created on the UI thread posts its callbacks back to that thread,
            // so the lambda can set DurumMetni directly.
            var sonuc = await HariciBelge.OkuAsync(dialog.FileNames, new Progress<string>(m => DurumMetni.Text = m));
            foreach (var k in sonuc.Eklenenler)
                ortam.UslupOrnekleri.Add(new Kaynak { Kunye = k.Kunye.Replace("Harici belge", "Üslup örneği"), Metin = k.Metin });

            // The format is extracted from the newly picked files only; a null result keeps the
            // previous format instead of clearing it.
            var yeniBicim = Oblelor.Belge.Yazicilar.YazimBicimiCikarici.Cikar(dialog.FileNames);
            if (yeniBicim != null) ortam.BelgeBicimi = yeniBicim;

            // Kaydedilmiş örneklerle birleştir; biçim de kaydedilsin ki sonraki açılışlarda da kullanılsın.
            var ayar = Oblelor.Core.Ayarlar.UygulamaAyarlari.Yukle();
            // Union keeps the saved paths first and appends new ones, e.g. saved [a, b] plus
            // picked [b, c] gives [a, b, c].
            var yollar = ayar.UslupOrnekYollari.Union(dialog.FileNames).Distinct().ToList();
            // If saving fails, the samples still apply for this session but are not reloaded on
            // the next start.
            try
            {
                (ayar with { UslupOrnekYollari = yollar, BelgeBicimi = ortam.BelgeBicimi }).Kaydet();
            }
            catch (Exception) { }

            ortam.UslupDegistiBildir();
            // E.g. 3 read, 1 failed and no format found gives "3 üslup örneği eklendi. 1 belge
            // okunamadı."
            DurumMetni.Text = $"{sonuc.Eklenenler.Count} üslup örneği eklendi"
                + (yeniBicim != null ? "; biçim: " + yeniBicim.Ozet + "." : ".")
                + (sonuc.Hatalar.Count > 0 ? $" {sonuc.Hatalar.Count} belge okunamadı." : "");
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Üslup örneği eklenemedi: " + ex.Message;
        }
        finally
        {
            UslupEkleButonu.IsEnabled = true;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Üslup örneklerini ve belge biçimini temizler (çıkarılan biçim varsayılanlara döner).</summary>
    private void UslupTemizleButonu_Click(object sender, RoutedEventArgs e)
    {
        var ortam = AramaOrtami.Ornek;
        // Only manually added samples are cleared; DosyaUslupOrnekleri is left as it is.
        ortam.UslupOrnekleri.Clear();
        // With BelgeBicimi null, EtkinBicim supplies the format from now on; the status message
        // below names that default.
        ortam.BelgeBicimi = null;
        try
        {
            (Oblelor.Core.Ayarlar.UygulamaAyarlari.Yukle() with
            {
                UslupOrnekYollari = new List<string>(),
                BelgeBicimi = null,
            }).Kaydet();
        }
        catch (Exception) { }
        ortam.UslupDegistiBildir();
        DurumMetni.Text = "Üslup örnekleri kaldırıldı; varsayılan biçim (Times New Roman 12) kullanılacak.";
    }

    private void UslupEtiketiniGuncelle()
    {
        var ortam = AramaOrtami.Ornek;
        // Ozet of EtkinBicim is shown, so the label reflects whichever format will actually be
        // used for saving.
        var bicim = ortam.EtkinBicim.Ozet;
        var kaynaklar = new List<string>();
        if (ortam.DosyaUslupOrnekleri.Count > 0) kaynaklar.Add($"dosyadaki kendi dilekçeniz ({ortam.DosyaUslupOrnekleri.Count})");
        if (ortam.UslupOrnekleri.Count > 0) kaynaklar.Add($"eklediğiniz örnek ({ortam.UslupOrnekleri.Count})");
        // E.g. 2 file samples and none added gives "Üslup: dosyadaki kendi dilekçeniz (2) · biçim:
        // …".
        UslupEtiketi.Text = kaynaklar.Count == 0
            ? "Üslup örneği yok · biçim: " + bicim
            : "Üslup: " + string.Join(" + ", kaynaklar) + " · biçim: " + bicim;
        // Enabled only when the clear button has something to remove; file samples alone do not
        // enable it, because clearing does not touch them.
        UslupTemizleButonu.IsEnabled = ortam.UslupOrnekleri.Count > 0 || ortam.BelgeBicimi != null;
    }

    private void SaglayiciyiKur()
    {
        // Runs at construction and on each provider change; both the provider and the BelgeUretici
        // built on it are replaced.
        _saglayici = YapayzekaSaglayicilari.Olustur();
        _uretici = new BelgeUretici(_saglayici);
        if (!_saglayici.Kullanilabilir)
        {
            DurumMetni.Text = _saglayici.KullanilamamaNedeni;
            UretButonu.IsEnabled = false;
        }
        else
        {
            // If the provider changes during a generation, _iptal is still set and the button
            // stays disabled until that run's finally block decides.
            UretButonu.IsEnabled = _iptal == null;
            DurumMetni.Text = "İçtihat ve Mevzuat modüllerinden eklediğiniz kaynaklar burada listelenir.";
        }
    }

    private void KaynaklariYenile()
    {
        KaynakListesi.ItemsSource = null;
        // ToList takes a snapshot, so the list shows the sources as they were at the last refresh.
        KaynakListesi.ItemsSource = AramaOrtami.Ornek.Kaynaklar.ToList();
    }

    /// <summary>Ana pencere "dosyadan dilekçe" akışıyla getirdiği dosya bağlamını uygular.</summary>
    private void DosyaBaglaminiUygula()
    {
        var ortam = AramaOrtami.Ornek;
        // The button is enabled only once another module has stored an analysis on the shared
        // environment.
        AnaliziGetirButonu.IsEnabled = ortam.DosyaAnalizi.Length > 0;
        if (ortam.DosyaAnalizi.Length > 0)
            DurumMetni.Text = "Dosya analizi hazır. Olay örgüsüne almak için 'Dosya analizini getir'e basın.";
    }

    private void AnaliziGetirButonu_Click(object sender, RoutedEventArgs e)
    {
        var ortam = AramaOrtami.Ornek;
        if (ortam.DosyaAnalizi.Length == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Henüz bir dosya analizi yok. Önce 'Dosya Analizi' modülünde bir dosyayı inceleyin.",
                "Analiz yok", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Asks only when the narrative has non-whitespace text; declining leaves both boxes
        // untouched.
        if (OlayKutusu.Text.Trim().Length > 0
            && MessageBox.Show(Window.GetWindow(this), "Olay örgüsü alanında yazılı bir metin var. Dosya analiziyle değiştirilsin mi?",
                   "Üzerine yazılsın mı?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The file description fills the subject only when the subject is empty.
        if (KonuKutusu.Text.Trim().Length == 0 && ortam.DosyaTanimi.Length > 0)
            KonuKutusu.Text = ortam.DosyaTanimi;

        // Replaces the whole narrative and ends it with the TALEBİM marker; the caret moves after
        // the marker so the user types the request at the end.
        OlayKutusu.Text = ortam.DosyaAnalizi.TrimEnd() + "\n\n--- TALEBİM ---\n";
        OlayKutusu.CaretIndex = OlayKutusu.Text.Length;
        OlayKutusu.Focus();
        DurumMetni.Text = "Dosya analizi aktarıldı. Sona talebinizi yazın.";
    }

    private void DanismadanGetirButonu_Click(object sender, RoutedEventArgs e)
    {
        // A null return means the picker was closed without a choice.
        var sohbet = SohbetSecimPenceresi.Sec(Window.GetWindow(this));
        if (sohbet == null) return;

        if (KonuKutusu.Text.Trim().Length == 0) KonuKutusu.Text = sohbet.Baslik;

        var mevcut = OlayKutusu.Text.TrimEnd();
        var parca = "--- HUKUKİ DANIŞMA SOHBETİ (dilekçeye dayanak olarak kullan; soru-cevap biçimini dilekçeye taşıma) ---\n"
            + sohbet.DuzMetin().TrimEnd();
        // Unlike the analysis import, this appends to existing text; the marker is added only if
        // none exists, so on a second import the caret ends after the chat text.
        OlayKutusu.Text = (mevcut.Length > 0 ? mevcut + "\n\n" : "") + parca
            + (mevcut.Contains("--- TALEBİM ---") ? "" : "\n\n--- TALEBİM ---\n");
        OlayKutusu.CaretIndex = OlayKutusu.Text.Length;
        OlayKutusu.Focus();
        // The question count is the number of messages with KullaniciMi set.
        DurumMetni.Text = $"'{sohbet.Baslik}' sohbeti aktarıldı ({sohbet.Mesajlar.Count(m => m.KullaniciMi)} soru). Sona talebinizi yazın.";
    }

    private void YeniButonu_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Window.GetWindow(this), "Konu, olay örgüsü, kaynak listesi ve üretilen belge temizlenecek. Devam edilsin mi?",
                "Yeni belge", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        KonuKutusu.Clear();
        OlayKutusu.Clear();
        SonucMetni.Clear();
        // Sources live in the shared environment, so this also empties what other modules added.
        AramaOrtami.Ornek.KaynaklariTemizle();
        KopyalaButonu.IsEnabled = KaydetButonu.IsEnabled = false;
        DurumMetni.Text = "Temizlendi. Yeni belge için alanları doldurun.";
    }

    private async void DosyadanEkleButonu_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Kaynak olarak eklenecek belgeleri seçin",
            Multiselect = true,
            Filter = "Desteklenen belgeler|*.pdf;*.docx;*.xlsx;*.udf;*.rtf;*.odt;*.html;*.htm;*.eml;*.txt;*.md;*.csv;*.json;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.gif;*.webp|PDF (*.pdf)|*.pdf|Word (*.docx)|*.docx|Excel (*.xlsx)|*.xlsx|UYAP belgesi (*.udf)|*.udf|Taranmış görüntü (*.jpg;*.png;*.tif)|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.gif;*.webp|E-posta (*.eml)|*.eml|Metin (*.txt;*.md;*.csv)|*.txt;*.md;*.csv|Tüm dosyalar (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        DosyadanEkleButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        var eklenen = 0;
        var hatalar = new List<string>();
        try
        {
            var ilerleme = new Progress<string>(m => DurumMetni.Text = m);
            var sonuc = await HariciBelge.OkuAsync(dialog.FileNames, ilerleme, tasima: true);
            // Sources are added one by one through KaynakEkle, not written to the collection
            // directly.
            foreach (var kaynak in sonuc.Eklenenler) AramaOrtami.Ornek.KaynakEkle(kaynak);
            eklenen = sonuc.Eklenenler.Count;
            hatalar.AddRange(sonuc.Hatalar);
        }
        catch (Exception ex)
        {
            // A failure of the whole read counts as one error, and eklenen stays 0.
            hatalar.Add(ex.Message);
        }
        finally
        {
            DosyadanEkleButonu.IsEnabled = true;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
        }

        DurumMetni.Text = $"{eklenen} belge kaynaklara eklendi." + (hatalar.Count > 0 ? $" {hatalar.Count} belge eklenemedi." : "");
        if (hatalar.Count > 0)
            MessageBox.Show(Window.GetWindow(this), string.Join("\n", hatalar.Take(8)) + (hatalar.Count > 8 ? $"\n... ({hatalar.Count - 8} tane daha)" : ""),
                "Eklenemeyen belgeler", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void KaynakCikarButonu_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no source is selected.
        if (KaynakListesi.SelectedItem is Kaynak k) AramaOrtami.Ornek.KaynakCikar(k);
    }

    private void KaynakTemizleButonu_Click(object sender, RoutedEventArgs e) => AramaOrtami.Ornek.KaynaklariTemizle();

    private async void UretButonu_Click(object sender, RoutedEventArgs e)
    {
        var konu = KonuKutusu.Text.Trim();
        var olay = OlayKutusu.Text.Trim();
        if (konu.Length == 0 || olay.Length == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Konu ve olay örgüsü alanlarını doldurun.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Index 0 means petition; any other index, including -1 when nothing is selected, means
        // legal opinion.
        var belgeTuru = BelgeTuruSecimi.SelectedIndex == 0 ? BelgeTuru.Dilekce : BelgeTuru.HukukiMutalaa;
        // A snapshot, so sources added or removed during generation do not affect this run.
        var kaynaklar = AramaOrtami.Ornek.Kaynaklar.ToList();
        if (kaynaklar.Count == 0
            && MessageBox.Show(Window.GetWindow(this), "Hiç kaynak seçilmemiş. Belge yalnızca genel bilgiyle üretilecek ve içtihat atfı içermeyecektir. Yine de devam edilsin mi?",
                   "Kaynak yok", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        _iptal = new CancellationTokenSource();
        UretButonu.IsEnabled = false;
        IptalButonu.IsEnabled = true;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        DurumMetni.Text = $"{kaynaklar.Count} kaynakla üretiliyor... (birkaç dakika sürebilir)";
        SonucMetni.Text = "";

        try
        {
            var uslup = AramaOrtami.Ornek.TumUslupOrnekleri;
            // Without samples, null is passed instead of an empty list.
            var belge = await _uretici!.UretAsync(belgeTuru, konu, olay, kaynaklar, _iptal.Token,
                uslup.Count > 0 ? uslup : null);
            SonucMetni.Text = belge;
            // Copy and save stay disabled when the provider returns an empty text.
            KopyalaButonu.IsEnabled = KaydetButonu.IsEnabled = belge.Length > 0;
            DurumMetni.Text = "Tamamlandı. Metni düzenleyip kaydedebilirsiniz.";
        }
        catch (OperationCanceledException)
        {
            // The result box stays empty, because it was cleared before the call.
            DurumMetni.Text = "Üretim iptal edildi.";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Üretim başarısız: " + ex.Message;
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Üretim hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Reads the current provider, which SaglayiciyiKur may have replaced during the run.
            UretButonu.IsEnabled = _saglayici!.Kullanilabilir;
            IptalButonu.IsEnabled = false;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
            _iptal?.Dispose();
            _iptal = null;
        }
    }

    /// <summary>
    /// Does nothing when no generation is running, since _iptal is then null.
    /// </summary>
    private void IptalButonu_Click(object sender, RoutedEventArgs e) => _iptal?.Cancel();

    private void KopyalaButonu_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(SonucMetni.Text);
        DurumMetni.Text = "Belge panoya kopyalandı.";
    }

    private void KaydetButonu_Click(object sender, RoutedEventArgs e)
    {
        var temel = BelgeTuruSecimi.SelectedIndex == 0 ? "Dilekçe" : "Hukuki Mütalaa";
        var konu = KonuKutusu.Text.Trim();
        var onerilenAd = konu.Length > 0 ? temel + " - " + konu : temel;
        // E.g. the subject "A/B" gives "Dilekçe - A_B".
        foreach (var c in Path.GetInvalidFileNameChars()) onerilenAd = onerilenAd.Replace(c, '_');
        // Cut to 80 characters before the date and the extension are added.
        if (onerilenAd.Length > 80) onerilenAd = onerilenAd[..80].TrimEnd();

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Belgeyi kaydet",
            Filter = "UYAP belgesi (*.udf)|*.udf|PDF (*.pdf)|*.pdf|Word belgesi (*.docx)|*.docx|Metin (*.txt)|*.txt",
            FilterIndex = 1,
            FileName = $"{onerilenAd} {DateTime.Now:yyyy-MM-dd}.udf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The format is read at save time, so samples added after generation still change the
            // saved layout.
            var bicim = AramaOrtami.Ornek.EtkinBicim;
            Oblelor.Belge.Yazicilar.BelgeYazici.Yaz(
                Oblelor.Core.Belgeler.DuzMetinCozumleyici.Cozumle(SonucMetni.Text, bicim, konu.Length > 0 ? konu : temel),
                dialog.FileName);
            DurumMetni.Text = "Kaydedildi (" + bicim.Ozet + "): " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Belge yazılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
