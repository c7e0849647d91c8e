/*
 * Shows a rotating news strip. The feed is loaded into a list and one item at a time is written to
 * the button, while a nine-second timer fades to the next item. Feed-change notifications rebuild
 * the strip only between Loaded and Unloaded. Clicking the item or a social-account button passes
 * the link stored in that button's Tag to HaberMerkezi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Oblelor.Core.Haberler;

namespace Oblelor.App.Denetimler;

/// <summary>
/// Sayfa üstü haber/duyuru bandı. Her haber sırayla solup açılır; metne tıklamak
/// haberin bağlantısını açar.
/// </summary>
public partial class HaberSeridi : UserControl
{
    private IReadOnlyList<HaberOgesi> _haberler = [];
    private int _sira;
    private readonly System.Windows.Threading.DispatcherTimer _zamanlayici = new()
    { Interval = TimeSpan.FromSeconds(9) };

    public HaberSeridi()
    {
        InitializeComponent();
        Goster(HaberMerkezi.Akis);
        _zamanlayici.Tick += (_, _) => Ilerle();
        // Akış değişince bandı yenile (yalnız denetim görünürken).
        EventHandler yenile = (_, _) => Goster(HaberMerkezi.Akis);
        // Akışı denetim göründüğünde başlat.
        Loaded += (_, _) =>
        {
            // Subscribing on Loaded and unsubscribing on Unloaded stops the static event from
            // holding on to, and refreshing, a control that has left the visual tree.
            HaberMerkezi.Degisti += yenile;
            HaberMerkezi.Baslat();
        };
        Unloaded += (_, _) =>
        {
            HaberMerkezi.Degisti -= yenile;
            _zamanlayici.Stop();
        };
    }

    /// <summary>Akışı gösterir; haber yoksa yerleşik haberlere düşer.</summary>
    private void Goster(HaberAkisi akis)
    {
        _haberler = HaberDeposu.Gecerli(akis);
        if (_haberler.Count == 0)
        {
            // The built-in list is used only when the live feed yields no items.
            _haberler = HaberDeposu.Gecerli(HaberDeposu.Yerlesik());
        }
        // Resetting the index on every refresh means the first tick after it shows the second
        // item.
        _sira = 0;
        Yaz(_haberler[0]);
        // Sosyal medya hesapları.
        SosyalListesi.ItemsSource = akis.Sosyal.Where(s => s.Ad.Length > 0 && s.Adres.Length > 0).ToList();
        SosyalAyrac.Visibility = akis.Sosyal.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Stopping first restarts the full interval on each refresh, and a single item never
        // rotates.
        _zamanlayici.Stop();
        if (_haberler.Count > 1)
        {
            _zamanlayici.Start();
        }
    }

    /// <summary>Haberi soldurup sıradakine geçer.</summary>
    private void Ilerle()
    {
        if (_haberler.Count < 2)
        {
            return;
        }
        // The index wraps around: with three items, index 2 becomes (2 + 1) % 3 = 0.
        _sira = (_sira + 1) % _haberler.Count;
        HaberOgesi sonraki = _haberler[_sira];
        var soluk = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
        // The text is swapped only after the 250 ms fade-out finishes, so the change happens while
        // the button is invisible; the button then fades back in over 350 ms.
        soluk.Completed += (_, _) =>
        {
            Yaz(sonraki);
            HaberDugmesi.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350)));
        };
        HaberDugmesi.BeginAnimation(OpacityProperty, soluk);
    }

    private void Yaz(HaberOgesi h)
    {
        // A non-blank date is prefixed to the text with a middle dot, as in "date · text".
        HaberMetni.Text = string.IsNullOrWhiteSpace(h.Tarih)
            ? h.Metin
            : h.Tarih + " · " + h.Metin;
        // The link is kept in Tag so the click handler needs no index; a blank link gets an arrow
        // cursor and the text as its tooltip.
        HaberDugmesi.Tag = h.Baglanti;
        HaberDugmesi.Cursor = string.IsNullOrWhiteSpace(h.Baglanti) ? Cursors.Arrow : Cursors.Hand;
        HaberDugmesi.ToolTip = string.IsNullOrWhiteSpace(h.Baglanti)
            ? h.Metin : h.Baglanti;
    }

    /// <summary>Etikete tıklanınca haberin bağlantısını aç.</summary>
    private void HaberDugmesi_Click(object sender, RoutedEventArgs e)
    {
        HaberMerkezi.BaglantiAc(HaberDugmesi.Tag as string);
    }

    /// <summary>Sosyal medya hesabı — o hesabın bağlantısı açılır.</summary>
    private void SosyalDugmesi_Click(object sender, RoutedEventArgs e)
    {
        HaberMerkezi.BaglantiAc((sender as Button)?.Tag as string);
    }
}
