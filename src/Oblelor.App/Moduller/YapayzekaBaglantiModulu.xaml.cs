/*
 * Lists AI applications that can be linked to the assistant and lets the user connect or remove
 * them. Tara reads the bridge status, asks YapayzekaUygulamalari for detected applications, and
 * keeps only four known keys. It wraps each match in an UygulamaKarti, whose computed properties
 * drive the badge text, colour and button state in the list. The connect and remove handlers take
 * the card from the clicked button's Tag, run the matching operation and rescan. The copy handler
 * puts a manual server definition on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Oblelor.Core.Moduller;
using Oblelor.Kopru;

namespace Oblelor.App.Moduller;

/// <summary>Bir uygulamanın arayüzdeki durumu.</summary>
public sealed class UygulamaKarti
{
    private readonly YapayzekaUygulamasi _uygulama;
    public UygulamaKarti(YapayzekaUygulamasi u) => _uygulama = u;

    public YapayzekaUygulamasi Uygulama => _uygulama;
    public string Ad => _uygulama.Ad;
    public string Aciklama => _uygulama.Aciklama;
    public string YolMetni => _uygulama.YapilandirmaYolu.Length > 0
        ? "Yapılandırma: " + _uygulama.YapilandirmaYolu : "";

    /// <summary>
    /// The checks run in order, so an application that cannot be connected with one click shows
    /// that badge whatever its other flags. For example, an application that is found, not
    /// connected and on an old path gets the old-path badge.
    /// </summary>
    public string DurumRozeti => !_uygulama.TekTikla ? "tek tıkla bağlanamaz"
        : _uygulama.Bagli ? "✓ bağlı"
        : _uygulama.EskiYol ? "eski kurulum yolu — güncellenmeli"
        : _uygulama.Bulundu ? "bilgisayarda bulundu" : "bilgisayarda bulunamadı";

    /// <summary>
    /// A new brush is created on every read: one colour when connected, another for an old path,
    /// and a neutral one otherwise.
    /// </summary>
    public Brush RozetFircasi => new SolidColorBrush(
        _uygulama.Bagli ? Color.FromRgb(22, 163, 74)
        : _uygulama.EskiYol ? Color.FromRgb(217, 119, 6) : Color.FromRgb(156, 163, 175));

    public string DugmeMetni => !_uygulama.TekTikla ? "Bağlanamaz"
        : _uygulama.Bagli ? "Bağlı" : _uygulama.EskiYol ? "Yolu Güncelle" : "Bağla";
    /// <summary>
    /// The button is enabled only when one-click connection is supported and the application is not
    /// yet connected. Remove is shown for connected or old-path installs.
    /// </summary>
    public bool DugmeAcik => _uygulama.TekTikla && !_uygulama.Bagli;
    public Visibility KaldirGorunur => _uygulama.Bagli || _uygulama.EskiYol
        ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// AI uygulamalarını PELREVIK Asistan'a bağlayan ekran. Claude Masaüstü, Claude Code,
/// Codex ve Gemini CLI'ye tek tıkla bağlanır.
/// </summary>
public partial class YapayzekaBaglantiModulu : UserControl, IModul
{
    public string Ad => "Yapay Zekâ Bağlantısı";
    public string Aciklama => "Claude, ChatGPT (Codex) ve Gemini'yi PELREVIK Asistan'a tek tıkla bağlayın";
    public string Simge => "\uE71B";
    public string Grup => "Bağlantı";
    public int Sira => 60;

    public YapayzekaBaglantiModulu()
    {
        InitializeComponent();
        Loaded += (_, _) => Tara();
    }

    private void Tara()
    {
        KopruYoneticisi kopru = KopruYoneticisi.Ornek;
        KopruDurumu.Text = kopru.Calisiyor
            ? "PELREVIK Asistan bağlantı servisi çalışıyor."
            : "Bağlantı servisi çalışmıyor" + (kopru.Hata is { } h ? ": " + h : ".");

        List<UygulamaKarti> kartlar = [.. YapayzekaUygulamalari.Bul()
            .Where(u => u.Anahtar is "claude-desktop" or "claude-code" or "codex" or "gemini-cli")
            .Select(u => new UygulamaKarti(u))];
        UygulamaListesi.ItemsSource = kartlar;
        int bagli = kartlar.Count(u => u.Uygulama.Bagli);
        DurumMetni.Text = bagli > 0
            ? $"{bagli} uygulama bağlı. Bağlı uygulamayı yeniden başlatın; araçlar 'ahg-asistan' adıyla görünür."
            : "Henüz bağlı uygulama yok.";
    }

    private void YenileButonu_Click(object sender, RoutedEventArgs e) => Tara();

    private void BaglaButonu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: UygulamaKarti k })
        {
            try
            {
                YapayzekaUygulamalari.Bagla(k.Uygulama);
                // Tara rewrites DurumMetni, so the success message must be set after the rescan or
                // it would be overwritten.
                Tara();
                DurumMetni.Text = $"{k.Ad} bağlandı. Uygulamayı yeniden başlatın; araçlar 'ahg-asistan' adıyla görünür.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Bağlanamadı",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void KaldirButonu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: UygulamaKarti k })
        {
            try
            {
                YapayzekaUygulamalari.Kaldir(k.Uygulama);
                Tara();
                DurumMetni.Text = $"{k.Ad} yapılandırmasından PELREVIK Asistan kaldırıldı.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Kaldırılamadı",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void KopyalaButonu_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(YapayzekaUygulamalari.ElleJson());
        DurumMetni.Text = "Sunucu tanımı panoya kopyalandı.";
    }
}
