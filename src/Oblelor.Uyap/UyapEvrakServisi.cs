/*
 * Fetches a case file's document list, flattens the JSON reply into Evrak records, and downloads
 * single documents to disk. EvraklariListeleAsync posts the request, can save the raw reply, and
 * passes the root to EvraklariAyristir. That method collects items with EvrakOgeleriniTopla, adds
 * each item and its attachments through EvrakVeEkleriniEkle, and keeps one record per EvrakId. For
 * downloads, EvrakBaytlariniIndirAsync picks an extension from the leading bytes, and
 * EvrakIndirAsync writes the bytes under a cleaned name with a hash suffix.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// Dosya evraklarını listeler ve indirir.
/// </summary>
public sealed class UyapEvrakServisi
{
    /// <summary>
    /// Shared client whose cookies carry the session; this class never disposes it.
    /// </summary>
    private readonly UyapHttpIstemcisi _istemci;

    public UyapEvrakServisi(UyapHttpIstemcisi istemci)
    {
        this._istemci = istemci;
    }

    public async Task<IReadOnlyList<Evrak>> EvraklariListeleAsync(string dosyaId, string? hamYanitYolu = null, CancellationToken ct = default)
    {
        // The document is disposed when the method returns, so all parsing happens before that and
        // every kept value is copied into strings.
        using var yanit = await _istemci.PostAsync(UyapEndpoints.EvrakListesi, new
        {
            dosyaId,
            aramaYonu = 1
        }, ct);

        // A null path skips saving. Only IO and access errors from saving are swallowed; other
        // exception types still propagate.
        if (hamYanitYolu != null)
        {
            // Ham yanıtı diske kaydet.
            try
            {
                var klasor = Path.GetDirectoryName(hamYanitYolu);
                // For a bare file name the directory part is empty, so nothing is created and the
                // file goes to the current directory.
                if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
                await File.WriteAllTextAsync(hamYanitYolu, yanit.RootElement.GetRawText(), ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Kayıt başarısız olsa bile liste dönsün; ham kayıt yardımcı.
            }
        }

        return EvraklariAyristir(yanit.RootElement, dosyaId);
    }

    /// <summary>
    /// list_dosya_evraklar.ajx yanıtındaki evrakları ve eklerini düz bir listeye çevirir.
    /// Aynı evrakId'ye sahip kayıtlardan ek olmayan tercih edilir.
    /// </summary>
    public static IReadOnlyList<Evrak> EvraklariAyristir(JsonElement kok, string varsayilanDosyaId)
    {
        var ham = new List<Evrak>();
        foreach (var oge in EvrakOgeleriniTopla(kok))
            EvrakVeEkleriniEkle(oge, varsayilanDosyaId, ham);

        // GroupBy keeps the order in which each EvrakId first appears. Within a group the first
        // non-attachment wins, otherwise the first attachment. Example: a parent with id 7 and an
        // attachment also listed as 7 yield only the parent.
        return ham
            .GroupBy(e => e.EvrakId)
            .Select(g =>
                g.FirstOrDefault(e => !e.EkMi)
                ?? g.First())
            .ToList();
    }

    private static IEnumerable<JsonElement> EvrakOgeleriniTopla(JsonElement kok)
    {
        // Accepts three shapes: a bare array, an object whose tumEvraklar object holds arrays
        // under any keys, or an object with a son20Evrak array. tumEvraklar wins when both are
        // present, non-array values inside it are skipped, and any other root kind yields nothing.
        if (kok.ValueKind == JsonValueKind.Array)
        {
            foreach (var oge in kok.EnumerateArray()) yield return oge;
            yield break;
        }
        if (kok.ValueKind != JsonValueKind.Object) yield break;

        if (kok.TryGetProperty("tumEvraklar", out var pano) && pano.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in pano.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.Array)
                    foreach (var oge in prop.Value.EnumerateArray()) yield return oge;
        }
        else if (kok.TryGetProperty("son20Evrak", out var son) && son.ValueKind == JsonValueKind.Array)
        {
            foreach (var oge in son.EnumerateArray()) yield return oge;
        }
    }

    private static void EvrakVeEkleriniEkle(JsonElement oge, string varsayilanDosyaId, List<Evrak> hedef)
    {
        var evrakId = Metin(oge, "evrakId");
        // Items whose evrakId is missing, empty, or not a string or number are dropped together
        // with their attachments.
        if (string.IsNullOrEmpty(evrakId)) return;

        var dosyaId = Metin(oge, "dosyaId") ?? varsayilanDosyaId;
        var tur = Metin(oge, "tur");
        var aciklama = Metin(oge, "aciklama");
        var gonderen = Metin(oge, "gonderenYerKisi");
        // The send date is used first; the approval date is used only when the send date is
        // absent.
        var tarih = Metin(oge, "sistemeGonderildigiTarih") ?? Metin(oge, "onaylandigiTarih");

        hedef.Add(new Evrak
        {
            EvrakId = evrakId,
            DosyaId = dosyaId,
            Tur = tur,
            Aciklama = aciklama,
            Gonderen = gonderen,
            BirimEvrakNo = Metin(oge, "birimEvrakNo"),
            Tarih = tarih,
        });

        // A missing or non-array attachment list ends the method after the parent has already been
        // added.
        if (!oge.TryGetProperty("ekEvrakListesi", out var ekler) || ekler.ValueKind != JsonValueKind.Array)
            return;

        foreach (var ek in ekler.EnumerateArray())
        {
            var ekId = Metin(ek, "evrakId");
            // Kimliği olmayan ek atlanır.
            if (string.IsNullOrEmpty(ekId)) continue;

            // Each attachment falls back to the parent's type, description and sender when its own
            // is missing. It always takes the parent's date and dosyaId, stores the parent's type
            // as UstTur, and gets no BirimEvrakNo.
            hedef.Add(new Evrak
            {
                EvrakId = ekId,
                DosyaId = dosyaId,
                Tur = Metin(ek, "tur") ?? tur,
                Aciklama = Metin(ek, "aciklama") ?? aciklama,
                Gonderen = Metin(ek, "gonderenYerKisi") ?? gonderen,
                EkTuru = Metin(ek, "ekTuru"),
                UstTur = tur,
                Tarih = tarih,
                EkMi = true,
                Sira = Sayi(ek, "sira"),
            });
        }
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, e.g. 42 becomes "42". Null, booleans, objects,
    /// arrays and a non-object element all give null.
    /// </summary>
    private static string? Metin(JsonElement oge, string ad) =>
        oge.ValueKind == JsonValueKind.Object && oge.TryGetProperty(ad, out var d)
        && d.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? d.ToString()
            : null;

    private static int? Sayi(JsonElement oge, string ad) => // sayı ya da metin gelebilir
        oge.ValueKind == JsonValueKind.Object ? JsonOku.TamSayi(oge, ad) : null;

    // ==================== İNDİRME ====================

    public async Task<string> EvrakIndirAsync(Evrak evrak, string hedefKlasor, CancellationToken ct = default)
    {
        // Any download failure throws before the target directory is created.
        var (baytlar, uzanti) = await EvrakBaytlariniIndirAsync(evrak, ct);
        Directory.CreateDirectory(hedefKlasor);
        // Dosya adına "<BirimEvrakNo>|<Ad>" değerinin kısa özeti eklenir.
        var kimlik = KisaKimlik(evrak.BirimEvrakNo + "|" + evrak.Ad);
        // The hash suffix keeps same-named documents with different BirimEvrakNo apart. A file
        // that already exists at the computed path is overwritten.
        var yol = Path.Combine(hedefKlasor, $"{DosyaAdiTemizle(evrak.Ad)}_{kimlik}{uzanti}");
        await File.WriteAllBytesAsync(yol, baytlar, ct);
        return yol;
    }

    public async Task<(byte[] Baytlar, string DosyaAdi)> EvrakBaytlariniIndirAsync(
        Evrak evrak, CancellationToken ct = default)
    {
        var baytlar = await _istemci.GetBytesAsync(UyapEndpoints.EvrakIndir(evrak.DosyaId, evrak.EvrakId), ct);
        // An empty body counts as a failure, so an empty file is never written.
        if (baytlar.Length == 0) throw new InvalidOperationException("UYAP boş bir yanıt döndürdü.");
        return (baytlar, UzantiBelirle(baytlar));
    }

    // SHA-256 özetinin ilk 8 hex karakteri, küçük harfle.
    private static string KisaKimlik(string anahtar) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(anahtar)))[..8].ToLowerInvariant();

    private static string UzantiBelirle(byte[] baytlar)
    {
        // Data shorter than a signature never matches.
        bool Baslar(byte[] veri, byte[] imza) =>
            veri.Length >= imza.Length && veri.Take(imza.Length).SequenceEqual(imza);

        // The first four bytes are compared against each signature in order. A body that matches
        // none is saved with .html.
        if (Baslar(baytlar, new byte[] { 0x25, 0x50, 0x44, 0x46 })) return ".pdf";
        if (Baslar(baytlar, new byte[] { 0x7B, 0x5C, 0x72, 0x74 })) return ".rtf";
        if (Baslar(baytlar, new byte[] { 0x49, 0x49, 0x2A, 0x00 })) return ".tiff";
        if (Baslar(baytlar, new byte[] { 0x4D, 0x4D, 0x00, 0x2A })) return ".tiff";
        if (Baslar(baytlar, new byte[] { 0x50, 0x4B, 0x03, 0x04 })) return ".udf"; // UDF de ZIP konteyneridir

        return ".html";
    }

    private static string DosyaAdiTemizle(string ad)
    {
        var gecersiz = Path.GetInvalidFileNameChars();
        // Characters the platform forbids in file names become '_', so the result depends on the
        // operating system. Names are cut to 90 characters; a 120-character name keeps its first
        // 90.
        var temiz = string.Concat(ad.Select(k => gecersiz.Contains(k) ? '_' : k));
        return temiz.Length > 90 ? temiz[..90] : temiz;
    }
}
