using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core;
using Oblelor.Core.Sorgular;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Sorgu sonucunu biçimli olarak gösterir.
///
/// Bu pencere veriyi <b>yorumlamaz</b>; yalnızca sunar. Her bölüm bir başlık ve bir tablodan
/// oluşur: satırlar (sütun başlıklı liste) ya da anahtar → değer (başlıksız iki sütun).
/// Ham veri varsa dosyaya kaydedilebilir.
/// </summary>
public partial class SorguSonucPenceresi : Window
{
    private readonly SorguSonucu _sonuc;

    /// <summary>
    /// The constructor is private. Callers open the window through Goster.
    /// </summary>
    private SorguSonucPenceresi(SorguSonucu sonuc)
    {
        InitializeComponent();
        _sonuc = sonuc;

        var sunum = SorguSunumKurucu.Kur(sonuc);
        Title = sunum.Baslik;
        BaslikMetni.Text = sunum.Baslik;
        AltBaslikMetni.Text = sunum.AltBaslik;

        foreach (var bolum in sunum.Bolumler)
            BolumPaneli.Children.Add(BolumOlustur(bolum));

        // Saving is disabled when the raw data is null, empty or whitespace.
        HamKaydetButonu.IsEnabled = !string.IsNullOrWhiteSpace(sonuc.HamVeri);
    }

    /// <summary>Sonucu bir pencerede gösterir. <paramref name="sahip"/>, pencerenin sahibi olur.</summary>
    public static void Goster(Window? sahip, SorguSonucu sonuc)
    {
        // The window is non-modal. A null owner leaves it unowned.
        var pencere = new SorguSonucPenceresi(sonuc) { Owner = sahip };
        pencere.Show();
    }

    // ------------------------------------------------------------------
    // Bölümü kurar: başlık + kipe uygun tablo

    private static UIElement BolumOlustur(SorguBolumu bolum)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };

        panel.Children.Add(new TextBlock
        {
            Text = bolum.Baslik,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12.5,
            Margin = new Thickness(0, 0, 0, 6),
        });

        // Satırlar ve anahtar-değer, ikisi de aynı DataGrid'dedir — yalnızca sütun genişlikleri
        // ve başlık görünürlüğü değişir. Veri DataTable + DefaultView üzerinden bağlanır.
        var tablo = new DataTable();
        // Columns are renamed through TekilSutunAdi. The PropertyName seen in AutoGeneratingColumn
        // is that unique name, not the original.
        foreach (var sutun in bolum.Sutunlar)
            tablo.Columns.Add(TekilSutunAdi(tablo, sutun), typeof(string));
        foreach (var satir in bolum.Satirlar)
        {
            var yeni = tablo.NewRow();
            // Cells are filled by position. Extra cells beyond the column count are dropped, and
            // missing ones stay DBNull, which shows as empty.
            for (var i = 0; i < bolum.Sutunlar.Count && i < satir.Count; i++)
                yeni[i] = satir[i];
            tablo.Rows.Add(yeni);
        }

        var grid = new DataGrid
        {
            ItemsSource = tablo.DefaultView,
            IsReadOnly = true,
            AutoGenerateColumns = true,
            CanUserAddRows = false,
            HeadersVisibility = bolum.AnahtarDeger
                ? DataGridHeadersVisibility.None
                : DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            MaxHeight = 420,
        };

        grid.AutoGeneratingColumn += (_, e) =>
        {
            if (e.Column is not DataGridTextColumn col) return;
            if (bolum.AnahtarDeger)
            {
                // "Alan" must match the first entry of AnahtarDegerSutunlari. If that name
                // changes, the key column loses its fixed width and bold weight.
                if (e.PropertyName == "Alan")
                {
                    col.Width = new DataGridLength(200);
                    col.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                    col.ElementStyle = SarmaliStil();
                }
            }
            else
            {
                col.Width = DataGridLength.Auto;
                col.ElementStyle = SarmaliStil();
            }
        };

        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>Uzun hücre değerleri sarılsın diye kullanılan TextBlock stili.</summary>
    private static Style SarmaliStil()
    {
        var stil = new Style(typeof(TextBlock));
        stil.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        stil.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 3, 4, 3)));
        return stil;
    }

    /// <summary>
    /// DataTable aynı adda iki sütunu almaz. Çakışanlara «(2)», «(3)» … eki vurulur;
    /// veri değiştirilmez, yalnızca gösterildiği ad.
    /// </summary>
    private static string TekilSutunAdi(DataTable tablo, string ad)
    {
        // For example, columns "Tarih", "Tarih" and "Tarih" become "Tarih", "Tarih (2)" and "Tarih
        // (3)". The third one probes "(2)" first and then moves on.
        var onerilen = ad;
        var i = 2;
        while (tablo.Columns.Contains(onerilen)) onerilen = $"{ad} ({i++})";
        return onerilen;
    }

    // ------------------------------------------------------------------

    private void HamKaydetButonu_Click(object sender, RoutedEventArgs e)
    {
        var kok = Path.Combine(UrunKimligi.BelgeKlasoru, "Teshis");
        // '/' is a path separator, so a file number like "12/345" becomes "12_345". The same file
        // number and query type overwrite the earlier file.
        var yol = Path.Combine(kok, $"{_sonuc.DosyaNo.Replace('/', '_')}_{_sonuc.SorguTuru}_ham.json");
        try
        {
            Directory.CreateDirectory(kok);
            File.WriteAllText(yol, _sonuc.HamVeri ?? "");
            DurumMetni.Text = "Kaydedildi: " + yol;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DurumMetni.Text = "Kaydedilemedi: " + ex.Message; }
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
