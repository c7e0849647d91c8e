using System;
using System.Threading.Tasks;
using System.Windows;
using Oblelor.Core.Depo;

namespace Oblelor.App;

/// <summary>
/// Açılışta arka planda otomatik temizleme.
/// </summary>
public static class OtomatikTemizlikYoneticisi
{
    public static void AcilistaCalistir(Action? bitince = null)
    {
        var ayar = TemizlemeAyarlari.Yukle();
        if (ayar.OtomatikGun <= 0) return;                  // otomatik kapalıysa dokunma

        // Bugün zaten çalışmışsa bir daha uğraşma (her açılışta tekrarlamaya gerek yok)
        if (ayar.SonCalisma is { } son && son.Date == DateTime.Today) return;

        int gun = ayar.OtomatikGun;
        _ = Task.Run(() =>
        {
            try
            {
                EvrakDeposu.OtomatikTemizle(gun);
                // Last-run time is saved only after cleanup returns, so a thrown exception leaves
                // it unchanged and the next launch today retries.
                var guncel = ayar with { SonCalisma = DateTime.Now };
                guncel.Kaydet();
            }
            catch (Exception) { }
        }).ContinueWith(_ =>
        {
            // Errors are swallowed above, so this continuation always runs; the callback is posted
            // to the UI thread and skipped if no application exists.
            if (bitince != null)
                Application.Current?.Dispatcher.BeginInvoke(bitince);
        });
    }
}
