/*
 * Wraps one HttpClient that carries the portal session cookies and sends JSON, multipart and
 * raw-byte requests relative to the portal's base address. OlusturAsync is the only way to build
 * an instance: it loads cookies from the provider, fills a CookieContainer, and sets a header sent
 * on every request. The request methods throw on a non-success status. Those returning
 * JsonDocument hand ownership to the caller, who must dispose it. OturumAcikMiAsync instead turns
 * every failure into false.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Oblelor.Uyap;

/// <summary>
/// UYAP web portalına HttpClient ile çağrı yapan temel istemci.
/// </summary>
public sealed class UyapHttpIstemcisi : IDisposable
{
    private readonly HttpClient _http;

    private UyapHttpIstemcisi(HttpClient http)
    {
        _http = http;
    }


    /// <summary>
    /// Each cookie is scoped to the base address, so it goes out with every request to that host.
    /// Cookies set by later responses land in the same container.
    /// </summary>
    public static async Task<UyapHttpIstemcisi> OlusturAsync(IUyapCerezSaglayici cerezSaglayici, CancellationToken ct = default)
    {
        var cerezKabi = new CookieContainer();
        var tabanUri = new Uri(UyapEndpoints.TabanAdres);
        foreach (var (ad, deger) in await cerezSaglayici.CerezleriGetirAsync(ct))
            cerezKabi.Add(tabanUri, new Cookie(ad, deger));

        var yonetici = new HttpClientHandler { CookieContainer = cerezKabi };
        var http = new HttpClient(yonetici)
        {
            BaseAddress = tabanUri,
            DefaultRequestHeaders =
            {
                { "X-Requested-With", "XMLHttpRequest" },
            },
        };

        return new UyapHttpIstemcisi(http);
    }

    public async Task<JsonDocument> PostAsync(string yol, object govde, CancellationToken ct = default)
    {
        // The object, which may be an anonymous type, is serialized with default System.Text.Json
        // settings, so property names keep their C# casing.
        var json = JsonSerializer.Serialize(govde);
        using var icerik = new StringContent(json, Encoding.UTF8, "application/json");
        using var yanit = await _http.PostAsync(yol, icerik, ct);
        // Throws HttpRequestException on a non-2xx status. A body that is not valid JSON makes
        // Parse throw JsonException.
        yanit.EnsureSuccessStatusCode();
        var metin = await yanit.Content.ReadAsStringAsync(ct);
        return JsonDocument.Parse(metin);
    }

    public async Task<JsonDocument> PostFormAsync(
        string yol,
        IReadOnlyDictionary<string, string> alanlar,
        IReadOnlyList<(string Alan, string DosyaAdi, byte[] Icerik)> dosyalar,
        CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        foreach (var (ad, deger) in alanlar)
            form.Add(new StringContent(deger, Encoding.UTF8), ad);

        // String fields are added first, then each file as a binary part named by its field and
        // carrying its file name.
        foreach (var (alan, dosyaAdi, baytlar) in dosyalar)
        {
            var parca = new ByteArrayContent(baytlar);
            parca.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(parca, alan, dosyaAdi);
        }

        using var yanit = await _http.PostAsync(yol, form, ct);
        yanit.EnsureSuccessStatusCode();
        var metin = await yanit.Content.ReadAsStringAsync(ct);
        return JsonDocument.Parse(metin);
    }

    public async Task<JsonDocument> GetAsync(string yol, CancellationToken ct = default)
    {
        using var yanit = await _http.GetAsync(yol, ct);
        yanit.EnsureSuccessStatusCode();
        var metin = await yanit.Content.ReadAsStringAsync(ct);
        return JsonDocument.Parse(metin);
    }


    public async Task<bool> OturumAcikMiAsync(CancellationToken ct = default)
    {
        // Any failure, including cancellation, counts as no open session rather than an error.
        try
        {
            using var icerik = new StringContent("{}", Encoding.UTF8, "application/json");
            using var yanit = await _http.PostAsync(UyapEndpoints.KimlikBilgisi, icerik, ct);
            if (!yanit.IsSuccessStatusCode) return false;
            var metin = (await yanit.Content.ReadAsStringAsync(ct)).TrimStart();
            // An empty body, or one not starting with { or [ such as an HTML page, is rejected
            // before parsing.
            if (metin.Length == 0 || (metin[0] != '{' && metin[0] != '[')) return false;
            using var dok = JsonDocument.Parse(metin);
            return dok.RootElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<byte[]> GetBytesAsync(string yol, CancellationToken ct = default)
    {
        using var yanit = await _http.GetAsync(yol, ct);
        yanit.EnsureSuccessStatusCode();
        return await yanit.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Unlike GetBytesAsync, this also returns the file name suggested by the server, which may be
    /// null.
    /// </summary>
    public async Task<(byte[] Baytlar, string? DosyaAdi)> PostBytesAsync(string yol, object govde, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(govde);
        using var icerik = new StringContent(json, Encoding.UTF8, "application/json");
        using var yanit = await _http.PostAsync(yol, icerik, ct);
        yanit.EnsureSuccessStatusCode();
        var baytlar = await yanit.Content.ReadAsByteArrayAsync(ct);
        var dosyaAdi = DosyaAdiCoz(yanit);
        return (baytlar, dosyaAdi);
    }

    /// <summary>
    /// Content-Disposition'dan dosya adını çıkartır.
    /// </summary>
    private static string? DosyaAdiCoz(HttpResponseMessage yanit)
    {
        // FileNameStar is preferred over FileName; when both are blank, the raw header is searched
        // with regexes.
        var ham = yanit.Content.Headers.ContentDisposition?.FileNameStar
                  ?? yanit.Content.Headers.ContentDisposition?.FileName;

        if (string.IsNullOrWhiteSpace(ham) && yanit.Content.Headers.TryGetValues(
                "Content-Disposition", out var degerler))
        {
            var birlesik = string.Join(";", degerler);
            // Example: filename*=UTF-8''ek%201.pdf gives "ek 1.pdf" after unescaping. Without the
            // starred form, filename="karar.pdf" gives karar.pdf.
            var eslesme = Regex.Match(birlesik, @"filename\*\s*=\s*UTF-8''(?<ad>[^;]+)", RegexOptions.IgnoreCase);
            if (eslesme.Success)
                ham = Uri.UnescapeDataString(eslesme.Groups["ad"].Value);
            else
            {
                eslesme = Regex.Match(birlesik, @"filename\s*=\s*""?(?<ad>[^"";]+)""?", RegexOptions.IgnoreCase);
                if (eslesme.Success) ham = eslesme.Groups["ad"].Value;
            }
        }

        // Whitespace and quotes are stripped before the blank check, so a value made only of
        // quotes returns null.
        ham = ham?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(ham)) return null;

        // Characters that are illegal in file names on the current platform become '_'.
        foreach (var gecersiz in Path.GetInvalidFileNameChars())
            ham = ham.Replace(gecersiz, '_');

        return ham;
    }

    public void Dispose()
    {
        // This also disposes the handler the client was built with, and later requests on this
        // instance fail.
        _http.Dispose();
    }
}
