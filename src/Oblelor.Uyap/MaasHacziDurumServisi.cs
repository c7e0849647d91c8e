/*
 * Rebuilds the state of one salary garnishment round for a file from its document list alone. It
 * takes the latest salary request and scans later documents for the court decision, the writ, its
 * service on the employer, reminder writs and the employer's reply; only the reply is downloaded
 * and read. The collections total comes from BankaHacziDurumServisi, and AdimBelirle turns
 * everything into a next-step code and sentence stored in MaasHacziDurumu. TarihCoz is the shared
 * date parser and is also used by KurumRaporuKurucu, and the strings YanitiCoz returns are exactly
 * the cases AdimBelirle switches on, so the two must change together.
 */
using System.Globalization;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>Maaş haczi takibinde atılacak sıradaki adım.</summary>
public enum SonrakiAdimKodu { Yok, Bekle, TebligBekle, YanitBekle, BankaBekle, TekitGonder, IsverenSorumluluguDavasi, KesintiTakibi, Incele }

/// <summary>Bir dosyadaki maaş haczi turunun durumu (<see cref="MaasHacziDurumServisi"/>).</summary>
public sealed class MaasHacziDurumu
{
    public string DosyaNo { get; init; } = "";
    public DateTime? TalepTarihi { get; init; }
    public DateTime? KabulTarihi { get; init; }
    public string? KabulKarari { get; init; }
    public DateTime? MuzekkereTarihi { get; init; }
    public DateTime? TebligTarihi { get; init; }
    public string? TebligSonucu { get; init; }
    public DateTime? YanitTarihi { get; init; }
    public string? YanitTuru { get; init; }
    public string? YanitOzeti { get; init; }
    public decimal TahsilatToplami { get; init; }
    public DateTime? SonTahsilatTarihi { get; init; }
    public int TekitSayisi { get; init; }
    public DateTime? SonTekitTarihi { get; init; }
    public SonrakiAdimKodu AdimKodu { get; init; }
    /// <summary>
    /// This default text is what Ozet shows for a file with no salary request.
    /// </summary>
    public string SonrakiAdim { get; init; } = "maaş haczi talebi yok";

    /// <summary>
    /// Without a request date only the next-step text is shown; otherwise the milestones that exist
    /// are joined with "; ", and missing dates and a zero total are left out instead of printed
    /// empty.
    /// </summary>
    public string Ozet => TalepTarihi is null ? SonrakiAdim : string.Join("; ", new[]
    {
        $"talep {TalepTarihi:dd.MM.yyyy}",
        MuzekkereTarihi is { } m ? $"müzekkere {m:dd.MM.yyyy}" : null,
        TebligTarihi is { } t ? $"tebliğ {t:dd.MM.yyyy}" : null,
        YanitTarihi is { } y ? $"işveren yanıtı {y:dd.MM.yyyy}" + (YanitOzeti is null ? "" : $" ({YanitOzeti})") : null,
        TahsilatToplami > 0 ? $"kesinti {TahsilatToplami.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺" : null,
    }.Where(p => p is not null));
}

/// <summary>
/// Maaş haczi turunun SALT-OKUNUR takibi (banka haczi takibinin eşi):
///   talep → tensip kararı → maaş haciz müzekkeresi → işverene TEBLİĞ → işveren CEVABI
///   (kesinti / çalışmıyor / sırada) → yanıt yoksa TEKİT → yine yoksa İİK 356/357 işveren sorumluluğu.
/// Kesintiler dosyanın tahsilat kayıtlarından toplanır. Eylem yapılmaz.
/// </summary>
public sealed class MaasHacziDurumServisi
{
    private readonly UyapHttpIstemcisi _istemci;
    /// <summary>
    /// Given a downloaded file's path and the OCR flag, returns that document's text; supplied by
    /// the caller.
    /// </summary>
    private readonly Func<string, bool, CancellationToken, Task<string>> _belgeMetniOku;
    private readonly bool _ocr;

    /// <summary>
    /// Same text as EvrakTuruBul(0) in UyapTalepGonderimServisi; such a request counts as a salary
    /// request only if its simplified description also contains MaasIsareti.
    /// </summary>
    private const string TalepTuru = "Avukat Portal Haciz Talebi";
    private const string MaasIsareti = "MAAS";
    private const string TensipTuru = "Tensip zaptı";
    private const string MuzekkereTuru = "Maaş Haciz Müzekkeresi";
    private const string TekitTuru = "Tekit";
    /// <summary>
    /// Days the employer is given after service or after a reminder before the next escalation is
    /// suggested.
    /// </summary>
    private const int YanitSuresiGun = 7;
    private static readonly string[] TebligatTurleri = ["Tebligat", "Tebliğ Mazbatası", "Kapalı E-Tebliğ Mazbatası"];
    private static readonly string[] CevapTurleri = ["İşverenden Gelen Cevap", "Cevap Yazısı"];
    private static readonly string[] CalismiyorIfadeleri = ["CALISMAMAKTADIR", "AYRILMISTIR", "KAYDI BULUNMAMAKTADIR", "PERSONELIMIZ DEGILDIR"];
    private static readonly string[] SiraIfadeleri = ["SIRADA", "ONCEKI HACIZ", "ONCEDEN GELEN HACIZ"];
    private static readonly string[] KesintiIfadeleri = ["KESINTI", "KESILEREK", "KESILMEKTE", "YATIRILACAK", "YATIRILMAKTADIR"];
    /// <summary>
    /// Time allowed per document for download plus text extraction in MetinOkuAsync.
    /// </summary>
    private static readonly TimeSpan BelgeSuresi = TimeSpan.FromSeconds(90);

    public MaasHacziDurumServisi(UyapHttpIstemcisi istemci,
        Func<string, bool, CancellationToken, Task<string>> belgeMetniOku, bool ocr = false)
    {
        _istemci = istemci;
        _belgeMetniOku = belgeMetniOku;
        _ocr = ocr;
    }

    /// <param name="isveren">Takip listesindeki işveren adı; biliniyorsa işverenin tebligatı ve cevabı bununla seçilir.</param>
    public async Task<MaasHacziDurumu> IncelemeYapAsync(string dosyaNo, string dosyaId, string? isveren,
        string indirmeKlasoru, CancellationToken ct = default)
    {
        var evrakServisi = new UyapEvrakServisi(_istemci);
        // The list is also cached as JSON under _liste, with '/' in the file number replaced by
        // '_' so that it forms a single file name.
        var evraklar = await evrakServisi.EvraklariListeleAsync(dosyaId,
            Path.Combine(indirmeKlasoru, "_liste", dosyaNo.Replace('/', '_') + ".json"), ct);
        var dosyaKlasoru = Path.Combine(indirmeKlasoru, dosyaNo.Replace('/', '_'));

        // Only dated salary requests count; the latest one starts the round, so documents from an
        // earlier round are ignored.
        var talepler = evraklar.Where(e => TurEsler(e, TalepTuru) && Sadelestir(e.Aciklama).Contains(MaasIsareti))
            .Select(e => TarihCoz(e.Tarih)).Where(t => t.HasValue).ToList();
        if (talepler.Count == 0)
            return new MaasHacziDurumu { DosyaNo = dosyaNo };
        var talepTarihi = talepler.Max()!.Value;

        // Undated documents drop out here because comparing a null date yields false; the rest are
        // sorted oldest first, which the FirstOrDefault and LastOrDefault picks below rely on.
        var sonrakiler = evraklar.Select(e => (Evrak: e, Tarih: TarihCoz(e.Tarih)))
            .Where(x => x.Tarih >= talepTarihi).OrderBy(x => x.Tarih).ToList();

        DateTime? kabulTarihi = null;
        string? kabulKarari = null;
        // Walks decisions oldest first, keeping the latest non-empty one but stopping at the first
        // that contains Kabul; e.g. "Tensip / Kabul" splits at the first '/' into "Kabul", while a
        // description with no '/' yields no decision and is skipped.
        foreach (var (ev, t) in sonrakiler.Where(x => TurEsler(x.Evrak, TensipTuru)))
        {
            var karar = (ev.Aciklama ?? "").Split('/', 2) is [_, { } k] ? k.Trim() : null;
            if (string.IsNullOrWhiteSpace(karar)) continue;
            (kabulTarihi, kabulKarari) = (t, karar);
            if (karar.Contains("Kabul", StringComparison.OrdinalIgnoreCase)) break;
        }

        // Earliest writ after the request, or null when there is none, because the selected value
        // is a nullable date.
        var muzekkere = sonrakiler.Where(x => TurEsler(x.Evrak, MuzekkereTuru)).Select(x => x.Tarih).FirstOrDefault();
        // Service, reminders and replies count from the writ when one exists, otherwise from the
        // request.
        var zincirBasi = muzekkere ?? talepTarihi;
        // First service document whose description names the employer; if none is found, the
        // default tuple gives a null date and description.
        var teblig = sonrakiler.Where(x => x.Tarih >= zincirBasi && TebligatTurleri.Any(t => TurEsler(x.Evrak, t))
                                           && IsverenMi(x.Evrak.Aciklama, isveren))
            .Select(x => ((DateTime?)x.Tarih, x.Evrak.Aciklama)).FirstOrDefault();
        var tekitler = sonrakiler.Where(x => x.Tarih >= zincirBasi && TurEsler(x.Evrak, TekitTuru)).ToList();
        // Latest reply that is not an attachment and whose sender names the employer; when there
        // is none, cevap.Evrak is null.
        var cevap = sonrakiler.Where(x => !x.Evrak.EkMi && x.Tarih >= zincirBasi
                                          && CevapTurleri.Any(t => TurEsler(x.Evrak, t)) && !TurEsler(x.Evrak, "Bankadan") // banka cevabı işverenin değil
                                          && IsverenMi(x.Evrak.Gonderen, isveren))
            .OrderByDescending(x => x.Tarih).FirstOrDefault();

        string? yanitOzeti = null;
        if (cevap.Evrak is not null)
        {
            // A read error or timeout becomes an "okunamadı" summary, which AdimBelirle sends to
            // Incele.
            var (icerik, hata) = await MetinOkuAsync(evrakServisi, cevap.Evrak, dosyaKlasoru, ct);
            yanitOzeti = hata is not null ? "okunamadı: " + hata : YanitiCoz(icerik);
        }

        // Passes the chain start as the earliest date, so collections before the writ or request
        // are not counted.
        var (tahsilat, sonTahsilat) = await BankaHacziDurumServisi.TahsilatOzetiAsync(_istemci, dosyaId, zincirBasi, ct);
        // Reminders are sorted oldest first, so the last is the latest; null when there are none.
        var sonTekit = tekitler.Select(x => x.Tarih).LastOrDefault();
        var (kod, adim) = AdimBelirle(kabulKarari, muzekkere, teblig.Item1, cevap.Tarih, yanitOzeti,
            tekitler.Count, sonTekit, tahsilat);

        return new MaasHacziDurumu
        {
            DosyaNo = dosyaNo,
            TalepTarihi = talepTarihi,
            KabulTarihi = kabulTarihi,
            KabulKarari = kabulKarari,
            MuzekkereTarihi = muzekkere,
            TebligTarihi = teblig.Item1,
            TebligSonucu = teblig.Aciklama,
            YanitTarihi = cevap.Tarih,
            YanitTuru = cevap.Evrak?.Tur,
            YanitOzeti = yanitOzeti,
            TahsilatToplami = tahsilat,
            SonTahsilatTarihi = sonTahsilat,
            TekitSayisi = tekitler.Count,
            SonTekitTarihi = sonTekit,
            AdimKodu = kod,
            SonrakiAdim = adim,
        };
    }

    /// <summary>
    /// Rules are tried in a fixed priority: any collection, then an explicit non-accepting
    /// decision, a missing writ, an employer reply, missing service, and finally the waiting
    /// periods. A decision containing Kabul anywhere counts as acceptance, and having no decision
    /// at all blocks none of the later steps.
    /// </summary>
    private static (SonrakiAdimKodu Kod, string Aciklama) AdimBelirle(string? kabulKarari, DateTime? muzekkere,
        DateTime? teblig, DateTime? yanit, string? yanitOzeti, int tekitSayisi, DateTime? sonTekit, decimal tahsilat)
    {
        if (tahsilat > 0)
            return (SonrakiAdimKodu.KesintiTakibi, $"kesinti geliyor ({tahsilat:N2} ₺) — aylık kesintiler izlenmeli");
        if (!string.IsNullOrEmpty(kabulKarari) && !kabulKarari.Contains("Kabul", StringComparison.OrdinalIgnoreCase))
            return (SonrakiAdimKodu.Yok, "talep reddedilmiş (" + kabulKarari + ") — gerekçe incelenmeli");
        if (muzekkere is null)
            return (SonrakiAdimKodu.Bekle, "talep kabulde/müzekkere aşamasında — müdürlük takibi");
        // A reply decides the step whatever the reminders are; unclassified or unreadable replies
        // fall to Incele.
        if (yanit is not null)
            return yanitOzeti switch
            {
                "borçlu çalışmıyor" => (SonrakiAdimKodu.Yok, "işveren: borçlu çalışmıyor — diğer haciz yolları"),
                "kesinti yapılacak" or "önceki haciz nedeniyle sırada" =>
                    (SonrakiAdimKodu.BankaBekle, $"işveren yanıtladı ({yanitOzeti}) — kesintinin dosya hesabına yatması bekleniyor"),
                _ => (SonrakiAdimKodu.Incele, "işveren yanıtı elle incelenmeli"),
            };
        if (teblig is not { } tebligTarihi)
            return (SonrakiAdimKodu.TebligBekle, $"müzekkere {muzekkere:dd.MM.yyyy} — işverene tebliğ bekleniyor");
        if (tekitSayisi == 0)
        {
            // TimeSpan.Days truncates, so a service time late in the day counts one day less; e.g.
            // 5 days gives YanitBekle with a deadline 7 days after service, and 10 days gives
            // TekitGonder saying 10 days unanswered.
            var gecen = (DateTime.Today - tebligTarihi).Days;
            return gecen <= YanitSuresiGun
                ? (SonrakiAdimKodu.YanitBekle, $"tebliğ {tebligTarihi:dd.MM.yyyy} — işveren yanıtı bekleniyor (dolum: {tebligTarihi.AddDays(YanitSuresiGun):dd.MM.yyyy})")
                : (SonrakiAdimKodu.TekitGonder, $"işveren {gecen} gündür yanıtsız — tekit müzekkeresi istenmeli");
        }
        // At least one reminder exists here, and sonTekit comes from the same list, so it is set;
        // more than 7 days after the last reminder escalates to employer liability.
        return (DateTime.Today - sonTekit!.Value).Days <= YanitSuresiGun
            ? (SonrakiAdimKodu.YanitBekle, $"tekit {sonTekit:dd.MM.yyyy} — işveren yanıtı bekleniyor")
            : (SonrakiAdimKodu.IsverenSorumluluguDavasi, $"{tekitSayisi} tekide rağmen yanıt yok — İİK m.356/357 işveren sorumluluğu");
    }

    /// <summary>İşveren cevabının özü: kesinti, çalışmıyor ya da önceki haciz nedeniyle sırada.</summary>
    public static string YanitiCoz(string metin)
    {
        // Checks run in order, so a text containing both a not-employed phrase and a deduction
        // phrase is classified as not employed.
        var sade = Sadelestir(metin);
        if (CalismiyorIfadeleri.Any(sade.Contains)) return "borçlu çalışmıyor";
        if (SiraIfadeleri.Any(sade.Contains)) return "önceki haciz nedeniyle sırada";
        if (KesintiIfadeleri.Any(sade.Contains)) return "kesinti yapılacak";
        return "içerik sınıflandırılamadı";
    }

    private async Task<(string Metin, string? Hata)> MetinOkuAsync(UyapEvrakServisi evrakServisi, Evrak evrak, string klasor, CancellationToken ct)
    {
        // The linked source ends on caller cancellation or after BelgeSuresi, whichever comes
        // first.
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sure.CancelAfter(BelgeSuresi);
        try
        {
            var yol = await evrakServisi.EvrakIndirAsync(evrak, klasor, sure.Token);
            return (await _belgeMetniOku(yol, _ocr, sure.Token), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; the same exception type from the
            // timeout goes to the next handler and becomes "zaman aşımı".
            throw;
        }
        catch (Exception e)
        {
            return ("", e is OperationCanceledException ? "zaman aşımı" : e.Message);
        }
    }

    /// <summary>İşveren adı verilmişse metin onun ilk sözcüğünü içermeli; verilmemişse her muhatap kabul.</summary>
    private static bool IsverenMi(string? metin, string? isveren) =>
        string.IsNullOrWhiteSpace(isveren)
        || Sadelestir(metin).Contains(Sadelestir(isveren).Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]);

    /// <summary>
    /// Case-insensitive substring match: "Tebligat" also matches longer types that contain it, and
    /// a null type never matches.
    /// </summary>
    private static bool TurEsler(Evrak evrak, string tur) => (evrak.Tur ?? "").Contains(tur, StringComparison.OrdinalIgnoreCase);

    private static string Sadelestir(string? metin) => TurkceMetin.Sadelestir(metin);

    /// <summary>
    /// TryParseExact uses the invariant culture, so only the separators written in these patterns
    /// are accepted.
    /// </summary>
    private static readonly string[] TarihBicimleri =
    [
        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy",
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd",
    ];

    /// <summary>UYAP evrak tarihi: "dd.MM.yyyy[ HH:mm]", "dd/MM/yyyy", ISO ya da Unix milisaniye; çözülemezse null.</summary>
    public static DateTime? TarihCoz(string? ham)
    {
        var metin = (ham ?? "").Trim();
        if (metin.Length == 0) return null;
        // Purely numeric strings above this threshold are read as Unix milliseconds in local time;
        // smaller numbers match no format and give null.
        if (long.TryParse(metin, out var ms) && ms > 100_000_000_000)
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        return DateTime.TryParseExact(metin, TarihBicimleri, CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih)
            ? tarih : null;
    }
}
