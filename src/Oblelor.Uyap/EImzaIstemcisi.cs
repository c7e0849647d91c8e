using System.Net.Http.Json;
using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>
/// Adalet Bakanlığı yerel e-imza uygulamasının yerel HTTP API'sine konuşan istemci.
/// PIN yalnızca isteğin parçası olarak bu makinedeki (localhost) uygulamaya iletilir.
/// </summary>
public sealed class EImzaIstemcisi : IDisposable
{
    private const string Taban = "http://localhost:5975/api/v1/signature/";
    private readonly HttpClient _http;

    /// <summary>
    /// A client passed in is owned from here on: Dispose disposes it too, and its Timeout is
    /// overwritten. Setting Timeout on a client that has already sent a request throws.
    /// </summary>
    public EImzaIstemcisi(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
        _http.Timeout = TimeSpan.FromMinutes(2); // kullanıcı PIN penceresini yanıtlayana kadar
    }

    /// <summary>Takılı karttaki sertifikaları listeler (GET getCertificates).</summary>
    public async Task<IReadOnlyList<ImzaSertifikasi>> SertifikalarAsync(CancellationToken ct = default)
    {
        JsonDocument kok;
        try
        {
            using var yanit = await _http.GetAsync(Taban + "getCertificates", ct);
            // Non-success HTTP codes fail here. The sign calls below skip this check and still
            // parse the body, so the app's metadata error is what gets reported.
            yanit.EnsureSuccessStatusCode();
            kok = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync(ct));
        }
        catch (Exception ex)
        {
            // Every failure is wrapped, cancellation included, so callers see EImzaHatasi instead
            // of OperationCanceledException.
            throw new EImzaHatasi("Adalet E-İmza uygulamasına ulaşılamadı. Uygulamanın açık ve kartın takılı olduğundan emin olun. Ayrıntı: " + ex.Message);
        }

        // Parsing stays inside the try, but validation stays outside it, so EImzaHatasi from
        // DurumuDogrula is not rewrapped with the connection message.
        using (kok)
        {
            // The error status is checked before data; otherwise an error reply without data would
            // return an empty list.
            DurumuDogrula(kok.RootElement);
            var sonuc = new List<ImzaSertifikasi>();
            // A reply with no data array means no cards, not an error.
            if (!kok.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return sonuc;

            foreach (var grup in data.EnumerateArray())
            {
                var terminal = JsonOku.Metin(grup, "terminal");
                // Each certificate inherits its group's terminal.
                foreach (var s in JsonOku.Dizi(grup, "certificates"))
                    sonuc.Add(new ImzaSertifikasi(
                        JsonOku.Metin(s, "certificateId"),
                        JsonOku.Metin(s, "subject"),
                        JsonOku.Metin(s, "issuer"),
                        JsonOku.Tarih(s, "notBefore"),
                        JsonOku.Tarih(s, "notAfter"),
                        s.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True,
                        terminal));
            }
            return sonuc;
        }
    }

    /// <summary>
    /// İçeriği seçilen sertifika + PIN'le imzalar (POST sign). Dönen signedData
    /// base64'ten çözülüp olduğu gibi geri verilir.
    /// </summary>
    /// <param name="sertifikaId">Sertifika listesinden gelen sertifika kimliği.</param>
    public async Task<byte[]> ImzalaAsync(string sertifikaId, string pin, byte[] icerik, CancellationToken ct = default)
    {
        var emir = new
        {
            certId = sertifikaId,
            pin,
            base64Content = Convert.ToBase64String(icerik)
        };

        JsonDocument kok;
        try
        {
            using var yanit = await _http.PostAsJsonAsync(Taban + "sign", emir, ct);
            // The body is read whatever the status code, because errors are reported in metadata.
            var ham = await yanit.Content.ReadAsStringAsync(ct);
            kok = JsonDocument.Parse(ham);
        }
        catch (Exception ex) when (ex is not EImzaHatasi)
        {
            throw new EImzaHatasi("İmzalama sırasında hata: " + ex.Message);
        }

        using (kok)
        {
            DurumuDogrula(kok.RootElement);
            // signedData doğrudan objede olabilir; bazı sürümler data altında tutuyor — ikisini de dene.
            var b64 = JsonOku.Metin(kok.RootElement, "signedData");
            // The nested location is tried only when the top-level value is missing or empty.
            if (b64.Length == 0 && kok.RootElement.TryGetProperty("data", out var data))
                b64 = JsonOku.Metin(data, "signedData");
            if (b64.Length == 0)
                throw new EImzaHatasi("İmzalama sonucu doğrulanamadı (signedData yok).");

            try { return Convert.FromBase64String(b64); }
            catch (FormatException) { throw new EImzaHatasi("İmza verisi base64 olarak çözülemedi."); }
        }
    }

    /// <summary>
    /// Giriş için sabit bir metni seçilen sertifika + PIN'le imzalatır.
    /// Geriye: (signedData = base64 imza, txId = iş kimliği).
    /// </summary>
    public async Task<(string SignedData, string TxId)> GirisImzasiAsync(string sertifikaId, string pin, CancellationToken ct = default)
    {
        // This value is already base64 and is sent unchanged, unlike ImzalaAsync, which encodes
        // raw bytes.
        const string nonceB64 = "QWRhbGV0IEJha2FubMSxxJ/EsSBCaWxnaSDEsMWfbGVtIEdlbmVsIE3DvGTDvHJsw7zEn8O8IHRhcmFmxLFuZGFuIGdlbGnFn3RpcmlsZW4gdXlndWxhbWF5YSBlLWltemEgZ2lyacWfIHlhcG1hayBpc3RpeW9ydW0u";

        var emir = new
        {
            certId = sertifikaId,
            pin,
            base64Content = nonceB64
        };

        JsonDocument kok;
        try
        {
            using var yanit = await _http.PostAsJsonAsync(Taban + "sign", emir, ct);
            var ham = await yanit.Content.ReadAsStringAsync(ct);
            kok = JsonDocument.Parse(ham);
        }
        catch (Exception ex) when (ex is not EImzaHatasi)
        {
            throw new EImzaHatasi("Adalet E-İmza uygulamasına ulaşılamadı: " + ex.Message);
        }

        using (kok)
        {
            DurumuDogrula(kok.RootElement);
            // Bazı sürümler yanıtı data altına iç içe verir; ikisini de dene.
            var obj = kok.RootElement;
            // data is used only if it is an object with a non-empty signedData. txId is then read
            // from the same object.
            var kaynak = obj.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object && JsonOku.Metin(d, "signedData").Length > 0
                ? d : obj;
            var signedData = JsonOku.Metin(kaynak, "signedData");
            var txId = JsonOku.Metin(kaynak, "txId");
            if (signedData.Length == 0 || txId.Length == 0)
                throw new EImzaHatasi("İmzalama sonucu doğrulanamadı (signedData/txId yok).");
            // signedData is returned still base64-encoded.
            return (signedData, txId);
        }
    }

    /// <summary>
    /// Uygulama hata durumunu HTTP kodunda değil metadata.STATUS = "ERROR" ile belirtir;
    /// bu durumda MESSAGE ile hata fırlatılır.
    /// </summary>
    private static void DurumuDogrula(JsonElement kok)
    {
        // Without metadata the reply counts as success. STATUS is compared case-insensitively.
        if (!kok.TryGetProperty("metadata", out var meta))
            return;
        var status = JsonOku.Metin(meta, "STATUS");
        if (!status.Equals("ERROR", StringComparison.OrdinalIgnoreCase))
            return;
        var mesaj = JsonOku.Metin(meta, "MESSAGE");
        throw new EImzaHatasi(mesaj.Length > 0 ? mesaj : "E-imza uygulaması hata döndürdü.");
    }

    public void Dispose() => _http.Dispose();
}
