/*
 * Builds a KurumDosyaRaporu in two passes. The first pass gathers every file found for each chosen
 * judicial type into one list. The second pass fetches, for each file, its parties, details,
 * account items and optionally its latest document, and turns them into a row. Rapor is set before
 * the scan starts and rows are appended as each file finishes, so a caller that cancels can still
 * read the partial report. Cancellation is checked before each type and each file and always
 * propagates; any other per-file failure is recorded on that row instead.
 */
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>Raporun ilerlemesi.</summary>
public sealed record RaporIlerleme(string Mesaj, int Yapilan, int Toplam);

/// <summary>
/// Bir kurumun ya da kişinin taraf olduğu açık dosyaları seçilen yargı türlerinde arar
/// (<see cref="UyapKurumDosyaServisi"/>), her dosyanın taraf tablosundan tarafın rolünü bulur ve
/// dosyayı rapor bölümüne (aleyhe/lehine dava ya da icra) yerleştirir. Tarafın yalnızca diğer
/// haciz/rehin alacaklısı olduğu dosyalar ayrı tutulur.
/// </summary>
public sealed class KurumRaporuKurucu(UyapHttpIstemcisi istemci)
{
    /// <summary>
    /// Judicial type code compared with each searched type: its files go into the icra sections
    /// instead of the dava sections, and its search passes "2" where other types pass "0".
    /// </summary>
    private const int IcraYargiTuru = 2;
    private static readonly string[] AleyheRoller = ["DAVALI", "BORCLU", "SANIK", "SUPHELI", "KARSI TARAF", "ALEYHINE"];
    private static readonly string[] LehineRoller = ["DAVACI", "ALACAKLI", "KATILAN", "MUSTEKI", "BASVURAN"];
    /// <summary>
    /// Checked before the lehine list on purpose: each of these roles contains ALACAKLI, which
    /// would otherwise match LehineRoller and file a secondary creditor as a claimant.
    /// </summary>
    private static readonly string[] HaricRoller = ["HACIZ ALACAKLISI", "REHIN ALACAKLISI", "IPOTEK ALACAKLISI"];

    private readonly UyapKurumDosyaServisi _servis = new(istemci);

    /// <summary>Kurulmakta olan rapor; tarama durdurulursa o ana dek toplanan dosyalar buradadır.</summary>
    public KurumDosyaRaporu? Rapor { get; private set; }

    /// <summary>Verilirse her yargı türünün ham arama yanıtı bu klasöre yazılır.</summary>
    public string? HamYanitKlasoru { get; init; }

    /// <param name="evrakBilgisi">Her dosyanın son evrakı da okunsun mu (dosya başına bir istek daha).</param>
    public async Task<KurumDosyaRaporu> KurAsync(TarafTanimi taraf, IReadOnlyList<int> yargiTurleri, bool evrakBilgisi,
        IProgress<RaporIlerleme>? ilerleme = null, CancellationToken ct = default)
    {
        // Stays empty unless an institution is looked up by tax or MERSIS number; the match name
        // then falls back to the name the user entered.
        var kurumAdi = "";
        if (taraf.KurumMu && (taraf.VergiNo is not null || taraf.MersisNo is not null))
        {
            ilerleme?.Report(new RaporIlerleme("Kurum aranıyor...", 0, 0));
            kurumAdi = (await _servis.KurumBulAsync(taraf.VergiNo, taraf.MersisNo, ct)).Ad;
        }
        // Assigned to Rapor before any search so that partial results stay reachable if the scan
        // is cancelled or throws.
        var rapor = Rapor = new KurumDosyaRaporu { Taraf = taraf, KurumAdi = kurumAdi };
        // Simplified search name matched as a substring of each party's simplified name; if it is
        // empty no party can match and every file ends up in Haricten.
        var ad = Sade(kurumAdi.Length > 0 ? kurumAdi : taraf.GirilenAd);

        var dosyalar = new List<(int YargiTuru, TarafDosyaKaydi Dosya)>();
        foreach (var tur in yargiTurleri)
        {
            ct.ThrowIfCancellationRequested();
            // Falls back to the numeric code as the label when the code is not in YargiTuru.Hepsi.
            var turAdi = YargiTuru.Hepsi.FirstOrDefault(y => y.Kod == tur)?.Ad ?? tur.ToString();
            ilerleme?.Report(new RaporIlerleme($"{turAdi} dosyaları aranıyor...", 0, 0));
            // With a raw-response folder set, each type writes its own file, e.g.
            // taraf_arama_2.json for type 2.
            var ham = HamYanitKlasoru is null ? null : Path.Combine(HamYanitKlasoru, $"taraf_arama_{tur}.json");
            foreach (var d in await _servis.TarafDosyalariniAraAsync(taraf, tur.ToString(), tur == IcraYargiTuru ? "2" : "0", true, ham, ct: ct))
                dosyalar.Add((tur, d));
        }

        var evrakServisi = new UyapEvrakServisi(istemci);
        for (var i = 0; i < dosyalar.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (tur, d) = dosyalar[i];
            // Progress counts files already done, so the first file reports 0 of N; the search
            // phase above reports 0/0 because the total is not yet known.
            ilerleme?.Report(new RaporIlerleme($"[{i + 1}/{dosyalar.Count}] {d.BirimAdi} {d.DosyaNo}", i, dosyalar.Count));
            IReadOnlyList<DosyaTarafi> taraflar = [];
            IReadOnlyDictionary<string, string> ayrinti = new Dictionary<string, string>();
            IReadOnlyList<HesapKalemi> hesap = [];
            DosyaTarafi? biz = null;
            Evrak? sonEvrak = null;
            string? hata = null;
            // Each fetch fills its variable in turn, so after a failure the steps already
            // completed (e.g. the party list) still feed the row while the rest keep their empty
            // defaults.
            try
            {
                taraflar = await _servis.TaraflariGetirAsync(d.DosyaId, ct);
                // The first party whose simplified name contains the search name is taken as our
                // side, so when several names share that substring, the order of the party table
                // decides.
                biz = taraflar.FirstOrDefault(t => ad.Length > 0 && Sade(t.Ad).Contains(ad));
                ayrinti = await _servis.AyrintiGetirAsync(d.DosyaId, ct);
                hesap = await _servis.HesapGetirAsync(d.DosyaId, ct);
                // Optional extra request per file; the latest document is the one with the
                // greatest parsed date, and undated documents rank lowest.
                if (evrakBilgisi)
                    sonEvrak = (await evrakServisi.EvraklariListeleAsync(d.DosyaId, ct: ct)).MaxBy(e => MaasHacziDurumServisi.TarihCoz(e.Tarih));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                hata = ex.Message; // tek dosyanın hatası raporu durdurmaz; satır hatayla yazılır
            }
            // A row goes to HaricTutulan only when a party matched and its role is an excluded
            // creditor role; files with no matched party stay in Satirlar marked Haricten.
            var rol = Sade(biz?.Rol);
            // With no matched party or an excluded role the section is Haricten; otherwise aleyhe
            // roles win over lehine ones and the judicial type picks icra or dava, e.g. DAVALI in
            // type 2 gives AleyheIcra and DAVACI in another type gives LehineDava. Tutar prefers
            // the ASIL ALACAK account item, then a detail field parsed with invariant culture
            // ("1500.50" gives 1500.50), and is otherwise null.
            var satir = new KurumDosyaSatiri
            {
                Bolum = biz is null || HaricRoller.Any(rol.Contains) ? RaporBolumu.Haricten
                    : AleyheRoller.Any(rol.Contains) ? (tur == IcraYargiTuru ? RaporBolumu.AleyheIcra : RaporBolumu.AleyheDava)
                    : LehineRoller.Any(rol.Contains) ? (tur == IcraYargiTuru ? RaporBolumu.LehineIcra : RaporBolumu.LehineDava)
                    : RaporBolumu.Haricten,
                DosyaId = d.DosyaId, BirimId = d.BirimId, BirimAdi = d.BirimAdi, DosyaNo = d.DosyaNo, YargiTuru = tur,
                DosyaTuru = d.DosyaTur, DosyaDurumu = d.DosyaDurum, AcilisTarihi = d.AcilisTarihi,
                KurumRolu = biz?.Rol ?? "",
                KarsiTaraf = string.Join(", ", taraflar.Where(t => t != biz).Select(t => t.Ad)),
                Konu = Ilk(ayrinti, "davaKonusu", "takipTuru", "konu"),
                Tutar = hesap.FirstOrDefault(k => Sade(k.Ad).Contains("ASIL ALACAK"))?.Tutar
                        ?? (decimal.TryParse(Ilk(ayrinti, "davaDegeri", "alacakTutari"), System.Globalization.CultureInfo.InvariantCulture, out var deger) ? deger : null),
                ToplamAlacak = hesap.FirstOrDefault(k => Sade(k.Ad).Contains("TOPLAM"))?.Tutar,
                BakiyeBorc = hesap.FirstOrDefault(k => Sade(k.Ad).Contains("BAKIYE"))?.Tutar,
                Asama = Ilk(ayrinti, "asama", "dosyaAsamasi") is { Length: > 0 } asama ? asama : d.DosyaDurum,
                SonEvrakTuru = sonEvrak?.Tur,
                SonEvrakTarihi = MaasHacziDurumServisi.TarihCoz(sonEvrak?.Tarih),
                Taraflar = taraflar,
                Hata = hata,
            };
            (biz is not null && HaricRoller.Any(rol.Contains) ? rapor.HaricTutulan : rapor.Satirlar).Add(satir);
        }
        // Final progress reports N of N, and 0 of 0 when nothing was found.
        ilerleme?.Report(new RaporIlerleme($"{dosyalar.Count} dosya tarandı.", dosyalar.Count, dosyalar.Count));
        return rapor;
    }

    /// <summary>
    /// Returns the first non-blank value among the keys in the order given, or "" when none has
    /// one; e.g. dosyaAsamasi is used only if asama is missing or blank.
    /// </summary>
    private static string Ilk(IReadOnlyDictionary<string, string> alanlar, params string[] adlar) =>
        adlar.Select(a => alanlar.GetValueOrDefault(a)).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)) ?? "";

    private static string Sade(string? metin) => TurkceMetin.Sadelestir(metin);
}
