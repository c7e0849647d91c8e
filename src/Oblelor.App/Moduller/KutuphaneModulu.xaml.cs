using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Oblelor.Core;
using Oblelor.Core.Ayarlar;
using Oblelor.Core.Kutuphane;
using Oblelor.Core.Moduller;

namespace Oblelor.App.Moduller;

/// <summary>
/// Hukuk Kütüphanesi – çevrimdışı çalışan okuma rafı.
///
/// İki parçadır: üstte <b>Temel Mevzuat</b> kartları ve resmî kaynak bağlantıları;
/// alttaki <b>Kişisel Kitaplığınız</b> listesi ise hukukçunun kendi belgelerini
/// koyduğu <b>Kutuphane/</b> klasöründen (ya da ayarlarda seçilen klasörden) okur.
/// Böylece içerik, yazılımın sürümüyle donmaz: kitap, makale veya şablon eklemek
/// için kodu güncellemek gerekmez — dosyayı klasöre atmak yeterli.
///
/// Dosyalar işletim sisteminin varsayılan programıyla (PDF/EPUB okuyucusu, Word…) açılır.
/// </summary>
public partial class KutuphaneModulu : UserControl, IModul
{
    public string Ad => "Hukuk Kütüphanesi";
    public string Aciklama => "Temel kanunlar, resmî kaynaklar ve kişisel kitaplığınız";
    public string Simge => "\uE82D";
    public string Grup => "Araştır";
    public int Sira => 35;

    private List<KitaplikDosyasi> _dosyalar = new();

    public KutuphaneModulu()
    {
        InitializeComponent();
        KanunListesi.ItemsSource = HukukKutuphanesi.TemelKanunlar;
        KaynakGruplari.ItemsSource = HukukKutuphanesi.KaynakGruplari;

        // This scans only while the list is empty, so re-showing the module does not rescan a
        // filled library. An empty library is rescanned each time, and the refresh button forces a
        // scan.
        Loaded += (_, _) => { if (_dosyalar.Count == 0) KitapligiYukle(); };
    }

    // ── Temel kanunlar ───────────────────────────────────────────────────────

    private void KanunKarti_Click(object sender, RoutedEventArgs e)
    {
        // The card's Tag carries the law. Any other Tag is ignored.
        if ((sender as Button)?.Tag is not TemelKanun kanun) return;

        // When there is no main window instance, nothing happens.
        MainWindow.Ornek?.ModuleGit<MevzuatModulu>(m => m.DisaridanAra(kanun.AramaIfadesi));
    }

    // ── Dış bağlantılar ──────────────────────────────────────────────────────

    private void KaynakSatiri_Click(object sender, RoutedEventArgs e)
        => WebAc((sender as Button)?.Tag as string);

    /// <summary>Adresi varsayılan tarayıcıda açar. Yalnız https adresleri açılır.</summary>
    private static void WebAc(string? adres)
    {
        // Only https addresses reach the shell. http links, file paths and blanks are dropped
        // silently.
        if (string.IsNullOrWhiteSpace(adres) || !adres.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser, because on .NET
            // its default is false.
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
        }
        catch { /* varsayılan tarayıcı yok — sessizce geç */ }
    }

    // ── Kişisel kitaplık ─────────────────────────────────────────────────────

    private static string KitaplikKlasoru
    {
        get
        {
            // Settings are reread on every access, so a newly chosen folder applies at once. A
            // blank setting falls back to Kutuphane under the documents folder.
            string kayitli = UygulamaAyarlari.Yukle().KutuphaneKlasoru;
            return string.IsNullOrWhiteSpace(kayitli) ? Path.Combine(UrunKimligi.BelgeKlasoru, "Kutuphane") : kayitli;
        }
    }

    private void KitapligiYukle()
    {
        string klasor = KitaplikKlasoru;
        KlasorMetni.Text = klasor;

        // The list is reset before the scan, so a failed scan leaves it empty, not stale.
        _dosyalar = new List<KitaplikDosyasi>();
        try
        {
            // The folder is created so a first run shows an empty library instead of an error.
            Directory.CreateDirectory(klasor);
            // Subfolders are searched too, and only extensions in KitaplikUzantilari are kept.
            // GetExtension includes the leading dot.
            _dosyalar = Directory.EnumerateFiles(klasor, "*", SearchOption.AllDirectories)
                .Where(y => HukukKutuphanesi.KitaplikUzantilari.Contains(Path.GetExtension(y)))
                .Select(y =>
                {
                    var fi = new FileInfo(y);
                    // A file at the root gives ".", which becomes "" so root files sort ahead of
                    // subfolders.
                    string altKlasor = Path.GetRelativePath(klasor, Path.GetDirectoryName(y) ?? klasor);
                    return new KitaplikDosyasi(
                        Path.GetFileNameWithoutExtension(y),
                        altKlasor == "." ? "" : altKlasor,
                        Path.GetExtension(y).TrimStart('.').ToUpperInvariant(),
                        BoyutMetni(fi.Length),
                        y);
                })
                .OrderBy(d => d.AltKlasor, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(d => d.Ad, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            // Suz overwrites the status text, so the error message is written after it.
            Suz();
            DurumMetni.Text = $"Klasör okunamadı: {ex.Message}";
            return;
        }

        Suz();
    }

    private void Suz()
    {
        string aranan = SuzgecKutusu.Text.Trim();
        // The filter matches either the name or the subfolder, ignoring case under the current
        // culture.
        var gosterilecek = aranan.Length == 0
            ? _dosyalar
            : _dosyalar.Where(d => d.Ad.Contains(aranan, StringComparison.CurrentCultureIgnoreCase)
                                   || d.AltKlasor.Contains(aranan, StringComparison.CurrentCultureIgnoreCase)).ToList();

        DosyaListesi.ItemsSource = gosterilecek;
        DurumMetni.Text = _dosyalar.Count == 0
            ? "Kitaplık boş. Kitap, makale ve şablonlarınızı bu klasöre koyun; alt klasörler de taranır."
            : aranan.Length == 0 ? $"{_dosyalar.Count} belge" : $"{gosterilecek.Count} / {_dosyalar.Count} belge";
    }

    private static string BoyutMetni(long bayt)
        => bayt < 1024 * 1024 ? $"{Math.Max(1, bayt / 1024)} KB" : $"{bayt / 1048576.0:N1} MB";

    private void SuzgecKutusu_TextChanged(object sender, TextChangedEventArgs e) => Suz();

    private void TazeleButonu_Click(object sender, RoutedEventArgs e) => KitapligiYukle();

    private void KlasorAcButonu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(KitaplikKlasoru);
            // The path is quoted so folders with spaces stay one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{KitaplikKlasoru}\"") { UseShellExecute = true });
        }
        catch { }
    }

    private void KlasorSecButonu_Click(object sender, RoutedEventArgs e)
    {
        var klasorSecici = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Kişisel kitaplık klasörü",
            InitialDirectory = Directory.Exists(KitaplikKlasoru) ? KitaplikKlasoru : UrunKimligi.BelgeKlasoru,
        };
        if (klasorSecici.ShowDialog(Window.GetWindow(this)) != true) return;

        // The record copy with the new folder is saved first. KitapligiYukle then reads it back
        // through KitaplikKlasoru.
        var ayarlar = UygulamaAyarlari.Yukle();
        (ayarlar with { KutuphaneKlasoru = klasorSecici.FolderName }).Kaydet();
        KitapligiYukle();
    }

    private void DosyaListesi_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DosyaListesi.SelectedItem is not KitaplikDosyasi secili) return;
        try
        {
            // This opens the file with its associated program. A file with no association, or one
            // deleted since the scan, lands in the catch.
            Process.Start(new ProcessStartInfo(secili.Yol) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Belge açılamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
