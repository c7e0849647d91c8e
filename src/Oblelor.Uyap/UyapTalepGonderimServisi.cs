/*
 * Sends a signed request document as a multipart form. The fields carry the file and party ids,
 * request group, fee, request details, document type and payment type, and every attachment goes
 * under the same "file" field. The portal's JSON reply is optionally saved to disk and then
 * judged: a non-empty errorCode or a non-object root means failure, and anything else means
 * success with the portal message or the new document id. EvrakTuruBul gives the document type
 * text for a request group.
 */
using System.Globalization;
using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>Portalın gönderim cevabı.</summary>
public sealed record GonderimSonucu(bool Basarili, string Mesaj);

/// <summary>
/// İmzalı talep evrakını dosyaya gönderir (<c>avukatIcraTalepEvrakiGonder.ajx</c>, multipart):
/// talep bilgileri evrak hazırlanırken gidenlerle aynıdır, ekinde imzalı UDF bulunur. Geri alınamaz.
/// </summary>
public sealed class UyapTalepGonderimServisi(UyapHttpIstemcisi istemci)
{
    /// <summary>Talep grubunun gönderimde bildirilen evrak türü.</summary>
    public static string EvrakTuruBul(int talepGrubu) => talepGrubu switch
    {
        0 => "Avukat Portal Haciz Talebi",
        1 => "Avukat Portal Tebligat Talebi",
        _ => "Avukat Portal Genel Talebi",
    };

    /// <param name="hamYanitYolu">Verilirse portalın ham cevabı bu dosyaya yazılır (teşhis için).</param>
    public async Task<GonderimSonucu> GonderAsync(string dosyaId, string kisiKurumId, int talepGrubu, decimal masraf,
        string talepBilgileriJson, string evrakTuru, IReadOnlyList<(string Ad, byte[] Icerik)> dosyalar, string odemeTipi,
        string? hamYanitYolu = null, CancellationToken ct = default)
    {
        // Numbers use the invariant culture, so the fee goes out with '.' as its decimal
        // separator, e.g. 12.5m becomes "12.5".
        var alanlar = new Dictionary<string, string>
        {
            ["dosyaId"] = dosyaId,
            ["kisiKurumId"] = kisiKurumId,
            ["talepGrubu"] = talepGrubu.ToString(CultureInfo.InvariantCulture),
            ["masraf"] = masraf.ToString(CultureInfo.InvariantCulture),
            ["talepBilgileri"] = talepBilgileriJson,
            ["evrakTuru"] = evrakTuru,
            ["odemeTipi"] = odemeTipi,
        };
        // Each attachment is sent under the field name file, keeping its own file name.
        using var yanit = await istemci.PostFormAsync(UyapEndpoints.TalepEvrakiGonder, alanlar,
            dosyalar.Select(d => ("file", d.Ad, d.Icerik)).ToList(), ct);
        var kok = yanit.RootElement;
        if (hamYanitYolu is not null)
        {
            try
            {
                // The folder is created only when the path contains one; a bare file name is
                // written relative to the current directory.
                var klasor = Path.GetDirectoryName(hamYanitYolu);
                if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
                // Gönderim yapıldı, geri alınamaz: iptal sonucu kaybettirmesin.
                await File.WriteAllTextAsync(hamYanitYolu, kok.GetRawText(), CancellationToken.None);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* teşhis kaydı gönderimi etkilemez */ }
        }
        var hataKodu = JsonOku.Metin(kok, "errorCode");
        var mesaj = JsonOku.Metin(kok, "message");
        // The failure text is "error (errorCode)" when an error message exists, otherwise the raw
        // reply, so a non-object reply comes back verbatim.
        if (hataKodu.Length > 0 || kok.ValueKind != JsonValueKind.Object)
            return new GonderimSonucu(false, JsonOku.Metin(kok, "error") is { Length: > 0 } hata ? $"{hata} ({hataKodu})" : kok.GetRawText());
        // Success prefers the portal's message and otherwise reports the evrakId field.
        return new GonderimSonucu(true, mesaj.Length > 0 ? mesaj : "evrak no " + JsonOku.Metin(kok, "evrakId"));
    }
}
