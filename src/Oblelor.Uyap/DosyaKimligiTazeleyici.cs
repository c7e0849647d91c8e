using System.Text.Json;
using Oblelor.Core.Sorgular;

namespace Oblelor.Uyap;

/// <summary>
/// Bir sorgu sonucunun dosya kimliğini, UYAP aramasında dönen <c>birimId</c>'den türeterek tazeler.
/// </summary>
public sealed class DosyaKimligiTazeleyici
{
    private readonly UyapHttpIstemcisi _istemci;

    public DosyaKimligiTazeleyici(UyapHttpIstemcisi istemci) => _istemci = istemci;

    /// <summary>
    /// Sonucun <c>birimId</c>'si biliniyorsa arama tekrarlanır; bulunursa eski kimlik yerine yenisi
    /// döner. Bilinmiyorsa ya da arama bir şeye yaramazsa eski kimlik aynen geri verilir.
    /// </summary>
    public async Task<string?> TazeleAsync(SorguSonucu sonuc, CancellationToken ct = default)
    {
        // A stored BirimId wins; the raw JSON is scanned only when it is null or empty.
        var birimId = !string.IsNullOrEmpty(sonuc.BirimId) ? sonuc.BirimId : BirimIdCikar(sonuc.HamVeri);
        // Without a birimId or a parsable number no search is made, and the old id is returned
        // even if it is null.
        if (birimId is null || !DosyaNoAyristir(sonuc.DosyaNo, out var yil, out var sira))
            return sonuc.DosyaId;

        var arama = new UyapDosyaAramaServisi(_istemci);
        var yeniKimlik = await arama.DosyaIdBulAsync(birimId, yil, sira, "1101", "2", ct);
        // A search that finds nothing keeps the old id rather than clearing it.
        return yeniKimlik ?? sonuc.DosyaId;
    }

    /// <summary>"2023/013472" biçimli dosya numarasını yıl ve sıraya ayırır.</summary>
    public static bool DosyaNoAyristir(string? dosyaNo, out int yil, out int sira)
    {
        // Both outputs are zeroed first, so a failed parse always leaves 0 and 0.
        yil = 0;
        sira = 0;
        // With a split limit of 2, "2023/013472" gives 2023 and 13472, since leading zeros are
        // lost in parsing; "2023/1/2" leaves "1/2" as the second part and fails.
        var parcalar = (dosyaNo ?? "").Split('/', 2);
        return parcalar.Length == 2
            && int.TryParse(parcalar[0].Trim(), out yil)
            && int.TryParse(parcalar[1].Trim(), out sira);
    }

    /// <summary>
    /// Ham JSON'dan <c>birimId</c>'yi çıkarır — dizi içindeki nesnelerde de aranır. Bulunamazsa
    /// <c>null</c>.
    /// </summary>
    public static string? BirimIdCikar(string? hamVeri)
    {
        if (string.IsNullOrWhiteSpace(hamVeri))
            return null;
        try
        {
            using var belge = JsonDocument.Parse(hamVeri);
            return BirimIdBul(belge.RootElement, 0);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string? BirimIdBul(JsonElement oge, int derinlik)
    {
        // Nesting deeper than 8 levels is not searched, so a birimId buried deeper is reported as
        // not found.
        if (derinlik > 8)
            return null;
        if (oge.ValueKind == JsonValueKind.Array)
        {
            foreach (var eleman in oge.EnumerateArray())
            {
                var bulunan = BirimIdBul(eleman, derinlik + 1);
                if (bulunan is not null)
                    return bulunan;
            }
            return null;
        }
        if (oge.ValueKind != JsonValueKind.Object)
            return null;

        // The object's own birimId is checked before its children, so it wins over nested ones; an
        // empty value counts as absent.
        var dogrudan = JsonOku.Metin(oge, "birimId");
        if (dogrudan.Length > 0)
            return dogrudan;

        foreach (var ozellik in oge.EnumerateObject())
        {
            var bulunan = BirimIdBul(ozellik.Value, derinlik + 1);
            if (bulunan is not null)
                return bulunan;
        }
        return null;
    }
}
