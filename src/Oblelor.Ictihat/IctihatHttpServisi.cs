/*
 * Typed client for the search service over a caller-supplied HttpClient whose base address makes
 * the relative paths resolve. Searches and text fetches POST anonymous JSON bodies through
 * GonderAsync; lists and status use GET. Responses bind to private row classes whose property
 * names mirror the service's snake_case keys. They are then mapped to public models, with missing
 * strings mostly turned into "". A non-success HTTP status surfaces as an exception, as does a
 * JSON null body in the POST path.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

namespace Oblelor.Ictihat;

/// <summary>
/// İçtihat servisine HTTP üzerinden bağlanır.
/// </summary>
public sealed class IctihatHttpServisi : IIctihatServisi
{
    private readonly HttpClient _istemci;
    /// <summary>
    /// Case-insensitive matching is what lets a JSON key such as "kabul_tarihi" bind to the
    /// Kabul_Tarihi property.
    /// </summary>
    private static readonly JsonSerializerOptions _secenekler = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The client is stored but never disposed here; its lifetime stays with the caller.
    /// </summary>
    public IctihatHttpServisi(HttpClient istemci) => _istemci = istemci;

    /// <summary>
    /// The anonymous body's property names are already lowercase, so they reach the service as
    /// written, for example { sorgu, kaynak, limit }.
    /// </summary>
    private async Task<T> GonderAsync<T>(string yol, object govde, CancellationToken ct)
    {
        using var yanit = await _istemci.PostAsJsonAsync(yol, govde, ct);
        // A non-2xx status throws before the body is read.
        yanit.EnsureSuccessStatusCode();
        var sonuc = await yanit.Content.ReadFromJsonAsync<T>(_secenekler, ct);
        // A literal JSON null body becomes an exception naming the path, so callers never receive
        // null.
        return sonuc ?? throw new InvalidOperationException(yol + ": boş yanıt döndü.");
    }

    public async Task<IReadOnlyList<KararOzeti>> KararAraAsync(
        string sorgu, string kaynak = "tumu", int limit = 20, CancellationToken ct = default)
    {
        // Unlike SemantikAraAsync, error rows are not checked here and are mapped like ordinary
        // results.
        var satirlar = await GonderAsync<List<AramaSatiri>>("karar/ara", new { sorgu, kaynak, limit }, ct);
        return satirlar.Select(s => s.Cevir()).ToList();
    }

    public async Task<IReadOnlyList<KararOzeti>> SemantikAraAsync(
        string sorgu, string kaynak = "tumu", int limit = 20,
        string mahkeme = "", IReadOnlyList<string>? mahkemeler = null, CancellationToken ct = default)
    {
        // Yeni payload: {"sorgu": ..., "kaynak": ..., "limit": ..., "mahkeme": "...", "mahkemeler": ["..."]}
        var satirlar = await GonderAsync<List<AramaSatiri>>("karar/semantik", new
        {
            sorgu,
            kaynak,
            limit,
            mahkeme,
            mahkemeler = mahkemeler ?? Array.Empty<string>()
        }, ct);
        // The service reports a failure as a row carrying Hata. The first such row becomes an
        // exception and all other rows are discarded: [{"hata":"x"}] throws with message "x".
        var hata = satirlar.FirstOrDefault(s => !string.IsNullOrEmpty(s.Hata));
        if (hata != null) throw new InvalidOperationException(hata.Hata);
        return satirlar.Select(s => s.Cevir()).ToList();
    }

    public async Task<string> KararGetirAsync(string kaynak, string esasNo, string kararNo, CancellationToken ct = default)
    {
        // Keys are sent as esas_no and karar_no; a missing metin yields "".
        var yanit = await GonderAsync<MetinYaniti>("karar/getir", new { kaynak, esas_no = esasNo, karar_no = kararNo }, ct);
        return yanit.Metin ?? "";
    }

    public async Task<IReadOnlyList<KararOzeti>> SuzgecliAraAsync(KararSorgusu sorgu, CancellationToken ct = default)
    {
        // Snake_case anahtar adları servisin beklediği şemayla eşleşir (.NET property isimleri snake'e mapleme yapmaz).
        var satirlar = await GonderAsync<List<AramaSatiri>>("karar/suzgecli", new
        {
            sorgu = sorgu.Sorgu,
            kaynak = sorgu.Kaynak,
            limit = sorgu.Limit,
            mahkemeler = sorgu.Mahkemeler,
            esas_yil = sorgu.EsasYil,
            esas_sira = sorgu.EsasSira,
            karar_yil = sorgu.KararYil,
            karar_sira = sorgu.KararSira,
            baslangic_yil = sorgu.BaslangicYil,
            bitis_yil = sorgu.BitisYil
        }, ct);
        // No Hata check here either; error rows come back as ordinary summaries.
        return satirlar.Select(s => s.Cevir()).ToList();
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<MahkemeOzeti>>> MahkemeleriGetirAsync(
        string kaynak = "tumu", CancellationToken ct = default)
    {
        // The source name is URL-escaped, so "a b" is sent as "a%20b"; GetFromJsonAsync throws on
        // a non-success status.
        var gelen = await _istemci.GetFromJsonAsync<Dictionary<string, List<MahkemeSatiri>>>(
            "mahkemeler?kaynak=" + Uri.EscapeDataString(kaynak), _secenekler, ct);
        var sonuc = new Dictionary<string, IReadOnlyList<MahkemeOzeti>>();
        // A null body gives an empty dictionary.
        foreach (var (anahtar, mahkemeler) in gelen ?? new())
            sonuc[anahtar] = mahkemeler.Select(m => new MahkemeOzeti
            {
                Ad = m.Ad ?? "", Ham = m.Ham ?? "", Sayi = m.Sayi
            }).ToList();
        return sonuc;
    }

    public async Task<IndeksDurumu> IndeksDurumuGetirAsync(CancellationToken ct = default)
    {
        var durum = await _istemci.GetFromJsonAsync<IndeksSatiri>("indeks/durum", _secenekler, ct);
        // A null body reads as not ready with no error. Entries with a missing or empty Ad are
        // dropped; Anahtar and Parca are not used.
        return new IndeksDurumu
        {
            Hazir = durum?.Hazir ?? false,
            Hata = durum?.Hata ?? "",
            Kaynaklar = (durum?.Kaynaklar ?? new()).Select(k => k.Ad ?? "").Where(a => a.Length > 0).ToList(),
            Eksik = (durum?.Eksik ?? new()).Select(k => k.Ad ?? "").Where(a => a.Length > 0).ToList()
        };
    }

    public async Task<IReadOnlyList<MevzuatTuru>> MevzuatTurleriGetirAsync(CancellationToken ct = default)
    {
        // Reuses the court row shape because only Ad and Sayi are needed; Ham is ignored.
        var satirlar = await _istemci.GetFromJsonAsync<List<MahkemeSatiri>>("mevzuat/turler", _secenekler, ct) ?? new();
        return satirlar.Select(t => new MevzuatTuru { Ad = t.Ad ?? "", Sayi = t.Sayi }).ToList();
    }

    public async Task<IReadOnlyList<MevzuatOzeti>> MevzuatAraAsync(
        string sorgu, int limit = 20, string kapsam = MevzuatKapsami.Baslik, string tur = "", CancellationToken ct = default)
    {
        var satirlar = await GonderAsync<List<MevzuatSatiri>>("mevzuat/ara", new { sorgu, limit, kapsam, tur }, ct);
        return satirlar.Select(s => new MevzuatOzeti
        {
            Baslik = s.Baslik ?? "",
            Tur = s.Tur,
            DosyaYolu = s.DosyaYolu ?? "",
            Ozet = s.Ozet,
            Eslesme = s.Eslesme,
            Numara = s.Numara ?? "",
            KabulTarihi = s.Kabul_Tarihi ?? "",
            RgTarihi = s.Rg_Tarihi ?? "",
            RgNo = s.Rg_No ?? ""
        }).ToList();
    }

    public async Task<string> MevzuatGetirAsync(string dosyaYolu, CancellationToken ct = default)
    {
        var yanit = await GonderAsync<MetinYaniti>("mevzuat/getir", new { dosya_yolu = dosyaYolu }, ct);
        // The raw text passes through MevzuatBicimlendirici before it is returned; a null Metin is
        // formatted as "".
        return MevzuatBicimlendirici.Bicimlendir(yanit.Metin ?? "");
    }

    public async Task<IReadOnlyDictionary<string, string>> KaynaklariGetirAsync(CancellationToken ct = default)
    {
        var yanit = await _istemci.GetFromJsonAsync<KaynakYaniti>("kaynaklar", _secenekler, ct);
        return yanit?.KararKaynaklari ?? new();
    }

    /// <summary>
    /// Hata is filled only on error rows; the other properties follow the service's result keys.
    /// </summary>
    private sealed class AramaSatiri
    {
        public string? Kaynak { get; set; }
        public string? Mahkeme { get; set; }
        public string? Esas_No { get; set; }
        public string? Karar_No { get; set; }
        public string? Tarih { get; set; }
        public string? Ozet { get; set; }
        public double? Skor { get; set; }
        public string? Hata { get; set; }

        /// <summary>
        /// Kaynak and the case numbers default to "", while Mahkeme, Tarih, Ozet and Skor keep null
        /// when absent.
        /// </summary>
        public KararOzeti Cevir() => new()
        {
            Kaynak = Kaynak ?? "", Mahkeme = Mahkeme, EsasNo = Esas_No ?? "", KararNo = Karar_No ?? "",
            Tarih = Tarih, Ozet = Ozet, Skor = Skor
        };
    }

    private sealed class MevzuatSatiri
    {
        public string? Baslik { get; set; }
        public string? Tur { get; set; }
        public string? Dosya_Yolu { get; set; }
        public string? Ozet { get; set; }
        public string? Eslesme { get; set; }
        public string? Numara { get; set; }
        public string? Kabul_Tarihi { get; set; }
        public string? Rg_Tarihi { get; set; }
        public string? Rg_No { get; set; }
        /// <summary>
        /// Getter-only alias, so deserialization fills only Dosya_Yolu and callers read it as
        /// DosyaYolu.
        /// </summary>
        public string? DosyaYolu => Dosya_Yolu;
    }

    private sealed class MahkemeSatiri
    {
        public string? Ad { get; set; }
        public string? Ham { get; set; }
        /// <summary>
        /// A missing count deserializes as 0.
        /// </summary>
        public int Sayi { get; set; }
    }

    private sealed class IndeksSatiri
    {
        public bool Hazir { get; set; }
        public string? Hata { get; set; }
        public List<KaynakSatiri>? Kaynaklar { get; set; }
        public List<KaynakSatiri>? Eksik { get; set; }
    }

    private sealed class KaynakSatiri
    {
        public string? Anahtar { get; set; }
        public string? Ad { get; set; }
        public int Parca { get; set; }
    }

    private sealed class MetinYaniti
    {
        public string? Metin { get; set; }
    }

    private sealed class KaynakYaniti
    {
        public Dictionary<string, string>? Karar_Kaynaklari { get; set; }
        /// <summary>
        /// Getter-only alias over Karar_Kaynaklari, which is bound from the "karar_kaynaklari" key.
        /// </summary>
        public Dictionary<string, string>? KararKaynaklari => Karar_Kaynaklari;
    }
}
