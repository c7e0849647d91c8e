/*
 * Exposes a fixed set of named tools to a chat agent and runs them from a tool name plus a JSON
 * argument object, always returning text and an error flag. The UYAP tools open a fresh
 * session-checked HTTP client per call, built from cookies the injected context supplies. They
 * call one or more UYAP services and flatten the results into compact text lines, trimmed by a
 * shared character cap. Case-law, legislation and web tools are forwarded to a lazily created
 * helper. The static catalog describes each tool name and JSON schema to the agent, and its names
 * must match the dispatch switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblelor.Core.Belgeler;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Sorgular;
using Oblelor.Uyap;

namespace Oblelor.Kopru;

/// <summary>Sohbetin kullanabildiği araçlar: UYAP (dosya/evrak/duruşma/sorgu), içtihat,
/// mevzuat, web.</summary>
public sealed class KopruAraclari : IAracYurutucu
{
    /// <summary>
    /// Context that supplies the UYAP cookies, the logged-in user name, the document folder and the
    /// case-law source; every tool reads from it rather than holding its own state.
    /// </summary>
    private IKopruBaglami _baglam;
    /// <summary>
    /// Character cap shared by the list tools and the document reader. Longer output is cut to this
    /// length, or paged via baslangic in evrak_oku.
    /// </summary>
    private const int MetinSiniri = 40000;

    public KopruAraclari(IKopruBaglami baglam)
    {
        _baglam = baglam;
    }

    /// <summary>
    /// Dispatches by exact tool name and converts every non-cancellation exception into text with
    /// Hata set, so the agent always gets a readable answer. An unknown name falls to the default
    /// branch, so a catalog entry without a matching case reports "Bilinmeyen araç".
    /// </summary>
    public async Task<(string Metin, bool Hata)> CalistirAsync(
        string ad, JsonElement g, CancellationToken ct)
    {
        try
        {
            switch (ad)
            {
                case "uyap_durumu": return (await UyapDurumuAsync(ct), Hata: false);
                case "yargi_birimleri": return (await YargiBirimleriAsync(g, ct), Hata: false);
                case "mahkemeler": return (await MahkemelerAsync(g, ct), Hata: false);
                case "dosya_ara": return (await DosyaAraAsync(g, ct), Hata: false);
                case "dosya_evraklari": return (await DosyaEvraklariAsync(g, ct), Hata: false);
                case "evrak_oku": return (await EvrakOkuAsync(g, ct), Hata: false);
                case "durusmalar": return (await DurusmalarAsync(g, ct), Hata: false);
                case "borclu_sorgusu": return (await BorcluSorgusuAsync(g, ct), Hata: false);
                case "ictihat_ara":
                case "karar_getir":
                case "mevzuat_ara":
                case "mevzuat_getir":
                case "mevzuat_guncel":
                case "web_ara":
                case "web_getir":
                    // The helper is built once, on the first legal or web tool call, from the
                    // context's case-law source and reused afterwards. Its errors come back as
                    // text, so failure is detected from the "HATA" or "ARAÇ HATASI" prefix.
                    _asistanAraclari ??= new Oblelor.Yapayzeka.AsistanAraclari(
                        await _baglam.IctihatAsync(ct));
                    var sonuc = await _asistanAraclari.CalistirAsync(ad, g, ct);
                    return (sonuc, Hata: sonuc.StartsWith("HATA", StringComparison.Ordinal)
                                    || sonuc.StartsWith("ARAÇ HATASI", StringComparison.Ordinal));
                default:
                    return ($"Bilinmeyen araç: {ad}", Hata: true);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's cancel stops the whole run instead of
            // becoming an ordinary tool error.
            throw;
        }
        catch (UyapBagliDegilHatasi ex)
        {
            // The not-connected message is returned unprefixed because it is already an
            // instruction for the user.
            return (ex.Message, Hata: true);
        }
        catch (Exception ex)
        {
            return ($"Araç hatası ({ad}): {ex.Message}", Hata: true);
        }
    }

    /// <summary>
    /// Raised when there are no cookies or the session probe fails. Its message tells the agent to
    /// ask the user to log in to UYAP with an e-signature or mobile signature and retry.
    /// </summary>
    private sealed class UyapBagliDegilHatasi : Exception
    {
        public UyapBagliDegilHatasi()
            : base("PELREVIK Asistan UYAP'a bağlı değil. Kullanıcıdan PELREVIK Asistan uygulamasında " +
                   "üst şeritteki 'UYAP'a Bağlan' ile e-imza ya da mobil imzayla giriş yapmasını " +
                   "isteyin; sonra aracı yeniden çağırın.")
        {
        }
    }

    /// <summary>
    /// Returns a client only after confirming the session is open; the caller owns it and disposes
    /// it with using. Missing cookies or a closed session raise the not-connected exception, and in
    /// every failure path the client created here is disposed before the exception leaves.
    /// </summary>
    private async Task<UyapHttpIstemcisi> IstemciAsync(CancellationToken ct)
    {
        var cerezler = await _baglam.UyapCerezleriAsync(ct) ?? throw new UyapBagliDegilHatasi();
        var istemci = await UyapHttpIstemcisi.OlusturAsync(cerezler, ct);
        bool acik;
        try
        {
            acik = await istemci.OturumAcikMiAsync(ct);
        }
        catch
        {
            istemci.Dispose(); // yoklama hata verirse de istemci bırakılır
            throw;
        }
        if (!acik)
        {
            istemci.Dispose();
            throw new UyapBagliDegilHatasi();
        }
        return istemci;
    }

    private async Task<string> UyapDurumuAsync(CancellationToken ct)
    {
        // Unlike IstemciAsync, this reports a missing or dropped session as normal text rather
        // than throwing, so it can be called as a status check.
        var cerezler = await _baglam.UyapCerezleriAsync(ct);
        if (cerezler is null)
        {
            return "UYAP'a bağlı değil. PELREVIK Asistan uygulamasında 'UYAP'a Bağlan' ile giriş yapılmalı.";
        }
        using var istemci = await UyapHttpIstemcisi.OlusturAsync(cerezler, ct);
        var acik = await istemci.OturumAcikMiAsync(ct);
        // An empty user name from the context is shown as "bilinmiyor".
        return acik
            ? $"UYAP'a bağlı. Kullanıcı: {(_baglam.UyapKullanicisi.Length > 0 ? _baglam.UyapKullanicisi : "bilinmiyor")}."
            : "UYAP oturumu düşmüş; PELREVIK Asistan'da yeniden bağlanılmalı.";
    }

    private async Task<string> YargiBirimleriAsync(JsonElement g, CancellationToken ct)
    {
        using var istemci = await IstemciAsync(ct);
        var birimler = await new UyapBirimServisi(istemci).YargiBirimleriGetirAsync(
            Sayi(g, "yargi_turu", 1), ct);
        return birimler.Count == 0
            ? "Yargı birimi bulunamadı."
            : string.Join("\n", birimler.Select(b => $"- tablo={b.Tablo}  {b.Ad}"));
    }

    private async Task<string> MahkemelerAsync(JsonElement g, CancellationToken ct)
    {
        using var istemci = await IstemciAsync(ct);
        var mahkemeler = await new UyapBirimServisi(istemci).MahkemeleriGetirAsync(
            Sayi(g, "yargi_turu", 1), Metin(g, "yargi_birimi"), Mantik(g, "kapali_dahil"), ct);
        // The filter and each court name are both passed through TurkceMetin.Katlastir before an
        // ordinal Contains, so matching uses the same normalization on both sides.
        var suzgec = Metin(g, "ad_suzgeci");
        if (suzgec.Length > 0)
        {
            mahkemeler = mahkemeler.Where(m =>
                Oblelor.Core.Metin.TurkceMetin.Katlastir(m.BirimAdi).Contains(Oblelor.Core.Metin.TurkceMetin.Katlastir(suzgec))).ToList();
        }
        // At most 200 courts are listed; if more matched, a trailing note gives the total and
        // suggests ad_suzgeci. For example, 350 matches give 200 lines plus "toplam 350".
        return mahkemeler.Count == 0
            ? "Mahkeme bulunamadı."
            : string.Join("\n", mahkemeler.Take(200).Select(m =>
                $"- birim_id={m.BirimId}  {m.BirimAdi}"))
              + (mahkemeler.Count > 200 ? $"\n(… toplam {mahkemeler.Count}; ad_suzgeci ile daraltın)" : "");
    }

    /// <summary>İcra Dairesi (yargı birimi 1101) için birim türü 2, diğer birimler için 0.</summary>
    private static string BirimTuru3(string yargiBirimi)
        => yargiBirimi == "1101" ? "2" : "0";

    /// <summary>
    /// Runs in two modes: with dosya_no it resolves a single file id, and without it it lists a
    /// page of files for the unit.
    /// </summary>
    private async Task<string> DosyaAraAsync(JsonElement g, CancellationToken ct)
    {
        using var istemci = await IstemciAsync(ct);
        var arama = new UyapDosyaAramaServisi(istemci);
        var yargiBirimi = Metin(g, "yargi_birimi");
        var birimId = Metin(g, "birim_id");
        var dosyaNo = Metin(g, "dosya_no").Trim();
        if (dosyaNo.Length > 0)
        {
            // The number must split into exactly two integer parts. "2024/1234" gives yil 2024 and
            // sira 1234, while "2024-1234" or "2024/12/3" returns the format hint.
            var parca = dosyaNo.Split('/');
            if (parca.Length != 2 || !int.TryParse(parca[0], out var yil)
                || !int.TryParse(parca[1], out var sira))
            {
                return "dosya_no 'YIL/SIRA' biçiminde olmalı (ör. 2024/1234).";
            }
            if (birimId.Length == 0)
            {
                return "Dosya numarasıyla arama için birim_id gerekli (mahkemeler aracından alın).";
            }
            var dosyaId = await arama.DosyaIdBulAsync(
                birimId, yil, sira, yargiBirimi, BirimTuru3(yargiBirimi), ct);
            if (dosyaId is null)
            {
                return $"{dosyaNo} numaralı dosya bu birimde bulunamadı.";
            }
            // A second request on the same client lists the file's documents only to report how
            // many there are.
            var evrakSayisi = (await new UyapEvrakServisi(istemci)
                .EvraklariListeleAsync(dosyaId, ct: ct)).Count;
            return $"dosya_id={dosyaId}\ndosya_no={dosyaNo}\nevrak_sayisi={evrakSayisi}\n" +
                   "(dosya_evraklari ile evrak listesini alın)";
        }
        // Pages start at 1, and any lower value is raised to 1; each page asks for 50 files.
        var (dosyalar, toplam) = await arama.DosyalariListeleAsync(
            birimId, yargiBirimi, BirimTuru3(yargiBirimi),
            Mantik(g, "kapali"), Math.Max(1, Sayi(g, "sayfa", 1)), 50, ct: ct);
        if (dosyalar.Count == 0)
        {
            return "Dosya bulunamadı.";
        }
        var sb = new StringBuilder();
        sb.AppendLine($"{dosyalar.Count} dosya (toplam {toplam}):");
        foreach (var d in dosyalar)
        {
            sb.AppendLine($"- dosya_id={d.DosyaId}  {d.DosyaNo}  {d.BirimAdi}  " +
                          $"{d.DosyaTuru}  {d.DosyaDurumu}  {d.TarafKarakteri}");
        }
        return sb.ToString();
    }

    private async Task<string> DosyaEvraklariAsync(JsonElement g, CancellationToken ct)
    {
        using var istemci = await IstemciAsync(ct);
        var evraklar = await new UyapEvrakServisi(istemci)
            .EvraklariListeleAsync(Metin(g, "dosya_id"), ct: ct);
        var suzgec = Metin(g, "tur_suzgeci");
        if (suzgec.Length > 0)
        {
            // Matching looks at the name and description joined by a space, ignoring case, so
            // "karar" matches either field.
            evraklar = evraklar.Where(e =>
                (e.Ad + " " + e.Aciklama).Contains(suzgec, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        if (evraklar.Count == 0)
        {
            return "Evrak bulunamadı.";
        }
        var sb = new StringBuilder();
        sb.AppendLine($"{evraklar.Count} evrak:");
        foreach (var e in evraklar)
        {
            sb.Append($"- evrak_id={e.EvrakId}  {e.Ad}");
            if (!string.IsNullOrWhiteSpace(e.Aciklama))
            {
                sb.Append($"  | {e.Aciklama}");
            }
            if (!string.IsNullOrWhiteSpace(e.Gonderen))
            {
                sb.Append($"  | gönderen: {e.Gonderen}");
            }
            sb.AppendLine();
        }
        // Per-document lines can add description and sender, so the whole list is capped with the
        // shared limit.
        return Kirp(sb.ToString(), MetinSiniri);
    }

    /// <summary>Evrakı UYAP'tan indirir ve düz metnini döner. ocr=false iken taranmış belgede
    /// OCR atlanır; ocr=true ile o evrak yeniden okunur.</summary>
    private async Task<string> EvrakOkuAsync(JsonElement g, CancellationToken ct)
    {
        using var istemci = await IstemciAsync(ct);
        var evrak = new Evrak
        {
            DosyaId = Metin(g, "dosya_id"),
            EvrakId = Metin(g, "evrak_id"),
            Tur = "Evrak",
            BirimEvrakNo = Metin(g, "evrak_id"), // dosya adı evraka özgü olsun; paralel indirmeler çakışmasın
        };
        // Downloads go to a "_kopru" subfolder of the context's document folder.
        var klasor = Path.Combine(_baglam.EvrakKlasoru, "_kopru");
        var yol = await new UyapEvrakServisi(istemci).EvrakIndirAsync(evrak, klasor, ct);
        // OCR defaults to true when the ocr argument is absent; an explicit false lets the reader
        // skip scanned pages and set AtlandiOcr.
        var belge = await Oblelor.Belge.BelgeOkuyucu.Ornek.OkuAsync(yol, Mantik(g, "ocr", true), ct);
        if (belge.AtlandiOcr)
        {
            return "Belge taranmış (metin katmanı yok); ocr=true ile yeniden çağırın.";
        }
        // The start offset is clamped into 0..text length, so a start past the end yields an empty
        // string rather than an exception.
        var baslangic = Math.Clamp(Sayi(g, "baslangic", 0), 0, Math.Max(0, belge.Metin.Length));
        // Returns at most MetinSiniri characters from the offset. With 100000 characters and
        // baslangic 0, it returns 0..40000 and points to baslangic=40000; with baslangic 90000, it
        // returns the last 10000 characters and no note.
        var metin = belge.Metin.Substring(baslangic,
            Math.Min(belge.Metin.Length, baslangic + MetinSiniri) - baslangic);
        return metin + (baslangic + MetinSiniri < belge.Metin.Length
            ? $"\n[... devamı var: baslangic={baslangic + MetinSiniri} ile çağırın; " +
              $"toplam {belge.Metin.Length} karakter ...]"
            : "");
    }

    private async Task<string> DurusmalarAsync(JsonElement g, CancellationToken ct)
    {
        // Both dates are parsed exactly as yyyy-MM-dd before any client is opened, so a bad date
        // costs no UYAP request.
        if (!DateTime.TryParseExact(Metin(g, "baslangic"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var bas)
            || !DateTime.TryParseExact(Metin(g, "bitis"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var bitis))
        {
            return "baslangic ve bitis yyyy-MM-dd biçiminde olmalı.";
        }
        using var istemci = await IstemciAsync(ct);
        var durusmalar = await new UyapDurusmaServisi(istemci)
            .DurusmalariGetirAsync(bas, bitis, ct: ct);
        if (durusmalar.Count == 0)
        {
            return "Bu aralıkta duruşma yok.";
        }
        var sb = new StringBuilder();
        // Hearings are sorted by date-time; the result in brackets and the marked judge field
        // appear only when non-empty.
        foreach (var d in durusmalar.OrderBy(d => d.TarihSaati))
        {
            sb.AppendLine($"- {d.TarihSaatMetni}  {d.Birim}  {d.DosyaNo}  {d.DosyaTuru}  {d.Islem}" +
                          (d.Sonuc.Length > 0 ? $"  [{d.Sonuc}]" : "") +
                          $"  {d.Taraflar}" + (d.IzinliHakim.Length > 0 ? $"  ⚠ {d.IzinliHakim}" : ""));
        }
        return Kirp(sb.ToString(), MetinSiniri);
    }

    /// <summary>MERNIS/SGK/EGM/TAKBIS/BANKA sorguları. Her çağrı avukatın UYAP sorgu
    /// kotasından düşer; ajan yalnızca kullanıcı açıkça istediğinde çağırır.</summary>
    private async Task<string> BorcluSorgusuAsync(JsonElement g, CancellationToken ct)
    {
        // The type is matched after lowercasing, so "SGK" works. An unknown or missing type
        // returns the allowed list before any connection or query is made.
        var tur = Metin(g, "tur").ToLowerInvariant() switch
        {
            "mernis" => SorguTuru.Mernis,
            "sgk" => SorguTuru.Sgk,
            "egm" => SorguTuru.Egm,
            "takbis" => SorguTuru.Takbis,
            "banka" => SorguTuru.Banka,
            _ => (SorguTuru?)null
        };
        if (tur is null)
        {
            return "tur: mernis | sgk | egm | takbis | banka";
        }
        using var istemci = await IstemciAsync(ct);
        var dosyaId = Metin(g, "dosya_id");
        var borclular = await new UyapBorcluServisi(istemci).BorculariGetirAsync(dosyaId, ct);
        var ad = Metin(g, "borclu_adi");
        if (ad.Length > 0)
        {
            // The name filter is a case-insensitive substring match; an empty name keeps every
            // debtor.
            borclular = borclular.Where(b =>
                b.AdSoyad.Contains(ad, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        if (borclular.Count == 0)
        {
            return "Dosyada eşleşen borçlu yok.";
        }
        var sb = new StringBuilder();
        foreach (var b in borclular)
        {
            // EGM sorgusu ayrıca plaka alanı alır (UyapDosyaSorgulayici ile aynı gövde).
            var govde = tur == SorguTuru.Egm
                ? (object)new { d = dosyaId, kkid = b.KisiKurumId, aracPlakaStr = 0 }
                : new { d = dosyaId, kkid = b.KisiKurumId };
            // One POST per debtor, so the number of queries sent equals the number of debtors left
            // after filtering.
            using var sonuc = await istemci.PostAsync(UyapEndpoints.SorguYolu(tur.Value), govde, ct);
            var kok = sonuc.RootElement;
            // A missing hasError counts as success, and a missing result body is shown as "{}".
            // The error is marked in the heading rather than stopping the loop.
            var hatali = kok.TryGetProperty("hasError", out var he) && he.GetBoolean();
            var veri = kok.TryGetProperty("sorguSonucDVO", out var v) ? v.GetRawText() : "{}";
            // Büyük sorgu sonuçları kısaltılır.
            sb.AppendLine($"## {b.AdSoyad} ({b.TcKimlikNo}) — {SorguTuruAdlari.Ad(tur.Value)}{(hatali ? " [HATA]" : "")}");
            sb.AppendLine(Kirp(veri, 6000));
            sb.AppendLine();
        }
        return Kirp(sb.ToString(), MetinSiniri);
    }

    /// <summary>
    /// When the text is over the limit, the first sinir characters are kept and a marker is
    /// appended, so the result can exceed sinir by the marker's length.
    /// </summary>
    private static string Kirp(string s, int sinir)
        => s.Length <= sinir ? s : s[..sinir] + "\n[... uzunluk sınırı nedeniyle kırpıldı ...]";

    /// <summary>
    /// Reads a string argument. A JSON number is returned as its raw text (birim_id 123 becomes
    /// "123"); a missing key, a non-object argument or any other kind gives the default.
    /// </summary>
    private static string Metin(JsonElement k, string ad, string varsayilan = "")
        => k.ValueKind == JsonValueKind.Object && k.TryGetProperty(ad, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? varsayilan,
                JsonValueKind.Number => v.GetRawText(),
                _ => varsayilan
            }
            : varsayilan;

    /// <summary>
    /// Accepts a JSON integer or a numeric string. A number outside int range, a fraction or any
    /// other kind falls back to the default.
    /// </summary>
    private static int Sayi(JsonElement k, string ad, int varsayilan)
        => k.ValueKind == JsonValueKind.Object && k.TryGetProperty(ad, out var v)
            ? v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                ? n
                : (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var m)
                    ? m
                    : varsayilan)
            : varsayilan;

    /// <summary>
    /// The default applies only when the key is absent. A present key is true only for JSON true or
    /// the exact string "true", so "True" or 1 read as false even when the default is true.
    /// </summary>
    private static bool Mantik(JsonElement k, string ad, bool varsayilan = false)
        => k.ValueKind == JsonValueKind.Object && k.TryGetProperty(ad, out var v)
            ? v.ValueKind == JsonValueKind.True
              || (v.ValueKind == JsonValueKind.String && v.GetString() == "true")
            : varsayilan;

    /// <summary>
    /// Helper for the legal and web tools; it stays null until the first such call.
    /// </summary>
    private Oblelor.Yapayzeka.AsistanAraclari? _asistanAraclari;

    /// <summary>
    /// Tool definitions handed to the agent: a name, a description and a JSON schema as raw text.
    /// The first eight names are handled in this class and the last seven by the helper, and each
    /// name must equal a case in CalistirAsync.
    /// </summary>
    public static IReadOnlyList<AracTanimi> Katalog { get; } =
    [
        new("uyap_durumu",
            "PELREVIK Asistan uygulamasının UYAP Avukat Portal'a bağlı olup olmadığını ve giriş yapan " +
            "avukatı döner. UYAP araçlarından önce çağrılabilir.",
            """{"type":"object","properties":{}}"""),
        new("yargi_birimleri",
            "Bir yargı türündeki yargı birimlerini listeler (ör. Hukuk → Asliye Hukuk Mahkemesi, " +
            "Sulh Hukuk…). Dönen 'tablo' değeri dosya_ara ve mahkemeler araçlarında yargi_birimi " +
            "olarak kullanılır. Yargı türü kodları: 0 Ceza, 1 Hukuk, 2 İcra, 6 İdari Yargı, " +
            "11 Satış Memurluğu, 25 Arabuluculuk, 26 Tazminat Komisyonu.",
            """{"type":"object","properties":{"yargi_turu":{"type":"integer","description":"0 Ceza, 1 Hukuk, 2 İcra, 6 İdari"}},"required":["yargi_turu"]}"""),
        new("mahkemeler",
            "Seçilen yargı birimindeki, avukatın dosyası bulunan mahkeme/daireleri listeler " +
            "(birim_id ve ad). ad_suzgeci ile daraltılabilir (ör. 'Ankara').",
            """{"type":"object","properties":{"yargi_turu":{"type":"integer"},"yargi_birimi":{"type":"string","description":"yargi_birimleri aracının döndürdüğü tablo değeri (İcra Dairesi için 1101)"},"ad_suzgeci":{"type":"string"},"kapali_dahil":{"type":"boolean"}},"required":["yargi_turu","yargi_birimi"]}"""),
        new("dosya_ara",
            "Avukatın UYAP dosyalarını bulur. dosya_no ('2024/123') verilirse o dosya; verilmezse " +
            "mahkemedeki dosyalar sayfa sayfa listelenir. Dönen dosya_id oturuma bağlı geçici bir " +
            "jetondur; evrak ve sorgu araçlarına aynen verilir.",
            """{"type":"object","properties":{"yargi_turu":{"type":"integer"},"yargi_birimi":{"type":"string"},"birim_id":{"type":"string","description":"mahkemeler aracından; boşsa yargı birimindeki tüm mahkemeler"},"dosya_no":{"type":"string","description":"YIL/SIRA biçiminde, ör. 2024/1234"},"kapali":{"type":"boolean","description":"true: kapalı dosyalar"},"sayfa":{"type":"integer","minimum":1}},"required":["yargi_turu","yargi_birimi"]}"""),
        new("dosya_evraklari",
            "Bir dosyanın evrak listesini döner: evrak_id, tür, tarih, UYAP açıklaması (talep " +
            "türü, tebligat sonucu, barkod), gönderen. Belge indirmeden dosyanın safahatı büyük " +
            "ölçüde buradan okunur.",
            """{"type":"object","properties":{"dosya_id":{"type":"string"},"tur_suzgeci":{"type":"string","description":"Yalnızca türü bunu içeren evraklar (ör. 'karar', 'dilekçe')"}},"required":["dosya_id"]}"""),
        new("evrak_oku",
            "Bir evrakı UYAP'tan indirip düz metnini döner (UDF/PDF/DOCX; taranmış belgede OCR). " +
            "Uzun evraklar kırpılır; 'baslangic' ile devamı alınır.",
            """{"type":"object","properties":{"dosya_id":{"type":"string"},"evrak_id":{"type":"string"},"ocr":{"type":"boolean","default":true},"baslangic":{"type":"integer","description":"Metnin bu karakterinden itibaren döner (devamı için)"}},"required":["dosya_id","evrak_id"]}"""),
        new("durusmalar",
            "Tarih aralığındaki duruşma/keşif günlerini listeler (mahkeme, dosya no, taraflar, " +
            "işlem, sonuç).",
            """{"type":"object","properties":{"baslangic":{"type":"string","description":"yyyy-MM-dd"},"bitis":{"type":"string","description":"yyyy-MM-dd"}},"required":["baslangic","bitis"]}"""),
        new("borclu_sorgusu",
            "İcra dosyasındaki borçlular için UYAP sorgusu: mernis (adres), sgk (SSK çalışanı), " +
            "egm (araç), takbis (taşınmaz), banka (hesabı olan bankalar). DİKKAT: her sorgu avukatın " +
            "UYAP sorgu kotasından düşer; yalnızca kullanıcı açıkça istediğinde çağır.",
            """{"type":"object","properties":{"dosya_id":{"type":"string"},"tur":{"type":"string","enum":["mernis","sgk","egm","takbis","banka"]},"borclu_adi":{"type":"string","description":"Boşsa dosyadaki tüm borçlular"}},"required":["dosya_id","tur"]}"""),
        new("ictihat_ara",
            "Yerel korpusta (Yargıtay, Danıştay, BAM, AYM; 11 milyon karar) anlam bazlı içtihat " +
            "araması. Hukuki durumu tarif eden bir cümle yazın.",
            """{"type":"object","properties":{"sorgu":{"type":"string"},"kaynak":{"type":"string","description":"tumu | yargitay | danistay | emsal | aym_norm | aym_bb","default":"tumu"},"mahkeme":{"type":"string","description":"Mahkeme adı süzgeci, ör. 'Bölge Adliye'"},"limit":{"type":"integer","default":8}},"required":["sorgu"]}"""),
        new("karar_getir",
            "Bir kararın tam metni (künye ictihat_ara sonucundan).",
            """{"type":"object","properties":{"kaynak":{"type":"string"},"esas_no":{"type":"string"},"karar_no":{"type":"string"}},"required":["kaynak","esas_no","karar_no"]}"""),
        new("mevzuat_ara",
            "Yerel mevzuat korpusunda kanun/yönetmelik arar. Sorgu ya kanun numarası ('6098') ya " +
            "da adı olmalı.",
            """{"type":"object","properties":{"sorgu":{"type":"string"},"kapsam":{"type":"string","description":"baslik (varsayılan) | metin | otomatik"},"limit":{"type":"integer","default":10}},"required":["sorgu"]}"""),
        new("mevzuat_getir",
            "Korpustaki mevzuat metni; 'madde' ile doğrudan o madde, 'icinde_ara' ile kavramın " +
            "geçtiği bölüm.",
            """{"type":"object","properties":{"dosya_yolu":{"type":"string","description":"mevzuat_ara sonucundaki dosya_yolu"},"madde":{"type":"string"},"icinde_ara":{"type":"string"}},"required":["dosya_yolu"]}"""),
        new("mevzuat_guncel",
            "Kanunun mevzuat.gov.tr'deki GÜNCEL birleştirilmiş metni (korpus statik olabilir). " +
            "Madde alıntılamadan önce bunu kullanın.",
            """{"type":"object","properties":{"kanun_no":{"type":"string"},"madde":{"type":"string"},"icinde_ara":{"type":"string"}},"required":["kanun_no"]}"""),
        new("web_ara",
            "İnternette arama (Resmî Gazete, kurum kararları, güncel bilgi).",
            """{"type":"object","properties":{"sorgu":{"type":"string"},"limit":{"type":"integer","default":6}},"required":["sorgu"]}"""),
        new("web_getir",
            "Bir web sayfasının düz metnini getirir (HTML/metin; PDF okumaz).",
            """{"type":"object","properties":{"adres":{"type":"string"}},"required":["adres"]}""")
    ];
}
