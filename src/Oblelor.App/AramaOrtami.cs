/*
 * Holds one process-wide shared state: the source list, the case-file context, the reviewed
 * documents, the user's writing-style examples and a search service that is built on first use.
 * Each mutator first changes its list or values and then raises the matching event, so handlers
 * read the updated properties. The search service is built once under a semaphore. It is either an
 * HTTP client for a remote address or a local service started over a corpus folder. KapatAsync
 * clears the service fields, so a later ServisAsync builds a new service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Oblelor.Ictihat;

namespace Oblelor.App;

/// <summary>
/// Uygulamanın birleşik arama ve bağlam durumu.
/// Singleton: uygulama ömrü boyunca tek nesne.
/// </summary>
public sealed class AramaOrtami
{
    // --- SİNGLETON ---
    private static readonly Lazy<AramaOrtami> _tekil =
        new(() => new AramaOrtami());
    /// <summary>
    /// Lazy's default thread-safe mode gives every caller the same instance, which is created on
    /// first access.
    /// </summary>
    public static AramaOrtami Ornek => _tekil.Value;

    // Arama servisinin tek seferde kurulması için kilit
    private readonly SemaphoreSlim _kilit = new(1, 1);

    // --- EVENTS ---
    public event EventHandler? KaynaklarDegisti;
    public event EventHandler? DosyaBaglamiDegisti;
    public event EventHandler? IncelenenBelgelerDegisti;

    // --- KAYNAKLAR (ANA LİSTE) ---
    public List<Kaynak> Kaynaklar { get; } = new();

    // --- DOSYA BAĞLAMI ---
    public string DosyaTanimi { get; private set; } = "";
    public string DosyaAnalizi { get; private set; } = "";

    // --- İNCELENEN BELGELER ---
    public List<Kaynak> IncelenenBelgeler { get; } = new();

    // --- KULLANICI YAZIM STİLİ ---
    public Oblelor.Core.Belgeler.YazimBicimi? BelgeBicimi { get; set; }
    public Oblelor.Core.Belgeler.YazimBicimi? DosyaBicimi { get; set; }

    // --- KULLANICI ÖRNEK DİLEKÇELERİ ---
    public List<Kaynak> UslupOrnekleri { get; } = new();
    public List<Kaynak> DosyaUslupOrnekleri { get; } = new();
    /// <summary>Dosya ve belge üslup örnekleri tek listede toplanır.</summary>
    public IReadOnlyList<Kaynak> TumUslupOrnekleri =>
        DosyaUslupOrnekleri.Concat(UslupOrnekleri).ToList();
    /// <summary>
    /// Raised only through UslupDegistiBildir, because editing the style lists or format properties
    /// raises no event by itself.
    /// </summary>
    public event EventHandler? UslupDegisti;
    public void UslupDegistiBildir() => UslupDegisti?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// The file format takes precedence over the document format, which takes precedence over the
    /// default; for example, with only BelgeBicimi set, that value is used.
    /// </summary>
    public Oblelor.Core.Belgeler.YazimBicimi EtkinBicim =>
        DosyaBicimi ?? BelgeBicimi ?? Oblelor.Core.Belgeler.YazimBicimi.Varsayilan;

    /// <summary>
    /// The constructor is private, so Ornek supplies the only instance.
    /// </summary>
    private AramaOrtami() { }

    // --- MERKEZI: dosya bağlamı onayı ---
    public void DosyaBaglaminiAyarla(string dosyaTanimi, string analizMetni)
    {
        DosyaTanimi = dosyaTanimi;
        DosyaAnalizi = analizMetni;
        // Both values are assigned before the event, so handlers see a matching pair.
        DosyaBaglamiDegisti?.Invoke(this, EventArgs.Empty);
    }

    // --- MERKEZI: incelenen belgeler ---
    public void IncelenenBelgeleriAyarla(IEnumerable<Kaynak> belgeler)
    {
        // The list is replaced, not appended to; an empty sequence clears it and the event is
        // still raised.
        IncelenenBelgeler.Clear();
        IncelenenBelgeler.AddRange(belgeler);
        IncelenenBelgelerDegisti?.Invoke(this, EventArgs.Empty);
    }

    // --- MERKEZI: Kaynaklara ekle/çıkar ---
    public void KaynakEkle(Kaynak kaynak)
    {
        Kaynaklar.Add(kaynak);
        KaynaklarDegisti?.Invoke(this, EventArgs.Empty);
    }

    public void KaynakCikar(Kaynak kaynak)
    {
        // Remove's result is ignored, so the event fires even when the source was not in the list.
        Kaynaklar.Remove(kaynak);
        KaynaklarDegisti?.Invoke(this, EventArgs.Empty);
    }

    public void KaynaklariTemizle()
    {
        Kaynaklar.Clear();
        KaynaklarDegisti?.Invoke(this, EventArgs.Empty);
    }

    // --- ARAMA SERVİSİ ---
    private AramaServisiYoneticisi? _yonetici;
    private Oblelor.Ictihat.IctihatHttpServisi? _servis;

    /// <summary>Arama hizmeti.
    /// Ayarlarda 'yerel' seçilmemişse uzak hizmet kullanılır; aksi hâlde bu
    /// bilgisayar aramayı korpus üzerinden kendisi çalıştırır.</summary>
    public async Task<Oblelor.Ictihat.IIctihatServisi> ServisAsync(CancellationToken ct = default)
    {
        // Once a service exists, this check returns it without taking the lock; the check is
        // repeated inside the lock so that concurrent first callers build only one service.
        if (_servis is not null)
            return _servis;

        await _kilit.WaitAsync(ct);
        try
        {
            if (_servis is not null)
                return _servis;

            // Adres boşsa varsayılan uzak adres kullanılır; 'yerel' seçiliyse korpus üzerinden yerel servis kurulur.
            var ayarlar = Oblelor.Core.Ayarlar.UygulamaAyarlari.Yukle();
            // yerel is decided before an empty setting is filled with the default address, so a
            // blank or missing setting selects the remote default and never local mode.
            string? ortak = ayarlar.AramaServisiAdresi?.Trim();
            bool yerel = ortak is not null &&
                (ortak.Equals("yerel", StringComparison.OrdinalIgnoreCase) ||
                 ortak.Equals("local", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(ortak))
                ortak = "https://arama-servisi.example/api";

            // After the default is filled in, ortak is never blank, so this branch runs whenever
            // yerel is false.
            if (!yerel && !string.IsNullOrWhiteSpace(ortak))
            {
                var uzakIstemci = new HttpClient
                {
                    BaseAddress = new Uri(ortak.TrimEnd('/') + "/"),
                    Timeout = TimeSpan.FromMinutes(3)
                };
                // If the license file exists, its raw bytes are sent base64-encoded in a header on
                // every request; otherwise no header is added.
                string yol = Oblelor.Core.Lisans.LisansDeposu.VarsayilanYol;
                if (System.IO.File.Exists(yol))
                    uzakIstemci.DefaultRequestHeaders.Add("X-PELREVIK-Lisans",
                        Convert.ToBase64String(System.IO.File.ReadAllBytes(yol)));
                _servis = new Oblelor.Ictihat.IctihatHttpServisi(uzakIstemci);
                return _servis;
            }

            // Only local mode reaches this point; a missing corpus folder throws and leaves
            // _servis null, so a later call tries again.
            string korpus = AramaServisiYoneticisi.VarsayilanKorpusKlasoru()
                ?? throw new DirectoryNotFoundException(
                    "İçtihat korpusu bulunamadı. 'Belgeler\\turk-ictihat-korpusu' klasörünün " +
                    "var olduğunu doğrulayın.");

            // The local service uses port 8765 and must finish starting before a client is created
            // from it.
            _yonetici = new AramaServisiYoneticisi(korpus, 8765);
            await _yonetici.BaslatAsync(ct);
            _servis = new Oblelor.Ictihat.IctihatHttpServisi(_yonetici.IstemciOlustur());
            return _servis;
        }
        finally { _kilit.Release(); }
    }

    /// <summary>Yerel arama servisini yeniden başlatır.</summary>
    public async Task<Oblelor.Ictihat.IIctihatServisi> YenidenBaslatAsync(CancellationToken ct = default)
    {
        await _kilit.WaitAsync(ct);
        try
        {
            // Only local mode sets _yonetici, so calling this after a remote setup also throws.
            if (_yonetici is null)
                throw new InvalidOperationException("Arama servisi henüz başlatılmadı.");
            await _yonetici.YenidenBaslatAsync(ct);
            // A new wrapper replaces the old one, and callers that kept the previous service
            // object still hold it.
            _servis = new Oblelor.Ictihat.IctihatHttpServisi(_yonetici.IstemciOlustur());
            return _servis;
        }
        finally { _kilit.Release(); }
    }

    public async ValueTask KapatAsync()
    {
        // This runs without the semaphore; clearing both fields makes the next ServisAsync reread
        // the settings and build the service again.
        if (_yonetici is not null)
            await _yonetici.DisposeAsync();
        _yonetici = null;
        _servis = null;
    }
}
