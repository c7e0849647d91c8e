/*
 * Shows a document's full text, loaded asynchronously. The window opens at once with a loading
 * placeholder while the supplied delegate fetches the text. The add-as-source button turns on only
 * after non-blank text loads and when adding is allowed. Clicking it adds the header and text to
 * AramaOrtami.Ornek as an Ictihat.Kaynak.
 */
using System.Windows;

namespace Oblelor.App;

/// <summary>
/// Bir belgenin tam metnini gösteren ve metnin kaynak olarak eklenmesini sağlayan pencere.
/// </summary>
public partial class BelgePenceresi : Window
{
    public BelgePenceresi()
    {
        InitializeComponent();
    }

    public static BelgePenceresi Goster(Window? sahip, string kunye, Func<Task<string>> metniGetir, bool kaynakEklenebilir = true)
    {
        var pencere = new BelgePenceresi { Owner = sahip };
        // Titles longer than 90 characters are cut to 90 plus an ellipsis; the full header appears
        // in KunyeMetni.
        pencere.Title = kunye.Length > 90 ? kunye[..90] + "…" : kunye;
        pencere.KunyeMetni.Text = kunye;
        pencere._kunye = kunye;
        pencere.BelgeMetni.Kunye = kunye;
        pencere.BelgeMetni.MetinIcerigi = "Metin yükleniyor...";
        pencere._kaynakEklenebilir = kaynakEklenebilir;
        pencere.KaynakEkleButonu.IsEnabled = false;
        if (!kaynakEklenebilir)
            pencere.KaynakEkleButonu.Visibility = Visibility.Collapsed;
        pencere.Show();

        // The load is not awaited; errors from the delegate are caught inside YukleAsync and shown
        // in the text area.
        _ = pencere.YukleAsync(metniGetir);
        return pencere;
    }

    private string _metin = "";
    private string _kunye = "";
    private bool _kaynakEklenebilir = true;

    private async Task YukleAsync(Func<Task<string>> metniGetir)
    {
        try
        {
            _metin = await metniGetir();
            BelgeMetni.MetinIcerigi = _metin;
            // Blank or whitespace-only text leaves the button disabled.
            KaynakEkleButonu.IsEnabled = _kaynakEklenebilir && _metin.Trim().Length > 0;
        }
        catch (Exception ex)
        {
            BelgeMetni.MetinIcerigi = $"Metin alınamadı: {ex.Message}";
        }
    }

    private void KaynakEkleButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_metin.Trim().Length == 0) return;
        AramaOrtami.Ornek.KaynakEkle(new Ictihat.Kaynak { Kunye = _kunye, Metin = _metin });
        KaynakEkleButonu.Content = "Eklendi ✓";
        // Disabled after adding, so this window cannot add the same text twice.
        KaynakEkleButonu.IsEnabled = false;
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
