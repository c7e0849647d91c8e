/*
 * Asks the portal for a file's request list in one request group and maps each object with a
 * non-empty talepAdi into a TalepTipi. A reply that is not an array yields an empty list, and a
 * missing code, fee or postage id defaults to 0.
 */
using System.Text.Json;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>Bir dosya için istenebilecek talep türlerini portalın talep listesinden okur.</summary>
public sealed class UyapTalepServisi(UyapHttpIstemcisi istemci)
{
    public async Task<IReadOnlyList<TalepTipi>> TalepTurleriGetirAsync(string dosyaId, TalepGrubu grup, CancellationToken ct = default)
    {
        using var doc = await istemci.PostAsync(UyapEndpoints.TalepListesi, new { dosyaId, talepGrupKodu = (int)grup }, ct);
        var liste = new List<TalepTipi>();
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return liste;
        foreach (var oge in doc.RootElement.EnumerateArray())
        {
            var ad = JsonOku.Metin(oge, "talepAdi");
            // Items that are not objects or have no name are skipped instead of failing the whole
            // list.
            if (oge.ValueKind != JsonValueKind.Object || ad.Length == 0)
                continue;
            liste.Add(new TalepTipi(JsonOku.TamSayi(oge, "talepKodu") ?? 0, ad, JsonOku.Metin(oge, "talepKisaAdi"),
                JsonOku.Ondalik(oge, "masraf") ?? 0, JsonOku.TamSayi(oge, "postaMasrafId") ?? 0));
        }
        return liste;
    }
}
