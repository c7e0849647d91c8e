/*
 * Runs a loopback HTTP endpoint that takes JSON-RPC messages, checks a per-run token and passes
 * the body to a handler that does not depend on the transport. The handler answers initialize,
 * ping, tools/list and tools/call, and it sends tool calls to an IAracYurutucu. When the server
 * starts, it binds the first free port in a 50-port range and writes a card with the port, token
 * and process id to a shared path. The stdio shell reads that card and forwards each tool call
 * over HTTP, then turns the JSON-RPC reply back into text and an error flag. Dispose stops the
 * loop and deletes the card only if it still carries this process id.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Oblelor.Kopru;

/// <summary>
/// Uygulamanın içindeki yerel köprü. <c>127.0.0.1:47831</c> üzerinden bir Streamable HTTP MCP
/// uç noktası açar; araç çağrılarını uygulamanın zaten UYAP'a bağlı olan
/// <see cref="IAracYurutucu"/> oturumuna verir.
///
/// Erişim yetkisi uygulamayla birlikte sahiplenilir: eklentiler ve asistanlar yalnızca
/// AHG Asistan çalışırken bu uç noktaya bağlanabilir. Jeton, paylaşılan ayar dizinine
/// (<see cref="KopruKarti.Yol"/>) yalnız bir kez yazılır.
/// </summary>
public sealed class KopruSunucusu : IDisposable
{
    /// <summary>
    /// Ports are tried from here upward, so the range is 47831 through 47880.
    /// </summary>
    private const int VarsayilanPort = 47831;
    /// <summary>
    /// This field is not readonly because Baslat swaps in a fresh listener after each failed Start.
    /// </summary>
    private HttpListener _dinleyici = new();
    private readonly McpIsleyici _isleyici;
    /// <summary>
    /// The same token ends the accept loop and is passed into every handler call, so Dispose also
    /// cancels tool calls that are still running.
    /// </summary>
    private readonly CancellationTokenSource _durdur = new();
    private Task? _dongu;

    /// <summary>Oturum jetonu. MCP kaydı ve her istek için <c>X-AHG-Jeton</c> olarak verilir.</summary>
    public string Jeton { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    public int Port { get; private set; }
    /// <summary>
    /// This is true only after Baslat has started the loop and for as long as the loop has not
    /// ended.
    /// </summary>
    public bool Calisiyor => _dongu is { IsCompleted: false };

    public KopruSunucusu(IAracYurutucu yurutucu, string surum)
    {
        _isleyici = new McpIsleyici(yurutucu, KopruAraclari.Katalog, surum);
    }

    /// <summary>
    /// Binding comes first, then the card is written, then the loop starts. Clients that read the
    /// card right away therefore reach a listener that is already bound, and their requests queue
    /// until the loop accepts them.
    /// </summary>
    public void Baslat()
    {
        // 47831 doluysa (ör. başka bir örnek) aralığın geri kalanına bakılır.
        Exception? son = null;
        // For example, if 47831 and 47832 are busy, the server binds 47833 and breaks out. If all
        // 50 attempts fail, the last exception is kept for the error below.
        for (var port = VarsayilanPort; port < VarsayilanPort + 50; port++)
        {
            try
            {
                _dinleyici.Prefixes.Clear();
                _dinleyici.Prefixes.Add($"http://127.0.0.1:{port}/");
                _dinleyici.Start();
                Port = port;
                break;
            }
            catch (HttpListenerException hata)
            {
                son = hata;
                _dinleyici = new HttpListener(); // başarısız Start dinleyiciyi kapatır; sonraki port yenisiyle denenir
            }
        }
        // The listener only stays non-listening when every port in the range failed.
        if (!_dinleyici.IsListening)
            throw new InvalidOperationException("Köprü için boş port bulunamadı.", son);

        Directory.CreateDirectory(Path.GetDirectoryName(KopruKarti.Yol)!);
        // Any existing card is overwritten, so the newest instance wins. The stdio bridge reads
        // this card on every tool call.
        File.WriteAllText(KopruKarti.Yol, JsonSerializer.Serialize(
            new KopruKarti(Port, Jeton, Environment.ProcessId)));
        _dongu = Task.Run(DonguAsync);
    }

    private async Task DonguAsync()
    {
        while (!_durdur.IsCancellationRequested)
        {
            HttpListenerContext baglam;
            // When Dispose stops the listener, GetContextAsync throws and the filter sees the
            // cancellation, so the loop ends. Any other accept failure is skipped and the loop
            // tries again.
            try { baglam = await _dinleyici.GetContextAsync(); }
            catch when (_durdur.IsCancellationRequested) { break; }
            catch { continue; }
            // Her istek kendi görevinde: UYAP çağrıları uzun sürebilir.
            _ = Task.Run(() => IstegiIsleAsync(baglam));
        }
    }

    private async Task IstegiIsleAsync(HttpListenerContext c)
    {
        var yanit = c.Response;
        try
        {
            // The health check is answered before the token check, so it needs no token.
            if (c.Request.HttpMethod == "GET" && c.Request.Url?.AbsolutePath == "/saglik")
            {
                await YazAsync(yanit, 200, """{"durum":"hazir","sunucu":"ahg-asistan"}""");
                return;
            }
            // Every method and path except POST /mcp gets a 404 with an empty body.
            if (c.Request.HttpMethod != "POST" || c.Request.Url?.AbsolutePath != "/mcp")
            {
                await YazAsync(yanit, 404, "");
                return;
            }
            // Jeton başlıkta gelir: X-AHG-Jeton ya da Authorization: Bearer.
            var jeton = c.Request.Headers["X-AHG-Jeton"] ??
                        c.Request.Headers["Authorization"]?.Replace("Bearer ", "",
                            StringComparison.OrdinalIgnoreCase);
            // A missing header leaves jeton null, which never equals the generated hex token.
            // "Bearer abc" is reduced to "abc" before the comparison.
            if (jeton != Jeton)
            {
                await YazAsync(yanit, 401, McpIsleyici.Hata(null, -32001, "Köprü jetonu geçersiz."));
                return;
            }
            using var okuyucu = new StreamReader(c.Request.InputStream, Encoding.UTF8);
            var govde = await okuyucu.ReadToEndAsync();
            var cevap = await _isleyici.IsleAsync(govde, _durdur.Token);
            // A null reply means the message was a notification, so the client gets 202 with no
            // body.
            if (cevap is null) await YazAsync(yanit, 202, "");
            else await YazAsync(yanit, 200, cevap);
        }
        catch (Exception hata)
        {
            // If the failure happened after YazAsync had closed the response, this write throws
            // too, and the inner catch drops it.
            try { await YazAsync(yanit, 500, McpIsleyici.Hata(null, -32000, hata.Message)); }
            catch { }
        }
    }

    /// <summary>
    /// Each call sets the length, writes the body once and closes the response, so a request gets
    /// exactly one reply.
    /// </summary>
    private static async Task YazAsync(HttpListenerResponse yanit, int kod, string govde)
    {
        yanit.StatusCode = kod;
        yanit.ContentType = "application/json; charset=utf-8";
        var bayt = Encoding.UTF8.GetBytes(govde);
        yanit.ContentLength64 = bayt.Length;
        await yanit.OutputStream.WriteAsync(bayt);
        yanit.Close();
    }

    public void Dispose()
    {
        // Cancellation is requested before Stop so that the accept loop's exception filter sees it
        // and exits instead of looping.
        _durdur.Cancel();
        try { _dinleyici.Stop(); _dinleyici.Close(); }
        catch { }
        try
        {
            // Yalnız bizimkini sil: uygulamayı hızlıca yeniden başlatan yeni bir örnek kendi
            // durum dosyasını çoktan yazmış olabilir.
            var kart = KopruKarti.Oku();
            if (kart is not null && kart.Pid == Environment.ProcessId) File.Delete(KopruKarti.Yol);
        }
        catch { }
    }
}

/// <summary>
/// MCP (protokol 2025-06-18) için iletim katmanından bağımsız taraf: gelen JSON-RPC
/// iletisini değerlendirir.
///
/// Gömülü köprü ile stdio köprüsü aynı araç kataloğunu (<c>KopruAraclari</c>) kullanır.
/// </summary>
public sealed class McpIsleyici
{
    /// <summary>
    /// This version is also echoed back when a client's initialize request names no version.
    /// </summary>
    public const string ProtokolSurumu = "2025-06-18";
    public const string SunucuAdi = "ahg-asistan";
    private readonly IAracYurutucu _yurutucu;
    private readonly IReadOnlyList<AracTanimi> _araclar;
    private readonly string _surum;

    public McpIsleyici(IAracYurutucu yurutucu, IReadOnlyList<AracTanimi> araclar, string surum)
    {
        _yurutucu = yurutucu;
        _araclar = araclar;
        _surum = surum;
    }

    /// <summary>İletiyi işler. Bildirimlerde (id yoksa) null döner — cevap gönderilmez.</summary>
    public async Task<string?> IsleAsync(string iletiJson, CancellationToken ct = default)
    {
        System.Text.Json.Nodes.JsonNode? kokNode;
        // Unparseable text gets -32700 and a non-object such as an array gets -32600. Both carry a
        // null id because no id could be read.
        try { kokNode = System.Text.Json.Nodes.JsonNode.Parse(iletiJson); }
        catch (System.Text.Json.JsonException) { return Hata(null, -32700, "Geçersiz JSON."); }
        if (kokNode is not System.Text.Json.Nodes.JsonObject kok)
            return Hata(null, -32600, "Geçersiz istek.");

        // DeepClone detaches the id from the parsed tree, because a JsonNode can have only one
        // parent and the id is later attached to the reply object.
        var id = kok["id"]?.DeepClone();
        // A missing method becomes "", which falls through to the "unsupported" branch below.
        var method = kok["method"]?.GetValue<string>() ?? "";
        var @params = kok["params"];
        // A missing id and an explicit "id": null both count as a notification and produce no
        // reply.
        if (id is null) return null; // bildirim

        try
        {
            // Exceptions from any branch, including tool calls, become -32000 errors that carry
            // the original id and the exception message.
            return method switch
            {
                "initialize" => Sonuc(id, new System.Text.Json.Nodes.JsonObject
                {
                    ["protocolVersion"] = IstenenSurum(@params),
                    ["capabilities"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["tools"] = new System.Text.Json.Nodes.JsonObject { ["listChanged"] = false },
                    },
                    ["serverInfo"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["name"] = SunucuAdi,
                        ["version"] = _surum,
                    },
                    ["instructions"] =
                        "AHG Asistan: Türk avukatların UYAP dosyalarına, evraklarına, duruşmalarına ve " +
                        "yerel içtihat/mevzuat korpusuna erişim. UYAP araçları için AHG Asistan " +
                        "uygulaması açık ve UYAP'a bağlı olmalıdır; dosya/evrak kimlikleri oturuma " +
                        "bağlıdır, saklamayın. Hiçbir araç UYAP'a yazmaz.",
                }),
                "ping" => Sonuc(id, new System.Text.Json.Nodes.JsonObject()),
                "tools/list" => Sonuc(id, new System.Text.Json.Nodes.JsonObject
                {
                    ["tools"] = new System.Text.Json.Nodes.JsonArray(_araclar.Select(a =>
                        (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                        {
                            ["name"] = a.Ad,
                            ["description"] = a.Aciklama,
                            ["inputSchema"] = System.Text.Json.Nodes.JsonNode.Parse(a.GirdiSemasiJson)!,
                        }).ToArray()),
                }),
                "tools/call" => await AracCagirAsync(id, @params, ct),
                _ => Hata(id, -32601, "Yöntem desteklenmiyor: " + method),
            };
        }
        catch (OperationCanceledException) { return Hata(id, -32000, "İstek iptal edildi."); }
        catch (Exception hata) { return Hata(id, -32000, hata.Message); }
    }

    /// <summary>
    /// A request for "2024-11-05" returns "2024-11-05". A missing or empty value returns
    /// ProtokolSurumu.
    /// </summary>
    private static string IstenenSurum(System.Text.Json.Nodes.JsonNode? p)
    {
        // İstemcinin istediği sürüm aynen döner; istek sürüm belirtmiyorsa kendi sürümümüz geçerlidir.
        var istenen = p?["protocolVersion"]?.GetValue<string>();
        return !string.IsNullOrEmpty(istenen) ? istenen : ProtokolSurumu;
    }

    private async Task<string> AracCagirAsync(System.Text.Json.Nodes.JsonNode? id,
        System.Text.Json.Nodes.JsonNode? p, CancellationToken ct)
    {
        // An unknown or missing tool name is rejected with -32602 before the executor is reached.
        var ad = p?["name"]?.GetValue<string>() ?? "";
        if (_araclar.All(a => a.Ad != ad))
            return Hata(id, -32602, "Bilinmeyen araç: " + ad);
        // Missing arguments become an empty object, so the executor always receives an element.
        var girdi = p?["arguments"]?.ToJsonString() ?? "{}";
        // The document is disposed when this method returns, so the executor may use RootElement
        // only while its call is running.
        using var girdiDoc = JsonDocument.Parse(girdi);
        // Tool failures come back as isError true inside a normal result, not as a JSON-RPC error.
        var (metin, hata) = await _yurutucu.CalistirAsync(ad, girdiDoc.RootElement, ct);
        return Sonuc(id, new System.Text.Json.Nodes.JsonObject
        {
            ["content"] = new System.Text.Json.Nodes.JsonArray(
                new System.Text.Json.Nodes.JsonObject { ["type"] = "text", ["text"] = metin }),
            ["isError"] = hata,
        });
    }

    private static string Sonuc(System.Text.Json.Nodes.JsonNode id, System.Text.Json.Nodes.JsonNode sonuc)
        => new System.Text.Json.Nodes.JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id.DeepClone(),
            ["result"] = sonuc,
        }.ToJsonString();

    public static string Hata(System.Text.Json.Nodes.JsonNode? id, int kod, string mesaj)
        => new System.Text.Json.Nodes.JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new System.Text.Json.Nodes.JsonObject { ["code"] = kod, ["message"] = mesaj },
        }.ToJsonString();
}

/// <summary>
/// Standalone AhgKopru'nun stdio kabuğu: MCP iletilerini okuyup (gerçek uygulama çalışıyorsa
/// onun köprüsüne yönlendirir) cevapları yazar; uygulama kapalıysa "kapalı" hatası döner.
/// </summary>
public static class StdioKoprusu
{
    /// <summary>
    /// Reads one JSON-RPC message per line from stdin. It returns 0 at end of input or when
    /// cancellation is requested.
    /// </summary>
    public static async Task<int> CalistirAsync(string surum, CancellationToken ct = default)
    {
        var yurutucu = new UzakYurutucu();
        var isleyici = new McpIsleyici(yurutucu, KopruAraclari.Katalog, surum);
        // Both streams use UTF-8 without a BOM, so the first output line starts directly with
        // JSON.
        var girdi = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // AutoFlush pushes each reply to the client as soon as it is written.
        var cikti = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        { AutoFlush = true, NewLine = "\n" };
        // Requests run concurrently, and this semaphore keeps reply lines from interleaving.
        // Replies can leave in a different order than the requests arrived, so clients match them
        // by id.
        var kilit = new SemaphoreSlim(1, 1);
        while (!ct.IsCancellationRequested)
        {
            var satir = await girdi.ReadLineAsync(ct);
            if (satir is null) return 0;
            if (string.IsNullOrWhiteSpace(satir)) continue;
            // Araçlar uzun sürebilir (yargı taraması): istekler eşzamanlı işlenir.
            _ = Task.Run(async () =>
            {
                string? cevap;
                try { cevap = await isleyici.IsleAsync(satir, ct); }
                catch (Exception hata) { cevap = McpIsleyici.Hata(null, -32000, hata.Message); }
                if (cevap is null) return;
                await kilit.WaitAsync(ct);
                try { await cikti.WriteLineAsync(cevap); }
                finally { kilit.Release(); }
            }, ct);
        }
        return 0;
    }

    /// <summary>
    /// Standalone köprünün <see cref="IAracYurutucu"/>'su: aracı çalışan AHG Asistan'daki
    /// gömülü köprüye aktarır, cevabı olduğu gibi döndürür. Uygulama kapalıysa "önce açın"
    /// mesajı döner.
    /// </summary>
    private sealed class UzakYurutucu : IAracYurutucu
    {
        private const string KapaliMesaji =
            "AHG Asistan uygulaması açık değil. Kullanıcıdan AHG Asistan'ı açmasını (ve UYAP " +
            "araçları için 'UYAP'a Bağlan' ile giriş yapmasını) isteyin; sonra aracı yeniden çağırın.";
        /// <summary>
        /// One client is shared across calls. A timeout throws TaskCanceledException, which
        /// IsleAsync reports as "İstek iptal edildi".
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

        public async Task<(string, bool)> CalistirAsync(string ad, JsonElement girdi, CancellationToken ct)
        {
            // The card is read fresh on every call, so a restarted app's new port and token are
            // picked up.
            var kart = KopruKarti.Oku();
            // Ölü kart (uygulama kilitsiz çökmüşse) "açık" sanılmaz: bağlantı hatası zaten
            // aşağıda aynı mesajı üretiyor.
            if (kart is null) return (KapaliMesaji, true);
            // Each HTTP POST carries exactly one tools/call, so the fixed id 1 is enough to pair
            // the reply with its request.
            using var istek = new StringContent(JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id = 1,
                method = "tools/call",
                @params = new { name = ad, arguments = girdi },
            }), Encoding.UTF8, "application/json");

            istek.Headers.Add("X-AHG-Jeton", kart.Jeton);
            HttpResponseMessage cevap;
            // A card left behind by a crashed app points at a closed port, which ends up here and
            // yields the same closed message.
            try { cevap = await _http.PostAsync($"http://127.0.0.1:{kart.Port}/mcp", istek, ct); }
            catch (HttpRequestException) { return (KapaliMesaji, true); }
            using var cevapKapsami = cevap;
            var metin = await cevap.Content.ReadAsStringAsync(ct);
            // Non-success statuses such as 401 for a stale token are passed back as error text
            // that includes the status code.
            if (!cevap.IsSuccessStatusCode) return ($"AHG Asistan köprüsü {(int)cevap.StatusCode} döndürdü: {metin}", true);
            // JSON-RPC cevabından metin ve hata durumu çıkarılır.
            try
            {
                using var doc = JsonDocument.Parse(metin);
                // A JSON-RPC error is passed back as its message text with the error flag set.
                if (doc.RootElement.TryGetProperty("error", out var hata))
                    return (hata.TryGetProperty("message", out var m) ? m.GetString() ?? "hata" : "hata", true);
                var sonuc = doc.RootElement.GetProperty("result");
                // The text parts are joined with newlines, and content items without a "text"
                // field are skipped.
                var icerik = string.Join("\n", sonuc.GetProperty("content").EnumerateArray()
                    .Where(c => c.TryGetProperty("text", out _))
                    .Select(c => c.GetProperty("text").GetString() ?? ""));
                // The flag is set only when isError is literally true. A missing or false value
                // means success.
                var hataDurumu = sonuc.TryGetProperty("isError", out var eh) && eh.ValueKind == JsonValueKind.True;
                return (icerik, hataDurumu);
            }
            catch (Exception hata) { return ("Köprü yanıtı çözümlenemedi: " + hata.Message, true); }
        }
    }
}
