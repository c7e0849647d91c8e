using System.Windows.Data;
using Oblelor.App.Denetimler;
using Oblelor.Core.Moduller;

namespace Oblelor.App;

/// <summary>
/// Ana pencere: modülleri gruplarına göre solda listeler, seçileni sağda gösterir. Lisansı
/// açık olmayan bir modülün yerine kilit ekranı gelir; lisans değişince yenilenir.
/// </summary>
public partial class MainWindow : Window
{
    public static MainWindow? Ornek { get; private set; }

    private readonly List<IModul> _moduller = new();

    public MainWindow()
    {
        InitializeComponent();
        Ornek = this;
        TemaYoneticisi.BasligiBoyat(this);
        var gorunum = new ListCollectionView(_moduller.OrderBy(m => m.Sira).Select(m => new ModulSatiri(m)).ToList());
        gorunum.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ModulSatiri.Grup)));
        ModulListesi.ItemsSource = gorunum;
        ModulListesi.SelectedIndex = 0;
        LisansYoneticisi.Degisti += (_, _) => Dispatcher.Invoke(SeciliModuluGoster);
    }

    /// <summary>Verilen türdeki modüle geçer ve lisansı açıksa eylemi onun üzerinde çalıştırır.</summary>
    public void ModuleGit<T>(Action<T> eylem) where T : IModul
    {
        var modul = _moduller.OfType<T>().FirstOrDefault();
        if (modul is null) return;
        ModulListesi.SelectedItem = ModulListesi.Items.OfType<ModulSatiri>().First(s => s.Modul == (IModul)modul);
        if (LisansYoneticisi.Acik(modul.LisansOzelligi))
            eylem(modul);
    }

    private void ModulListesi_SelectionChanged(object sender, SelectionChangedEventArgs e) => SeciliModuluGoster();

    private void SeciliModuluGoster()
    {
        if (ModulListesi.SelectedItem is not ModulSatiri { Modul: var modul })
        {
            ModulAlani.Content = null;
            return;
        }
        ModulAlani.Content = LisansYoneticisi.Acik(modul.LisansOzelligi)
            ? modul
            : new LisansGerekliGorunumu(modul.Ad, LisansEkraniniAc);
    }

    private void LisansEkraniniAc()
    {
    }

    /// <summary>Sol listedeki satır; modülün kendisi yalnızca sağda gösterilir.</summary>
    private sealed record ModulSatiri(IModul Modul)
    {
        public string Ad => Modul.Ad;
        public string Aciklama => Modul.Aciklama;
        public string Simge => Modul.Simge;
        public string Grup => Modul.Grup;
    }

    private void TemaButonu_Click(object sender, RoutedEventArgs e) => TemaYoneticisi.Degistir();
}
