/*
 * Reconstructs one bank garnishment round for a case file from its document list, starting at the
 * latest bank garnishment request and moving forward to the court decision, the writ, the banks
 * written to, each bank's latest reply, any request to collect blocked money and any collections
 * since. IncelemeYapAsync lists the documents and binds downloading and text extraction into
 * CozumleAsync, which reaches documents only through the injected reader and collection-summary
 * delegates, so it can run on any document list. Reply texts are normalized with Sadelestir and
 * classified by YanitiCoz using sentence patterns, a table tail and phrase lists. AdimBelirle then
 * turns the counts and dates into a step code and a next-step message. A read failure becomes a
 * per-reply note; only cancellation by the caller propagates.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// Banka haciz müzekkeresi turunun SALT-OKUNUR takibi:
///   talep → tensip kararı → müzekkere YAZILDI → bankalardan CEVAP
///   (bloke tutar / hesap yok / belirsiz) → PARA İSTENMELİ → PARA İSTENDİ
///   → TAHSİLAT.
/// Tutar, bankaların cevap yazıları taranarak toplanır. Eylem yapılmaz.
/// </summary>
public sealed class BankaHacziDurumServisi
{
    /// <summary>
    /// Used to list and download documents and to fetch the collection records.
    /// </summary>
    private readonly UyapHttpIstemcisi _istemci;
    /// <summary>
    /// Text extractor called with a file path, a flag (always false in this class) and a token.
    /// </summary>
    private readonly Func<string, bool, CancellationToken, Task<string>> _belgeMetniOku;
    /// <summary>
    /// When false, replies are listed without being downloaded, each is marked Okunmadi, and
    /// AdimBelirle words its message to say the option is off.
    /// </summary>
    private readonly bool _yanitIcerigiOku;

    /// <summary>
    /// Matched by TurEsler as a case-insensitive substring of the document type, so longer type
    /// names that contain it match too.
    /// </summary>
    private const string TalepTuru = "Avukat Portal Haciz Talebi";
    private const string GenelTalepTuru = "Avukat Portal Genel Talebi";
    /// <summary>
    /// Compared with the Sadelestir output of the description, so it is written in uppercase
    /// without Turkish letters.
    /// </summary>
    private const string BankaTalepIsareti = "BANKA HACZI"; // "X Bankasına Hacizi" talebi
    private const string TensipTuru = "Tensip zaptı";
    private const string BankaMuzekkeresiTuru = "Banka Haciz Yazısı";
    private const string IhbarnameTuru = "Haciz Tebliğ Yazısı";
    /// <summary>
    /// Days after the writ date during which missing replies are still simply awaited.
    /// </summary>
    private const int YanitSuresiGun = 7;
    /// <summary>
    /// Upper bound on how many characters after the first table header TabloKuyrugu keeps.
    /// </summary>
    private const int TabloKuyrukUzunlugu = 4000;
    private static readonly string[] TebligatTurleri =
    [
        "Kapalı Tebligat",
        "Kapalı E-Tebliğ Mazbatası",
        "Tebligat",
        "Tebliğ Mazbatası",
    ];
    /// <summary>
    /// A document with one of these types counts as a reply only if its type also contains
    /// "Bankadan" or its sender looks like a bank.
    /// </summary>
    private static readonly string[] CevapTurleri =
    [
        "Bankadan Gelen Cevap Yazısı",
        "Bankadan Gelen Hesabı Özeti",
        "Haciz İhbarnamesi Cevabı",
    ];
    /// <summary>
    /// Searched in the normalized description of general requests when detecting the
    /// money-collection request.
    /// </summary>
    private static readonly string[] ParaIstemeIsaretleri =
    [
        "PARANIN ISTEN",   // PARANIN İSTENMESİ / İSTENİLMESİ
        "PARANIN ISTENIL",
    ];

    // Bankaların ortak "hesap yok" şablon cümleleri (sade metinde ı→i
    // dönüşü gereği her kök kalıp ayrı taranır).
    private static readonly string[] HesapYokIfadeleri =
    [
        "RASTLANILMAMIS", "RASTLANMAMIS", "RASTLANILAMAMIS",
        "RASTLANILMAMASI", "RASTLANMAMASI",
        "HAK VE ALACAK BULUNMAMAKTADIR", "HAK VE ALACAGI BULUNMAMAKTADIR",
        "TATBIK EDILEMEMISTIR", "UYGULANAMAMISTIR",
        "TATBIK IMKANININ BULUNMADIGI",
        "MUSTERIMIZ DEGILDIR", "MUSTERI KAYDI BULUNMAMAKTADIR",
        "HESABI BULUNMAMAKTADIR",
    ];
    /// <summary>
    /// Consulted only after the amount search and the no-account phrases find nothing, so a match
    /// here gives Bloke with no amount.
    /// </summary>
    private static readonly string[] BlokeIfadeleri =
    [
        "BLOKE", "HACIZ SERHI ISLEN", "HACIZ SERHINIZ ISLEN",
        "HACZINIZ ISLENMISTIR", "HACIZ TATBIK EDILMISTIR", "HACZEDILMISTIR",
        "YERINE GETIRILMISTIR", "HACIZ KONULMUSTUR", "HACIZ UYGULANMISTIR",
    ];
    /// <summary>
    /// The earliest of these headers in the normalized text marks where the amount table begins.
    /// </summary>
    private static readonly string[] TabloBasliklari =
    [
        "HACIZLI BAKIYE", "ISLENEN HACIZ TUTARI", "HACZEDILEN TUTAR",
        "BLOKE TUT", "HESAP BAKIYESI", "HACIZ KONULAN BAKIYE",
    ];
    /// <summary>
    /// The first key contained in the normalized title wins, so longer keys come before keys they
    /// contain. A title containing "ZIRAAT KATILIM" maps to its own entry before the shorter
    /// "ZIRAAT" key is tried.
    /// </summary>
    private static readonly (string Anahtar, string Kisa)[] BankaAdlari =
    [
        ("ZIRAAT KATILIM", "Ziraat Katılım"), ("VAKIF KATILIM", "Vakıf Katılım"),
        ("EMLAK KATILIM", "Emlak Katılım"), ("TURKIYE FINANS", "Türkiye Finans"),
        ("KUVEYT", "Kuveyt Türk"), ("ALBARAKA", "Albaraka"),
        ("HAYAT FINANS", "Hayat Finans"), ("ZIRAAT", "Ziraat"),
        ("HALK", "Halkbank"), ("VAKIFLAR", "Vakıfbank"), ("VAKIF", "Vakıfbank"),
        ("IS BANKASI", "İş Bankası"), ("GARANTI", "Garanti"), ("AKBANK", "Akbank"),
        ("YAPI VE KREDI", "Yapı Kredi"), ("YAPI KREDI", "Yapı Kredi"),
        ("QNB", "QNB"), ("FINANSBANK", "QNB"), ("DENIZBANK", "Denizbank"),
        ("ING", "ING"), ("TURK EKONOMI", "TEB"), ("SEKERBANK", "Şekerbank"),
        ("FIBABANKA", "Fibabanka"), ("ODEA", "Odeabank"),
        ("ANADOLUBANK", "Anadolubank"), ("HSBC", "HSBC"),
        ("ALTERNATIF", "Alternatifbank"), ("BURGAN", "Burgan"), ("ICBC", "ICBC"),
        ("CITIBANK", "Citibank"), ("T.O.M", "TOM Bank"), ("TOM KATILIM", "TOM Bank"),
        ("DUNYA KATILIM", "Dünya Katılım"), ("ENPARA", "Enpara"),
        ("TURKIYE KALKINMA", "Kalkınma Bankası"), ("EXIMBANK", "Eximbank"),
        ("ILLER BANKASI", "İller Bankası"), ("PTT", "PTT"),
        ("AKTIF YATIRIM", "Aktif Bank"), ("GOLDEN GLOBAL", "Golden Global"),
    ];
    /// <summary>
    /// Generic title words skipped when BankaAdiKisalt builds a short name from the title itself.
    /// </summary>
    private static readonly HashSet<string> GenelUnvanEkleri =
    [
        "ANONIM", "SIRKETI", "TURK", "TURKIYE", "CUMHURIYETI", "GENEL",
        "MUDURLUGU", "ORTAKLIGI", "A.S", "A.S.", "T.A.S", "T.A.O", "BANKASI",
        "BANK", "VE",
    ];
    /// <summary>
    /// Time limit for downloading and reading a single document, on top of the caller's token.
    /// </summary>
    private static readonly TimeSpan BelgeSuresi = TimeSpan.FromSeconds(90);

    public BankaHacziDurumServisi(
        UyapHttpIstemcisi istemci,
        Func<string, bool, CancellationToken, Task<string>> belgeMetniOku,
        bool yanitIcerigiOku = true)
    {
        _istemci = istemci;
        _belgeMetniOku = belgeMetniOku;
        _yanitIcerigiOku = yanitIcerigiOku;
    }

    /// <summary>
    /// A '/' in the case number becomes '_' in both the cached list path under "_liste" and the
    /// per-case download folder.
    /// </summary>
    public async Task<BankaHacziDurumu> IncelemeYapAsync(
        string dosyaNo, string dosyaId, string indirmeKlasoru,
        CancellationToken ct = default)
    {
        var evrakServisi = new UyapEvrakServisi(_istemci);
        var yol = Path.Combine(indirmeKlasoru, "_liste",
            dosyaNo.Replace('/', '_') + ".json");
        var evraklar = await evrakServisi.EvraklariListeleAsync(dosyaId, yol, ct);
        var dosyaKlasoru = Path.Combine(indirmeKlasoru, dosyaNo.Replace('/', '_'));
        // The delegates capture the evrak service, the case folder and the token, so CozumleAsync
        // sees only documents and dates.
        return await CozumleAsync(dosyaNo, evraklar,
            evrak => MetinOkuAsync(evrakServisi, evrak, dosyaKlasoru, ct),
            baslangic => TahsilatOzetiAsync(_istemci, dosyaId, baslangic, ct), ct);
    }

    /// <summary>Tahsilat sekmesinden, başlangıç tarihinden sonraki masraf dışı
    /// tahsilatların toplamı ve en son tarihi. Hata olursa sıfır döner.</summary>
    internal static async Task<(decimal Tutar, DateTime? EnSonTarih)> TahsilatOzetiAsync(
        UyapHttpIstemcisi istemci, string dosyaId, DateTime baslangic, CancellationToken ct)
    {
        try
        {
            // The literal "35" is passed through unchanged. Records dated on or after the start
            // date are kept unless their normalized type contains MASRAF.
            var kayitlar = (await new UyapDosyaDetayServisi(istemci)
                .TahsilatGetirAsync(dosyaId, "35", ct)).Item1
                .Where(t => t.Tarih >= baslangic
                            && !Sadelestir(t.Tur).Contains("MASRAF"))
                .ToList();
            // With no records the result is zero and a null date; otherwise the amounts are
            // summed, with null counted as 0, and the latest date is returned.
            return kayitlar.Count == 0
                ? (decimal.Zero, null)
                : (kayitlar.Sum(t => t.Tutar ?? 0m), kayitlar.Max(t => t.Tarih));
        }
        catch (Exception)
        {
            // takip adımı — başarısızlık akışı bozmaz, sıfır döner
            return (decimal.Zero, null);
        }
    }

    private async Task<(string Metin, string? Hata)> MetinOkuAsync(
        UyapEvrakServisi evrakServisi, Evrak evrak, string klasor, CancellationToken ct)
    {
        // The linked source cancels when either the caller's token fires or BelgeSuresi elapses,
        // whichever comes first.
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sure.CancelAfter(BelgeSuresi);
        try
        {
            var yol = await evrakServisi.EvrakIndirAsync(evrak, klasor, sure.Token);
            var metin = await _belgeMetniOku(yol, false, sure.Token);
            return (metin, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter separates a caller cancellation from the local timeout, and only the
            // caller's is rethrown.
            throw; // dış iptal — işlem tamamen yarıda kalsın
        }
        catch (OperationCanceledException)
        {
            // A timeout becomes an error text; CozumleAsync then records the reply as Okunmadi and
            // does not count it as read.
            return ("", $"okuma {BelgeSuresi.TotalSeconds:0} sn'de bitmedi (zaman aşımı)");
        }
        catch (Exception e)
        {
            return ("", e.Message);
        }
    }

    /// <summary>Taleplerin açıklamalarındaki benzersiz türlerden en çok 5 tanesini
    /// virgülle birleştirir; hiç yoksa null.</summary>
    private static string? TalepTurleriniOzetle(IEnumerable<Evrak> talepler)
    {
        // Descriptions are split on commas and trimmed, then deduplicated case-insensitively; the
        // first five are kept in request order, which is by date ascending.
        var turler = talepler
            .SelectMany(t => (t.Aciklama ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();
        return turler.Count > 0 ? string.Join(", ", turler) : null;
    }

    public async Task<BankaHacziDurumu> CozumleAsync(
        string dosyaNo, IReadOnlyList<Evrak> evraklar,
        Func<Evrak, Task<(string Metin, string? Hata)>> oku,
        Func<DateTime, Task<(decimal Tutar, DateTime? EnSonTarih)>> tahsilatOzeti,
        CancellationToken ct = default)
    {
        // Counts only documents whose text was read successfully, across both the request fallback
        // and the reply loop.
        var indirilen = 0;
        // Requests without a parsable date get DateTime.MaxValue and sort last.
        var talepler = evraklar.Where(e => TurEsler(e, TalepTuru))
            .OrderBy(e => TarihCoz(e.Tarih) ?? DateTime.MaxValue).ToList();
        // Banka türündeki talebi bul
        var bankaTalepleri = talepler
            .Where(t => Sadelestir(t.Aciklama).Contains(BankaTalepIsareti))
            .Select(t => TarihCoz(t.Tarih))
            .Where(t => t.HasValue)
            .ToList();
        // Açıklamasız taleplerde evrakın içeriğine bak: banka içerikliyse alınır.
        if (bankaTalepleri.Count == 0)
        {
            // Fallback used only when no request description carries the bank marker: requests
            // with an empty description are read and kept if their text mentions BANKA. Read
            // failures are skipped and not counted.
            foreach (var talep in talepler.Where(t => string.IsNullOrWhiteSpace(t.Aciklama)))
            {
                ct.ThrowIfCancellationRequested();
                var (icerik, hata) = await oku(talep);
                if (hata is not null) continue;
                indirilen++;
                if (Sadelestir(icerik).Contains("BANKA"))
                    bankaTalepleri.Add(TarihCoz(talep.Tarih));
            }
            // The fallback can add null dates, which are removed because Max below relies on
            // .Value.
            bankaTalepleri.RemoveAll(t => !t.HasValue);
        }
        // With no bank request found, only the counts and the request summary are filled; every
        // date and the step code keep their defaults.
        if (bankaTalepleri.Count == 0)
            return new BankaHacziDurumu
            {
                DosyaNo = dosyaNo, IncelenenEvrak = indirilen,
                TalepEvrakiSayisi = talepler.Count, ToplamEvrak = evraklar.Count,
                GorulenTalepler = TalepTurleriniOzetle(talepler),
            };
        // En son banka talebi — süreç onunla başlar
        var talepTarihi = bankaTalepleri.Max()!.Value;

        // Undated documents drop out because comparing null with a date gives false; the request
        // itself is included, since its date equals talepTarihi.
        var sonrakiler = evraklar
            .Select(e => (Evrak: e, Tarih: TarihCoz(e.Tarih)))
            .Where(x => x.Tarih >= talepTarihi)
            .OrderBy(x => x.Tarih)
            .ToList();
        // Önce tensip — talep kabul/red kararı
        DateTime? kabulTarihi = null;
        string? kabulKarari = null;
        // The decision is the text after the first '/' in the description. A non-empty decision
        // replaces any earlier one, and the loop stops at the first one containing "Kabul". For
        // example, "…/ Red" followed later by "…/ Kabul" keeps the Kabul date and text.
        foreach (var (ev, t) in sonrakiler.Where(x => TurEsler(x.Evrak, TensipTuru)))
        {
            var tbl = (ev.Aciklama ?? "").Split('/', 2);
            // The list pattern matches only when the split produced exactly two parts, that is,
            // when a '/' was present.
            var karar = tbl is [_, { } k] ? k.Trim() : null;
            if (string.IsNullOrWhiteSpace(karar)) continue;
            kabulTarihi = t;
            kabulKarari = karar;
            if (karar.Contains("Kabul", StringComparison.OrdinalIgnoreCase)) break;
        }
        // Bankaya giden tebligatlar — banka başına bir kayıt
        var bankaTebligatlari = sonrakiler
            .Where(x => TebligatTurleri.Any(t => TurEsler(x.Evrak, t))
                        && BankaMi(x.Evrak.Aciklama))
            .ToList();
        // Banka müzekkeresi; yoksa bankaya giden ilk tebligat
        var muzekkere = sonrakiler
            .Where(x => TurEsler(x.Evrak, BankaMuzekkeresiTuru)
                        || TurEsler(x.Evrak, IhbarnameTuru) && !BankaDisiTarafMi(x.Evrak.Aciklama))
            .Select(x => x.Tarih).FirstOrDefault();
        // Because && binds tighter than ||, the third-party exclusion above applies only to notice
        // documents. When neither writ type appears, the first bank-addressed notification stands
        // in for the writ; FirstOrDefault on DateTime? yields null if nothing matched.
        var muzekkereTarihi = muzekkere ?? bankaTebligatlari.Select(x => x.Tarih).FirstOrDefault();
        // Lower bound for the recipient banks, the replies and the money request; it falls back to
        // the request date when no writ date exists.
        var zincirBasi = muzekkereTarihi ?? talepTarihi;
        // Müzekkere hangi bankalara gitti
        var yazilanBankalar = bankaTebligatlari
            .Where(x => x.Tarih >= zincirBasi)
            .Select(x => BankaAdiKisalt(MuhatapCikar(x.Evrak.Aciklama)))
            .Distinct().ToList();
        // Cevaplar — her bankanın en son cevabı
        var cevaplar = sonrakiler
            .Where(x => !x.Evrak.EkMi && x.Tarih >= zincirBasi
                        && CevapTurleri.Any(t => TurEsler(x.Evrak, t))
                        && (TurEsler(x.Evrak, "Bankadan") || BankaMi(x.Evrak.Gonderen)))
            .GroupBy(x => BankaAdiKisalt(MuhatapCikar(x.Evrak.Gonderen)))
            .Select(g => g.OrderByDescending(x => x.Tarih).First())
            .OrderBy(x => x.Tarih)
            .ToList();
        var yanitlar = new List<BankaYaniti>();
        // Replies come from attachment-free documents dated from zincirBasi on, grouped by
        // shortened sender name. Only each bank's latest reply is kept, and the kept replies are
        // ordered by date.
        foreach (var (evrak, tarih) in cevaplar)
        {
            ct.ThrowIfCancellationRequested();
            var banka = BankaAdiKisalt(MuhatapCikar(evrak.Gonderen));
            // With content reading off, nothing is downloaded and AdimBelirle later counts these
            // replies as undetermined.
            if (!_yanitIcerigiOku)
            {
                yanitlar.Add(new BankaYaniti(banka, tarih, BankaYanitSonucu.Okunmadi, null, null));
                continue;
            }
            var (icerik, hata) = await oku(evrak);
            if (hata is not null)
            {
                yanitlar.Add(new BankaYaniti(banka, tarih, BankaYanitSonucu.Okunmadi, null, hata));
                continue;
            }
            // Counted only after a successful read, so failed or timed-out replies do not raise
            // IncelenenEvrak.
            indirilen++;
            var (sonuc, tutar, ozet) = YanitiCoz(icerik);
            yanitlar.Add(new BankaYaniti(banka, tarih, sonuc, tutar, ozet));
        }
        // If no bank notifications were identified, the replying banks are taken as the
        // recipients, which makes the unanswered count zero.
        if (yazilanBankalar.Count == 0)
            yazilanBankalar = yanitlar.Select(y => y.Banka).Distinct().ToList();

        // Takes the first document from zincirBasi whose type contains the collection marker, or a
        // general request whose description contains one of the markers.
        var paraIsteme = sonrakiler
            .Where(x => x.Tarih >= zincirBasi
                        && (Sadelestir(x.Evrak.Tur).Contains("PARANIN ISTEN")
                            || TurEsler(x.Evrak, GenelTalepTuru)
                               && ParaIstemeIsaretleri.Any(Sadelestir(x.Evrak.Aciklama).Contains)))
            .Select(x => x.Tarih).FirstOrDefault();

        // Collections are counted from the money request date when there is one, otherwise from
        // the start of the chain.
        var (tahsilat, sonTahsilat) = await tahsilatOzeti(paraIsteme ?? zincirBasi);
        var (adimKodu, sonrakiAdim) = AdimBelirle(kabulKarari, muzekkereTarihi,
            yazilanBankalar.Count, yanitlar, paraIsteme, tahsilat, _yanitIcerigiOku);

        return new BankaHacziDurumu
        {
            DosyaNo = dosyaNo,
            TalepTarihi = talepTarihi,
            TurSayisi = bankaTalepleri.Count,
            KabulTarihi = kabulTarihi,
            KabulKarari = kabulKarari,
            MuzekkereTarihi = muzekkereTarihi,
            YazilanBankalar = yazilanBankalar,
            Yanitlar = yanitlar,
            ParaIstemeTarihi = paraIsteme,
            TahsilatToplami = tahsilat,
            SonTahsilatTarihi = sonTahsilat,
            AdimKodu = adimKodu,
            SonrakiAdim = sonrakiAdim,
            TalepEvrakiSayisi = talepler.Count,
            ToplamEvrak = evraklar.Count,
            GorulenTalepler = TalepTurleriniOzetle(talepler),
            IncelenenEvrak = indirilen,
        };
    }

    /// <summary>
    /// Checks run in a fixed priority: any collection, then blocked replies, then a refused
    /// decision, then the writ-based waiting cases, and last the default wait.
    /// </summary>
    private static (BankaAdimKodu Kod, string Aciklama) AdimBelirle(
        string? kabulKarari, DateTime? muzekkere, int yazilan, List<BankaYaniti> yanitlar,
        DateTime? paraIsteme, decimal tahsilat, bool icerikOkundu)
    {
        var bloke = yanitlar.Count(y => y.Sonuc == BankaYanitSonucu.Bloke);
        var hesapYok = yanitlar.Count(y => y.Sonuc == BankaYanitSonucu.HesapYok);
        // Counts both Okunmadi and Belirsiz replies, since only Bloke and HesapYok are subtracted.
        var belirsiz = yanitlar.Count - bloke - hesapYok;
        var blokeToplami = yanitlar.Where(y => y.Sonuc == BankaYanitSonucu.Bloke)
            .Sum(y => y.Tutar ?? 0m);

        // Any positive collection takes precedence, even when some replies are still undetermined.
        if (tahsilat > 0)
            return (BankaAdimKodu.TahsilatTakibi,
                $"tahsilat girdi ({tahsilat:N2} ₺) — dosya hesabı ve reddiyat takibi");

        if (bloke > 0)
        {
            // The approximate total appears only when at least one blocked reply carried a parsed
            // amount.
            var tutarNotu = blokeToplami > 0 ? $" (≈{blokeToplami:N2} ₺)" : "";
            return paraIsteme is { } istenen
                ? (BankaAdimKodu.TahsilatBekle,
                    $"para istendi {istenen:dd.MM.yyyy} — bankadan ödeme bekleniyor{tutarNotu}")
                : (BankaAdimKodu.ParaIste,
                    $"PARA İSTENMELİ — {bloke} bankada bloke{tutarNotu}: 'Bankadan Hacizli Paranın İstenilmesi' talebi");
        }

        // Reached only with no collection and no blocked reply; a decision that exists but lacks
        // "Kabul" is treated as a refusal.
        if (!string.IsNullOrEmpty(kabulKarari)
            && !kabulKarari.Contains("Kabul", StringComparison.OrdinalIgnoreCase))
            return (BankaAdimKodu.Yok, "talep reddedilmiş (" + kabulKarari + ") — gerekçe incelenmeli");

        if (muzekkere is { } yazim)
        {
            // Whole days from the writ date to today's local date.
            var gecenGun = (DateTime.Today - yazim).Days;
            // If replies outnumber the recorded recipients this is zero or negative, and both
            // unanswered branches are skipped. For example, a writ 10 days old with 5 banks and 3
            // no-account replies gives yanitsiz 2, which is past 7 days, so the follow-up message
            // is returned.
            var yanitsiz = yazilan - yanitlar.Count;
            // Undetermined replies come before waiting, so a single unreadable reply sends the
            // file to manual review.
            if (belirsiz > 0)
                return (BankaAdimKodu.Incele, icerikOkundu
                    ? $"{belirsiz} banka yanıtı okunamadı/çözülemedi — elle incelenmeli"
                    : $"{yanitlar.Count} banka yanıtladı — içerik okunmadı ('cevapları oku' seçeneği kapalı)");
            if (yanitsiz > 0 && gecenGun <= YanitSuresiGun)
                return (BankaAdimKodu.YanitBekle,
                    $"{yanitlar.Count}/{yazilan} banka yanıtladı — {YanitSuresiGun} gün bekleniyor (dolum: {yazim.AddDays(YanitSuresiGun):dd.MM.yyyy})");
            if (yanitsiz > 0)
                return (BankaAdimKodu.YanitBekle,
                    $"{yanitsiz} banka {gecenGun} gündür yanıtsız (bloke yok) — yanıtsız bankalar için müdürlükten tekit");
            // Reached only when no recipient banks and no replies are known.
            if (yanitlar.Count == 0)
                return (BankaAdimKodu.YanitBekle,
                    $"müzekkere {yazim:dd.MM.yyyy} — banka yanıtı yok ({gecenGun} gün)");
            // Reached when every known recipient replied and all replies were no-account.
            return (BankaAdimKodu.Sonucsuz,
                $"tüm bankalar 'hesap yok' ({hesapYok}/{yanitlar.Count}) — bu tur sonuçsuz; yenileme ya da diğer haciz yolları");
        }

        // Without a writ date the round is still at the decision or writ stage.
        return (BankaAdimKodu.Bekle, "talep kabulde/müzekkere aşamasında — müdürlük takibi");
    }

    /// <summary>
    /// Order of checks: near-empty text gives Belirsiz; then sentence amounts are tried, then table
    /// amounts. A positive total gives Bloke with notes; a table with no positive value gives
    /// HesapYok; after that come the no-account and blocked phrase lists.
    /// </summary>
    public static (BankaYanitSonucu Sonuc, decimal? Tutar, string? Ozet) YanitiCoz(string metin)
    {
        var sade = Sadelestir(metin);
        // Normalized text shorter than 40 characters after trimming is treated as empty.
        if (sade.Trim().Length < 40)
            return (BankaYanitSonucu.Belirsiz, null, "cevap metni boş");

        var kuyruk = TabloKuyrugu(sade);
        var tutarlar = CumleTutarlari(sade);
        var hesapVar = false;
        string? tabloNotu = null;
        // The table is consulted only when no sentence pattern gave an amount.
        if (tutarlar.Count == 0 && kuyruk is not null)
        {
            // These markers switch TabloTutarlari to reading numbers in groups of three per row.
            var uclu = sade.Contains("KUR/") || sade.Contains("BIRIM FIYAT")
                       || sade.Contains("DOGRUDAN HACZEDILEN");
            (tutarlar, hesapVar, tabloNotu) = TabloTutarlari(kuyruk, uclu);
        }

        var toplam = tutarlar.Sum();
        if (toplam > 0)
        {
            var notlar = new List<string>();
            if (tutarlar.Count > 1) notlar.Add($"{tutarlar.Count} kalem");
            if (tabloNotu is not null) notlar.Add(tabloNotu);
            // The encumbrance note is added when the table tail contains the word VAR, when the
            // text has an ordinal like "2. SIRADA", or when it mentions prior garnishment or
            // encumbrance.
            if (kuyruk is not null && Regex.IsMatch(kuyruk, @"\bVAR\b")
                || Regex.IsMatch(sade, @"\d+\s*\.?\s*SIRADA")
                || sade.Contains("TAKYIDAT")
                || sade.Contains("ONCEKI HACIZ")
                || sade.Contains("ONCEDEN HACIZ"))
                notlar.Add("başka haciz/rehin kaydı var");
            return (BankaYanitSonucu.Bloke, toplam,
                notlar.Count == 0 ? null : string.Join(", ", notlar));
        }
        // A table was found and had numbers, but none of them was positive.
        if (hesapVar)
            return (BankaYanitSonucu.HesapYok, null, "hesap var, bakiye 0");
        if (HesapYokIfadeleri.Any(sade.Contains))
            return (BankaYanitSonucu.HesapYok, null, null);
        if (BlokeIfadeleri.Any(sade.Contains))
            return (BankaYanitSonucu.Bloke, null, "tutar okunamadı");
        return (BankaYanitSonucu.Belirsiz, null, null);
    }

    /// <summary>
    /// Every pattern is run over the whole text; a value already collected is skipped even if
    /// another pattern found it, so two accounts with equal balances count once. For example,
    /// "1.250,50 TL BAKIYELI" yields 1250.50.
    /// </summary>
    private static List<decimal> CumleTutarlari(string sade)
    {
        string[] kaliplar =
        [
            @"(?<t>\d[\d.,]*)\s*(?:TL|TRY)?\s*BAKIYELI",
            @"HESAPTA\s+(?<t>\d[\d.,]*)\s*(?:TL|TRY)",
            @"BAKIYESI\s+(?<t>\d[\d.,]*)\s*(?:TL|TRY)",
            @"(?<t>\d[\d.,]*)\s*(?:TL|TRY)\s+(?:TUTAR\s+)?UZERINE",
            @"(?<t>\d[\d.,]*)\s*(?:TL|TRY)\s+KURUMUNUZ ADINA",
            @"(?<t>\d[\d.,]*)\s*(?:TL|TRY)\s+(?:BLOKE|HACZEDIL)",
        ];
        var tutarlar = new List<decimal>();
        foreach (var kalip in kaliplar)
        {
            foreach (Match eslesme in Regex.Matches(sade, kalip))
            {
                if (TutarCoz(eslesme.Groups["t"].Value) is { } tutar
                    && tutar > 0 && !tutarlar.Contains(tutar))
                    tutarlar.Add(tutar);
            }
        }
        return tutarlar;
    }

    private static string? TabloKuyrugu(string sade)
    {
        // Finds the earliest position among all table headers, not the first header in list order.
        var bas = int.MaxValue;
        foreach (var baslik in TabloBasliklari)
        {
            var i = sade.IndexOf(baslik, StringComparison.Ordinal);
            if (i >= 0 && i < bas) bas = i;
        }
        if (bas == int.MaxValue) return null;
        // The tail runs at most TabloKuyrukUzunlugu characters and ends at the first "===" unless
        // the marker is missing or at position 0.
        var kuyruk = sade.Substring(bas, Math.Min(TabloKuyrukUzunlugu, sade.Length - bas));
        var son = kuyruk.IndexOf("===", StringComparison.Ordinal);
        return son <= 0 ? kuyruk : kuyruk.Substring(0, son);
    }

    private static (List<decimal> Tutarlar, bool HesapVar, string? Not) TabloTutarlari(
        string kuyruk, bool uclu)
    {
        // Accepts numbers with one or two decimal digits, either with dot thousands and a comma
        // decimal or in plain form. The lookarounds reject numbers touching digits, dots, slashes
        // or hyphens, which excludes dotted dates and long account numbers.
        var sayilar = Regex.Matches(kuyruk,
                @"(?<![\d./-])(?:\d{1,3}(?:\.\d{3})+,\d{1,2}|\d+[.,]\d{1,2})(?![\d./-])")
            .Select(m => TutarCoz(m.Value))
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .ToList();
        // No numbers means HesapVar is false, so YanitiCoz moves on to the phrase lists.
        if (sayilar.Count == 0) return (new List<decimal>(), false, null);

        var tutarlar = new List<decimal>();
        if (uclu)
        {
            var rehinSonrasi = false;
            // Each row of three uses its third value, or its first value when the third is zero,
            // which also sets the collateral note. For example, 5.000,00 · 1,00 · 0,00 gives 5000.
            // An incomplete last row uses its first value for both.
            for (var i = 0; i < sayilar.Count; i += 3)
            {
                var ilk = sayilar[i];
                var son = i + 2 < sayilar.Count ? sayilar[i + 2] : ilk;
                if (son > 0)
                {
                    tutarlar.Add(son);
                }
                else if (ilk > 0)
                {
                    tutarlar.Add(ilk);
                    rehinSonrasi = true;
                }
            }
            // HesapVar is true whenever numbers were found, even if every row was zero.
            return (tutarlar, true, rehinSonrasi ? "doğrudan haczedilen 0 — banka rehni sonrası" : null);
        }

        decimal? onceki = null;
        foreach (var tutar in sayilar)
        {
            // Skips non-positive values and any value equal to the last one kept, so 100,00 100,00
            // 50,00 gives 100 and 50.
            if (tutar <= 0 || tutar == onceki) continue;
            tutarlar.Add(tutar);
            onceki = tutar;
        }
        return (tutarlar, true, null);
    }

    /// <summary>
    /// Trailing separators are removed first. "1.250,50" becomes 1250.50, "12,5" becomes 12.5,
    /// "12.500" becomes 12500 and "12.50" stays 12.50. A sign is not allowed, so negative text
    /// returns null; the result is rounded to 2 places.
    /// </summary>
    private static decimal? TutarCoz(string ham)
    {
        var metin = ham.Trim().TrimEnd('.', ',');
        if (metin.Length == 0) return null;
        if (metin.Contains(',') && metin.Contains('.'))
            metin = metin.Replace(".", "").Replace(',', '.');
        else if (metin.Contains(','))
            metin = metin.Replace(',', '.');
        else if (Regex.IsMatch(metin, @"^\d{1,3}(\.\d{3})+$")) // "12.500", "1.250.000": nokta binlik ayıracı
            metin = metin.Replace(".", "");
        if (!decimal.TryParse(metin, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var tutar))
            return null;
        return decimal.Round(tutar, 2);
    }

    private static string MuhatapCikar(string? metin)
    {
        // Uses the bracketed part when one exists, removes the third-party label and trims spaces,
        // hyphens and colons.
        var sonuc = metin ?? "";
        var eslesme = Regex.Match(sonuc, @"\[([^\]]+)\]");
        if (eslesme.Success) sonuc = eslesme.Groups[1].Value;
        sonuc = Regex.Replace(sonuc, @"Tebligat Yapılacak 3\. Taraf", "", RegexOptions.IgnoreCase);
        return sonuc.Trim(' ', '-', ':');
    }

    private static bool BankaMi(string? aciklama)
    {
        var sade = Sadelestir(aciklama);
        // A plain keyword check on the normalized text; an empty or null description gives false.
        return sade.Contains("BANK") || sade.Contains("KATILIM") || sade.Contains("FINANS");
    }

    /// <summary>
    /// True only for a non-empty description marked as a third person that does not look like a
    /// bank.
    /// </summary>
    private static bool BankaDisiTarafMi(string? aciklama)
        => !string.IsNullOrWhiteSpace(aciklama)
           && Sadelestir(aciklama).Contains("UCUNCU SAHIS")
           && !BankaMi(aciklama);

    public static string BankaAdiKisalt(string unvan)
    {
        // Empty input gives "?". Otherwise the first table key contained in the title wins;
        // failing that, the first two non-generic words are used, and if none remain, the first 20
        // characters.
        var sade = Sadelestir(unvan);
        if (sade.Length == 0) return "?";
        foreach (var (anahtar, kisa) in BankaAdlari)
        {
            if (sade.Contains(anahtar)) return kisa;
        }
        var parcalar = sade.Split([' ', '.', ','], StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !GenelUnvanEkleri.Contains(p))
            .Take(2);
        var kisaAd = string.Join(' ', parcalar);
        return kisaAd.Length > 0 ? kisaAd : sade.Substring(0, Math.Min(20, sade.Length));
    }

    /// <summary>
    /// A null type never matches, because it is compared as an empty string.
    /// </summary>
    private static bool TurEsler(Evrak evrak, string tur)
        => (evrak.Tur ?? "").Contains(tur, StringComparison.OrdinalIgnoreCase);

    private static string Sadelestir(string? metin) => TurkceMetin.Sadelestir(metin);

    private static DateTime? TarihCoz(string? ham) => MaasHacziDurumServisi.TarihCoz(ham);
}
