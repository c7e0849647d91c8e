/*
 * Fetches the hearing list for a date range and maps each raw record to a Durusma row.
 * DurusmalariGetirAsync posts the formatted dates and can dump the raw response to a file. It then
 * uses DiziyiBul to locate the record array, whose wrapper name varies. SatiraCevir collects each
 * object record's scalar fields and takes the row's named values from them with fallbacks, while
 * dedicated helpers read dates, parties and permitted judges from the element. Rows are returned
 * sorted by date and time.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// UYAP avukat portalındaki "Duruşma Sorgula" uygulamasını çalıştırıp duruşma listesini getirir.
/// </summary>
public sealed class UyapDurusmaServisi
{
    private readonly UyapHttpIstemcisi _istemci;

    public UyapDurusmaServisi(UyapHttpIstemcisi istemci) => _istemci = istemci;

    /// <summary>"Duruşma Sorgula" uygulamasını tarih aralığıyla çağırır.
    /// hamYanitYolu (tanı): verilirse UYAP'tan dönen ham yanıt bu dosyaya yazılır.
    /// Yazım sırasında G/Ç hatası olursa yok sayılır — liste yine de döner.</summary>
    public async Task<IReadOnlyList<Durusma>> DurusmalariGetirAsync(DateTime baslangic, DateTime bitis, string? hamYanitYolu = null, CancellationToken ct = default)
    {
        // Both dates are sent as day.month.year text using the invariant culture, so the machine's
        // culture cannot change the format; the time of day is not sent.
        var istek = new
        {
            baslangicTarih = baslangic.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            bitisTarih = bitis.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
        };

        using var belge = await _istemci.PostAsync(UyapEndpoints.DurusmaSorgula, istek, ct);

        if (hamYanitYolu != null)
        {
            try
            {
                // For a path such as 'logs/dump.json', the folder is created first so the write
                // does not fail on a missing directory.
                if (System.IO.Path.GetDirectoryName(hamYanitYolu) is { Length: > 0 } klasor) // yalın dosya adında klasör yok
                    System.IO.Directory.CreateDirectory(klasor);
                // Only I/O and access errors are ignored below; cancellation and other exceptions
                // from the write still propagate.
                await System.IO.File.WriteAllTextAsync(hamYanitYolu, belge.RootElement.ToString(), ct);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { /* tanı dökümü başarısız olursa sorun değil — listeyi yine de göster */ }
        }

        var kayitlar = DiziyiBul(belge.RootElement);
        // If no array of objects exists within the scanned depth, the result is an empty list
        // rather than an error.
        if (kayitlar == null)
            return Array.Empty<Durusma>();

        var sonuc = new List<Durusma>();
        foreach (var oge in kayitlar.Value.EnumerateArray())
        {
            if (oge.ValueKind != JsonValueKind.Object) continue;
            sonuc.Add(SatiraCevir(oge));
        }

        // Rows without a parsable date sort last because null maps to DateTime.MaxValue; OrderBy
        // is stable, so equal times keep response order.
        return sonuc.OrderBy(d => d.TarihSaati ?? DateTime.MaxValue).ToList();
    }

    /// <summary>UYAP'ın dizi sarmalayıcı adı sabit değil. Yanıt derinlik öncelikli (en fazla 4 seviye) taranır ve nesne içeren ilk dizi döner. Yalnız dize içeren diziler (izinliHakimList gibi) sayılmaz.</summary>
    private static JsonElement? DiziyiBul(JsonElement kok, int derinlik = 0)
    {
        // Example: in {a:{b:[{...}]}} the root is depth 0, a is 1 and the array under b is 2, so
        // it is found; anything deeper than depth 4 is never reached.
        if (derinlik > 4) return null;

        if (kok.ValueKind == JsonValueKind.Array)
        {
            // Arrays are not searched into: an array holding only strings or nested arrays returns
            // null, and the scan moves on to the next sibling property.
            foreach (var oge in kok.EnumerateArray())
                if (oge.ValueKind == JsonValueKind.Object) return kok;
            return null;
        }

        if (kok.ValueKind != JsonValueKind.Object) return null;

        // Properties are tried in document order, so the first depth-first match wins even when a
        // shallower array sits in a later property.
        foreach (var ozellik in kok.EnumerateObject())
        {
            var bulunan = DiziyiBul(ozellik.Value, derinlik + 1);
            if (bulunan != null) return bulunan;
        }

        return null;
    }

    /// <summary>Ham kaydın dize, sayı ve mantıksal alanlarını toplayıp bir duruşma satırına çevirir.</summary>
    private static Durusma SatiraCevir(JsonElement oge)
    {
        // Keys match case-insensitively; if two names differ only by case, the later value
        // overwrites the earlier one.
        var ham = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ozellik in oge.EnumerateObject())
        {
            var dize = ozellik.Value.ValueKind switch
            {
                JsonValueKind.String => ozellik.Value.GetString() ?? "",
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => ozellik.Value.ToString(),
                _ => "",
            };
            // Empty strings, nulls, objects and arrays are left out, so Metin treats them as
            // absent.
            if (dize.Length > 0) ham[ozellik.Name] = dize;
        }

        // Birim falls back from yerelBirimAd to birimAdi to birimAd. The date is read from the
        // element itself rather than from ham.
        return new Durusma
        {
            TarihSaati = TarihiCoz(oge, "tarihSaat"),
            Birim = Metin(ham, "yerelBirimAd", "birimAdi", "birimAd"),
            DosyaNo = Metin(ham, "dosyaNo"),
            DosyaId = Metin(ham, "dosyaId"),
            DosyaTuru = Metin(ham, "dosyaTurKodAciklama"),
            DosyaTurKod = Metin(ham, "dosyaTurKod"),
            Islem = Metin(ham, "islemTuruAciklama"),
            Sonuc = Metin(ham, "islemSonucuAciklama"),
            TarafListesi = TaraflariCoz(oge),
            IzinliHakim = IzinliHakimleriBirlestir(oge),
            HamAlanlar = ham, // tüm ham alanlar
        };
    }



    /// <summary>dosyaTaraflari dizisindeki her taraf için "isim soyad - sifat" metni üretir.</summary>
    private static List<string> TaraflariCoz(JsonElement oge)
    {
        var sonuc = new List<string>();
        if (!oge.TryGetProperty("dosyaTaraflari", out var dizi) || dizi.ValueKind != JsonValueKind.Array)
            return sonuc;

        foreach (var t in dizi.EnumerateArray())
        {
            if (t.ValueKind != JsonValueKind.Object) continue;
            // Example: isim 'X', soyad 'Y', sifat 'Z' gives 'X Y - Z'; with only sifat the text
            // becomes '- Z' after trimming, and a party with none of the three is dropped.
            var parca = new System.Text.StringBuilder(Ozellik(t, "isim"));
            var soyad = Ozellik(t, "soyad");
            if (soyad.Length > 0) parca.Append(' ').Append(soyad);
            var sifat = Ozellik(t, "sifat");
            if (sifat.Length > 0) parca.Append(" - ").Append(sifat);
            var metin = parca.ToString().Trim();
            if (metin.Length > 0) sonuc.Add(metin);
        }
        return sonuc;
    }
    private static readonly Regex EtiketDeseni = new("<.*?>", RegexOptions.Compiled);

    /// <summary>izinliHakimList öğelerinden HTML etiketlerini temizleyip boş olmayanları " | " ile birleştirir.</summary>
    private static string IzinliHakimleriBirlestir(JsonElement oge)
    {
        if (!oge.TryGetProperty("izinliHakimList", out var dizi) || dizi.ValueKind != JsonValueKind.Array)
            return "";

        var parcalar = new List<string>();
        foreach (var hakim in dizi.EnumerateArray())
        {
            var dize = hakim.ValueKind == JsonValueKind.String ? hakim.GetString() ?? "" : hakim.ToString();
            // The lazy pattern strips tag by tag and puts a space for each, so '<b>X</b>' becomes
            // ' X ' and then 'X' after trimming.
            dize = EtiketDeseni.Replace(dize, " ").Trim();
            if (dize.Length > 0) parcalar.Add(dize);
        }
        return string.Join(" | ", parcalar);
    }

    private static string Ozellik(JsonElement nesne, string ad)
        => nesne.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Names are tried in order and the first non-empty value wins; an empty result means none
    /// matched.
    /// </summary>
    private static string Metin(Dictionary<string, string> ham, params string[] adlar)
    {
        foreach (var ad in adlar)
            if (ham.TryGetValue(ad, out var deger) && deger.Length > 0) return deger;
        return "";
    }

    private static DateTime? TarihiCoz(JsonElement oge, string ad)
    {
        if (!oge.TryGetProperty(ad, out var v)) return null;

        // Sayı ise epoch milisaniye olarak okunur; büyük bir sayı gibi okunabilen dize de desteklenir.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var ms))
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

        // A number that does not fit in Int64, such as one with a fraction, ends as null here,
        // because dize stays empty for non-strings.
        var dize = v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        if (dize.Length == 0) return null;

        // The threshold keeps short numeric strings out of epoch handling so they reach the format
        // list; epoch values are converted to the machine's local time.
        if (long.TryParse(dize, out var ms2) && ms2 > 100_000_000_000L) // epoch milisaniye aralığı
            return DateTimeOffset.FromUnixTimeMilliseconds(ms2).LocalDateTime;

        var bicimler = new[]
        {
            "yyyy-MM-dd HH:mm:ss.F", "yyyy-MM-dd HH:mm:ss.FFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd",
            "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy",
        };
        // Exact formats are tried first, with the .F and .FFF variants covering fractional
        // seconds; parsed values have unspecified kind.
        if (DateTime.TryParseExact(dize, bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih))
            return tarih;

        // As a last resort, general invariant-culture parsing is tried; anything still unparsable
        // yields null.
        if (DateTime.TryParse(dize, CultureInfo.InvariantCulture, DateTimeStyles.None, out var son))
            return son;

        return null;
    }
}
