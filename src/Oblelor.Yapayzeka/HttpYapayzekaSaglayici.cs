/*
 * Sends one user prompt to one of several hosted chat APIs, or to an OpenAI-compatible server, and
 * returns the reply text. UretAsync uses the configured model, or fetches the provider's model
 * list, orders it by Oncelik and tries up to three models, moving on only on 429, 404 or 403.
 * Istek builds every request from the normalised base address and adds the provider's auth header.
 * BasariDenetle turns any non-success status into an HttpRequestException carrying that status
 * code, which the fallback filter depends on.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Oblelor.Core.Ayarlar;

namespace Oblelor.Yapayzeka;

/// <summary>
/// Anthropic, OpenAI, Google ve OpenAI uyumlu (<see cref="YapayzekaKaynagi.Ozel"/>: Ollama, OpenRouter...)
/// API'lerine HttpClient ile bağlanan sağlayıcı. Model boş bırakılırsa sağlayıcının listesinden önerilen
/// sıradaki ilk model denenir; kota ya da erişim hatasında sıradakine geçilir.
/// </summary>
public sealed class HttpYapayzekaSaglayici : IYapayzekaSaglayici
{
    /// <summary>
    /// How many listed models a single generation may try before giving up.
    /// </summary>
    private const int EnCokDenenecekModel = 3;
    /// <summary>
    /// Model ids containing any of these substrings are dropped from the list as non-chat models.
    /// </summary>
    private static readonly string[] SohbetDisiModeller = ["embed", "audio", "realtime", "tts", "whisper", "dall-e", "image", "moderation", "transcribe", "search"];

    private readonly YapayzekaKaynagi _kaynak;
    private readonly string? _anahtar;
    private readonly string? _model;
    private readonly string _taban;
    private readonly HttpClient _http;

    public HttpYapayzekaSaglayici(YapayzekaKaynagi kaynak, string? anahtar, string? model = null, string? tabanAdres = null, HttpClient? http = null)
    {
        _kaynak = kaynak;
        // A blank key or model is stored as null, which the availability check and the model
        // fallback test for.
        _anahtar = string.IsNullOrWhiteSpace(anahtar) ? null : anahtar.Trim();
        _model = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        // The trailing '/' is trimmed because Istek always adds one; an Ozel source without an
        // address ends up empty and is reported as unusable.
        _taban = (string.IsNullOrWhiteSpace(tabanAdres) ? kaynak switch
        {
            YapayzekaKaynagi.Anthropic => "https://api.anthropic.com/v1",
            YapayzekaKaynagi.OpenAi => "https://api.openai.com/v1",
            YapayzekaKaynagi.Google => "https://generativelanguage.googleapis.com/v1beta",
            _ => "",
        } : tabanAdres.Trim()).TrimEnd('/');
        // A client of its own, with a five-minute timeout, is created only when none is injected.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        KullanilanModel = _model;
    }

    /// <summary>Son üretimde kullanılan (ya da ayarlı) model.</summary>
    public string? KullanilanModel { get; private set; }

    public bool Kullanilabilir => KullanilamamaNedeni is null;

    /// <summary>
    /// Ozel needs only an address and may run without a key; the three hosted providers need a key;
    /// any other source is rejected.
    /// </summary>
    public string? KullanilamamaNedeni => _kaynak switch
    {
        YapayzekaKaynagi.Ozel when _taban.Length == 0 => "OpenAI uyumlu sunucunun adresi (ör. http://localhost:11434/v1) girilmemiş.",
        YapayzekaKaynagi.Ozel => null,
        YapayzekaKaynagi.Anthropic or YapayzekaKaynagi.OpenAi or YapayzekaKaynagi.Google when _anahtar is null =>
            $"{_kaynak} için API anahtarı girilmemiş (Ayarlar › Yapay Zekâ).",
        YapayzekaKaynagi.Anthropic or YapayzekaKaynagi.OpenAi or YapayzekaKaynagi.Google => null,
        _ => $"{_kaynak} bir HTTP sağlayıcısı değil.",
    };

    public async Task<string> UretAsync(string istem, CancellationToken ct = default)
    {
        if (!Kullanilabilir)
            throw new InvalidOperationException(KullanilamamaNedeni);
        // With a configured model only that model is tried, and its errors are not caught, since
        // the catch filter requires _model to be null.
        var modeller = _model is not null ? [_model] : (await OnerilenSiraylaModellerAsync(ct)).Take(EnCokDenenecekModel).ToList();
        if (modeller.Count == 0)
            throw new InvalidOperationException("Sağlayıcı kullanılabilir bir model döndürmedi; ayarlardan model adını girin.");
        HttpRequestException? son = null;
        foreach (var model in modeller)
        {
            try
            {
                var yanit = await TekModelleUretAsync(model, istem, ct);
                KullanilanModel = model;
                return yanit;
            }
            catch (HttpRequestException e) when (_model is null && e.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.NotFound or HttpStatusCode.Forbidden)
            {
                son = e; // kota ya da erişim yok: önerilen sıradaki modele geç
            }
        }
        // Reached only after every tried model failed with a fallback status, so son holds the
        // last such error.
        throw son!;
    }

    /// <summary>Sağlayıcının sohbet modelleri, önerilen sırada (önce en yeni ve en yetenekli).</summary>
    public async Task<IReadOnlyList<string>> OnerilenSiraylaModellerAsync(CancellationToken ct = default)
    {
        using var istek = Istek(HttpMethod.Get, "models", null);
        using var yanit = await _http.SendAsync(istek, ct);
        await BasariDenetle(yanit, ct);
        var kok = JsonNode.Parse(await yanit.Content.ReadAsStringAsync(ct));
        // Google lists models under models, with a models/ prefix, and only those supporting
        // generateContent are kept; the other providers list ids under data.
        var adlar = _kaynak == YapayzekaKaynagi.Google
            ? (kok?["models"]?.AsArray() ?? [])
                .Where(m => m?["supportedGenerationMethods"]?.AsArray().Any(y => (string?)y == "generateContent") == true)
                .Select(m => ((string?)m!["name"] ?? "").Replace("models/", ""))
            : (kok?["data"]?.AsArray() ?? []).Select(m => (string?)m?["id"] ?? "");
        // Sorted by Oncelik, then by name in descending ordinal order within each tier, e.g. gpt-5
        // before gpt-4o.
        return adlar.Where(a => a.Length > 0 && !SohbetDisiModeller.Any(a.Contains))
            .OrderBy(Oncelik).ThenByDescending(a => a, StringComparer.Ordinal).ToList();
    }

    /// <summary>Küçük değer önce: her sağlayıcıda önce amiral model ailesi, sonra daha hafifleri.</summary>
    private int Oncelik(string model) => _kaynak switch
    {
        YapayzekaKaynagi.Anthropic => model.Contains("sonnet") ? 0 : model.Contains("opus") ? 1 : 2,
        YapayzekaKaynagi.OpenAi => model.StartsWith("gpt-") && !model.Contains("mini") && !model.Contains("nano") ? 0 : model.StartsWith("gpt-") ? 1 : 2,
        YapayzekaKaynagi.Google => model.Contains("pro") ? 0 : model.Contains("flash") && !model.Contains("lite") ? 1 : 2,
        _ => 0,
    };

    private async Task<string> TekModelleUretAsync(string model, string istem, CancellationToken ct)
    {
        // Anthropic gets max_tokens in the body; Google gets the model in the path rather than in
        // the body.
        object govde = _kaynak switch
        {
            YapayzekaKaynagi.Anthropic => new { model, max_tokens = 8192, messages = new[] { new { role = "user", content = istem } } },
            YapayzekaKaynagi.Google => new { contents = new[] { new { parts = new[] { new { text = istem } } } } },
            _ => new { model, messages = new[] { new { role = "user", content = istem } } },
        };
        var yol = _kaynak switch
        {
            YapayzekaKaynagi.Anthropic => "messages",
            YapayzekaKaynagi.Google => $"models/{model}:generateContent",
            _ => "chat/completions",
        };
        using var istek = Istek(HttpMethod.Post, yol, govde);
        using var yanit = await _http.SendAsync(istek, ct);
        await BasariDenetle(yanit, ct);
        var kok = JsonNode.Parse(await yanit.Content.ReadAsStringAsync(ct));
        // Text parts are concatenated: all content blocks for Anthropic, the parts of the first
        // candidate for Google, and the first choice's message otherwise; null parts are dropped.
        var parcalar = _kaynak switch
        {
            YapayzekaKaynagi.Anthropic => (kok?["content"]?.AsArray() ?? []).Select(p => (string?)p?["text"]),
            YapayzekaKaynagi.Google => (kok?["candidates"]?[0]?["content"]?["parts"]?.AsArray() ?? []).Select(p => (string?)p?["text"]),
            _ => [(string?)kok?["choices"]?[0]?["message"]?["content"]],
        };
        var metin = string.Concat(parcalar.Where(p => p is not null));
        // An empty reply throws InvalidOperationException, which UretAsync does not treat as a
        // reason to try the next model.
        return metin.Length > 0 ? metin.Trim() : throw new InvalidOperationException("Sağlayıcı boş yanıt döndürdü.");
    }

    private HttpRequestMessage Istek(HttpMethod yontem, string yol, object? govde)
    {
        // The caller owns the message and disposes it.
        var istek = new HttpRequestMessage(yontem, $"{_taban}/{yol}");
        if (govde is not null)
            istek.Content = JsonContent.Create(govde);
        switch (_kaynak)
        {
            case YapayzekaKaynagi.Anthropic:
                istek.Headers.Add("x-api-key", _anahtar);
                istek.Headers.Add("anthropic-version", "2023-06-01");
                break;
            case YapayzekaKaynagi.Google:
                istek.Headers.Add("x-goog-api-key", _anahtar);
                break;
            default:
                // Without a key no Authorization header is sent, so an Ozel server can run
                // keyless.
                if (_anahtar is not null)
                    istek.Headers.Authorization = new("Bearer", _anahtar);
                break;
        }
        return istek;
    }

    /// <summary>Başarısız yanıtta sağlayıcının hata mesajını taşıyan bir HttpRequestException atar.</summary>
    private static async Task BasariDenetle(HttpResponseMessage yanit, CancellationToken ct)
    {
        if (yanit.IsSuccessStatusCode)
            return;
        var govde = await yanit.Content.ReadAsStringAsync(ct);
        string? mesaj = null;
        try { mesaj = (string?)JsonNode.Parse(govde)?["error"]?["message"]; }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { } // "error" metin ya da kök dizi olabilir
        // The message reads e.g. "HTTP 429: " followed by error.message, or the trimmed raw body
        // when there is no such field.
        throw new HttpRequestException($"HTTP {(int)yanit.StatusCode}: {mesaj ?? govde.Trim()}", null, yanit.StatusCode);
    }
}
