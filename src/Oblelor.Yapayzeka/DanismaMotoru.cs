/*
 * Answers a lawyer's question by prompting a language model in a loop in which the model may ask
 * for tools before it answers. SorAsync builds each prompt with IstemKur and sends it through the
 * provider. It then asks AracCagrisiCoz whether the reply is a JSON tool request. If it is, each
 * tool runs through AsistanAraclari, and its output goes into a shared log that the next prompt
 * includes. The loop ends on a prose reply, on the final step (which offers no tools), or when the
 * log passes its character budget; the reply is returned with a trace of the tools that ran.
 */
using System.Text;
using System.Text.Json;

namespace Oblelor.Yapayzeka;

/// <summary>
/// Oblelorya soru soran köprü. VARSAYIYOR DEĞİL, ARIYOR.
///
/// Akış: gönder → model araç çağırmak isterse çalıştır → sonucu modele
/// geri ver → tekrar gönder → model artık cevap verene dek tara.
/// </summary>
public sealed class DanismaMotoru
{
    private readonly IYapayzekaSaglayici _saglayici;
    private readonly AsistanAraclari _araclar;

    // Sonsuz döngüye karşı üst sınır — çökmektense durmayı seçiyoruz.
    private const int AzamiAracAdimi = 3;
    // Modele geri basılan araç çıktısı bütçeyi yakmasın; sınır karakter bazlı.
    private const int AracCiktisiAzamiToplam = 60_000;
    // Geçmiş istemi boğmasın.
    private const int GecmisAzamiKarakter = 30_000;

    public DanismaMotoru(IYapayzekaSaglayici saglayici, AsistanAraclari araclar)
    {
        _saglayici = saglayici;
        _araclar = araclar;
    }

    public async Task<DanismaYaniti> SorAsync(
        IReadOnlyList<SohbetMesaji> gecmis,
        string soru,
        string? dosyaBaglami = null,
        IProgress<string>? ilerleme = null,
        CancellationToken ct = default)
    {
        // Both persist across steps: izler gets one entry per executed tool in run order, and
        // aracGunlugu accumulates every request header and result so each later prompt sees all
        // earlier searches.
        var izler = new List<AracIzi>();
        var aracGunlugu = new StringBuilder();

        for (int adim = 0; adim <= AzamiAracAdimi; adim++)
        {
            // On the final step the prompt drops the tool definitions and demands an answer, so
            // the reply is returned even if it still looks like a tool request.
            bool sonAdim = adim == AzamiAracAdimi;

            string istem = IstemKur(gecmis, soru, dosyaBaglami, aracGunlugu.ToString(), sonAdim);
            ilerleme?.Report(adim == 0 ? "Düşünüyor..." : "Bulunanlar değerlendiriliyor...");
            string cikti = await _saglayici.UretAsync(istem, ct);

            // Araç isteği yoksa (ya da son adımdaysak) cevap budur.
            var cagrilar = AracCagrisiCoz(cikti);
            if (cagrilar is null or { Count: 0 } || sonAdim)
                return new DanismaYaniti { Metin = Temizle(cikti), Izler = izler };

            // Requested tools are awaited one after another, each result appended under a header
            // naming the tool and a short input summary so later prompts show what was already
            // fetched.
            foreach (var ((ad, girdi), sira) in cagrilar.Select((c, i) => (c, i)))
            {
                var sayac = cagrilar.Count > 1 ? $" ({sira + 1}/{cagrilar.Count})" : "";
                ilerleme?.Report(AdimAciklamasi(ad, girdi) + sayac);
                izler.Add(new AracIzi(ad, GirdiOzeti(girdi)));

                string sonuc = await _araclar.CalistirAsync(ad, girdi, ct);
                aracGunlugu.AppendLine();
                aracGunlugu.AppendLine($"--- İSTEK: {ad} {GirdiOzeti(girdi)} ---");
                aracGunlugu.AppendLine(sonuc);
            }

            if (aracGunlugu.Length > AracCiktisiAzamiToplam)
            {
                // Bütçe doldu; bundan sonra sadece elimizdekiyle cevap ver.
                aracGunlugu.AppendLine();
                aracGunlugu.AppendLine("[Araç çıktısı sınırına ulaşıldı. Elindeki bilgiyle cevabı yaz.]");
                // This extra call reuses the full log plus the limit note with sonAdim forced
                // true, so no tools are offered and its reply ends the question whatever it
                // contains.
                string son = IstemKur(gecmis, soru, dosyaBaglami, aracGunlugu.ToString(), sonAdim: true);
                string sonCikti = await _saglayici.UretAsync(son, ct);
                return new DanismaYaniti { Metin = Temizle(sonCikti), Izler = izler };
            }
        }

        return new DanismaYaniti { Metin = "Yanıt üretilemedi.", Izler = izler };
    }

    /// <summary>
    /// Order is fixed: assistant instructions, tool definitions unless final, uploaded documents,
    /// trimmed history, the question, the tool log, then closing instructions that differ between
    /// final and non-final steps.
    /// </summary>
    private static string IstemKur(
        IReadOnlyList<SohbetMesaji> gecmis,
        string soru,
        string? dosyaBaglami,
        string aracGunlugu,
        bool sonAdim)
    {
        var sb = new StringBuilder();
        sb.AppendLine(AsistanKimligi.Talimat);
        sb.AppendLine();

        // Son adımda araç tanımları verilmez; model artık cevap vermeli.
        if (!sonAdim)
        {
            sb.AppendLine(AsistanAraclari.Tanimlar);
            sb.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(dosyaBaglami))
        {
            sb.AppendLine("ELİNDEKİ DOSYA");
            sb.AppendLine("Kullanıcı aşağıdaki belgeleri incelemen için yükledi. Soruyu öncelikle bunlara dayanarak yanıtla; belgelerde olmayan bir şeyi belgede varmış gibi gösterme.");
            sb.AppendLine();
            sb.AppendLine(dosyaBaglami);
            sb.AppendLine();
        }

        // The heading is written whenever history is non-empty, even if SigacakGecmis keeps
        // nothing because the newest message alone exceeds the limit.
        if (gecmis.Count > 0)
        {
            sb.AppendLine("ÖNCEKİ KONUŞMA");
            foreach (var m in SigacakGecmis(gecmis))
                sb.AppendLine($"{(m.Rol == SohbetRolu.Kullanici ? "AVUKAT" : "SEN")}: {m.Metin}");
            sb.AppendLine();
        }

        sb.AppendLine("AVUKATIN SORUSU");
        sb.AppendLine(soru);

        if (aracGunlugu.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("ŞİMDİYE KADAR YAPTIĞIN ARAMALAR VE SONUÇLARI");
            sb.AppendLine(aracGunlugu);
        }

        sb.AppendLine();
        sb.AppendLine(sonAdim
            ? "Artık araç çağırma. Elindeki bilgiyle avukatın sorusunu yanıtla. Bir şeyi doğrulayamadıysan bunu açıkça söyle."
            : "Karara ya da kanun maddesine dayanacaksan veri iste (yanıtın TAMAMI o JSON olsun; izin gerektirmez, her zaman çalışır). Soru veri gerektirmiyorsa doğrudan cevabı yaz.");
        sb.AppendLine("Cevabı DÜZ METİN yaz: Markdown kullanma (**, ##, - gibi işaretler yok); başlık gerekiyorsa büyük harfle, maddeleri numarayla ver.");

        return sb.ToString();
    }

    /// <summary>
    /// En yeni mesajlardan başlayarak sığdığı kadarı. Önemli olan hemen önceki
    /// soru/cevap çiftidir; çok gerideki bağlam bütçeyi yer.
    /// </summary>
    private static IEnumerable<SohbetMesaji> SigacakGecmis(IReadOnlyList<SohbetMesaji> gecmis)
    {
        // Walking newest to oldest, it stops at the first message that would push the total past
        // the limit, so all older messages are dropped even if short. Example: lengths 10 000, 25
        // 000, 8 000 from oldest to newest keep only the 8 000 one, since adding 25 000 gives 33
        // 000. The kept messages are reversed back to chronological order.
        int toplam = 0;
        var sonrakiler = new List<SohbetMesaji>();
        for (int i = gecmis.Count - 1; i >= 0; i--)
        {
            toplam += gecmis[i].Metin.Length;
            if (toplam > GecmisAzamiKarakter) break;
            sonrakiler.Add(gecmis[i]);
        }
        sonrakiler.Reverse();
        return sonrakiler;
    }

    /// <summary>
    /// Çıktı bir araç çağrısı mı? Öyleyse istenen araçları ve girdilerini döndürür,
    /// değilse null.
    /// </summary>
    internal static IReadOnlyList<(string Ad, JsonElement Girdi)>? AracCagrisiCoz(string cikti)
    {
        // Fenced replies are unwrapped first; the candidate is then taken from the first '{' to
        // the last '}', so text after the JSON is tolerated.
        var govde = KodBlogunuAyikla(cikti.Trim());

        int bas = govde.IndexOf('{');
        int son = govde.LastIndexOf('}');
        if (bas < 0 || son <= bas) return null;

        // JSON cevabın başında olmalı — ortasında bir yerde geçiyorsa cevabın kendisi
        // o, bir görev değil.
        if (bas > 200) return null;

        try
        {
            using var doc = JsonDocument.Parse(govde[bas..(son + 1)]);
            var kok = doc.RootElement;
            if (kok.ValueKind != JsonValueKind.Object) return null;

            // Birden fazla arama tek adımda istenebilir; her biri ayrı çağrıdır.
            if (kok.TryGetProperty("istekler", out var istekler) &&
                istekler.ValueKind == JsonValueKind.Array)
            {
                var liste = new List<(string, JsonElement)>();
                foreach (var oge in istekler.EnumerateArray())
                    if (TekCagri(oge) is { } c) liste.Add(c);
                // Invalid entries are skipped; if none survive, the whole reply is treated as a
                // prose answer.
                return liste.Count > 0 ? liste : null;
            }

            return TekCagri(kok) is { } tek ? [tek] : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static (string, JsonElement)? TekCagri(JsonElement kok)
    {
        if (kok.ValueKind != JsonValueKind.Object ||
            !kok.TryGetProperty("arac", out var arac) ||
            arac.ValueKind != JsonValueKind.String) return null;

        var ad = arac.GetString();
        if (string.IsNullOrWhiteSpace(ad)) return null;

        // Clone is required because AracCagrisiCoz disposes its JsonDocument on return, and an
        // uncloned element would still point into it.
        JsonElement girdi = kok.TryGetProperty("girdi", out var g) && g.ValueKind == JsonValueKind.Object
            ? g.Clone()
            : default;
        return (ad, girdi);
    }

    private static string KodBlogunuAyikla(string metin)
    {
        // Only a reply starting with a fence is unwrapped: the first line, holding the fence and
        // any language tag, is dropped and the text is cut at the last closing fence if present.
        if (!metin.StartsWith("```", StringComparison.Ordinal)) return metin;

        // Model bazen ```json ... ``` içinde verir.
        int ilkSatir = metin.IndexOf('\n');
        if (ilkSatir < 0) return metin;
        var icerik = metin[(ilkSatir + 1)..];
        int kapanis = icerik.LastIndexOf("```", StringComparison.Ordinal);
        return kapanis < 0 ? icerik.Trim() : icerik[..kapanis].Trim();
    }

    private static string Temizle(string cikti) => MarkdownTemizleyici.Temizle(cikti);

    private static string AdimAciklamasi(string ad, JsonElement girdi) => ad switch
    {
        "ictihat_ara" => "İçtihat aranıyor: " + Alan(girdi, "sorgu"),
        "karar_getir" => "Karar metni getiriliyor: " + Alan(girdi, "esas_no") + " E.",
        "mevzuat_ara" => "Mevzuat aranıyor: " + Alan(girdi, "sorgu"),
        "mevzuat_getir" => "Mevzuat metni getiriliyor...",
        _ => ad + " çalıştırılıyor...",
    };

    /// <summary>
    /// Label used in the trace and in the log header: sorgu if present, otherwise case numbers,
    /// e.g. esas_no "2020/15" and karar_no "2021/7" give "2020/15 E. 2021/7 K."; a default input
    /// gives empty text.
    /// </summary>
    private static string GirdiOzeti(JsonElement girdi)
    {
        if (girdi.ValueKind != JsonValueKind.Object) return "";
        var sorgu = Alan(girdi, "sorgu");
        if (sorgu.Length > 0) return sorgu;
        var esas = Alan(girdi, "esas_no");
        return esas.Length > 0 ? esas + " E. " + Alan(girdi, "karar_no") + " K." : "";
    }

    /// <summary>
    /// Non-objects, missing keys and non-string values all give empty text, so callers never
    /// receive null.
    /// </summary>
    private static string Alan(JsonElement kok, string ad) =>
        kok.ValueKind == JsonValueKind.Object &&
        kok.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
