/*
 * Sends search requests to the file-search endpoint through the shared HTTP client and reads its
 * nested-array reply, whose first element holds the row objects and, for listings, whose second
 * element holds a total. DosyaIdBulAsync takes only the first matching row's dosyaId.
 * DosyalariListeleAsync can save the raw reply to disk, then maps every row that has a dosyaId
 * into a summary. Ilk supplies fallbacks across alternative field names. No state is kept between
 * calls.
 */
using System.Text.Json;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// Dosya arama ucu (<c>search_phrase_detayli.ajx</c>): yıl ve sıra numarasından bir dosyanın
/// <c>dosyaId</c>'sini bulur ya da bir birimdeki dosyaları listeler.
/// </summary>
public sealed class UyapDosyaAramaServisi(UyapHttpIstemcisi istemci)
{
    public async Task<string?> DosyaIdBulAsync(string birimId, int dosyaYil, int dosyaSira, string birimTuru2 = "1101", string birimTuru3 = "2", CancellationToken ct = default)
    {
        // Only one page of up to ten results is requested, and only its first row is used below,
        // so further matches for the same year and sequence number are ignored.
        using var doc = await istemci.PostAsync(UyapEndpoints.DosyaAra, new { pageNumber = 0, pageSize = 10, state = 1, dosyaYil, dosyaSira, birimId, birimTuru2, birimTuru3 }, ct);
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
        {
            return null;
        }

        // The first element of the reply must itself be the array of rows; a non-array or empty
        // reply yields null rather than an exception.
        var ilk = doc.RootElement[0];
        if (ilk.ValueKind != JsonValueKind.Array || ilk.GetArrayLength() == 0)
        {
            return null;
        }

        return ilk[0].GetProperty("dosyaId").GetString();
    }

    /// <summary>Bir birimdeki açık ya da kapalı dosyaları sayfa sayfa listeler ve toplam kayıt sayısını döndürür.
    /// <para><paramref name="hamYanitYolu"/> verilirse ham yanıt o dosyaya yazılır; yazılamazsa liste yine döner.</para>
    /// </summary>
    public async Task<(IReadOnlyList<DosyaOzeti> Dosyalar, int ToplamSayi)> DosyalariListeleAsync(string birimId, string birimTuru2, string birimTuru3, bool dosyaKapaliMi, int pageNumber = 1, int pageSize = 50, string? hamYanitYolu = null, CancellationToken ct = default)
    {
        using var doc = await istemci.PostAsync(UyapEndpoints.DosyaAra, new { dosyaKapaliMi = dosyaKapaliMi ? 1 : 0, pageSize, pageNumber, birimId, birimTuru2, birimTuru3, dosyaYil = 0 }, ct);

        var kok = doc.RootElement;
        // The raw JSON is written before any shape check, so an unexpected reply is still saved.
        // Only IO and permission errors are swallowed; cancellation through ct still propagates.
        if (hamYanitYolu != null)
        {
            try
            {
                var klasor = Path.GetDirectoryName(hamYanitYolu);
                if (!string.IsNullOrEmpty(klasor))
                {
                    Directory.CreateDirectory(klasor);
                }

                await File.WriteAllTextAsync(hamYanitYolu, kok.GetRawText(), ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Ham yanıt kaydı isteğe bağlı; yazılamazsa liste yine de döner.
            }
        }

        if (kok.ValueKind != JsonValueKind.Array || kok.GetArrayLength() == 0 || kok[0].ValueKind != JsonValueKind.Array)
        {
            return ([], 0);
        }

        // İkinci öğe toplam kayıt sayısıdır; yoksa listedeki kayıt sayısı kullanılır.
        var toplam = kok.GetArrayLength() > 1 && kok[1].TryGetInt32(out var d) ? d : 0;

        var dosyalar = new List<DosyaOzeti>();
        foreach (var oge in kok[0].EnumerateArray())
        {
            var dosyaId = JsonOku.Metin(oge, "dosyaId");
            // Rows without a dosyaId are dropped, so they count toward neither the list nor the
            // fallback total.
            if (dosyaId.Length == 0)
            {
                continue;
            }

            dosyalar.Add(new DosyaOzeti(
                DosyaId: dosyaId,
                DosyaNo: JsonOku.Metin(oge, "dosyaNo"),
                BirimAdi: JsonOku.Metin(oge, "birimAdi"),
                DosyaTuru: Ilk(oge, "dosyaTur", "dosyaTurAd", "dosyaTuru"),
                DosyaDurumu: Ilk(oge, "dosyaDurum", "genelDosyaDurumu", "dosyaDurumu"),
                AcilisTarihi: Ilk(oge, "dosyaAcilisTarihi", "acilisTarihi", "dosyaAcilisTarihiStr"),
                TarafKarakteri: Ilk(oge, "taraflar", "tarafAdi", "taraf")));
        }

        // For example, if the second element is missing, not an integer or 0, and 12 of 14 rows
        // carry a dosyaId, the returned total is 12.
        return (dosyalar, toplam == 0 ? dosyalar.Count : toplam);
    }

    /// <summary>
    /// Returns the first non-empty value among the given names, in order, or an empty string if
    /// none has one.
    /// </summary>
    private static string Ilk(JsonElement oge, params string[] adlar)
    {
        foreach (var ad in adlar)
        {
            var deger = JsonOku.Metin(oge, ad);
            if (deger.Length > 0)
            {
                return deger;
            }
        }

        return "";
    }
}
