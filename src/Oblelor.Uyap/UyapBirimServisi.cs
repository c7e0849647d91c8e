using System.Text.Json;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// UYAP yargı birimleri (ör. icra) ve bu birimlerdeki mahkemeler (icra daireleri).
/// Dosya aramaları <c>birimId</c> istediği için bu servis o kimliği bulur. Listeler
/// sık değişmediğinden servis ömrü boyunca önbellekte tutulur.
/// </summary>
public sealed class UyapBirimServisi(UyapHttpIstemcisi istemci)
{
    /// <summary>
    /// These caches are never cleared during the service's lifetime.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<YargiBirimi>> _yargiBirimleri = new();
    private readonly Dictionary<string, IReadOnlyList<Mahkeme>> _mahkemeler = new();

    public async Task<IReadOnlyList<YargiBirimi>> YargiBirimleriGetirAsync(int yargiTuru, CancellationToken ct = default)
    {
        if (_yargiBirimleri.TryGetValue(yargiTuru, out var once))
        {
            return once;
        }

        using var doc = await istemci.PostAsync("yargiBirimleriSorgula_brd.ajx", new { yargiTuru }, ct);
        var liste = new List<YargiBirimi>();
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var oge in doc.RootElement.EnumerateArray())
            {
                var tablo = Metin(oge, "tablo");
                var kod = Metin(oge, "kod");
                if (tablo != null && kod != null)
                {
                    liste.Add(new YargiBirimi(tablo, kod));
                }
            }
        }

        // Empty lists are cached too, so a reply that is not an array is not retried.
        _yargiBirimleri[yargiTuru] = liste;
        return liste;
    }

    public async Task<IReadOnlyList<Mahkeme>> MahkemeleriGetirAsync(int yargiTuru, string yargiBirimi, bool kapaliDosyalarDahil = false, CancellationToken ct = default)
    {
        // The key includes all three inputs, for example "2|1101|False".
        var anahtar = $"{yargiTuru}|{yargiBirimi}|{kapaliDosyalarDahil}";
        if (_mahkemeler.TryGetValue(anahtar, out var once))
        {
            return once;
        }

        using var doc = await istemci.PostAsync("avukat_mahkemeleri_sorgula.ajx",
            new { yargiTuru, yargiBirimi, kapaliDosyalarDahil = kapaliDosyalarDahil ? 1 : 0 }, ct);
        var liste = new List<Mahkeme>();
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var oge in doc.RootElement.EnumerateArray())
            {
                var birimId = Metin(oge, "birimId");
                var birimAdi = Metin(oge, "birimAdi");
                if (birimId != null && birimAdi != null)
                {
                    liste.Add(new Mahkeme(birimId, birimAdi));
                }
            }
        }

        _mahkemeler[anahtar] = liste;
        return liste;
    }

    /// <summary>
    /// Numeric fields are accepted as well and returned as their raw JSON text.
    /// </summary>
    private static string? Metin(JsonElement oge, string ad) =>
        oge.ValueKind == JsonValueKind.Object && oge.TryGetProperty(ad, out var p) && p.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? p.ToString()
            : null;

    /// <summary>Bir icra dairesinin adından <c>birimId</c>'sini bulur; ad, <see cref="MahkemeleriGetirAsync"/> ile gelen icra daireleri listesinde aranır. Hiçbir daireyle (ya da birden fazlasıyla) eşleşmezse null döner.</summary>
    public async Task<string?> BirimIdBulAsync(string birimAdi, CancellationToken ct = default)
    {
        // The lookup is built once and reused. Two daireler whose names normalise to the same text
        // would make ToDictionary throw.
        _icraAdToId ??= (await MahkemeleriGetirAsync(2, "1101", ct: ct))
            .ToDictionary(m => Normallestir(m.BirimAdi), m => m.BirimId);
        var normal = Normallestir(birimAdi);
        return _icraAdToId.TryGetValue(normal, out var id)
            ? id
            // Tam eşleşme yoksa birbirini içeren adlardan tek aday varsa onu alır.
            : _icraAdToId.Keys.Where(k => k.Contains(normal) || normal.Contains(k)).ToList() is [var aday] ? _icraAdToId[aday] : null;
    }

    /// <summary>
    /// This stays null until the first BirimIdBulAsync call.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _icraAdToId;

    /// <summary>Baştaki/sondaki boşlukları atar; büyük harfe çevirip Türkçe harfleri sadeleştirir ("İcra" = "ICRA").</summary>
    private static string Normallestir(string s) => TurkceMetin.Sadelestir(s.Trim());
}
