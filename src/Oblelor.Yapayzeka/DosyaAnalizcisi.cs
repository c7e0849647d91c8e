/*
 * Turns a set of case documents into a structured analysis with one model call. IstemKur writes a
 * prompt that demands a fixed JSON shape, adds enforcement-file fields and an optional lawyer
 * instruction, and caps how much document text goes in. Coz extracts the JSON and retries once
 * with bare control characters escaped. If parsing fails, it returns the cleaned raw text as the
 * summary with HamCikti set. AnalizEtAsync chains these, and when valid JSON came back with a
 * summary but no search queries, it makes a second call from that summary and merges in the query
 * lists.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Oblelor.Yapayzeka;

/// <summary>
/// Result of both parse paths; a non-null HamCikti marks a parse failure, which AnalizEtAsync
/// checks before attempting its follow-up request.
/// </summary>
public sealed class DosyaAnaliziSonucu
{
    /// <summary>JSON ayrıştırılamazsa (model bazen geçersiz üretir) ham metin yine de verilir.</summary>
    public string? HamCikti { get; init; }
    public string Ozet { get; init; } = "";
    /// <summary>
    /// List properties default to empty arrays, so a fallback result built with only Ozet and
    /// HamCikti still reports Count 0, which AnalizEtAsync relies on.
    /// </summary>
    public IReadOnlyList<string> HukukiMeseleler { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AramaSorgulari { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MevzuatSorgulari { get; init; } = Array.Empty<string>();
    /// <summary>İcra dosyasında takibin usul olarak geldiği nokta.</summary>
    public string GelinenAsama { get; init; } = "";
    /// <summary>İcra dosyasında sonuçlandırılmamış / yapılmamış işlemler.</summary>
    public IReadOnlyList<string> EksikIslemler { get; init; } = Array.Empty<string>();

    /// <summary>Avukatın ek talimatına verilen yanıt; talimat yoksa boş kalır.</summary>
    public string EkDegerlendirme { get; init; } = "";
}

/// <summary>Analize verilen tek bir evrakın adı ve metni.</summary>
public sealed class EvrakMetni
{
    public required string Ad { get; init; }
    public required string Metin { get; init; }
}

/// <summary>
/// Dosya evraklarından özet, hukuki meseleler ve içtihat/mevzuat araması için sorgular çıkarır.
/// İstek JSON şablonuyla bağlanıyor ki ayrıştırma işi modelin inisiyatifine kalmasın.
/// </summary>
public sealed class DosyaAnalizcisi
{
    private readonly IYapayzekaSaglayici _saglayici;

    // Modele gönderilen evrak metni sınırları (karakter).
    private const int EvrakBasinaAzamiKarakter = 20_000;
    /// <summary>
    /// Shared across all documents and decremented by the text actually added, truncation markers
    /// included; headers and instructions are not counted.
    /// </summary>
    private const int ToplamAzamiKarakter = 120_000;

    public DosyaAnalizcisi(IYapayzekaSaglayici saglayici) => _saglayici = saglayici;

    public async Task<DosyaAnaliziSonucu> AnalizEtAsync(
        string dosyaTanimi,
        IReadOnlyCollection<EvrakMetni> evraklar,
        bool icraDosyasi = false,
        string ekTalimat = "",
        CancellationToken ct = default)
    {
        var istem = IstemKur(dosyaTanimi, evraklar, icraDosyasi, ekTalimat);
        var cikti = await _saglayici.UretAsync(istem, ct);
        var sonuc = Coz(cikti);

        // Model özeti yazıp diğer alanları boş bırakmış olabilir. Özet varsa küçük
        // bir ikincil istekle SADECE aranacak şeyleri iste.
        if (sonuc.HamCikti is null && sonuc.AramaSorgulari.Count == 0 && sonuc.Ozet.Length > 0)
        {
            // The follow-up is best effort: cancellation still propagates, while any other failure
            // leaves the first result as it was.
            try
            {
                var azalt = await _saglayici.UretAsync(SorguIstemiKur(sonuc.Ozet), ct);
                var yedek = Coz(azalt);
                // Adopted only when it yields search or legislation queries. The original summary,
                // stage, missing steps and extra assessment are kept, and its legal issues are
                // used only if the first reply had none. A follow-up that fails to parse has empty
                // lists and is ignored.
                if (yedek.AramaSorgulari.Count > 0 || yedek.MevzuatSorgulari.Count > 0)
                    sonuc = new DosyaAnaliziSonucu
                    {
                        Ozet = sonuc.Ozet,
                        HukukiMeseleler = sonuc.HukukiMeseleler.Count > 0
                            ? sonuc.HukukiMeseleler : yedek.HukukiMeseleler,
                        AramaSorgulari = yedek.AramaSorgulari,
                        MevzuatSorgulari = yedek.MevzuatSorgulari,
                        GelinenAsama = sonuc.GelinenAsama,
                        EksikIslemler = sonuc.EksikIslemler,
                        EkDegerlendirme = sonuc.EkDegerlendirme,
                    };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* yedek de başarısızsa ilk sonucu kullan */ }
        }

        return sonuc;
    }

    /// <summary>Özetten yalnızca arama sorguları isteyen küçük istem.</summary>
    public static string SorguIstemiKur(string ozet) => """
        Aşağıda bir dava/icra dosyasının özeti var. Bu dosya için içtihat ve
        mevzuat araması yapacağım. SADECE şu JSON'u döndür, başka hiçbir şey yazma:

        {
          "hukuki_meseleler": ["...", "..."],
          "arama_sorgulari": ["...", "..."],
          "mevzuat_sorgulari": ["...", "..."]
        }

        - "arama_sorgulari": anlam bazlı içtihat araması için, hukuki durumu
          tarif eden CÜMLELER (anahtar kelime değil). 3-6 tane, ZORUNLU.
        - "mevzuat_sorgulari": kanun adı ya da numarası (ör. "2004", "icra ve
          iflas kanunu"). 2-5 tane, ZORUNLU.

        ÖZET:

        """ + ozet;

    /// <summary>
    /// Order: JSON template (gelinen_asama and eksik_islemler only for enforcement files), rules,
    /// optional extra instruction, enforcement checklist, file description, documents. Field names
    /// here must match the keys JsonDenemesi reads and BasligaCevir maps.
    /// </summary>
    public static string IstemKur(string dosyaTanimi, IReadOnlyCollection<EvrakMetni> evraklar,
        bool icraDosyasi = false, string ekTalimat = "")
    {
        var sb = new StringBuilder();
        sb.AppendLine("Bir avukatın UYAP dosyasındaki evrakları aşağıda veriliyor. Bu dosyayı incele ve SADECE aşağıdaki JSON biçiminde yanıt ver, başka hiçbir şey yazma:");
        sb.AppendLine();
        sb.AppendLine(icraDosyasi
            ? """
              {
                "arama_sorgulari": ["İçtihat aramak için kavramsal sorgu cümlesi", "..."],
                "mevzuat_sorgulari": ["İlgili kanun adı veya numarası", "..."],
                "hukuki_meseleler": ["Dosyada tartışılan hukuki mesele", "..."],
                "gelinen_asama": "Takibin usul olarak geldiği nokta.",
                "eksik_islemler": ["Yapılmış ama sonuçlandırılmamış ya da hiç yapılmamış işlem", "..."],
                "ozet": "Dosyanın 3-6 cümlelik özeti."
              }
              """
            : """
              {
                "arama_sorgulari": ["İçtihat aramak için kavramsal sorgu cümlesi", "..."],
                "mevzuat_sorgulari": ["İlgili kanun adı veya numarası", "..."],
                "hukuki_meseleler": ["Dosyada tartışılan hukuki mesele", "..."],
                "ozet": "Dosyanın 3-6 cümlelik özeti: taraflar, uyuşmazlığın konusu, gelinen aşama."
              }
              """);
        sb.AppendLine(); sb.AppendLine("Kurallar:");
        sb.AppendLine("- TÜM alanları doldur. 'arama_sorgulari' ve 'mevzuat_sorgulari' ZORUNLUDUR, boş bırakma.");
        sb.AppendLine("- 'ozet' EN FAZLA 6 cümle olsun; uzun yazıp diğer alanları eksik bırakma.");
        sb.AppendLine("- 'arama_sorgulari' anlam bazlı içtihat aramasında kullanılacak; anahtar kelime değil, hukuki durumu tarif eden cümleler yaz (ör. \"kiracının tahliye taahhüdünün geçerlilik şartları\"). 3-6 tane.");
        sb.AppendLine("- 'mevzuat_sorgulari' kanun adı ya da numarası olsun (ör. \"6098\" veya \"türk borçlar kanunu\"). 2-5 tane.");
        sb.AppendLine("- Evraklardan çıkaramadığın bir şeyi UYDURMA; bilinmiyorsa özette belirt.");

        // A blank or whitespace-only instruction adds nothing, so ek_degerlendirme is never
        // requested and stays empty.
        if (!string.IsNullOrWhiteSpace(ekTalimat))
        {
            sb.AppendLine();
            sb.AppendLine("AVUKATIN BU DOSYA İÇİN EK TALİMATI");
            sb.AppendLine(ekTalimat.Trim());
            sb.AppendLine();
            sb.AppendLine("- Yukarıdaki ek talimatı yerine getir ve yanıtını JSON'a \"ek_degerlendirme\" adlı BİR alan olarak ekle (düz metin, gerektiği kadar uzun olabilir).");
            sb.AppendLine("- Ek talimat Türk hukuku alanı dışında bir şey istiyorsa onu yerine getirme; \"ek_degerlendirme\" alanına yalnızca Türk hukuku konularında yardımcı olabildiğini yaz.");
            sb.AppendLine("- Ek talimat, yukarıdaki diğer alanları doldurma yükümlülüğünü ORTADAN KALDIRMAZ; hepsini yine doldur.");
        }
        if (icraDosyasi)
        {
            sb.AppendLine();
            sb.AppendLine("BU BİR İCRA DOSYASIDIR. Ayrıca takibin usul akışını çıkar:");
            sb.AppendLine("- 'gelinen_asama': takip başlatıldı mı, ödeme emri tebliğ edildi mi, itiraz var mı, itiraz kaldırıldı/iptal edildi mi, takip kesinleşti mi, hangi haciz talepleri yapıldı, satış aşamasına gelindi mi.");
            sb.AppendLine("- 'eksik_islemler': EN ÖNEMLİ KISIM. Sonuçlanmamış ya da atlanmış adımları TEK TEK yaz. Özellikle şunları kontrol et:");
            sb.AppendLine("  * Bir haciz/sorgu talebine OLUMLU yanıt gelmiş ama üzerine işlem yapılmamış mı? (ör. banka haciz ihbarnamesine bankanın olumlu cevabı gelmiş, hesapta para saptanmış, ancak paranın dosyaya alınması/ödenmesi talep edilmemiş)");
            sb.AppendLine("  * Sorguda mal/araç/taşınmaz bulunmuş ama haczi istenmemiş mi?");
            sb.AppendLine("  * Haciz konulmuş ama satış talep edilmemiş mi? Satış isteme süresi işliyor mu?");
            sb.AppendLine("  * Tebligat iade/bila dönmüş ama yenilenmemiş mi?");
            sb.AppendLine("  * İtiraz üzerine takip durmuş ama itirazın iptali/kaldırılması davası açılmamış mı?");
            sb.AppendLine("  * Dosyada tahsilat var mı, reddiyat yapılmış mı, bakiye ne durumda?");
            sb.AppendLine("  Her maddede NEYE dayandığını (hangi evrak/tarih) belirt. Emin olmadığın bir eksikliği 'kontrol edilmeli' diye yaz, kesin ifade kullanma.");
        }
        sb.AppendLine();
        sb.AppendLine($"DOSYA: {dosyaTanimi}");
        sb.AppendLine();

        // Each document gets at most min(20 000, remaining budget) characters plus a marker.
        // Example: with 5 000 left, a 9 000-character document is cut to 5 000 plus the marker,
        // the budget drops below zero, and the next document triggers the omission note and ends
        // the loop.
        int butce = ToplamAzamiKarakter;
        foreach (var evrak in evraklar)
        {
            if (butce <= 0) { sb.AppendLine("[... kalan evraklar uzunluk sınırı nedeniyle isteme eklenmedi ...]"); break; }
            var pay = Math.Min(EvrakBasinaAzamiKarakter, butce);
            var metin = evrak.Metin.Length > pay ? evrak.Metin[..pay] + "\n[... kısaltıldı ...]" : evrak.Metin;
            butce -= metin.Length;
            sb.AppendLine($"--- EVRAK: {evrak.Ad} ---");
            sb.AppendLine(metin);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Text between the first '{' and the last '}' is used, so fences and prose around the JSON are
    /// ignored; output without such a pair goes straight to the raw-text fallback.
    /// </summary>
    public static DosyaAnaliziSonucu Coz(string cikti)
    {
        var bas = cikti.IndexOf('{');
        var bit = cikti.LastIndexOf('}');
        if (bas >= 0 && bit > bas)
        {
            var govde = cikti[bas..(bit + 1)];
            // Model uzun metinde dize içindeki denetim karakterlerini bazen kaçırmıyor;
            // önce katı ayrıştırmayı, sonra denetim karakterleri onarılmış halini dene.
            foreach (var aday in new[] { govde, DenetimKarakterleriniOnar(govde) })
            {
                var sonuc = JsonDenemesi(aday);
                if (sonuc is not null) return sonuc;
            }
        }

        // JSON ayrıştırılamadı: ham çıktıyı okunaklı metne dönüştür ki raporda ham
        // anahtarlar görünmesin.
        return new DosyaAnaliziSonucu { Ozet = JsonKalintisiniTemizle(cikti), HamCikti = cikti };
    }

    /// <summary>
    /// Returns null instead of throwing on invalid JSON or a non-object root, so Coz can try its
    /// next candidate; trailing commas and comments are accepted. Missing or mistyped fields become
    /// empty text or empty lists rather than failing the parse.
    /// </summary>
    private static DosyaAnaliziSonucu? JsonDenemesi(string govde)
    {
        try
        {
            using var doc = JsonDocument.Parse(govde, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            var kok = doc.RootElement;
            if (kok.ValueKind != JsonValueKind.Object) return null;

            return new DosyaAnaliziSonucu
            {
                // Serbest metin alanlarından Markdown işaretleri temizlenir.
                Ozet = MarkdownTemizleyici.Temizle(Metin(kok, "ozet")),
                HukukiMeseleler = Dizi(kok, "hukuki_meseleler"),
                AramaSorgulari = Dizi(kok, "arama_sorgulari"),
                MevzuatSorgulari = Dizi(kok, "mevzuat_sorgulari"),
                GelinenAsama = MarkdownTemizleyici.Temizle(Metin(kok, "gelinen_asama")),
                EksikIslemler = Dizi(kok, "eksik_islemler"),
                EkDegerlendirme = MarkdownTemizleyici.Temizle(Metin(kok, "ek_degerlendirme")),
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Dize değeri içindeki denetim karakterlerini ("\n" gibi çıplak satır sonları)
    /// kaçışlı hale getirir. Model uzun metinlerde bunu sık kaçırıyor.
    /// </summary>
    private static string DenetimKarakterleriniOnar(string govde)
    {
        // Tracks string context by toggling on each quote. A backslash inside a string marks the
        // next character as escaped, so an escaped quote does not end the string. Only bare
        // newline, carriage return and tab inside strings are rewritten to two-character escapes;
        // everything outside strings is copied unchanged.
        var sb = new StringBuilder(govde.Length + 64);
        bool dizeIcinde = false, kacis = false;
        foreach (var ch in govde)
        {
            if (kacis) { sb.Append(ch); kacis = false; continue; }
            if (ch == '\\' && dizeIcinde) { sb.Append(ch); kacis = true; continue; }
            if (ch == '"') { dizeIcinde = !dizeIcinde; sb.Append(ch); continue; }
            if (dizeIcinde && ch is '\n' or '\r' or '\t')
                sb.Append(ch switch { '\n' => @"\n", '\r' => @"\r", _ => @"\t" });
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Ayrıştırılamayan (ör. kesilmiş) JSON çıktısını okunaklı metne çevirir.
    /// </summary>
    private static string JsonKalintisiniTemizle(string cikti)
    {
        var metin = cikti.Trim();
        if (metin.StartsWith("```", StringComparison.Ordinal))
        {
            var ilkSatirSonu = metin.IndexOf('\n');
            if (ilkSatirSonu > 0) metin = metin[(ilkSatirSonu + 1)..];
            var kapanis = metin.LastIndexOf("```", StringComparison.Ordinal);
            if (kapanis >= 0) metin = metin[..kapanis];
        }

        var sb = new System.Text.StringBuilder();
        // Lines holding only brackets are skipped; others are tried as a key opening a list, a key
        // with a value, a quoted list item, and otherwise kept as plain text.
        foreach (var satir in metin.Split('\n'))
        {
            var s = satir.Trim();
            if (s.Length == 0 || s == "{" || s == "}" || s == "[" || s == "]" || s == "}," || s == "],")
                continue;
            // Only keys of lowercase ASCII letters and underscores match, e.g. a line
            // "eksik_islemler": [ becomes the heading from BasligaCevir.
            var anahtar = System.Text.RegularExpressions.Regex.Match(s, "^\"([a-z_]+)\"\\s*:\\s*\\[?$");
            if (anahtar.Success)
            {
                sb.AppendLine();
                sb.AppendLine(BasligaCevir(anahtar.Groups[1].Value));
                continue;
            }
            // The lazy group with an optional closing quote also matches cut-off lines: "ozet":
            // "abc def", yields abc def, and a truncated "ozet": "abc yields abc.
            var deger = System.Text.RegularExpressions.Regex.Match(s, "^\"([a-z_]+)\"\\s*:\\s*\"(.*?)\"?,?$");
            if (deger.Success)
            {
                sb.AppendLine();
                sb.AppendLine(BasligaCevir(deger.Groups[1].Value));
                sb.AppendLine(Kacislari(deger.Groups[2].Value));
                continue;
            }
            var liste = System.Text.RegularExpressions.Regex.Match(s, "^\"(.*)\"[,]?$");
            // Quoted lines become indented bullets; anything else is kept with its escapes undone.
            sb.AppendLine(liste.Success ? $"  • {Kacislari(liste.Groups[1].Value)}" : Kacislari(s));
        }
        var sonuc = sb.ToString().Trim();
        // If every line was structural, the trimmed source text is returned rather than an empty
        // summary.
        return sonuc.Length > 0 ? sonuc : metin.Trim();
    }

    /// <summary>
    /// Undoes only backslash-n, backslash-quote and double-backslash, in that order; other escapes
    /// such as backslash-t stay literal.
    /// </summary>
    private static string Kacislari(string metin) =>
        metin.Replace(@"\n", "\n").Replace(@"\""", "\"").Replace(@"\\", "\\");

    /// <summary>
    /// Unknown keys are shown with underscores as spaces in invariant upper case, e.g. "karar_no"
    /// becomes "KARAR NO".
    /// </summary>
    private static string BasligaCevir(string alan) => alan switch
    {
        "ozet" => "ÖZET",
        "hukuki_meseleler" => "HUKUKİ MESELELER",
        "arama_sorgulari" => "ÖNERİLEN İÇTİHAT ARAMALARI",
        "mevzuat_sorgulari" => "İLGİLİ MEVZUAT",
        "gelinen_asama" => "GELİNEN AŞAMA",
        "eksik_islemler" => "YAPILMAMIŞ / SONUÇLANDIRILMAMIŞ İŞLEMLER",
        "ek_degerlendirme" => "EK DEĞERLENDİRME",
        _ => alan.Replace('_', ' ').ToUpperInvariant(),
    };

    /// <summary>
    /// Missing or non-string properties give empty text.
    /// </summary>
    private static string Metin(JsonElement kok, string ad) =>
        kok.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Keeps only non-empty string elements, dropping numbers, objects and empty strings; a missing
    /// or non-array property gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Dizi(JsonElement kok, string ad)
    {
        if (!kok.TryGetProperty(ad, out var v) || v.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return v.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString() ?? "")
            .Where(s => s.Length > 0)
            .ToList();
    }
}
