using System.IO;
using Oblelor.Core;
using Oblelor.Core.Ayarlar;
using Velopack;

namespace Oblelor.App;

/// <summary>
/// Velopack ile otomatik güncelleme — denetim ve uygulama kod içinden çağrılabilir.
/// Kaynak seçimi: kullanıcı ayarı <see cref="UygulamaAyarlari.GuncellemeKaynagi"/>, yoksa
/// <see cref="VarsayilanKaynaklar"/>. Kaynak bir GitHub deposu, bir http(s) indirme dizini
/// ya da yerel bir dizin olabilir.
/// </summary>
public static class GuncellemeYoneticisi
{
    /// <summary>Varsayılan kaynak zincirinin ilk adresi.</summary>
    public static string VarsayilanKaynak => VarsayilanKaynaklar[0];

    /// <summary>
    /// Order matters: the first source that answers is used. VarsayilanKaynak is element 0.
    /// </summary>
    public static IReadOnlyList<string> VarsayilanKaynaklar { get; } =
    [
        "https://privelia.example/indir/",
        "https://github.com/ornek-yayinci/ornek-yayin",
    ];

    private static UpdateManager Kur(string kaynak)
    {
        Velopack.Sources.IUpdateSource src;
        // GitHub is tested first because GitHub addresses also start with "http".
        if (kaynak.Contains("github.com", StringComparison.OrdinalIgnoreCase))
        {
            src = new Velopack.Sources.GithubSource(kaynak, null, false);
        }
        else if (kaynak.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            src = new Velopack.Sources.SimpleWebSource(kaynak);
        }
        else
        {
            // Anything that is not an http address is treated as a directory path.
            src = new Velopack.Sources.SimpleFileSource(new DirectoryInfo(kaynak));
        }
        return new UpdateManager(src);
    }

    private static IEnumerable<string> Kaynaklar(UygulamaAyarlari ayarlar)
    {
        // 1) Kullanıcı ayarı her şeye üstün.
        var kullanici = ayarlar.GuncellemeKaynagi?.Trim();
        if (!string.IsNullOrEmpty(kullanici))
        {
            // A user setting replaces the whole chain. The defaults are not tried after it.
            return [kullanici];
        }
        return VarsayilanKaynaklar;
    }

    private static string? _sonKaynak;

    /// <summary>Güncel olup olmadığını ve (varsa) yeni sürümü denetler.</summary>
    public static async Task<GuncellemeSonucu> DenetleAsync(
        UygulamaAyarlari? ayarlar = null, CancellationToken ct = default)
    {
        ayarlar ??= UygulamaAyarlari.Yukle();
        string? ulasilamadi = null;
        // 2) Zincirde ilk ulaşılabilen kaynağın sonucu geçerlidir.
        foreach (var kaynak in Kaynaklar(ayarlar))
        {
            var yonetici = Kur(kaynak);
            // Installation state is the same for every source, so the first source alone decides
            // this.
            if (!yonetici.IsInstalled)
            {
                // Kurulum paketiyle kurulmamışsa (geliştirme çalıştırması) denetim yapılmaz.
                return new GuncellemeSonucu(true, false,
                    "Uygulama kurulum paketiyle kurulmamış (geliştirme ortamı); güncelleme denetlenmez.", null);
            }
            try
            {
                var bilgi = await yonetici.CheckForUpdatesAsync();
                // Remembers the source that answered so the download uses the same one.
                _sonKaynak = kaynak;
                return bilgi is null
                    ? new GuncellemeSonucu(false, false,
                        $"Sürüm güncel (v{UygulamaSurumu.Metin}).", null)
                    : new GuncellemeSonucu(false, true,
                        $"Yeni sürüm var: v{bilgi.TargetFullRelease.Version}", bilgi);
            }
            catch (Exception ex) { ulasilamadi = ex.Message; }
        }
        // Only the last source's error message is kept.
        return new GuncellemeSonucu(false, false, "Güncelleme denetlenemedi: " + ulasilamadi, null);
    }

    public static async Task IndirVeUygulaAsync(
        Velopack.UpdateInfo bilgi, IProgress<int>? ilerleme = null, CancellationToken ct = default)
    {
        // If no check has succeeded yet, the first source of the current chain is used.
        var yonetici = Kur(_sonKaynak ?? Kaynaklar(UygulamaAyarlari.Yukle()).First());
        await yonetici.DownloadUpdatesAsync(bilgi, p => ilerleme?.Report(p), ct);
        // Restarts the application to apply the update.
        yonetici.ApplyUpdatesAndRestart(bilgi);
    }
}
