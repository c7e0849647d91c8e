using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Oblelor.Core.Haberler;

/// <summary>Bir haber/duyuru satırı.</summary>
public sealed class HaberOgesi
{
    public string Tarih { get; set; } = "";
    public string Metin { get; set; } = "";
    public string? Baglanti { get; set; }
    /// <summary>Opsiyonel son geçerlilik tarihi (<c>YYYY-MM-DD</c>); tarihi geçmiş duyuru güncel sayılmaz.</summary>
    public string? Bitis { get; set; }

    [JsonIgnore]
    public bool Guncel => string.IsNullOrWhiteSpace(Bitis) || !DateTime.TryParse(Bitis, out var b) || b.Date >= DateTime.Today;
}

/// <summary>Takip listesindeki bir sosyal medya hesabı.</summary>
public sealed class SosyalHesap
{
    public string Ad { get; set; } = "";
    public string Adres { get; set; } = "";
}

/// <summary>Sosyal medya akış gönderisi.</summary>
public sealed class SosyalGonderi
{
    public string Platform { get; set; } = "";
    public string Tarih { get; set; } = "";
    public string Metin { get; set; } = "";
    public string? Baglanti { get; set; }
    /// <summary>Opsiyonel ön izleme görseli adresi.</summary>
    public string? Gorsel { get; set; }
}

/// <summary>Panelde gösterilen tüm haber/duyuru akışı.</summary>
public sealed class HaberAkisi
{
    public List<HaberOgesi> Haberler { get; set; } = new();
    public List<SosyalHesap> Sosyal { get; set; } = new();
    public List<SosyalGonderi> Gonderiler { get; set; } = new();
}

/// <summary>
/// Panelin haber/duyuru akışı. İndirilen akış önbelleğe yazılır ve sonradan oradan okunabilir;
/// hiçbiri yoksa programa gömülü yerleşik liste kullanılabilir.
/// </summary>
public static class HaberDeposu
{
    /// <summary>
    /// Case-insensitive matching lets lowercase keys such as "haberler" bind to the PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public static string OnbellekYolu => Path.Combine(UrunKimligi.VeriKlasoru, "haberler.json");

    /// <summary>Programa gömülü yedek akış.</summary>
    public static HaberAkisi Yerlesik()
    {
        return new HaberAkisi
        {
            Haberler =
            [
                new HaberOgesi { Metin = "PELREVIK Asistan'a hoş geldiniz. UYAP, içtihat ve mevzuat tek pencerede." },
                new HaberOgesi { Metin = "Yapay zekâ uygulamanızı Bağlantı › Yapay Zekâ Bağlantısı'ndan tek tıkla bağlayabilirsiniz." }
            ]
        };
    }

    /// <summary>Önbellekteki akışı okur; yoksa ya da bozuksa <c>null</c> döner.</summary>
    public static HaberAkisi? OnbellektenOku()
    {
        try
        {
            if (!File.Exists(OnbellekYolu))
            {
                return null;
            }
            return JsonSerializer.Deserialize<HaberAkisi>(File.ReadAllText(OnbellekYolu), Secenekler);
        }
        catch (Exception)
        {
            // A missing file, a read error and unreadable JSON all give null, so callers can fall
            // back to Yerlesik.
            return null;
        }
    }

    /// <summary>Akışı indirip önbelleğe alır. Ağ hatası, zaman aşımı veya bozuk yanıtta
    /// fırlatmaz, <c>null</c> döner.</summary>
    public static async Task<HaberAkisi?> IndirAsync(string adres, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PELREVIKAsistan/1.0");
            // A cancelled token, an 8-second timeout, a non-success status and malformed JSON all
            // end in the catch below and return null, never an exception.
            var veri = await http.GetStringAsync(adres, ct);
            var akis = JsonSerializer.Deserialize<HaberAkisi>(veri, Secenekler);
            // A body of literal JSON null deserializes to null. That is treated as a failure and
            // leaves the existing cache untouched.
            if (akis is null)
            {
                return null;
            }
            // The data folder may not exist on first run, and WriteAllText would fail without it.
            Directory.CreateDirectory(UrunKimligi.VeriKlasoru);
            // The cache is written only after the text parses to a non-null feed, so a broken or
            // empty response never overwrites the last good copy. The raw downloaded text is
            // stored, not a re-serialized copy.
            File.WriteAllText(OnbellekYolu, veri);
            return akis;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Süresi geçmiş ve boş duyuruları eler.</summary>
    public static IReadOnlyList<HaberOgesi> Gecerli(HaberAkisi akis) =>
        akis.Haberler.Where(h => h.Guncel && !string.IsNullOrWhiteSpace(h.Metin)).ToList();
}
