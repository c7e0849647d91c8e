/*
 * Queries three detail endpoints for one file through the shared HTTP client and maps their JSON
 * into fee, history and payment records. The fee check turns failures into null unless the caller
 * cancelled, while the other two methods let errors propagate. History rows are found by Satirlar,
 * which searches the reply for the first array of objects. Payment and refund lists are read by
 * name from a single reply and sorted newest first by Kayitlar. No state is kept between calls.
 */
using System.Text.Json;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// Dosya detay uçları: ücret kontrolü (<c>ws_sorgu_dosya_kontrolu_brd.ajx</c>),
/// safahat (<c>dosya_safahat_bilgileri_brd.ajx</c>) ve tahsilat/reddiyat
/// (<c>dosya_tahsilat_reddiyat_bilgileri_brd.ajx</c>) bilgileri.
/// </summary>
public sealed class UyapDosyaDetayServisi(UyapHttpIstemcisi istemci)
{
    /// <summary>
    /// Dosya için <c>ucretAlinacakDosyaSayisi</c> değerini döndürür; sorgu başarısız olursa null.
    /// </summary>
    public async Task<int?> UcretliMiAsync(string dosyaId, CancellationToken ct = default)
    {
        try
        {
            using var doc = await istemci.PostAsync(UyapEndpoints.SorguDosyaKontrolu, new { dosyaId }, ct);
            return JsonOku.TamSayi(doc.RootElement, "ucretAlinacakDosyaSayisi");
        }
        catch (Exception) when (!ct.IsCancellationRequested) // kullanıcı iptali akar
        {
            // Sorgu başarısızsa sonuç bilinmiyor sayılır.
            return null;
        }
    }

    public async Task<IReadOnlyList<Safahat>> SafahatGetirAsync(string dosyaId, CancellationToken ct = default)
    {
        using var doc = await istemci.PostAsync(UyapEndpoints.SafahatBilgileri, new { dosyaId }, ct);
        var satirlar = new List<Safahat>();
        // Satirlar finds the rows wherever the reply nests them, so a reply with no array of
        // objects within reach gives an empty list instead of an error.
        foreach (var oge in Satirlar(doc.RootElement))
        {
            satirlar.Add(new Safahat
            {
                Birim = JsonOku.Metin(oge, "islemYapanBirim"),
                Tarih = JsonOku.Metin(oge, "safahatTarihiSTR"),
                IslemTuru = JsonOku.Metin(oge, "safahatTuruAciklama"),
                Aciklama = JsonOku.Metin(oge, "aciklama"),
                Durum = JsonOku.Metin(oge, "safahatStatuKodAciklama"),
            });
        }

        return satirlar;
    }

    /// <summary>
    /// Dosyanın tahsilat ve reddiyat kayıtları (<c>tahsilatList</c> ve <c>reddiyatList</c>),
    /// her biri tarihe göre yeniden eskiye sıralı.
    /// </summary>
    public async Task<(IReadOnlyList<TahsilatKaydi> Tahsilatlar, IReadOnlyList<TahsilatKaydi> Reddiyatlar)> TahsilatGetirAsync(string dosyaId, string dosyaTurKod, CancellationToken ct = default)
    {
        using var doc = await istemci.PostAsync(UyapEndpoints.TahsilatReddiyat, new { dosyaId, dosyaTurKod }, ct);
        var kok = doc.RootElement;
        // Both lists are built from the same reply, each by its own property name.
        return (Kayitlar(kok, "tahsilatList"), Kayitlar(kok, "reddiyatList"));
    }

    private static List<TahsilatKaydi> Kayitlar(JsonElement kok, string ad)
    {
        var liste = new List<TahsilatKaydi>();
        foreach (var oge in JsonOku.Dizi(kok, ad))
        {
            liste.Add(new TahsilatKaydi
            {
                DosyaNo = JsonOku.Metin(oge, "dosyaNo"),
                Birim = JsonOku.Metin(oge, "birimAdi"),
                Tur = JsonOku.Metin(oge, "tahsilatTuru"),
                Tarih = JsonOku.Tarih(oge, "tahsilatTarihi"),
                OdeyenKisi = JsonOku.Metin(oge, "odeyenKisi"),
                MakbuzNo = JsonOku.Metin(oge, "makbuzNo"),
                Tutar = JsonOku.Ondalik(oge, "tahsilatTutari"),
                Kalan = JsonOku.Ondalik(oge, "kalanMiktar"),
            });
        }

        // Records without a date sort as DateTime.MinValue, so they come after every dated record.
        // For example, records dated yesterday, undated and today come out as today, yesterday,
        // undated.
        return liste.OrderByDescending(k => k.Tarih ?? DateTime.MinValue).ToList();
    }

    /// <summary>Yanıtta bulunan ilk nesne dizisinin öğelerini döndürür; nesnelerin içine
    /// en çok dört kat iner ve satır bulunan ilk özellikte durur.</summary>
    private static IEnumerable<JsonElement> Satirlar(JsonElement kok, int derinlik = 0)
    {
        // The root is depth 0, so objects up to four levels below it are searched, and anything
        // deeper yields nothing.
        if (derinlik > 4)
        {
            yield break;
        }

        // Only the object items of an array are returned. Arrays nested inside an array are not
        // searched, and an array without objects yields nothing, so the caller moves on to the
        // next property.
        if (kok.ValueKind == JsonValueKind.Array)
        {
            foreach (var oge in kok.EnumerateArray())
            {
                if (oge.ValueKind == JsonValueKind.Object)
                {
                    yield return oge;
                }
            }
        }
        else if (kok.ValueKind == JsonValueKind.Object)
        {
            // Properties are tried in document order, and the search stops at the first one that
            // produced rows. For {"a":1,"b":[{}],"c":[{}]} only b's item is returned.
            foreach (var ozellik in kok.EnumerateObject())
            {
                var bulundu = false;
                foreach (var oge in Satirlar(ozellik.Value, derinlik + 1))
                {
                    bulundu = true;
                    yield return oge;
                }

                if (bulundu)
                {
                    break;
                }
            }
        }
    }
}
