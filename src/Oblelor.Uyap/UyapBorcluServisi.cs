using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>
/// Bir dosyanın borçlu kayıtlarını çeker: kişiyse ad-soyad ve TC kimlik no,
/// kurumsa unvan ve vergi no ile.
/// </summary>
public sealed class UyapBorcluServisi(UyapHttpIstemcisi istemci)
{
    public async Task<IReadOnlyList<BorcluKaydi>> BorculariGetirAsync(string dosyaId, CancellationToken ct = default)
    {
        using var doc = await istemci.PostAsync(UyapEndpoints.BorcluListesi, new { dosyaId }, ct);
        // Yanıt düz bir dizi olmalı.
        var liste = doc.RootElement;
        // The raw reply is put in the message to help diagnose a changed format.
        if (liste.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException($"dosya_borclu_list.ajx yanıtı beklenen dizi formatında değil: {liste.GetRawText()}");
        }

        var borclular = new List<BorcluKaydi>();
        foreach (var oge in liste.EnumerateArray())
        {
            // Entries without a readable kisiKurumId are skipped entirely.
            if (oge.ValueKind != JsonValueKind.Object || KimlikOku(oge) is not { } kimlik)
            {
                continue;
            }

            // <c>kisiTumDVO</c> varsa kayıt bir kişidir; yoksa kurum alanlarına bakılır.
            if (oge.TryGetProperty("kisiTumDVO", out var kisi) && kisi.ValueKind == JsonValueKind.Object)
            {
                var ad = JsonOku.Metin(kisi, "adi");
                var soyad = JsonOku.Metin(kisi, "soyadi");
                var tc = JsonOku.Metin(kisi, "tcKimlikNo");
                // Missing name parts leave a trimmed, possibly empty name. An empty TC number
                // becomes null.
                borclular.Add(new BorcluKaydi((ad + " " + soyad).Trim(), kimlik, tc.Length > 0 ? tc : null));
            }
            else
            {
                // Kurum bilgisi için bilinen alan adlarını sırayla dene; hiçbiri yoksa kaydı atla.
                foreach (var kkName in new[] { "kurumDVO", "kurumTumDVO", "kurum" })
                {
                    if (!oge.TryGetProperty(kkName, out var kurum) || kurum.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // The title is tried as kurumAdi, then unvan, then adi. It may still end up
                    // empty.
                    var unvan = JsonOku.Metin(kurum, "kurumAdi");
                    if (unvan.Length == 0)
                    {
                        unvan = JsonOku.Metin(kurum, "unvan");
                    }

                    if (unvan.Length == 0)
                    {
                        unvan = JsonOku.Metin(kurum, "adi");
                    }

                    var vergi = JsonOku.Metin(kurum, "vergiNo");
                    borclular.Add(new BorcluKaydi(unvan.Trim(), kimlik, vergi.Length > 0 ? vergi : null));
                    // Only the first matching kurum object is used.
                    break;
                }
            }
        }

        return borclular;
    }

    /// <summary>Kimlik hem JSON sayısı hem string olarak gelebiliyor — ikisi de kabul.</summary>
    private static long? KimlikOku(JsonElement oge)
    {
        if (!oge.TryGetProperty("kisiKurumId", out var p))
        {
            return null;
        }

        // Anything that is not an integer fitting in a long gives null.
        return p.ValueKind switch
        {
            JsonValueKind.Number when p.TryGetInt64(out var s) => s,
            JsonValueKind.String when long.TryParse(p.GetString(), out var s) => s,
            _ => null,
        };
    }
}
