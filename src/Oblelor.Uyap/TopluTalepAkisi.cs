/*
 * Downloads UYAP request documents for a batch of query results or salary-garnishment selections,
 * saves each one under its own folder, and can then sign all of them in one card session. Each
 * public entry point runs a download loop that builds one Kalem per input. Only when both a PIN
 * and a certificate id are given does it pass the list to ImzalaAsync, which replaces each Sonuc
 * in place. A failure on one item becomes an unsuccessful TopluSonuc instead of stopping the
 * batch; only cancellation propagates. The returned list has one result per input, in input order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblelor.Uyap;

/// <summary>
/// Toplu dosya sorgulama sonrası bulunanlar için UYAP talep evrakını indirir ve istenirse imzalar.
/// </summary>
public sealed class TopluTalepAkisi
{
    /// <summary>
    /// A single HTTP client shared by the file-id refresher and the document service that each run
    /// creates.
    /// </summary>
    private UyapHttpIstemcisi istemci;

    public TopluTalepAkisi(UyapHttpIstemcisi istemci)
    {
        this.istemci = istemci;
    }

    /// <summary>
    /// Sorgu sonuçlarından talep evrakını indirir; PIN ve sertifika verilmişse imzalar.
    /// </summary>
    public async Task<IReadOnlyList<TopluSonuc>> YurutAsync(
        IReadOnlyList<Oblelor.Core.Sorgular.SorguSonucu> sonuclar,
        byte[]? sertifikaKimligi,
        string? pin,
        string kokKlasor,
        IProgress<TopluIlerleme>? ilerleme = null,
        CancellationToken ct = default)
    {
        // Downloading must finish first, because signing works only on the bytes collected here.
        var indirilenler = await IndirAsync(sonuclar, kokKlasor, ilerleme, ct);

        // Both a non-empty PIN and a certificate id are needed; if either is missing, items keep
        // the "indirildi" status and no signed copies are written.
        if (!string.IsNullOrEmpty(pin) && sertifikaKimligi is not null)
            await ImzalaAsync(indirilenler, sertifikaKimligi, pin, ilerleme, ct);

        // Sonuc is read only after signing, so the records that ImzalaAsync replaced through
        // `with` are the ones returned.
        return indirilenler.Select(x => x.Sonuc).ToList();
    }

    /// <summary>Maaş Haczi Müzekkere Yazısı toplu indirimi (İcra Müdür Yardımcısı muhatap).</summary>
    public async Task<IReadOnlyList<TopluSonuc>> MaasHacziYurutAsync(
        IReadOnlyList<MaasHacziSecimi> secimler,
        byte[]? sertifikaKimligi,
        string? pin,
        string kokKlasor,
        IProgress<TopluIlerleme>? ilerleme = null,
        CancellationToken ct = default)
    {
        // Same two-step flow as YurutAsync, but the request is built from the caller's garnishment
        // choices instead of the query data.
        var indirilenler = await MaasHacziIndirAsync(secimler, kokKlasor, ilerleme, ct);

        if (!string.IsNullOrEmpty(pin) && sertifikaKimligi is not null)
            await ImzalaAsync(indirilenler, sertifikaKimligi, pin, ilerleme, ct);

        return indirilenler.Select(x => x.Sonuc).ToList();
    }

    /// <summary>
    /// Builds exactly one garnishment request per selection from its institution, work status, cost
    /// and garnishment flags, then downloads and saves it the same way IndirAsync does.
    /// </summary>
    private async Task<List<Kalem>> MaasHacziIndirAsync(
        IReadOnlyList<MaasHacziSecimi> secimler,
        string kokKlasor,
        IProgress<TopluIlerleme>? ilerleme,
        CancellationToken ct)
    {
        var cikti = new List<Kalem>();
        var tazeleyici = new DosyaKimligiTazeleyici(istemci);
        var evrakServisi = new UyapTalepEvrakiServisi(istemci);

        for (var i = 0; i < secimler.Count; i++)
        {
            // Cancellation is checked before each item, so a cancel stops the batch between items;
            // files already written stay on disk.
            ct.ThrowIfCancellationRequested();
            var secim = secimler[i];
            var sonuc = secim.Sonuc;
            // One-based position used in the progress reports.
            var sira = i + 1;
            try
            {
                ilerleme?.Report(new TopluIlerleme(sira, secimler.Count, sonuc.DosyaNo, "dosya kimliği tazeleniyor"));
                var tazelenmis = await tazeleyici.TazeleAsync(sonuc, ct);
                // A refreshed file id wins; the id stored in the query result is used only when
                // the refresh returns null.
                var dosyaId = tazelenmis ?? sonuc.DosyaId;
                // The download call needs both ids, so if either is missing the item is recorded
                // as failed without contacting the server.
                if (string.IsNullOrWhiteSpace(dosyaId) || string.IsNullOrWhiteSpace(sonuc.KisiKurumId))
                {
                    cikti.Add(new Kalem { Sonuc = new TopluSonuc(sonuc.DosyaNo, sonuc.Borclu ?? "", false, "dosya/borçlu kimliği alınamadı") });
                    continue;
                }

                var talep = UyapTalepEvrakiServisi.MaasHacziKur(
                    secim.KurumAdi, secim.KurumId, secim.CalismaDurumu, secim.CalismaDurumuAdi,
                    secim.Masraf, secim.PostaMasrafId,
                    secim.MaasinDortteBiri, secim.AlacaklarinTamami, secim.EmekliIkramiyesi);

                ilerleme?.Report(new TopluIlerleme(sira, secimler.Count, sonuc.DosyaNo, $"talep evrakı indiriliyor ({secim.KurumAdi})"));
                // The single request is wrapped in a one-element collection, because the service
                // takes a list of requests.
                var (baytlar, onerilenAd) = await evrakServisi.EvrakIndirAsync(
                    dosyaId, sonuc.DosyaNo, sonuc.KisiKurumId, [talep], ct);

                // Slashes in the file number become underscores so they do not create nested
                // folders, and the debtor name is cleaned and cut to 60 characters; for example
                // "12/345" with debtor "ABC" gives folder "12_345_ABC".
                var klasor = Path.Combine(kokKlasor, sonuc.DosyaNo.Replace('/', '_') + "_" + DosyaAdiTemizle(sonuc.Borclu));
                Directory.CreateDirectory(klasor);
                // The server's suggested name is used only if it reduces to a plain file name;
                // otherwise a name is built from the file number.
                var ad = SunucuDosyaAdi(onerilenAd) ?? sonuc.DosyaNo.Replace('/', '_') + "_Maas_Haczi.udf";
                var evrakYolu = Path.Combine(klasor, ad);
                // An existing file with the same path is overwritten.
                await File.WriteAllBytesAsync(evrakYolu, baytlar, ct);

                // Baytlar, Klasor and Ad are set only on success; ImzalaAsync selects items by
                // non-null Baytlar and uses Klasor and Ad to place the signed copy.
                cikti.Add(new Kalem
                {
                    Sonuc = new TopluSonuc(sonuc.DosyaNo, sonuc.Borclu ?? "", true, "indirildi")
                    {
                        EvrakYolu = evrakYolu,
                        DosyaId = dosyaId,
                        KisiKurumId = sonuc.KisiKurumId,
                        TalepBilgileriJson = UyapTalepEvrakiServisi.TalepBilgileriJson([talep]),
                        Masraf = secim.Masraf,
                    },
                    Baytlar = baytlar,
                    Klasor = klasor,
                    Ad = ad,
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other exception becomes a failed result carrying its message;
                // OperationCanceledException is rethrown just above so that a cancel ends the run
                // instead of being logged per item.
                cikti.Add(new Kalem { Sonuc = new TopluSonuc(sonuc.DosyaNo, sonuc.Borclu ?? "", false, ex.Message) });
            }
        }
        return cikti;
    }

    /// <summary>
    /// Unlike the garnishment path, the requests here come from the query result through
    /// TalepleriKur and may number more than one.
    /// </summary>
    private async Task<List<Kalem>> IndirAsync(
        IReadOnlyList<Oblelor.Core.Sorgular.SorguSonucu> sonuclar,
        string kokKlasor,
        IProgress<TopluIlerleme>? ilerleme,
        CancellationToken ct)
    {
        var cikti = new List<Kalem>();
        var tazeleyici = new DosyaKimligiTazeleyici(istemci);
        var evrakServisi = new UyapTalepEvrakiServisi(istemci);

        for (var i = 0; i < sonuclar.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var sonuc = sonuclar[i];
            var sira = i + 1;
            try
            {
                ilerleme?.Report(new TopluIlerleme(sira, sonuclar.Count, sonuc.DosyaNo, "dosya kimliği tazeleniyor"));
                var tazelenmis = await tazeleyici.TazeleAsync(sonuc, ct);
                var dosyaId = tazelenmis ?? sonuc.DosyaId;
                if (string.IsNullOrWhiteSpace(dosyaId) || string.IsNullOrWhiteSpace(sonuc.KisiKurumId))
                {
                    cikti.Add(new Kalem { Sonuc = new TopluSonuc(sonuc.DosyaNo, sonuc.Borclu ?? "", false, "dosya/borçlu kimliği alınamadı") });
                    continue;
                }

                // An empty list means no request was built, either because the query type is not
                // EGM or because no vehicles were extracted; the item fails without a download.
                var talepler = TalepleriKur(sonuc);
                if (talepler.Count == 0)
                {
                    cikti.Add(new Kalem { Sonuc = new TopluSonuc(sonuc.DosyaNo, sonuc.Borclu ?? "", false, "bu sonuçtan talep kurulamadı") });
                    continue;
                }

                ilerleme?.Report(new TopluIlerleme(sira, sonuclar.Count, sonuc.DosyaNo, $"talep evrakı indiriliyor ({talepler.Count} kalem)"));
                var (baytlar, onerilenAd) = await evrakServisi.EvrakIndirAsync(
                    dosyaId, sonuc.DosyaNo, sonuc.KisiKurumId, talepler, ct);

                var klasor = Path.Combine(kokKlasor, sonuc.DosyaNo.Replace('/', '_') + "_" + DosyaAdiTemizle(sonuc.Borclu));
                Directory.CreateDirectory(klasor);
                // The fallback name ends in "_Talep.udf", where the garnishment path uses
                // "_Maas_Haczi.udf".
                var ad = SunucuDosyaAdi(onerilenAd)
                    ?? sonuc.DosyaNo.Replace('/', '_') + "_Talep.udf";
                var evrakYolu = Path.Combine(klasor, ad);
                await File.WriteAllBytesAsync(evrakYolu, baytlar, ct);

                cikti.Add(new Kalem
                {
                    Sonuc = new TopluSonuc(sonuc.DosyaNo, sonuc.Borclu ?? "", true, "indirildi")
                    {
                        EvrakYolu = evrakYolu,
                        DosyaId = dosyaId,
                        KisiKurumId = sonuc.KisiKurumId,
                        TalepBilgileriJson = UyapTalepEvrakiServisi.TalepBilgileriJson(talepler),
                    },
                    Baytlar = baytlar,
                    Klasor = klasor,
                    Ad = ad,
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // As in the garnishment loop, per-item errors are recorded and the loop continues.
                cikti.Add(new Kalem { Sonuc = new TopluSonuc(sonuc.DosyaNo, sonuc.Borclu ?? "", false, ex.Message) });
            }
        }
        return cikti;
    }

    /// <summary>
    /// İndirilen evrakı TEK kart oturumunda imzalar.
    /// </summary>
    private static async Task ImzalaAsync(
        List<Kalem> kalemler,
        byte[] sertifikaKimligi,
        string pin,
        IProgress<TopluIlerleme>? ilerleme,
        CancellationToken ct)
    {
        // Only successfully downloaded items are signed; failed items keep their result unchanged.
        var imzalanacaklar = kalemler.Where(k => k.Baytlar is not null).ToList();
        if (imzalanacaklar.Count == 0) return;

        // A single progress report covers the whole signing step, because all documents are signed
        // in one call.
        ilerleme?.Report(new TopluIlerleme(1, imzalanacaklar.Count, "", $"{imzalanacaklar.Count} evrak imzalanıyor (tek kart oturumu)"));
        // Content is extracted from each package in the same order as imzalanacaklar; signatures
        // are later paired with items by index.
        var icerikler = imzalanacaklar.Select(k => UdfPaketi.IcerikCikar(k.Baytlar!)).ToList();

        IReadOnlyList<byte[]> imzalar;
        try
        {
            // The card call runs on the thread pool and signs every content in one session, so the
            // PIN is used once; the token can only stop the task before it starts.
            imzalar = await Task.Run(() => new KartImzalayici(null).Imzala(icerikler, sertifikaKimligi, pin), ct);
        }
        catch (KartHatasi ex)
        {
            // On a card error, every item stays marked successful with a status saying it was
            // downloaded but not signed, and no signed files are written; other exception types
            // propagate out of the run.
            foreach (var k in imzalanacaklar) k.Sonuc = k.Sonuc with { Durum = "indirildi — imzalanamadı: " + ex.Message };
            return;
        }

        for (var i = 0; i < imzalanacaklar.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var kalem = imzalanacaklar[i];
            // The signed package is rebuilt from the same content and its signature, then checked
            // by UdfImzaDogrulayici before anything is written.
            var imzali = UdfPaketi.ImzaliPaketKur(icerikler[i], imzalar[i]);
            var rapor = UdfImzaDogrulayici.Incele(imzali);
            if (!rapor.Gecerli)
            {
                // If verification fails, the item is marked unsuccessful even though its unsigned
                // file is already on disk.
                kalem.Sonuc = kalem.Sonuc with { Durum = "imza doğrulanamadı: " + string.Join(" ", rapor.Sorunlar), Basarili = false };
                continue;
            }
            // The signed copy goes into an "imzali" subfolder under the same name, so the unsigned
            // file is kept.
            var imzaliKlasor = Path.Combine(kalem.Klasor!, "imzali");
            Directory.CreateDirectory(imzaliKlasor);
            var imzaliYol = Path.Combine(imzaliKlasor, kalem.Ad!);
            await File.WriteAllBytesAsync(imzaliYol, imzali, ct);
            // A missing CAdES-BES indicator still counts as signed but is noted in the status.
            kalem.Sonuc = kalem.Sonuc with
            {
                Durum = "imzalandı" + (rapor.CadesBes ? "" : " (CAdES-BES göstergesi yok)"),
                ImzaliYol = imzaliYol,
            };
        }
    }

    /// <summary>
    /// Only EGM results produce requests, one vehicle garnishment per vehicle extracted from the
    /// raw data; every other query type yields an empty list.
    /// </summary>
    private static List<TalepBilgisi> TalepleriKur(Oblelor.Core.Sorgular.SorguSonucu sonuc) => sonuc.SorguTuru switch
    {
        Oblelor.Core.Sorgular.SorguTuru.Egm =>
            EgmAracCikarici.Cikar(sonuc.HamVeri)
                .Select(a => UyapTalepEvrakiServisi.AracHacziKur(a.PlakaJetonu, a.MaskeliPlaka)).ToList(),

        _ => new List<TalepBilgisi>(),
    };

    /// <summary>
    /// Backslashes become '/' before GetFileName, so "a\b\c.udf" gives "c.udf" on any platform;
    /// null, blank, "." or ".." return null so the caller falls back to a built name.
    /// </summary>
    private static string? SunucuDosyaAdi(string? ad)
    {
        var t = Path.GetFileName(ad?.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(t) || t == "." || t == "..") return null;
        return t;
    }

    /// <summary>
    /// Null becomes empty, each invalid file-name character becomes '_', and the result is at most
    /// 60 characters long, so a 75-character name keeps its first 60.
    /// </summary>
    private static string DosyaAdiTemizle(string? metin)
    {
        var t = (metin ?? "").Trim();
        foreach (var ch in Path.GetInvalidFileNameChars()) t = t.Replace(ch, '_');
        return t.Length > 60 ? t[..60] : t;
    }

    /// <summary>
    /// Per-item state carried from download to signing; Sonuc is settable because ImzalaAsync swaps
    /// in `with` copies, while the other fields stay null for failed items.
    /// </summary>
    private sealed class Kalem
    {
        public required TopluSonuc Sonuc { get; set; }
        public byte[]? Baytlar { get; init; }
        public string? Klasor { get; init; }
        public string? Ad { get; init; }
    }
}
