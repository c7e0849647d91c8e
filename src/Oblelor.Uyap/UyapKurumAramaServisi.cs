using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>
/// İş yeri/kurum adına göre UYAP'ın kurum elektronik tebligat aramasından kurum (kisiKurumID) çözer.
/// Arama: kurumAutoSearch.ajx.
/// </summary>
public sealed class UyapKurumAramaServisi
{
    private readonly UyapHttpIstemcisi _istemci;

    /// <summary>
    /// This same limit gates the query and stops the word-shortening in IsyeriIcinAraAsync.
    /// </summary>
    public const int EnAzUzunluk = 6;

    public UyapKurumAramaServisi(UyapHttpIstemcisi istemci)
    {
        _istemci = istemci;
    }

    /// <summary>UYAP oturumu (anonim veya avukat) gerekir.</summary>
    public async Task<IReadOnlyList<KurumKaydi>> AraAsync(string kurumAdi, CancellationToken ct = default)
    {
        var ad = (kurumAdi ?? "").Trim();
        // UYAP araması en az 6 karakterle yapılır.
        if (ad.Length < EnAzUzunluk)
            return Array.Empty<KurumKaydi>();
        // kurumAdi base64 metin olarak gider.
        var kurumAdiBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(ad));
        // Base64 can contain '+', '/' and '=', so it is escaped to survive as a query value.
        var uri = UyapEndpoints.KurumAdiAra + "?kurumAdi=" + Uri.EscapeDataString(kurumAdiBase64);
        using var cevap = await _istemci.GetAsync(uri, ct);

        // Düz liste veya sarmalayıcı nesne olabileceğinden tüm nesne ağacı taranır:
        // kimlik + ad ikilisi içeren her nesne bir sonuç.
        var sonuc = new List<KurumKaydi>();
        // Records are de-duplicated by id across the whole response tree.
        var gorulen = new HashSet<long>();
        KimlikTara(cevap.RootElement, 0, sonuc, gorulen);
        return sonuc;
    }

    /// <summary>
    /// İşyeri unvanıyla arar; sonuç yoksa unvanın ilk üç, iki ve bir kelimesiyle kısaltılarak tekrar denenir:
    ///   "X Y ANONİM ŞİRKETİ" → "X Y ANONİM" → "X Y" → "X"
    /// Kısaltılmış ad en az uzunluğun altına düşerse denemeler biter.
    /// </summary>
    public async Task<IReadOnlyList<KurumKaydi>> IsyeriIcinAraAsync(string isyeriUnvan, CancellationToken ct = default)
    {
        var ad = (isyeriUnvan ?? "").Trim();
        if (ad.Length < EnAzUzunluk)
            return Array.Empty<KurumKaydi>();
        var sonuc = await AraAsync(ad, ct);
        if (sonuc.Count > 0)
            return sonuc;
        var kelimeler = ad.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // For "ABC DEF GHI JKL" the loop tries "ABC DEF GHI", then "ABC DEF", and stops at "ABC"
        // because it is under 6 characters. Shorter prefixes can only be shorter, so break ends
        // all further tries.
        for (var ilk = Math.Min(3, kelimeler.Length); ilk >= 1; ilk--)
        {
            var aday = string.Join(' ', kelimeler.Take(ilk));
            if (aday.Length < EnAzUzunluk)
                break;
            var denenen = await AraAsync(aday, ct);
            if (denenen.Count > 0)
                return denenen;
        }
        return Array.Empty<KurumKaydi>();
    }

    /// <summary>
    /// İşyeri için UYAP araması yapar; tek aday varsa o, birden fazlaysa isim eşleşmesiyle seçilen kurum
    /// aday listesiyle birlikte döner.
    /// </summary>
    public async Task<(KurumKaydi? Kurum, IReadOnlyList<KurumKaydi> AdayListesi)> IsyeriIcinCozAsync(
        string isyeriUnvan, CancellationToken ct = default)
    {
        var liste = await IsyeriIcinAraAsync(isyeriUnvan, ct);
        if (liste.Count == 0)
            return (null, liste);
        if (liste.Count == 1)
            return (liste[0], liste);
        // Birden fazla aday: normalize edilmiş tam isim eşleşmesi önce denenir ("X A.Ş." vs "X A.Ş. GENEL MÜDÜRLÜĞÜ").
        var hedef = Normalize(isyeriUnvan);
        var tam = liste.Where(a => Normalize(a.KurumAdi) == hedef).ToList();
        if (tam.Count == 1)
            return (tam[0], liste);
        var oneki = liste.Where(a => Normalize(a.KurumAdi).StartsWith(hedef, StringComparison.Ordinal)).ToList();
        if (oneki.Count == 1)
            return (oneki[0], liste);
        return (null, liste);
    }

    /// <summary>
    /// Uppercases, folds Turkish letters to ASCII and collapses each run of non-alphanumerics into
    /// one space. For example "X A.Ş." becomes "X A S".
    /// </summary>
    private static string Normalize(string ad)
    {
        var buyuk = (ad ?? "").ToUpperInvariant()
            .Replace('ı', 'I').Replace('İ', 'I').Replace('Ş', 'S').Replace('Ğ', 'G')
            .Replace('Ü', 'U').Replace('Ö', 'O').Replace('Ç', 'C');
        var sb = new StringBuilder(buyuk.Length);
        var bosluk = false;
        foreach (var c in buyuk)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                bosluk = false;
            }
            else if (!bosluk)
            {
                sb.Append(' ');
                bosluk = true;
            }
        }
        return sb.ToString().Trim();
    }

    // Kimlik alanı sayı veya metin olarak gelebilir; ad ve kimlik için birden fazla alan adı denenir.
    private static readonly string[] AdAdlari = ["kurumAdi", "tarafAdi", "adi", "ad", "unvan"];
    private static readonly string[] KimlikAdlari = ["kisiKurumID", "kisiKurumId", "guncelKisiKurumId", "kurumId"];

    /// <summary>
    /// Depth is capped at 6. An object with a positive id and a non-empty name is recorded and its
    /// children are skipped. If its id was already seen, its children are scanned instead.
    /// </summary>
    private static void KimlikTara(JsonElement oge, int derinlik, List<KurumKaydi> sonuc, HashSet<long> gorulen)
    {
        if (derinlik > 6)
            return;
        if (oge.ValueKind == JsonValueKind.Array)
        {
            foreach (var cocuk in oge.EnumerateArray())
                KimlikTara(cocuk, derinlik + 1, sonuc, gorulen);
            return;
        }
        if (oge.ValueKind != JsonValueKind.Object)
            return;
        var kimlik = IlkSayi(oge, KimlikAdlari);
        var ad = IlkMetin(oge, AdAdlari);
        if (kimlik is > 0 && ad.Length > 0 && gorulen.Add(kimlik.Value))
        {
            sonuc.Add(new KurumKaydi(kimlik.Value, ad));
            return; // Aynı nesnenin içindeki alt nesnelere tekrar girmeye gerek yok.
        }
        foreach (var ozellik in oge.EnumerateObject())
            KimlikTara(ozellik.Value, derinlik + 1, sonuc, gorulen);
    }

    /// <summary>
    /// A value that is not an integer or does not fit in long falls through to the next name in the
    /// list.
    /// </summary>
    private static long? IlkSayi(JsonElement nesne, string[] adlar)
    {
        foreach (var ad in adlar)
        {
            if (!nesne.TryGetProperty(ad, out var deger))
                continue;
            if (deger.ValueKind == JsonValueKind.Number && deger.TryGetInt64(out var sayi))
                return sayi;
            if (deger.ValueKind == JsonValueKind.String && long.TryParse(deger.GetString(), out sayi))
                return sayi;
        }
        return null;
    }

    private static string IlkMetin(JsonElement nesne, string[] adlar)
    {
        foreach (var ad in adlar)
        {
            var metin = JsonOku.Metin(nesne, ad);
            if (metin.Length > 0)
                return metin.Trim();
        }
        return "";
    }
}
