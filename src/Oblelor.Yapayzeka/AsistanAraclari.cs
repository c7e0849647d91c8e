/*
 * Turns tool requests that the assistant writes as JSON into calls on the case-law service and the
 * web helper, then turns their answers back into plain text for the conversation. CalistirAsync
 * picks a handler by tool name. Each handler reads its inputs through Metin and Sayi, which fall
 * back to defaults instead of throwing, calls a service and formats a report. Legislation text is
 * cut down to a window of MevzuatPencereKarakter characters by MaddeyiBul, PencereAl or
 * BastanKisalt, and decision text is cut by Kisalt. The one WebAraclari instance made in the
 * constructor serves every call.
 */
using System.Text;
using System.Text.Json;
using Oblelor.Core.Metin;
using Oblelor.Ictihat;

namespace Oblelor.Yapayzeka;

/// <summary>
/// Asistanın kanun, içtihat ve web'den veri çekebilmesi için elindeki araçlar.
///
/// TASARIM NOTU: araçlar prompt üzerinden tarif ediliyor: asistan veri gerektiğinde
/// düz metin olarak bir JSON yazıyor, Oblelor bunu okuyup ilgili aracı çalıştırıyor
/// ve sonucu asistana veriyor. Araç çağırma formatı modele bağlı değil, Oblelor'ya bağlı.
/// </summary>
public sealed class AsistanAraclari
{
    /// <summary>
    /// Source for semantic case-law search, decision text, legislation search and legislation text;
    /// mevzuat_guncel, web_ara and web_getir go through _web instead.
    /// </summary>
    private readonly IIctihatServisi _ictihat;

    /// <summary>
    /// İnternet erişimi. Tek örnek, tüm araç çağrıları boyunca yaşıyor.
    /// </summary>
    private readonly WebAraclari _web;

    /// <summary>
    /// Sohbete dönen tek sonucun üst sınırı. Yerel modellerin bağlam penceresi
    /// dar; sonuçları okunur biçimde kırpıyoruz.
    /// </summary>
    private const int SonucAzamiKarakter = 15_000;

    /// <summary>
    /// Bir mevzuat maddesinin dönüşünde kaç karakter verileceği.
    /// Kanunlar uzundur; madde numarası verilmezse modele yalnızca başlangıcı gider
    /// ve aradığı madde hiç görünmez.
    /// </summary>
    private const int MevzuatPencereKarakter = 8_000;

    /// <summary>Arama sonuçlarındaki özetlerin üst sınırı (bir aramada çok sayıda sonuç var).</summary>
    private const int OzetAzamiKarakter = 350;

    /// <summary>
    /// Only the case-law service is injected; the web helper is created here, so each
    /// AsistanAraclari instance has its own WebAraclari.
    /// </summary>
    public AsistanAraclari(IIctihatServisi ictihat)
    {
        _ictihat = ictihat;
        _web = new WebAraclari();
    }

    /// <summary>
    /// Asistanın bildiği araçları ve nasıl çağıracağını anlatan parça; sistem
    /// yönergesine eklenir. Modelin biçimi oturtması çok önemli olduğu için
    /// örnekleriyle veriyoruz.
    /// </summary>
    public static string Tanimlar => """
        VERİ İSTEME PROTOKOLÜ

        ÖNEMLİ - ÖNCE BUNU OKU: Aşağıdakiler senin çalıştıracağın araçlar
        DEĞİLDİR. Hiçbir izin, onay ya da yetki gerektirmezler. Sen yalnızca
        düz metin olarak bir JSON yazarsın; Oblelor uygulaması o JSON'u okuyup
        veriyi yerel korpustan getirir ve sana geri verir. Dolayısıyla
        "erişimim yok", "izin verilmedi", "aracı çağıramıyorum" gibi bir durum
        SÖZ KONUSU DEĞİLDİR - JSON'u yazman yeterlidir ve her zaman çalışır.

        Veri istemek için yanıtının TAMAMI şu JSON olsun, başka hiçbir şey yazma:

        {"arac": "<ad>", "girdi": {...}}

        BİRDEN ÇOK İSTEĞİ TEK SEFERDE GÖNDER - önemli: her tur birkaç saniye
        sürüyor. Baştan neye ihtiyacın olduğunu düşün ve hepsini tek JSON'da
        iste:

        {"istekler": [
          {"arac": "ictihat_ara", "girdi": {"sorgu": "..."}},
          {"arac": "mevzuat_ara", "girdi": {"sorgu": "6098"}}
        ]}

        Sonuçların hepsi birlikte sana verilecek. Cevabın hazır olduğunda JSON
        değil, normal metin yaz.

        1) ictihat_ara - anlam bazlı içtihat araması (anahtar kelime değil, hukuki
           durumu tarif eden bir CÜMLE yaz).
           {"arac":"ictihat_ara","girdi":{"sorgu":"kiracının tahliye taahhüdünün geçerlilik şartları","kaynak":"tumu","mahkeme":"","limit":10}}
           - kaynak: "tumu" | "yargitay" | "danistay" | "emsal" | "aym_norm" | "aym_bb"
           - mahkeme: boş bırak ya da süz (ör. "Bölge Adliye" -> istinaf daireleri)

        2) karar_getir - bir kararın TAM METNİ. Künyeyi ictihat_ara sonucundan al.
           {"arac":"karar_getir","girdi":{"kaynak":"yargitay","esas_no":"2019/1234","karar_no":"2020/5678"}}

        3) mevzuat_ara - kanun/yönetmelik arar.
           {"arac":"mevzuat_ara","girdi":{"sorgu":"6098"}}
           - sorgu: YA kanun NUMARASI ("6098") YA DA kanun ADI ("türk borçlar
             kanunu). İKİSİNİ BİRLİKTE YAZMA - "6098 Türk Borçlar Kanunu"
             eşleşmez, numara tek başına en kesin sonucu verir.
           - kapsam: "baslik" (varsayılan, kanun no ve adı) | "metin" | "otomatik"

        4) mevzuat_getir - bir mevzuatın metni; dosya_yolu'nu mevzuat_ara verir.
           {"arac":"mevzuat_getir","girdi":{"dosya_yolu":"...","madde":"352"}}
           - madde: ARADIĞIN MADDEYİ MUTLAKA YAZ. Kanunlar uzundur; madde
             belirtmezsen yalnızca BAŞLANGIÇ kısmını görürsün ve aradığın madde
             metne girmez. "madde":"352" dersen doğrudan o maddenin çevresi gelir.
           - icinde_ara: madde numarasını bilmiyorsan kavramla ara
             ("tahliye taahhüdü"); o ifadenin geçtiği bölüm döner.

        5) mevzuat_guncel - kanunun mevzuat.gov.tr'deki GÜNCEL (birleştirilmiş)
           metni. Yerel korpus belirli bir tarihte alınmıştır; sık değişen ya da
           yeni kanunlar için, ve dilekçeye madde alıntılamadan önce bunu kullan.
           {"arac":"mevzuat_guncel","girdi":{"kanun_no":"6362","madde":"128"}}
           - kanun_no zorunlu; madde ya da icinde_ara (kavram) ver, yoksa baş kısım gelir.
           - Korpus metniyle fark görürsen güncel olanı esas al ve bunu belirt.

        6) web_ara - İNTERNETTE arama (Resmî Gazete, SPK/BDDK/KAP duyuruları,
           kurum kararları, güncel haberler, korpusta olmayan her şey).
           {"arac":"web_ara","girdi":{"sorgu":"SPK THF TLY fon tedbir kararı","limit":6}}
           - Sonuç: başlık, adres, kısa özet. Ayrıntı için web_getir ile sayfayı oku.

        7) web_getir - bir web sayfasının metnini getirir (HTML/metin; PDF okumaz).
           {"arac":"web_getir","girdi":{"adres":"https://www.spk.gov.tr/..."}}

        KULLANIM KURALLARI
        - Korpusta bulunmayan güncel/kurumsal bilgi için web_ara + web_getir
          KULLAN; "web'e çıkamıyorum" deme. Web'den aldığın bilginin adresini
          yanıtında kaynak olarak göster ve resmî olmayan sitelere temkinli yaklaş.
        - Bir karara ya da maddeye atıf yapacaksan ÖNCE veri iste. Hafızandan
          künye ya da madde metni yazma.
        - Kanun maddesini alıntılayacaksan mevzuat_getir ile GERÇEK metnini al;
          "izin yok" varsayıp genel bilgiyle geçiştirme.
        - Arama sonucu boş dönerse ya da kaynağın indekste olmadığı söylenirse,
          bunu kullanıcıya dürüstçe bildir; sonuç uydurma.
        - Genel bir hukuk sorusu araç gerektirmiyorsa boşuna arama yapma.
        """;

    /// <summary>
    /// Adı ve girdisiyle bir aracı çalıştırır. Bilinmeyen araç ya da hata durumunda
    /// sonuç metni olarak döndürür (bunlar asistana geri gidiyor, yönlendirici olsun diye).
    /// </summary>
    public async Task<string> CalistirAsync(string ad, JsonElement girdi, CancellationToken ct = default)
    {
        // Every failure except cancellation becomes a result string, so a bad tool call is
        // reported back to the model rather than ending the turn.
        try
        {
            // Names are matched exactly and case-sensitively; a misspelled name falls to the last
            // arm, which lists the valid names so the model can retry. web_getir is handled inline
            // and passes an empty address when 'adres' is missing or not a string.
            return ad switch
            {
                "ictihat_ara" => await IctihatAraAsync(girdi, ct),
                "karar_getir" => await KararGetirAsync(girdi, ct),
                "mevzuat_ara" => await MevzuatAraAsync(girdi, ct),
                "mevzuat_getir" => await MevzuatGetirAsync(girdi, ct),
                "mevzuat_guncel" => await MevzuatGuncelAsync(girdi, ct),
                "web_ara" => await WebAraAsync(girdi, ct),
                "web_getir" => await _web.SayfaOkuAsync(Metin(girdi, "adres"), ct),
                _ => $"HATA: '{ad}' diye bir araç yok. Kullanılabilir araçlar: ictihat_ara, karar_getir, mevzuat_ara, mevzuat_getir, mevzuat_guncel, web_ara, web_getir.",
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into text, so the code that
            // cancelled sees the stop rather than a result the model would read.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception message is returned, prefixed with the tool name, so the model
            // can tell which request in a batch failed.
            return $"ARAÇ HATASI ({ad}): {ex.Message}";
        }
    }

    /// <summary>
    /// Runs a semantic case-law search and lists each hit with the kaynak, esas_no and karar_no
    /// values that karar_getir takes, so the model can copy them into its next request.
    /// </summary>
    private async Task<string> IctihatAraAsync(JsonElement g, CancellationToken ct)
    {
        var sorgu = Metin(g, "sorgu");
        // An empty query is rejected before the service is called; a query of only spaces is not,
        // because no trimming happens here.
        if (sorgu.Length == 0) return "HATA: 'sorgu' boş olamaz.";

        // limit defaults to 8 and is clamped to 1..20, so a request for 50 yields 20; kaynak
        // defaults to 'tumu' and mahkeme to an empty string.
        var sonuclar = await _ictihat.SemantikAraAsync(
            sorgu,
            kaynak: Metin(g, "kaynak", "tumu"),
            limit: Sayi(g, "limit", 8, 1, 20),
            mahkeme: Metin(g, "mahkeme"),
            ct: ct);

        if (sonuclar.Count == 0)
            return $"'{sorgu}' için sonuç bulunamadı.";

        var rapor = new StringBuilder();
        rapor.AppendLine($"{sonuclar.Count} karar bulundu:");
        foreach (var s in sonuclar)
        {
            rapor.AppendLine();
            rapor.AppendLine($"- KÜNYE: {s.Kunye}");
            // The score is printed with three decimals only when the service returned one, e.g.
            // 0.8123 becomes skor=0.812.
            rapor.AppendLine($"  kaynak={s.Kaynak} esas_no={s.EsasNo} karar_no={s.KararNo}"
                + (s.Skor is { } k ? $" skor={k:0.000}" : ""));
            // Each summary is cut to OzetAzamiKarakter because many results share one reply.
            if (!string.IsNullOrWhiteSpace(s.Ozet))
                rapor.AppendLine($"  {Kisalt(s.Ozet, OzetAzamiKarakter)}");
        }
        rapor.AppendLine();
        rapor.AppendLine("(Tam metin için karar_getir kullan.)");
        return rapor.ToString();
    }

    /// <summary>
    /// Sık değişen ya da yeni kanunlar için (6518 gibi) mevzuat.gov.tr'deki GÜNCEL
    /// birleştirilmiş metin. Korpus belirli bir tarihte alındığı için bu olmadan
    /// "madde X böyle diyor" gibi yanıtlar eskiyebiliyordu.
    /// </summary>
    private async Task<string> MevzuatGuncelAsync(JsonElement g, CancellationToken ct)
    {
        // Trimmed and then required to be all digits, so '6098 TBK' or '6.098' is rejected with a
        // usage hint before any web request is made.
        var no = Metin(g, "kanun_no").Trim();
        if (no.Length == 0 || !no.All(char.IsDigit))
            return "HATA: 'kanun_no' yalnızca kanun numarası olmalı (ör. \"6362\").";

        var metin = await _web.GuncelKanunMetniAsync(no, ct);
        // A null result becomes guidance that points to the corpus tools and asks the model to say
        // it could not check whether the text is current.
        if (metin is null)
            return $"{no} sayılı kanun mevzuat.gov.tr'den alınamadı (numara yanlış olabilir "
                 + "ya da siteye ulaşılamadı). Korpus sürümü için mevzuat_ara/mevzuat_getir "
                 + "kullan ve güncelliğini doğrulayamadığını belirt.";

        // Put in front of every successful answer so the model can tell this text apart from the
        // local corpus copy.
        const string kaynak = "[KAYNAK: mevzuat.gov.tr güncel birleştirilmiş metin]";

        // madde wins over icinde_ara: if both are given, only the article lookup runs. When the
        // article is missing, the start of the law is still returned so the model has something to
        // work with.
        var madde = Metin(g, "madde").Trim();
        if (madde.Length > 0)
        {
            var bolum = MaddeyiBul(metin, madde);
            return bolum is not null
                ? kaynak + "\n" + bolum
                : $"{no} sayılı kanunda '{madde}' numaralı madde bulunamadı.\n\n{kaynak}\n" + BastanKisalt(metin);
        }

        // Phrase search runs only when no article number was given; a miss returns a note plus the
        // start of the law.
        var anahtar = Metin(g, "icinde_ara").Trim();
        if (anahtar.Length > 0)
        {
            var pencere = PencereAl(metin, anahtar);
            return pencere is not null
                ? kaynak + "\n" + pencere
                : $"'{anahtar}' ifadesi {no} sayılı kanunda geçmiyor.\n\n{kaynak}\n" + BastanKisalt(metin);
        }

        return kaynak + "\n" + BastanKisalt(metin);
    }

    /// <summary>
    /// İnternette arama. Asistan aramayı kendisi formüle edip buraya getiriyor.
    /// </summary>
    private async Task<string> WebAraAsync(JsonElement g, CancellationToken ct)
    {
        var sorgu = Metin(g, "sorgu");
        if (sorgu.Length == 0) return "HATA: 'sorgu' boş olamaz.";

        // limit defaults to 6 and is clamped to 1..10.
        var sonuclar = await _web.AraAsync(sorgu, Sayi(g, "limit", 6, 1, 10), ct);

        // The message covers both no hits and an unreachable search engine, and tells the model to
        // retry with a simpler query.
        if (sonuclar.Count == 0)
            return $"'{sorgu}' için web'de sonuç bulunamadı (arama motoruna ulaşılamamış da olabilir). "
                 + "Sorguyu sadeleştirip yeniden dene.";

        var rapor = new StringBuilder();
        rapor.AppendLine($"{sonuclar.Count} web sonucu:");
        foreach (var s in sonuclar)
        {
            rapor.AppendLine();
            rapor.AppendLine($"- {s.Baslik}");
            rapor.AppendLine($"  adres={s.Adres}");
            if (s.Ozet.Length > 0)
                rapor.AppendLine($"  {Kisalt(s.Ozet, OzetAzamiKarakter)}");
        }
        rapor.AppendLine();
        rapor.AppendLine("(Sayfa içeriği için web_getir kullan.)");
        return rapor.ToString();
    }

    /// <summary>
    /// kaynak defaults to 'tumu'; a missing esas_no or karar_no is passed on as an empty string.
    /// </summary>
    private async Task<string> KararGetirAsync(JsonElement g, CancellationToken ct)
    {
        var metin = await _ictihat.KararGetirAsync(
            Metin(g, "kaynak", "tumu"),
            Metin(g, "esas_no"),
            Metin(g, "karar_no"),
            ct);

        // An empty text means not found. A long decision is cut to SonucAzamiKarakter: a
        // 40,000-character ruling returns its first 15,000 characters plus a truncation note.
        return metin.Length == 0
            ? "Karar metni bulunamadı."
            : Kisalt(metin, SonucAzamiKarakter);
    }

    private async Task<string> MevzuatAraAsync(JsonElement g, CancellationToken ct)
    {
        // kapsam defaults to 'baslik' and limit to 10, clamped to 1..25. The query is passed on
        // without an emptiness check.
        var sonuclar = await _ictihat.MevzuatAraAsync(
            Metin(g, "sorgu"),
            limit: Sayi(g, "limit", 10, 1, 25),
            kapsam: Metin(g, "kapsam", "baslik"),
            ct: ct);

        if (sonuclar.Count == 0)
            return "Mevzuat bulunamadı.";

        var rapor = new StringBuilder();
        foreach (var s in sonuclar)
        {
            // Each entry carries dosya_yolu because mevzuat_getir takes it as input; the match
            // note appears only when the service supplied one.
            rapor.AppendLine($"- {s.Baslik}" + (s.Eslesme is { } e ? $"  (eşleşme: {e})" : ""));
            rapor.AppendLine($"  dosya_yolu={s.DosyaYolu}");
        }
        rapor.AppendLine();
        rapor.AppendLine("(Tam metin için mevzuat_getir kullan.)");
        return rapor.ToString();
    }

    private async Task<string> MevzuatGetirAsync(JsonElement g, CancellationToken ct)
    {
        // The path is expected to come from an earlier mevzuat_ara result; an empty text is
        // treated as not found.
        var metin = await _ictihat.MevzuatGetirAsync(Metin(g, "dosya_yolu"), ct);

        if (metin.Length == 0)
            return "Mevzuat metni bulunamadı.";

        // Belirli bir madde istendiyse yalnızca onu ver; yoksa model yalnızca kanunun
        // başını görür ve aradığı maddeye hiç ulaşamaz.
        var madde = Metin(g, "madde").Trim();
        // Same order as in MevzuatGuncelAsync: madde first, then icinde_ara, then the opening
        // part. Unlike that method, no source tag is added.
        if (madde.Length > 0)
        {
            var bulunan = MaddeyiBul(metin, madde);
            if (bulunan is not null) return bulunan;
            return $"'{madde}' numaralı madde metinde bulunamadı. Kanun numarasını doğrulayın ya da 'icinde_ara' ile kavramla arayın.\n\n"
                 + BastanKisalt(metin);
        }

        var icindeAra = Metin(g, "icinde_ara").Trim();
        if (icindeAra.Length > 0)
        {
            // Tüm metni vermek yerine ifadenin geçtiği yerin çevresini veriyoruz.
            var pencere = PencereAl(metin, icindeAra);
            return pencere
                ?? $"'{icindeAra}' ifadesi bu mevzuatta geçmiyor.\n\n" + BastanKisalt(metin);
        }

        // Madde ya da ifade istenmediyse metnin başını ver.
        return BastanKisalt(metin);
    }

    /// <summary>
    /// Metinde aranan maddeyi bulup metnini döndürür; bulunamazsa null.
    /// </summary>
    private static string? MaddeyiBul(string metin, string madde)
    {
        // Splits the whole text into articles and then picks the requested number; both steps are
        // done by MevzuatAyristirici, so that class decides what counts as a match.
        var bulunan = MevzuatAyristirici.MaddeBul(MevzuatAyristirici.MaddeleriBul(metin), madde);

        if (bulunan is null) return null;

        // Çok uzun maddeler pencere sınırında kesilir.
        var son = Math.Min(bulunan.Son, bulunan.Bas + MevzuatPencereKarakter);
        // The range is end-exclusive. An article that spans 12,000 to 25,000 is cut at 20,000, the
        // window limit. No note marks the cut here, unlike in PencereAl.
        var govde = metin[bulunan.Bas..son];
        // The Etiket label goes in front only when the article has a non-empty Baslik; otherwise
        // the bare body is returned.
        return bulunan.Baslik.Length > 0 ? $"[{bulunan.Etiket}]\n{govde}" : govde;
    }

    /// <summary>
    /// Anahtar ifadenin metinde geçtiği yerin çevresini döndürür; geçmiyorsa null.
    /// </summary>
    private static string? PencereAl(string metin, string anahtar)
    {
        // Both sides are folded the same way before an ordinal search, so letter variants still
        // match. The index found in the folded text is then used to cut the original text.
        var i = Katlastir(metin).IndexOf(Katlastir(anahtar), StringComparison.Ordinal);
        if (i < 0) return null;

        // The window starts up to 500 characters before the hit and runs MevzuatPencereKarakter
        // past it. A hit at 2,000 gives 1,500..10,000. A hit at 300 starts at 0, so no 'start
        // skipped' note is added.
        var bas = Math.Max(0, i - 500);
        var bit = Math.Min(metin.Length, i + MevzuatPencereKarakter);

        var pencere = new StringBuilder();
        if (bas > 0) pencere.AppendLine("[... metnin başı atlandı ...]");
        pencere.Append(metin[bas..bit]);
        // The trailing note is added only when text remains after the window, so the model knows
        // the law continues.
        if (bit < metin.Length) pencere.AppendLine("\n[... metnin devamı var ...]");
        return pencere.ToString();
    }

    /// <summary>
    /// Eşleştirmede Türkçeye özgü harf katlama; ortak TurkceMetin sınıfına devredilir.
    /// </summary>
    private static string Katlastir(string metin) => TurkceMetin.Katlastir(metin);

    /// <summary>
    /// Fallback in every legislation path: a 20,000-character law returns its first 8,000
    /// characters plus a note telling the model to retry with madde or icinde_ara. Shorter texts
    /// come back whole.
    /// </summary>
    private static string BastanKisalt(string metin) =>
        metin.Length > MevzuatPencereKarakter
            ? metin[..MevzuatPencereKarakter]
              + "\n[... METNİN YALNIZCA BAŞI GÖSTERİLDİ. Aradığın madde burada yoksa "
              + "mevzuat_getir'i 'madde' ya da 'icinde_ara' ile yeniden çağır. ...]"
            : metin;

    /// <summary>
    /// Cut for decision text and search summaries: exactly sinir characters are kept, and the note
    /// is added only when something was dropped.
    /// </summary>
    private static string Kisalt(string metin, int sinir) =>
        metin.Length > sinir
            ? metin[..sinir] + "\n[... uzunluk sınırı nedeniyle kısaltıldı ...]"
            : metin;

    /// <summary>
    /// Returns the default when the input is not an object, the key is absent, or the value is not
    /// a JSON string, so {"madde": 352} given as a number reads as empty. The text is returned
    /// untrimmed.
    /// </summary>
    private static string Metin(JsonElement kok, string ad, string varsayilan = "")
    {
        return kok.ValueKind == JsonValueKind.Object
            && kok.TryGetProperty(ad, out var p)
            && p.ValueKind == JsonValueKind.String
                ? p.GetString() ?? varsayilan
                : varsayilan;
    }

    /// <summary>
    /// Only JSON numbers that fit an Int32 are read. A string such as "10", a fraction such as 7.5
    /// or an overflowing value gives the default. An integer outside the range is clamped, so 0
    /// becomes enAz.
    /// </summary>
    private static int Sayi(JsonElement kok, string ad, int varsayilan, int enAz, int enCok)
    {
        if (kok.ValueKind == JsonValueKind.Object
            && kok.TryGetProperty(ad, out var p)
            && p.ValueKind == JsonValueKind.Number
            && p.TryGetInt32(out var n))
        {
            return Math.Clamp(n, enAz, enCok);
        }
        return varsayilan;
    }
}
