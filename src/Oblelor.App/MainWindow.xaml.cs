/*
 * The main window holds a fixed set of module instances, created once, and lists them through a
 * collection view ordered by Sira and grouped by Grup. Selecting a row shows either the module
 * itself or a lock screen, depending on its license feature. License changes and UYAP connection
 * changes are marshalled to the UI thread to refresh the content and the status bar. The static
 * Ornek lets other code reach the window, for example to switch modules and act on them through
 * ModuleGit.
 */
using System.Windows.Data;
using System.Windows.Media;
using Oblelor.App.Denetimler;
using Oblelor.App.Moduller;
using Oblelor.Core.Moduller;

namespace Oblelor.App;

/// <summary>
/// Ana pencere: modülleri gruplarına göre solda listeler, seçileni sağda gösterir. Lisansı
/// açık olmayan bir modülün yerine kilit ekranı gelir; lisans değişince yenilenir.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor, so it refers to the most recently constructed main window.
    /// </summary>
    public static MainWindow? Ornek { get; private set; }

    /// <summary>
    /// Each module lives as long as the window, so returning to one shows the same control with its
    /// state intact.
    /// </summary>
    private readonly List<IModul> _moduller =
    [
        new UyapSorgulamaModulu(), new DosyaAnaliziModulu(), new IctihatModulu(), new MevzuatModulu(), new KutuphaneModulu(),
        new DilekceModulu(), new DanismaModulu(), new YapayzekaBaglantiModulu(),
    ];

    public MainWindow()
    {
        InitializeComponent();
        Ornek = this;
        TemaYoneticisi.BasligiBoyat(this);
        // With the Sira values shown, Dosya Analizi (15) comes before İçtihat (20) and Hukuki
        // Danışma (45).
        var gorunum = new ListCollectionView(_moduller.OrderBy(m => m.Sira).Select(m => new ModulSatiri(m)).ToList());
        gorunum.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ModulSatiri.Grup)));
        ModulListesi.ItemsSource = gorunum;
        // Selecting the first row raises SelectionChanged, which fills the content area at
        // startup.
        ModulListesi.SelectedIndex = 0;
        // Invoke runs the refresh on the UI thread whichever thread raises the event, and blocks
        // that thread until the refresh is done.
        LisansYoneticisi.Degisti += (_, _) => Dispatcher.Invoke(SeciliModuluGoster);
        UyapBaglantiYoneticisi.Ornek.Degisti += (_, _) => Dispatcher.Invoke(UyapDurumunuGoster);
    }

    /// <summary>Verilen türdeki modüle geçer ve lisansı açıksa eylemi onun üzerinde çalıştırır.</summary>
    public void ModuleGit<T>(Action<T> eylem) where T : IModul
    {
        // Uses the first module of type T; if there is none, the call does nothing.
        var modul = _moduller.OfType<T>().FirstOrDefault();
        if (modul is null) return;
        // Reference comparison through the interface. Setting the selection raises
        // SelectionChanged, so the content area is refreshed before the action runs.
        ModulListesi.SelectedItem = ModulListesi.Items.OfType<ModulSatiri>().First(s => s.Modul == (IModul)modul);
        // Without the license the user is left on the lock screen and the action is not run.
        if (LisansYoneticisi.Acik(modul.LisansOzelligi))
            eylem(modul);
    }

    private void ModulListesi_SelectionChanged(object sender, SelectionChangedEventArgs e) => SeciliModuluGoster();

    private void SeciliModuluGoster()
    {
        // With no selected row, the content area is cleared.
        if (ModulListesi.SelectedItem is not ModulSatiri { Modul: var modul })
        {
            ModulAlani.Content = null;
            return;
        }
        ModulAlani.Content = LisansYoneticisi.Acik(modul.LisansOzelligi)
            ? modul
            : new LisansGerekliGorunumu(modul.Ad, LisansEkraniniAc);
    }

    private void LisansEkraniniAc() => AyarlarPenceresi.Goster(this, AyarlarSekmesi.Lisans);

    private void UyapDurumunuGoster()
    {
        var baglanti = UyapBaglantiYoneticisi.Ornek;
        UyapDurumMetni.Text = baglanti.DurumMetni;
        UyapDurumMetni.ToolTip = baglanti.Aciklama.Length > 0 ? baglanti.Aciklama : null;
        UyapKotaMetni.Text = baglanti.KotaMetni;
        // Green when connected, yellow while connecting, red when dropped or faulty, and gray for
        // any other state.
        UyapIsigi.Fill = baglanti.Durum switch
        {
            UyapBaglantiDurumu.Bagli => Brushes.SeaGreen,
            UyapBaglantiDurumu.Baglaniliyor => Brushes.Goldenrod,
            UyapBaglantiDurumu.Dustu or UyapBaglantiDurumu.Sorunlu => Brushes.IndianRed,
            _ => Brushes.Gray,
        };
    }

    private void UyapButonu_Click(object sender, RoutedEventArgs e) => UyapBaglantiYoneticisi.Ornek.GirisBaslat(this);

    private void EvrakDeposuButonu_Click(object sender, RoutedEventArgs e) => EvrakDepoPenceresi.Goster(this);

    private void AyarlarButonu_Click(object sender, RoutedEventArgs e) => AyarlarPenceresi.Goster(this);

    /// <summary>Sol listedeki satır; modülün kendisi yalnızca sağda gösterilir.</summary>
    private sealed record ModulSatiri(IModul Modul)
    {
        /// <summary>
        /// These properties pass the module's text through to the list template, so the row never
        /// hosts the control itself.
        /// </summary>
        public string Ad => Modul.Ad;
        public string Aciklama => Modul.Aciklama;
        public string Simge => Modul.Simge;
        public string Grup => Modul.Grup;
    }

    private void TemaButonu_Click(object sender, RoutedEventArgs e) => TemaYoneticisi.Degistir();
}
