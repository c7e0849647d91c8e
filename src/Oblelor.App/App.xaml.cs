/*
 * Startup runs its steps in a fixed order: data folders are moved, the license and theme are
 * loaded, the bridge is started and automatic cleanup runs, and only then is the main window
 * created and shown. After that the news center starts, and an update check is fired without
 * waiting, only if the setting asks for it. On exit the bridge is stopped and closing the search
 * environment is started before the base handler runs.
 */
using Oblelor.Core;
using Oblelor.Core.Ayarlar;

namespace Oblelor.App;

/// <summary>Uygulamanın açılışı ve kapanışı.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs before the license, theme and settings are loaded, so everything after it sees the
        // folders in their final place.
        UrunKimligi.VeriKlasorleriniTasi();
        LisansYoneticisi.Yukle();
        TemaYoneticisi.Baslat();
        KopruYoneticisi.Ornek.Baslat();
        OtomatikTemizlikYoneticisi.AcilistaCalistir();

        var pencere = new MainWindow();
        MainWindow = pencere;
        pencere.Show();

        HaberMerkezi.Baslat();
        // The returned task is discarded, so startup does not wait on the network; the method
        // catches its own exceptions.
        if (UygulamaAyarlari.Yukle().AcilistaGuncellemeDenetle)
            _ = GuncellemeyiDenetleAsync(pencere);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        KopruYoneticisi.Ornek.Durdur();
        _ = AramaOrtami.Ornek.KapatAsync(); // yerel arama servisi süreci kapatılırken hemen sonlandırılır
        base.OnExit(e);
    }

    /// <summary>Açılışta güncelleme varsa kullanıcıya sorar; denetim hatası açılışı bozmaz.</summary>
    private static async Task GuncellemeyiDenetleAsync(Window sahip)
    {
        try
        {
            var sonuc = await GuncellemeYoneticisi.DenetleAsync();
            // The property pattern needs both a pending update and a non-null Bilgi; any answer
            // other than Yes leaves the current version in place.
            if (sonuc is { GuncellemeVar: true, Bilgi: { } bilgi }
                && MessageBox.Show(sahip, sonuc.Mesaj + "\n\nŞimdi indirilip program yeniden başlatılsın mı?", "Güncelleme",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                await GuncellemeYoneticisi.IndirVeUygulaAsync(bilgi);
        }
        catch (Exception) { }
    }
}
