namespace Oblelor.Core.Depo;

/// <summary>
/// Yerel evrak deposu hangi kategorilerden oluşuyor, ne kadar yer kaplıyor ve
/// seçilen kategorilerdeki eski dosyalar silinebiliyor mu? Yalnızca Oblelor'nun
/// kendi veri klasörü kapsamda.
/// </summary>
public static class EvrakDeposu
{
    private const string HariciKlasoru = "_harici";
    private const string ListeKlasoru = "_liste";

    // Taramada üretilen belgelerin tutulduğu kök-altı klasörler.
    private static readonly string[] TaramaKlasorleri =
        ["_maas_haczi_takip", "_banka_haczi_takip"];

    /// <summary>
    /// Oblelor'nun kendi evrak verisinin köküdür; ölçüm ve temizleme başka bir
    /// kök verilmediğinde bunu kullanır.
    /// </summary>
    public static string VarsayilanKok
        => Path.Combine(UrunKimligi.VeriKlasoru, "evraklar");

    /// <summary>
    /// Returns one entry per category, including empty ones with zero count and null dates. A
    /// missing root gives all zeros.
    /// </summary>
    public static IReadOnlyList<DepoOlcumu> Olc(string? kok = null)
    {
        kok ??= VarsayilanKok;
        // Every category is seeded up front, so the loop can index birikim[k] without checking for
        // a missing key.
        var birikim = new Dictionary<DepoKategorisi, (int Dosya, long Bayt, DateTime? EnYeni, DateTime? EnEski)>();
        foreach (var k in Enum.GetValues<DepoKategorisi>())
            birikim[k] = (0, 0, null, null);

        if (Directory.Exists(kok))
        {
            foreach (var dosya in Dosyalar(kok))
            {
                var k = Kategori(kok, dosya.FullName);
                var (d, b, enYeni, enEski) = birikim[k];
                // LastWriteTime is local time, which matches the DateTime.Now threshold used by
                // Temizle.
                var degisim = dosya.LastWriteTime;
                birikim[k] = (
                    d + 1,
                    b + dosya.Length,
                    enYeni is null || degisim > enYeni ? degisim : enYeni,
                    enEski is null || degisim < enEski ? degisim : enEski);
            }
        }

        return birikim.Select(kv => new DepoOlcumu(
            kv.Key, kv.Value.Dosya, kv.Value.Bayt, kv.Value.EnYeni, kv.Value.EnEski)).ToList();
    }

    /// <summary>
    /// Deletes only files in the selected categories. A failure on one file is recorded in Hatalar
    /// and the loop goes on. Empty subfolders are removed afterwards, whatever their category.
    /// </summary>
    public static TemizlemeSonucu Temizle(TemizlemeSecenekleri secenekler, string? kok = null)
    {
        kok ??= VarsayilanKok;
        var hatalar = new List<string>();
        var silinen = 0;
        long kazanc = 0;
        // A missing root returns an empty result and is not created.
        if (!Directory.Exists(kok))
            return new TemizlemeSonucu(0, 0, 0, hatalar);

        // Yaş eşiği döngüden önce bir kez hesaplanır; tüm dosyalar aynı
        // eşikle karşılaştırılır.
        var eski = secenekler.EnAzGun is { } gun ? DateTime.Now.AddDays(-gun) : (DateTime?)null;

        foreach (var dosya in Dosyalar(kok))
        {
            var kategori = Kategori(kok, dosya.FullName);
            if (!Secili(secenekler, kategori)) continue;
            // Files modified after the threshold are kept. With EnAzGun 7 run at noon on the 10th,
            // anything written after noon on the 3rd survives.
            if (eski is not null && dosya.LastWriteTime > eski) continue;
            try
            {
                // Bytes are added only after Delete succeeds, so a failed deletion does not
                // inflate the gain.
                var bayt = dosya.Length;
                dosya.Delete();
                silinen++;
                kazanc += bayt;
            }
            catch (Exception ex)
            {
                hatalar.Add($"{dosya.Name}: {ex.Message}");
            }
        }

        // Boşalan alt klasörleri de temizle; kökün kendisi silinmez.
        var bosSayisi = BosKlasorleriKaldir(kok);
        return new TemizlemeSonucu(silinen, kazanc, bosSayisi, hatalar);
    }

    /// <summary>
    /// Analiz klasörlerini ve tarama belgelerini, en az <paramref name="gun"/>
    /// gündür değişmemişlerse temizler. Harici kopyalara ve teşhis kayıtlarına
    /// dokunulmaz. Sonucu (ne kadar yer açıldığı) göstermek çağırana kalır.
    /// </summary>
    public static TemizlemeSonucu OtomatikTemizle(int gun, string? kok = null)
        => Temizle(new TemizlemeSecenekleri
        {
            AnalizKlasorleri = true,
            TaramaBelgeleri = true,
            HariciKopyalar = false,
            TeshisKayitlari = false,
            EnAzGun = gun
        }, kok);

    /// <summary>
    /// Enum values not listed here are never selected, so their files are never deleted.
    /// </summary>
    private static bool Secili(TemizlemeSecenekleri s, DepoKategorisi k) => k switch
    {
        DepoKategorisi.AnalizKlasorleri => s.AnalizKlasorleri,
        DepoKategorisi.TaramaBelgeleri => s.TaramaBelgeleri,
        DepoKategorisi.TeshisKayitlari => s.TeshisKayitlari,
        DepoKategorisi.HariciKopyalar => s.HariciKopyalar,
        _ => false
    };

    /// <summary>
    /// Bir dosyanın kategorisini köke göre bağıl yolundan belirler: kökün
    /// doğrudan altındakiler teşhis kaydı, <c>_harici</c> altı harici kopya,
    /// tarama klasörleri altı tarama belgesi (<c>_liste</c> ve <c>.tsv</c>
    /// hariç), geri kalanı analiz klasörüdür.
    /// </summary>
    public static DepoKategorisi Kategori(string kok, string dosyaYolu)
    {
        // Examples: "_banka_haczi_takip/_liste/a.pdf" is a diagnostic record,
        // "_banka_haczi_takip/b.pdf" a scan document, "x/y.pdf" an analysis folder.
        var bagil = Path.GetRelativePath(kok, dosyaYolu);
        // Splitting on both separators makes paths with either slash classify the same.
        var parcalar = bagil.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A single part means the file sits directly in the root, such as "log.txt".
        if (parcalar.Length == 1)
            return DepoKategorisi.TeshisKayitlari;
        var ust = parcalar.Length > 1 ? parcalar[0] : "";
        var dosyaAdi = parcalar[^1];

        // Folder names are compared case-insensitively.
        if (ust.Equals(HariciKlasoru, StringComparison.OrdinalIgnoreCase))
            return DepoKategorisi.HariciKopyalar;
        if (TaramaKlasorleri.Any(t => ust.Equals(t, StringComparison.OrdinalIgnoreCase)))
        {
            // Tarama klasörü içindeki _liste alt klasörü ve .tsv günlükleri
            // teşhis kaydı sayılır.
            if (parcalar.Length > 2 &&
                parcalar[1].Equals(ListeKlasoru, StringComparison.OrdinalIgnoreCase) ||
                dosyaAdi.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase))
            {
                return DepoKategorisi.TeshisKayitlari;
            }
            return DepoKategorisi.TaramaBelgeleri;
        }

        return DepoKategorisi.AnalizKlasorleri;
    }

    private static IEnumerable<FileInfo> Dosyalar(string kok)
    {
        var di = new DirectoryInfo(kok);
        // Sistem dosyalarını atla; erişilemeyen bir alt klasörde tüm taramayı
        // düşürmek yerine sessizce atla.
        return di.EnumerateFiles("*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System
        });
    }

    /// <summary>İçinde hiç dosya ya da klasör kalmamış alt klasörleri siler.</summary>
    private static int BosKlasorleriKaldir(string kok)
    {
        var silinen = 0;
        var di = new DirectoryInfo(kok);
        // Önce en derin klasörler: tam yol uzunluğuna göre tersten sıralanır,
        // böylece boşalan üst klasörler de aynı geçişte silinebilir.
        foreach (var alt in di.EnumerateDirectories("*", SearchOption.AllDirectories)
                                 .OrderByDescending(d => d.FullName.Length))
        {
            // Any failure leaves the folder in place; it is neither counted nor reported.
            try
            {
                // A folder is deleted only when it has no entries at all. That includes system
                // files, which Dosyalar skips and so never deletes.
                if (!alt.EnumerateFileSystemInfos().Any())
                {
                    alt.Delete();
                    silinen++;
                }
            }
            catch { /* dolu ya da erişim sorunu: dokunma */ }
        }
        return silinen;
    }

}
