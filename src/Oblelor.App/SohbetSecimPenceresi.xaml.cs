/*
 * Modal dialog that lists saved chats and returns the one the user picks; Sec opens it over an
 * owner window and reads Secilen only when the dialog closes with true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core.Danisma;

namespace Oblelor.App;

public partial class SohbetSecimPenceresi : Window
{
    public SohbetKaydi? Secilen { get; private set; }

    public SohbetSecimPenceresi()
    {
        InitializeComponent();

        var liste = SohbetDeposu.Listele();
        Liste.ItemsSource = liste;
        if (liste.Count == 0)
        {
            OnizlemeMetni.Text = "Kayıtlı sohbet yok. Önce Hukuki Danışma'da bir soru sorun.";
        }
    }

    public static SohbetKaydi? Sec(Window sahip)
    {
        var pencere = new SohbetSecimPenceresi { Owner = sahip };
        if (pencere.ShowDialog() != true) return null;
        return pencere.Secilen;
    }

    private void Liste_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SecButonu.IsEnabled = Liste.SelectedItem is SohbetKaydi;
        if (Liste.SelectedItem is SohbetKaydi s)
        {
            // The preview is the first user message, cut to 120 characters plus an ellipsis; with
            // no user message it is empty.
            var ilk = s.Mesajlar.FirstOrDefault(m => m.KullaniciMi)?.Metin ?? "";
            OnizlemeMetni.Text = ilk.Length > 120 ? ilk[..120] + "…" : ilk;
        }
    }

    private void Liste_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click goes through the select button handler, so both set Secilen the same way.
        if (Liste.SelectedItem is SohbetKaydi) SecButonu_Click(sender, e);
    }

    private void SecButonu_Click(object sender, RoutedEventArgs e)
    {
        Secilen = Liste.SelectedItem as SohbetKaydi;
        // Setting DialogResult closes the dialog, and it is false when nothing is selected.
        DialogResult = Secilen is not null;
    }

    private void IptalButonu_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
