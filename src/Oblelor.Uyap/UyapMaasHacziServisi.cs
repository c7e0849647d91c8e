/*
 * Collects what a salary garnishment request needs for one case file: the list of employment
 * statuses, the institutions that may pay the debtor's salary, and the matching request type with
 * its code and fee. ParametreleriGetirAsync makes three remote calls in sequence, each in its own
 * try block. A failed call only adds an error line to a running text log, and the next step still
 * runs; cancellation is the only exception that propagates. Both response parsers walk the JSON
 * tree recursively with a depth cap and keep the first usable object per id. The log travels back
 * in the result as raw diagnostics.
 */
using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>
/// ÇALIŞMA DURUMU + MAAŞ VEREN KURUM — maaş haczinin iki alanı.
///
///  • Çalışma durumu: getMaasHacziParams_brd.ajx yanıtından gelir.
///  • Maaş veren kurum: dosyanın TARAFLARINDAN gelir (getDosyaTarafListesiWithTarafRol.ajx).
///</summary>
public sealed class UyapMaasHacziServisi(UyapHttpIstemcisi istemci)
{
    public async Task<MaasHacziParametreleri> ParametreleriGetirAsync(
        string dosyaId, string kisiKurumId, CancellationToken ct = default)
    {
        // Every call adds its response body or its error here; the entries are joined with blank
        // lines into the result's raw text, giving a trace of what was tried.
        var ham = new List<string>();

        // 1) Çalışma durumu listesi (body boş)
        var durumlar = new List<CalismaDurumu>();
        try
        {
            // The status list takes no parameters, so an empty object is sent as the body.
            using var durumYaniti = await istemci.PostAsync(UyapEndpoints.MaasHacziParametreleri, new { }, ct);
            ham.Add("calismaDurumlari: " + durumYaniti.RootElement.ToString());
            durumlar = DurumlariCikar(durumYaniti.RootElement);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { ham.Add("calismaDurumlari HATA: " + ex.Message); }

        // 2) Maaş veren kurumlar — dosyanın taraflarından. getDosyaTarafListesiWithTarafRol.ajx
        //    için birkaç gövde biçimi sırayla denenir; kayıt dönen ilk biçim kullanılır.
        var dosyaIdTirnakli = dosyaId.StartsWith('"') ? dosyaId : "\"" + dosyaId + "\"";
        // Trim removes every leading and trailing quote, so "\"123\"" becomes "123"; the quoted
        // form above adds quotes only when the id does not already start with one.
        var dosyaIdSade = dosyaId.Trim('"');
        // Kisalt keeps the log short by cutting anything beyond 700 characters.
        ham.Add("gönderilen dosyaId: " + Kisalt(dosyaId));

        // Order matters: bodies are tried top to bottom, and the loop stops at the first one that
        // yields at least one institution, so later bodies are never sent.
        var denenecekler = new List<(string Ad, object? Body)>
        {
            ("islemTuru=71, dosyaId olduğu gibi", new { dosyaId, islemTuru = 71 }),
            ("islemTuru=71, dosyaId TIRNAKLI", new { dosyaId = dosyaIdTirnakli, islemTuru = 71 }),
            ("islemTuru=71, dosyaId TIRNAKSIZ", new { dosyaId = dosyaIdSade, islemTuru = 71 }),
            ("islemTuru=\"71\" (metin)", new { dosyaId, islemTuru = "71" }),
            ("yalnız dosyaId", new { dosyaId }),
            ("islemTuru + kisiKurumId", new { dosyaId, islemTuru = 71, kisiKurumId }),
        };

        var kurumlar = new List<MaasVerenKurum>();
        foreach (var (ad, body) in denenecekler)
        {
            try
            {
                // A response with zero institutions and an exception both fall through to the next
                // body; if every body fails, kurumlar stays empty.
                using var doc = await istemci.PostAsync(UyapEndpoints.DosyaTarafListesi, body, ct);
                var govde = doc.RootElement.ToString();
                var bulunan = KurumlariCikar(doc.RootElement);
                ham.Add($"taraflar [{ad}] -> {bulunan.Count} kayıt: {Kisalt(govde)}");
                if (bulunan.Count > 0)
                {
                    kurumlar = bulunan;
                    break;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested) { ham.Add($"taraflar [{ad}] HATA: " + ex.Message); }
        }

        // 3) Talep türleri arasından maaş haczi talebini bul (kod + masraf).
        Oblelor.Core.Dosyalar.TalepTipi? talep = null;
        try
        {
            // The request type is searched in the Harc group. The first type whose name plus short
            // name contains "MAAŞ", ignoring case, is taken; if none matches, Talep stays null.
            var talepler = await new UyapTalepServisi(istemci).TalepTurleriGetirAsync(dosyaId, Oblelor.Core.Dosyalar.TalepGrubu.Harc, ct);
            talep = talepler.FirstOrDefault(t =>
                (t.Ad + " " + t.KisaAd).Contains("MAAŞ", StringComparison.OrdinalIgnoreCase));
            ham.Add($"talep listesi ({talepler.Count} tür) → maaş haczi: " +
                    (talep == null ? "BULUNAMADI" : $"kod={talep.Kod}, masraf={talep.Masraf}"));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { ham.Add("talep listesi HATA: " + ex.Message); }

        // Either list may be empty and Talep may be null, so callers must check them rather than
        // expect an exception.
        return new MaasHacziParametreleri(durumlar, kurumlar, string.Join("\n\n", ham))
        { Talep = talep };
    }

    /// <summary>Yanıt ağacında id+ad çiftli her nesneyi bul (derinlik sınırlı, döngüsüz).</summary>
    private static List<MaasVerenKurum> KurumlariCikar(JsonElement kok)
    {
        var sonuc = new List<MaasVerenKurum>();
        // One set is shared across the whole walk, so an id seen twice anywhere in the tree is
        // reported once, with the name found first.
        var gorulen = new HashSet<long>();
        Tara(kok, 0, sonuc, gorulen);
        return sonuc;
    }

    /// <summary>
    /// Names are tried in array order, and the first one holding a usable number wins; an object
    /// with both guncelKisiKurumId and id is identified by the former.
    /// </summary>
    private static readonly string[] KurumIdAdlari = { "guncelKisiKurumId", "kisiKurumID", "kisiKurumId", "kurumId", "id" };
    private static readonly string[] KurumAdiAdlari = { "tarafAdi", "kurumAdi", "unvan", "adi", "ad", "isyeriUnvan" };

    private static void Tara(JsonElement oge, int derinlik, List<MaasVerenKurum> sonuc, HashSet<long> gorulen)
    {
        // The root is depth 0, so anything nested more than eight levels below it is ignored.
        if (derinlik > 8) return;

        if (oge.ValueKind == JsonValueKind.Array)
        {
            foreach (var alt in oge.EnumerateArray())
                Tara(alt, derinlik + 1, sonuc, gorulen);
            return;
        }

        if (oge.ValueKind != JsonValueKind.Object) return;

        var id = IlkSayi(oge, KurumIdAdlari);
        var ad = IlkMetin(oge, KurumAdiAdlari);
        // The id must be positive and the name non-empty. An object whose id was already seen is
        // not added, but its children are still scanned.
        if (id is > 0 && ad.Length > 0 && gorulen.Add(id.Value))
        {
            sonuc.Add(new MaasVerenKurum(id.Value, ad));
            return;   // bu nesneyi içeridekilerle tekrar saymayalım
        }

        foreach (var ozellik in oge.EnumerateObject())
            Tara(ozellik.Value, derinlik + 1, sonuc, gorulen);
    }

    private static List<CalismaDurumu> DurumlariCikar(JsonElement kok)
    {
        var sonuc = new List<CalismaDurumu>();
        var gorulen = new HashSet<int>();
        TaraDurum(kok, 0, sonuc, gorulen);
        return sonuc;
    }

    /// <summary>
    /// Unlike institutions, a status code of zero or below is accepted; only a missing or
    /// non-numeric code rejects the object.
    /// </summary>
    private static readonly string[] DurumKodAdlari = { "value", "kod", "id", "deger" };
    private static readonly string[] DurumAdAdlari = { "name", "aciklama", "ad", "text", "adi" };

    private static void TaraDurum(JsonElement oge, int derinlik, List<CalismaDurumu> sonuc, HashSet<int> gorulen)
    {
        if (derinlik > 8) return;

        if (oge.ValueKind == JsonValueKind.Array)
        {
            foreach (var alt in oge.EnumerateArray())
                TaraDurum(alt, derinlik + 1, sonuc, gorulen);
            return;
        }

        if (oge.ValueKind != JsonValueKind.Object) return;

        var ad = IlkMetin(oge, DurumAdAdlari);
        var kod = IlkSayi(oge, DurumKodAdlari);
        // Codes are read as long and cast to int, both for the duplicate check and for the stored
        // value.
        if (kod is not null && ad.Length > 0 && gorulen.Add((int)kod.Value))
        {
            sonuc.Add(new CalismaDurumu((int)kod.Value, ad));
            return;
        }

        foreach (var ozellik in oge.EnumerateObject())
            TaraDurum(ozellik.Value, derinlik + 1, sonuc, gorulen);
    }

    /// <summary>
    /// For example, a 1000-character body becomes its first 700 characters followed by " …".
    /// </summary>
    private static string Kisalt(string metin) =>
        metin.Length <= 700 ? metin : metin.Substring(0, 700) + " …";

    /// <summary>
    /// Returns the first listed property that holds an integer fitting in a long, either as a JSON
    /// number or as a numeric string, e.g. 42 or "42". A value like 3.5 or "abc" is skipped and the
    /// next name is tried.
    /// </summary>
    private static long? IlkSayi(JsonElement nesne, string[] adlar)
    {
        foreach (var ad in adlar)
        {
            if (!nesne.TryGetProperty(ad, out var deger)) continue;
            if (deger.ValueKind == JsonValueKind.Number && deger.TryGetInt64(out var n)) return n;
            if (deger.ValueKind == JsonValueKind.String && long.TryParse(deger.GetString(), out var m)) return m;
        }
        return null;
    }

    /// <summary>
    /// Returns the first non-empty text among the listed names, trimmed, or an empty string when
    /// none has one.
    /// </summary>
    private static string IlkMetin(JsonElement nesne, string[] adlar)
    {
        foreach (var ad in adlar)
        {
            var m = JsonOku.Metin(nesne, ad);
            if (m.Length > 0) return m.Trim();
        }
        return "";
    }
}
