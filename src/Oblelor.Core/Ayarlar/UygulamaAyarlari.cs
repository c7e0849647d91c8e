/*
 * Holds user settings as an immutable record stored as indented JSON in the data folder. Yukle
 * returns defaults when the file is missing, unreadable, or deserialises to null. Kaydet writes a
 * temporary file and then moves it over the target, replacing the previous file in a single move.
 * Provider settings live in a dictionary keyed by provider and are changed through SaglayiciIle,
 * which returns a new record.
 */
using System.Text.Json;
using Oblelor.Core.Belgeler;

namespace Oblelor.Core.Ayarlar;

/// <summary>Yapay zekâ sağlayıcısı; sıra ayarlar penceresindeki seçim kutusunun sırasıdır.</summary>
public enum YapayzekaKaynagi { Otomatik, Anthropic, OpenAi, Google, Ozel, ClaudeCode }

/// <summary>Bir sağlayıcının ayarı; anahtar yalnızca korunmuş (şifreli) haliyle saklanır.</summary>
public sealed record SaglayiciAyari
{
    public string? AnahtarKorumali { get; init; }
    public string? Model { get; init; }
    public string? TabanAdres { get; init; }
}

/// <summary>Kullanıcı ayarları; veri klasöründe JSON olarak saklanır.</summary>
public sealed record UygulamaAyarlari
{
    private static readonly JsonSerializerOptions Secenekler = new() { WriteIndented = true };

    public static string Yol => Path.Combine(UrunKimligi.VeriKlasoru, "ayarlar.json");

    public YapayzekaKaynagi Yapayzeka { get; init; }
    public Dictionary<YapayzekaKaynagi, SaglayiciAyari> Saglayicilar { get; init; } = new();
    public string? GuncellemeKaynagi { get; init; }
    public bool AcilistaGuncellemeDenetle { get; init; } = true;
    public string? AramaServisiAdresi { get; init; }
    public string? HaberAdresi { get; init; }
    public string KutuphaneKlasoru { get; init; } = "";
    public YazimBicimi? BelgeBicimi { get; init; }
    public List<string> UslupOrnekYollari { get; init; } = new();

    /// <summary>
    /// A provider with no entry gets a fresh empty setting, which is not stored in the dictionary.
    /// </summary>
    public SaglayiciAyari Saglayici(YapayzekaKaynagi kaynak) =>
        Saglayicilar.TryGetValue(kaynak, out var ayar) ? ayar : new SaglayiciAyari();

    /// <summary>
    /// The dictionary is copied, so the original record keeps its entries; the given provider's
    /// entry is added or replaced.
    /// </summary>
    public UygulamaAyarlari SaglayiciIle(YapayzekaKaynagi kaynak, SaglayiciAyari ayar) =>
        this with { Saglayicilar = new(Saglayicilar) { [kaynak] = ayar } };

    /// <summary>Kayıtlı ayarları okur; dosya yoksa ya da bozuksa varsayılanlar.</summary>
    public static UygulamaAyarlari Yukle()
    {
        try
        {
            if (File.Exists(Yol))
                return JsonSerializer.Deserialize<UygulamaAyarlari>(File.ReadAllText(Yol), Secenekler) ?? new();
        }
        catch (Exception)
        {
            // Bozuk ayar dosyası programı durdurmaz.
        }
        return new();
    }

    public void Kaydet()
    {
        Directory.CreateDirectory(UrunKimligi.VeriKlasoru);
        var gecici = Yol + ".tmp";
        File.WriteAllText(gecici, JsonSerializer.Serialize(this, Secenekler));
        // The existing settings file is untouched until this move replaces it.
        File.Move(gecici, Yol, overwrite: true);
    }
}
