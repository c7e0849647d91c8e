/*
 * Keeps the current news feed, starting from the cached copy or else the built-in one, and
 * replaces it when a background download succeeds. Baslat starts one refresh; TazeleAsync tries
 * addresses in order and raises Degisti on the UI dispatcher after a swap.
 */
using Oblelor.Core;
using Oblelor.Core.Ayarlar;
using Oblelor.Core.Haberler;

namespace Oblelor.App;

/// <summary>
/// Uzak haber akışı: başlangıçta depodan indirilir. Dayanıklı: ulaşılamazsa önbellek,
/// o da yoksa yerleşik sürüm.
/// </summary>
public static class HaberMerkezi
{
    /// <summary>Akış değiştiğinde arayüz iş parçacığında tetiklenir.</summary>
    public static event EventHandler? Degisti;

    /// <summary>
    /// Makes repeated Baslat calls start only one refresh.
    /// </summary>
    private static bool _basladi;

    public static HaberAkisi Akis { get; private set; } =
        HaberDeposu.OnbellektenOku() ?? HaberDeposu.Yerlesik();

    public static void Baslat()
    {
        if (_basladi)
        {
            return;
        }
        _basladi = true;
        _ = TazeleAsync();
    }

    public static async Task TazeleAsync()
    {
        var ayarlar = UygulamaAyarlari.Yukle();
        // A user-set address replaces the whole default list.
        var adresler = string.IsNullOrWhiteSpace(ayarlar.HaberAdresi)
            ? UrunKimligi.HaberAdresleri
            : [ayarlar.HaberAdresi!];
        // İçeriği okunabilen ilk adres geçerlidir.
        HaberAkisi? yeni = null;
        foreach (var adres in adresler)
        {
            yeni = await HaberDeposu.IndirAsync(adres);
            if (yeni is not null)
            {
                break;
            }
        }
        // When no address yields a feed, Akis keeps its previous value and no event is raised.
        if (yeni is null)
        {
            return;
        }
        Akis = yeni;
        // With no running WPF application there is no dispatcher, so Akis still changes but
        // listeners are not told.
        var disp = System.Windows.Application.Current?.Dispatcher;
        if (disp is not null)
        {
            await disp.InvokeAsync(() => Degisti?.Invoke(null, EventArgs.Empty));
        }
    }

    /// <summary>Haber bağlantısını varsayılan tarayıcıda aç (yalnız https).</summary>
    public static void BaglantiAc(string adres)
    {
        if (string.IsNullOrWhiteSpace(adres) || !adres.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
