/*
 * Wraps the shared HTTP client to query a court-records service about an institution or a person
 * and the case files linked to them. KurumBulAsync turns a tax or Mersis number into an
 * institution id and name. TarafDosyalariniAraAsync pages through the party-search endpoint and
 * collects file records; KurumDosyalariniAraAsync is its institution preset. The per-file methods
 * take a dosyaId, such as one from the search results, and read that file's parties, account lines
 * or detail fields. To reach row objects they either go through Satirlar or unwrap a one-element
 * array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// Kurum (şirket vb.) dosyalarının bağımsız servisi.
/// <list type="bullet">
///   <item><c>kurumSorgula.ajx</c> — VKN/MersisNo → kurum (<c>kisiKurumID</c>).</item>
///   <item><c>search_phrase_taraf_detayli.ajx</c> — kurumun tüm dosyaları.</item>
///   <item><c>dosya_taraf_bilgileri_brd.ajx</c> — seçili dosyanın taraf tablosu.</item>
/// </list>
/// </summary>
public sealed class UyapKurumDosyaServisi
{
    /// <summary>
    /// This is the only state the service holds: every request goes through it, and nothing is
    /// cached between calls.
    /// </summary>
    private readonly UyapHttpIstemcisi _istemci;

    public UyapKurumDosyaServisi(UyapHttpIstemcisi istemci) => _istemci = istemci;

    /// <summary>
    /// VKN/MersisNo'tan kurumu bulur. Dönüş: (<c>kisiKurumID</c>, ad) — bulunmazsa
    /// <c>kisiKurumID</c> null ve ad boş.
    /// </summary>
    public async Task<(long? KurumId, string Ad)> KurumBulAsync(
        string? vergiNo, string? mersisNo = null, CancellationToken ct = default)
    {
        // Only non-blank, trimmed identifiers go into the body. If both are blank, the method
        // returns (null, "") without sending a request.
        var govde = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(vergiNo))
            govde["vergiNo"] = vergiNo.Trim();
        if (!string.IsNullOrWhiteSpace(mersisNo))
            govde["mersisNo"] = mersisNo.Trim();
        if (govde.Count == 0)
            return (null, "");

        using var yanit = await _istemci.PostAsync(UyapEndpoints.KurumSorgula, govde, ct);
        var kok = yanit.RootElement;
        // The endpoint may answer with an array or a single object. Only the first array element
        // is used, so extra matches are ignored. An empty array stays an array and fails the
        // object check below.
        var nesne = kok.ValueKind == JsonValueKind.Array && kok.GetArrayLength() > 0 ? kok[0] : kok;
        if (nesne.ValueKind != JsonValueKind.Object)
            return (null, "");

        long? kisiKurumId = null;
        // Key spellings are tried in order, and the first one holding an integer wins, whether it
        // is a JSON number or a numeric string such as "12345". If a key exists but its value
        // can't be used, the loop moves on to the next spelling.
        foreach (var alan in new[] { "kisiKurumID", "kisiKurumId", "kurumId" })
        {
            if (nesne.TryGetProperty(alan, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var sayi))
                {
                    kisiKurumId = sayi;
                    break;
                }
                if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var metinSayi))
                {
                    kisiKurumId = metinSayi;
                    break;
                }
            }
        }

        var ad = "";
        // Name keys are tried in order and the first non-blank trimmed value is kept. If none has
        // text, ad stays "".
        foreach (var alan in new[] { "kurumAdi", "unvan", "adi", "ad" })
        {
            ad = JsonOku.Metin(nesne, alan).Trim();
            if (ad.Length > 0)
                break;
        }

        return (kisiKurumId, ad);
    }

    /// <summary>
    /// Kurumun tüm dosyaları (sayfalı). Anahtarlar dosya-detay-araması ile aynı
    /// (<c>kurumAdi</c> + <c>vergiNo</c>/<c>mersisNo</c>, <c>tarafTuru</c>=1).
    /// </summary>
    public Task<IReadOnlyList<TarafDosyaKaydi>> KurumDosyalariniAraAsync(
        string vergiNo,
        string birimTuru2,
        string birimTuru3,
        bool acik = true,
        string? hamYanitYolu = null,
        Action<int, int>? ilerleme = null,
        CancellationToken ct = default)
        => TarafDosyalariniAraAsync(new TarafTanimi { Tur = TarafTuru.Kurum, VergiNo = vergiNo },
            birimTuru2, birimTuru3, acik, hamYanitYolu, ilerleme, ct);

    /// <summary>
    /// Bir taraf ararken uç noktanın anahtarları: kurum → <c>kurumAdi</c>
    /// + <c>vergiNo</c>/<c>mersisNo</c> + <c>tarafTuru</c>=1; kişi → <c>tarafTuru</c>=0 +
    /// <c>tcKimlikNo</c> + <c>adi</c>/<c>soyadi</c>. İsteğe bağlı <paramref name="hamYanitYolu"/>:
    /// ilk sayfanın ham gövdesi yazılır.
    /// </summary>
    public async Task<IReadOnlyList<TarafDosyaKaydi>> TarafDosyalariniAraAsync(
        TarafTanimi taraf,
        string birimTuru2,
        string birimTuru3,
        bool acik = true,
        string? hamYanitYolu = null,
        Action<int, int>? ilerleme = null,
        CancellationToken ct = default)
    {
        // gorulen holds the dosyaId values already added, so a file that appears on two pages is
        // kept once. toplam starts at int.MaxValue so the loop runs until the server reports a
        // total.
        var sonuc = new List<TarafDosyaKaydi>();
        var gorulen = new HashSet<string>();
        var sayfa = 1;
        var toplam = int.MaxValue;

        // If cancellation is noticed at this check, the method returns the files gathered so far
        // instead of throwing.
        while (sonuc.Count < toplam && !ct.IsCancellationRequested)
        {
            // acik maps open files to status code 0 and closed files to 1. The page size is fixed
            // at 100, and the short-page check below depends on that value.
            var govde = new Dictionary<string, object?>
            {
                ["dosyaDurumKod"] = acik ? 0 : 1,
                ["pageSize"] = 100,
                ["pageNumber"] = sayfa,
                ["birimTuru2"] = birimTuru2,
                ["birimTuru3"] = birimTuru3,
                ["tarafTuru"] = taraf.KurumMu ? 1 : 0,
            };
            // Ekle leaves out blank party fields rather than sending them empty.
            if (taraf.KurumMu)
            {
                Ekle(govde, "kurumAdi", taraf.Ad);
                Ekle(govde, "mersisNo", taraf.MersisNo);
                Ekle(govde, "vergiNo", taraf.VergiNo);
            }
            else
            {
                Ekle(govde, "tcKimlikNo", taraf.TcKimlikNo);
                Ekle(govde, "adi", taraf.Ad);
                Ekle(govde, "soyadi", taraf.Soyad);
            }

            using var yanit = await _istemci.PostAsync(UyapEndpoints.DosyaTarafAra, govde, ct);
            var kok = yanit.RootElement;
            // Only the first page's raw JSON is written. The folder is created first because
            // WriteAllTextAsync needs it to exist, and IO or permission failures are swallowed so
            // the search goes on.
            if (hamYanitYolu != null && sayfa == 1)
            {
                try
                {
                    var klasor = Path.GetDirectoryName(hamYanitYolu);
                    if (!string.IsNullOrEmpty(klasor))
                        Directory.CreateDirectory(klasor);
                    await File.WriteAllTextAsync(hamYanitYolu, kok.GetRawText(), ct);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Teşhis dosyası yazılamadı — ayıklama kendi devam eder.
                }
            }
            // The expected shape is an array whose first element is the row array and whose second
            // is the total count. Any other shape ends paging with what has been gathered.
            if (kok.ValueKind != JsonValueKind.Array || kok.GetArrayLength() == 0
                || kok[0].ValueKind != JsonValueKind.Array)
                break;

            // With only one element in the root array, toplam goes back to int.MaxValue, which
            // leaves the short-page check as the stop condition.
            toplam = kok.GetArrayLength() > 1 && kok[1].TryGetInt32(out var sayi) ? sayi : int.MaxValue;
            // Counts every raw row, including rows DosyaOku rejects and duplicates. This way the
            // page-size check reflects what the server sent, not what was kept.
            var sayfaSatirGelen = 0;
            foreach (var d in kok[0].EnumerateArray())
            {
                sayfaSatirGelen++;
                var kaydi = DosyaOku(d);
                if (kaydi != null && gorulen.Add(kaydi.DosyaId))
                    sonuc.Add(kaydi);
            }
            // Reports the distinct files collected so far and the current total, which is
            // int.MaxValue while the total is unknown.
            ilerleme?.Invoke(sonuc.Count, toplam);

            // A page shorter than 100 rows is taken as the last one. With 230 files, pages 1 and 2
            // bring 100 each, page 3 brings 30, and the loop ends.
            if (sayfaSatirGelen == 0 || sayfaSatirGelen < 100)
                break;
            sayfa++;
        }

        return sonuc;
    }

    /// <summary>Boş/whitespace değer göndermez.</summary>
    private static void Ekle(Dictionary<string, object?> govde, string ad, string? deger)
    {
        // Trims the value and skips null or whitespace, so the body never carries a blank key.
        if (!string.IsNullOrWhiteSpace(deger))
            govde[ad] = deger.Trim();
    }

    /// <summary>
    /// dosyaId is the dedup key in the search, so a row that is not an object or has an empty
    /// dosyaId returns null and is dropped by the caller.
    /// </summary>
    private static TarafDosyaKaydi? DosyaOku(JsonElement d)
    {
        if (d.ValueKind != JsonValueKind.Object)
            return null;
        var dosyaId = JsonOku.Metin(d, "dosyaId");
        if (dosyaId.Length == 0)
            return null;
        return new TarafDosyaKaydi(
            dosyaId,
            JsonOku.Metin(d, "dosyaNo"),
            JsonOku.Metin(d, "birimId"),
            JsonOku.Metin(d, "birimAdi"),
            JsonOku.Metin(d, "dosyaTurKod"),
            JsonOku.Metin(d, "dosyaTur"),
            JsonOku.Metin(d, "dosyaDurum"),
            JsonOku.Metin(d, "dosyaDurumKod"),
            AcilisTarihiOku(d));
    }

    /// <summary>
    /// Handles two shapes: a nested dosyaAcilisTarihi.date object with integer year, month and day,
    /// or a plain value under dosyaAcilisTarihi or dosyaAcilisTarihiStr that JsonOku.Tarih reads.
    /// </summary>
    private static DateTime? AcilisTarihiOku(JsonElement d)
    {
        if (d.TryGetProperty("dosyaAcilisTarihi", out var tarih)
            && tarih.ValueKind == JsonValueKind.Object
            && tarih.TryGetProperty("date", out var bolunmus)
            && bolunmus.ValueKind == JsonValueKind.Object)
        {
            var yil = JsonOku.TamSayi(bolunmus, "year");
            var ay = JsonOku.TamSayi(bolunmus, "month");
            var gun = JsonOku.TamSayi(bolunmus, "day");
            // The range check only screens out plainly bad parts and leaves per-month day limits
            // to the DateTime constructor. For example, year 2021, month 2, day 30 passes here,
            // the constructor throws, and null is returned.
            if (yil is > 1900 && ay is >= 1 and <= 12 && gun is >= 1 and <= 31)
            {
                try
                {
                    return new DateTime(yil!.Value, ay!.Value, gun!.Value);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Geçersiz gün/ay — tarih yok sayılır.
                }
            }
            // Once the nested shape is present, the string fallbacks are not tried, even when its
            // parts were invalid.
            return null;
        }
        return JsonOku.Tarih(d, "dosyaAcilisTarihi")
            ?? JsonOku.Tarih(d, "dosyaAcilisTarihiStr");
    }

    /// <summary>Bir dosyanın taraf tablosu (rol / kişi-kurum / vekil).</summary>
    public async Task<IReadOnlyList<DosyaTarafi>> TaraflariGetirAsync(string dosyaId, CancellationToken ct = default)
    {
        // Rows whose trimmed adi is empty are skipped. The role, kind and representative fields
        // are trimmed and may be empty.
        using var yanit = await _istemci.PostAsync(UyapEndpoints.DosyaTaraflari, new { dosyaId }, ct);
        var taraflar = new List<DosyaTarafi>();
        foreach (var satir in Satirlar(yanit.RootElement))
        {
            var adi = JsonOku.Metin(satir, "adi").Trim();
            if (adi.Length == 0)
                continue;
            taraflar.Add(new DosyaTarafi(
                JsonOku.Metin(satir, "rol").Trim(),
                JsonOku.Metin(satir, "kisiKurum").Trim(),
                adi,
                JsonOku.Metin(satir, "vekil").Trim()));
        }
        return taraflar;
    }

    /// <summary>Hesap (tutar) tablosu — anahtarlar <c>grupId</c>, <c>textAlan</c>, <c>degerAlan</c>.</summary>
    public async Task<IReadOnlyList<HesapKalemi>> HesapGetirAsync(string dosyaId, CancellationToken ct = default)
    {
        // Rows without textAlan are skipped, and a missing grupId becomes 0. The amount is read by
        // JsonOku.Ondalik.
        using var yanit = await _istemci.PostAsync(UyapEndpoints.DosyaHesap, new { dosyaId }, ct);
        var kalemler = new List<HesapKalemi>();
        foreach (var satir in Satirlar(yanit.RootElement))
        {
            var textAlan = JsonOku.Metin(satir, "textAlan").Trim();
            if (textAlan.Length == 0)
                continue;
            kalemler.Add(new HesapKalemi(
                JsonOku.TamSayi(satir, "grupId") ?? 0,
                textAlan,
                JsonOku.Ondalik(satir, "degerAlan")));
        }
        return kalemler;
    }

    /// <summary>Dosya ayrıntı alanları — adlandırılmış anlam haritası için.</summary>
    public async Task<IReadOnlyDictionary<string, string>> AyrintiGetirAsync(string dosyaId, CancellationToken ct = default)
    {
        using var yanit = await _istemci.PostAsync(UyapEndpoints.DosyaAyrinti, new { dosyaId }, ct);
        // Keys are compared case-insensitively, so when two fields differ only in case, the later
        // one's value is kept.
        var sonuc = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var kok = yanit.RootElement;
        // A root array is unwrapped to its first element. An empty array stays an array and
        // returns an empty map below.
        if (kok.ValueKind == JsonValueKind.Array && kok.GetArrayLength() > 0)
            kok = kok[0];
        if (kok.ValueKind != JsonValueKind.Object)
            return sonuc;
        foreach (var alan in kok.EnumerateObject())
        {
            // Yalnızca yaprak (skaler) alanlar — iç içe nesne/dizi stringe çevrilmez.
            var metin = alan.Value.ValueKind switch
            {
                JsonValueKind.String => alan.Value.GetString() ?? "",
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => alan.Value.ToString(),
                _ => "",
            };
            // Values that are blank after trimming are left out, so a missing key covers both
            // absent and empty fields.
            if (metin.Trim().Length > 0)
                sonuc[alan.Name] = metin.Trim();
        }
        return sonuc;
    }

    /// <summary>Bir yanıtın içindeki satır nesneleri: kök dizi ise doğrudan, nesne ise
    /// satır içeren ilk dizi alanı (en fazla üç düzey iç içe).</summary>
    private static IEnumerable<JsonElement> Satirlar(JsonElement kok, int derinlik = 0)
    {
        // Recursion starts at depth 0 and stops past depth 3.
        if (derinlik > 3)
            yield break;
        if (kok.ValueKind == JsonValueKind.Array)
        {
            // Only object elements are yielded. Strings, numbers and nested arrays inside the
            // array are skipped.
            foreach (var oge in kok.EnumerateArray())
                if (oge.ValueKind == JsonValueKind.Object)
                    yield return oge;
            yield break;
        }
        if (kok.ValueKind != JsonValueKind.Object)
            yield break;
        // Only the first array-valued property that yields at least one object row is used. Later
        // arrays are ignored, even if they also hold rows.
        foreach (var alan in kok.EnumerateObject())
        {
            if (alan.Value.ValueKind != JsonValueKind.Array)
                continue;
            var bulundu = false;
            foreach (var oge in Satirlar(alan.Value, derinlik + 1))
            {
                bulundu = true;
                yield return oge;
            }
            if (bulundu)
                break;
        }
    }
}
