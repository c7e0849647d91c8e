/*
 * Turns the current social feed from `HaberMerkezi.Akis` into cards and shows them one at a time.
 * An 8-second timer slides to the next card with a fade-out/fade-in animation. While loaded, the
 * control re-reads the feed on `HaberMerkezi.Degisti`, and the pointer hovering over it pauses
 * rotation. Clicks on a post or on the "all" button pass the stored link to
 * `HaberMerkezi.BaglantiAc`. `GonderiKarti` wraps each post for binding and adds image visibility
 * and a per-platform color.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Oblelor.Core.Haberler;

namespace Oblelor.App.Denetimler;

/// <summary>
/// Sosyal gönderi akışı: gönderileri tek tek gösterir ve belirli aralıklarla kaydırır; tıklanan
/// gönderinin bağlantısını açar.
/// </summary>
public partial class SosyalAkisi : UserControl
{
    /// <summary>
    /// Index of the card on screen; `Goster` resets it to 0 on every rebuild.
    /// </summary>
    private int _sira;

    /// <summary>
    /// Replaced with a new list on each rebuild rather than modified, so a running animation may
    /// see a shorter list.
    /// </summary>
    private List<GonderiKarti> _kartlar = [];
    private readonly DispatcherTimer _zamanlayici = new() { Interval = TimeSpan.FromSeconds(8) };

    public SosyalAkisi()
    {
        InitializeComponent();
        // Fills the control immediately from the feed already held, before it is loaded.
        Goster(HaberMerkezi.Akis);
        _zamanlayici.Tick += (_, _) => Kaydir();
        // Kept in a local so the same delegate instance can be removed in Unloaded.
        EventHandler yenile = (_, _) => Goster(HaberMerkezi.Akis);
        Loaded += (_, _) =>
        {
            HaberMerkezi.Degisti += yenile;
            HaberMerkezi.Baslat();
            if (_kartlar.Count > 1)
            {
                _zamanlayici.Start();
            }
        };
        Unloaded += (_, _) =>
        {
            HaberMerkezi.Degisti -= yenile;
            _zamanlayici.Stop();
        };
        // Hovering stops rotation; leaving restarts it only when there is something to rotate to.
        MouseEnter += (_, _) => _zamanlayici.Stop();
        MouseLeave += (_, _) =>
        {
            if (_kartlar.Count > 1)
            {
                _zamanlayici.Start();
            }
        };
    }

    private void Goster(HaberAkisi akis)
    {
        // Posts with blank text get no card.
        _kartlar = [.. akis.Gonderiler.Where(g => !string.IsNullOrWhiteSpace(g.Metin)).Select(g => new GonderiKarti { Gonderi = g })];

        Kok.Visibility = _kartlar.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _sira = 0;
        if (_kartlar.Count > 0)
        {
            Yaz(0);
        }

        // The first account with a non-empty address supplies the "all" link; the button hides
        // when none exists.
        SosyalHesap? hesap = akis.Sosyal.FirstOrDefault(s => s.Adres.Length > 0);
        TumuDugmesi.Tag = hesap?.Adres;
        TumuDugmesi.Visibility = hesap is null ? Visibility.Collapsed : Visibility.Visible;

        // Restarting makes the interval count from the rebuild; the timer runs only once loaded
        // because the constructor also calls this method.
        _zamanlayici.Stop();
        if (_kartlar.Count > 1 && IsLoaded)
        {
            _zamanlayici.Start();
        }
    }

    private void Yaz(int sira)
    {
        GonderiKutusu.Content = _kartlar[sira];

        // `FindResource` throws if either brush key is missing.
        Brush etkin = (Brush)FindResource("VurguFircasi");
        Brush soluk = (Brush)FindResource("KenarFircasi");
        // One brush per card for the dot indicator, the accent brush marking the current card.
        Noktalar.ItemsSource = Enumerable.Range(0, _kartlar.Count).Select(i => i == sira ? etkin : soluk).ToList();
        Noktalar.Visibility = _kartlar.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Kaydir()
    {
        if (_kartlar.Count < 2)
        {
            return;
        }

        // Wraps to the first card: with 3 cards, index 2 moves to 0.
        int sonraki = (_sira + 1) % _kartlar.Count;
        DoubleAnimation disariCikis = new(0, -40, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        DoubleAnimation silinis = new(1, 0, TimeSpan.FromMilliseconds(220));
        // The swap happens only after the outgoing slide and fade (220 ms) finish; the new card
        // then enters from the right over 320 ms.
        disariCikis.Completed += (_, _) =>
        {
            if (sonraki < _kartlar.Count) // akış bu arada küçüldüyse Goster ilk kartı zaten yazdı
            {
                _sira = sonraki;
                Yaz(_sira);
            }
            DoubleAnimation girmeye = new(40, 0, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            Kaydirma.BeginAnimation(TranslateTransform.XProperty, girmeye);
            GonderiKutusu.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));
        };

        Kaydirma.BeginAnimation(TranslateTransform.XProperty, disariCikis);
        GonderiKutusu.BeginAnimation(OpacityProperty, silinis);
    }

    /// <summary>
    /// A sender that is not a Button, or a Tag that is not a string, passes null.
    /// </summary>
    private void Gonderi_Click(object sender, RoutedEventArgs e)
        => HaberMerkezi.BaglantiAc((sender as Button)?.Tag as string);

    private void TumuDugmesi_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        => HaberMerkezi.BaglantiAc(TumuDugmesi.Tag as string);
}

/// <summary>
/// Bir sosyal gönderi kartı: platformun renk şeridi, tarih, metin, görsel ve bağlantı.
/// </summary>
public sealed class GonderiKarti
{
    /// <summary>
    /// Every other member reads through this post; `required` forces it to be set at creation.
    /// </summary>
    public required SosyalGonderi Gonderi { get; init; }

    public string Platform => Gonderi.Platform;

    public string Tarih => Gonderi.Tarih;

    public string Metin => Gonderi.Metin;

    public string Baglanti => Gonderi.Baglanti;

    public string Gorsel => Gonderi.Gorsel;

    /// <summary>Görsel için https ile başlayan bir adres yoksa resim yer tutucusu görünmez.</summary>
    public Visibility GorselGorunur => string.IsNullOrWhiteSpace(Gorsel) || !Gorsel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// The platform name is matched case-insensitively, and any name not listed gets the last
    /// brush; a new brush is created on each read.
    /// </summary>
    public Brush PlatformFircasi => Gonderi.Platform.ToLowerInvariant() switch
    {
        "x" or "twitter" => new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F)),
        "instagram" => new SolidColorBrush(Color.FromRgb(0xC1, 0x3F, 0x8A)),
        "linkedin" => new SolidColorBrush(Color.FromRgb(0x0A, 0x66, 0xC2)),
        "youtube" => new SolidColorBrush(Color.FromRgb(0xE0, 0x2B, 0x20)),
        "facebook" => new SolidColorBrush(Color.FromRgb(0x18, 0x77, 0xF2)),
        _ => new SolidColorBrush(Color.FromRgb(0x6E, 0x66, 0x60)),
    };
}
