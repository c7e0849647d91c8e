using System.Text.Json;

namespace Oblelor.Core.Depo;

/// <summary>Evrak deposundaki dosya türleri.</summary>
public enum DepoKategorisi { AnalizKlasorleri, TaramaBelgeleri, HariciKopyalar, TeshisKayitlari }

/// <summary>Bir kategorinin dosya sayısı, boyutu ve en yeni / en eski değişiklik tarihi.</summary>
public sealed record DepoOlcumu(DepoKategorisi Kategori, int DosyaSayisi, long Bayt, DateTime? EnYeni, DateTime? EnEski);

/// <summary>Hangi kategorilerin temizleneceği; <see cref="EnAzGun"/> verilirse yalnızca o kadar gündür değişmeyenler.</summary>
public sealed class TemizlemeSecenekleri
{
    public bool AnalizKlasorleri { get; init; }
    public bool TaramaBelgeleri { get; init; }
    public bool HariciKopyalar { get; init; }
    public bool TeshisKayitlari { get; init; }
    public int? EnAzGun { get; init; }
}

/// <summary>
/// KazanilanBayt counts only files that were actually deleted. Hatalar holds one "name: message"
/// entry for each file that could not be removed.
/// </summary>
public sealed record TemizlemeSonucu(int SilinenDosya, long KazanilanBayt, int SilinenKlasor, IReadOnlyList<string> Hatalar)
{
    /// <summary>
    /// Uses binary megabytes, so 3,145,728 bytes gives 3.0.
    /// </summary>
    public double MB => KazanilanBayt / 1_048_576.0;
}

/// <summary>Otomatik temizlik ayarı: kaç günden eski belgeler (0 = kapalı) ve son çalışma zamanı.</summary>
public sealed record TemizlemeAyarlari
{
    public int OtomatikGun { get; init; }
    public DateTime? SonCalisma { get; init; }

    private static string Yol => Path.Combine(UrunKimligi.VeriKlasoru, "temizlik.json");

    /// <summary>
    /// A missing, unreadable or malformed file yields default settings (OtomatikGun 0, no last run)
    /// rather than an exception.
    /// </summary>
    public static TemizlemeAyarlari Yukle()
    {
        try
        {
            if (File.Exists(Yol))
                return JsonSerializer.Deserialize<TemizlemeAyarlari>(File.ReadAllText(Yol)) ?? new();
        }
        catch (Exception) { }
        return new();
    }

    public void Kaydet()
    {
        // Creates the data folder first so the first save works when the folder does not exist
        // yet.
        Directory.CreateDirectory(UrunKimligi.VeriKlasoru);
        File.WriteAllText(Yol, JsonSerializer.Serialize(this));
    }
}
