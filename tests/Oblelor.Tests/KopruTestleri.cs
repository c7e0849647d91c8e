/*
 * Tests the bridge that exposes the app's tools over JSON-RPC in several ways. It is reached
 * through an embedded HTTP server guarded by a token header, through the message handler called
 * directly, and through a stdin/stdout relay that forwards tool calls to whichever server the card
 * file names. The last test covers registering the bridge in AI apps' config files. DenemeBaglami
 * feeds the tools cookies and a search service from fixtures instead of a live session. All tests
 * share the card file path and the temporary home folder prepared by TestOrtami, and the stdio
 * test rewires descriptors 0 and 1 through libc, so it needs a Unix-like runtime.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
using Oblelor.Ictihat;
using Oblelor.Kopru;
using Oblelor.Uyap;

namespace Oblelor.Tests;

/// <summary>Köprünün uygulamadaki bağlamı yerine: UYAP çerezleri ve içtihat servisi yer tutuculardan.</summary>
internal sealed class DenemeBaglami(IUyapCerezSaglayici? cerezler, IIctihatServisi ictihat) : IKopruBaglami
{
    /// <summary>
    /// Returns the cookie provider given to the constructor; passing null makes every portal tool
    /// behave as if no session exists, which the disconnected half of the tools test relies on.
    /// </summary>
    public Task<IUyapCerezSaglayici?> UyapCerezleriAsync(CancellationToken ct) => Task.FromResult(cerezler);
    /// <summary>
    /// A user name is reported only when cookies are present, so the connected status text can be
    /// asserted word for word.
    /// </summary>
    public string? UyapKullanicisi => cerezler is null ? null : "AYŞE YILMAZ";
    public Task<IIctihatServisi> IctihatAsync(CancellationToken ct) => Task.FromResult(ictihat);
    /// <summary>
    /// Initialised once per context instance, so each context gets its own new folder under the
    /// test root and downloads from different tests do not collide.
    /// </summary>
    public string EvrakKlasoru { get; } = TestOrtami.GeciciKlasor();
}

/// <summary>
/// Sharing the UYAP collection with the query tests makes xUnit run them one after another rather
/// than in parallel; the portal comes from that collection, while AramaServisi comes from
/// IClassFixture.
/// </summary>
[Collection("UYAP")]
public class KopruTestleri(UyapPortali portal, AramaServisi arama) : IClassFixture<AramaServisi>
{
    /// <summary>
    /// Wraps a call in a tools/call request with a fixed id, runs it in-process without HTTP, and
    /// keeps only the result node; tool failures still arrive under result with isError set, which
    /// later assertions read.
    /// </summary>
    private static async Task<JsonNode> Cagir(McpIsleyici isleyici, string arac, object girdi) =>
        JsonNode.Parse((await isleyici.IsleAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 7, method = "tools/call", @params = new { name = arac, arguments = girdi } })))!)!["result"]!;

    /// <summary>
    /// Reads the text of the first content item, where these tests expect each tool's message.
    /// </summary>
    private static string Metin(JsonNode sonuc) => (string)sonuc["content"]![0]!["text"]!;

    [Fact]
    public async Task Gomulu_sunucu_karti_yazar_jetonu_ister_ve_mcp_iletilerini_yanitlar()
    {
        // Holds the port first so the test can check the server does not depend on it; if
        // something else already holds it, Start throws and that is ignored because the port is
        // busy either way.
        using var dolu = new TcpListener(IPAddress.Loopback, 47831);
        try { dolu.Start(); } catch (SocketException) { /* port zaten doluysa da olur */ }
        // A null cookie provider is enough here because this test covers transport and protocol
        // methods, not portal tools.
        using var sunucu = new KopruSunucusu(new KopruAraclari(new DenemeBaglami(null, arama.Ictihat)), "1.2.3");
        sunucu.Baslat();
        Assert.NotEqual(47831, sunucu.Port);
        // Starting must write a card with the port, token and process id; reading it back has to
        // give an equal record, and the stdio test finds the server through this card.
        Assert.Equal(new KopruKarti(sunucu.Port, sunucu.Jeton, Environment.ProcessId), KopruKarti.Oku());

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{sunucu.Port}/") };
        // The health endpoint is called without the token header and must still answer.
        Assert.Contains("hazir", await http.GetStringAsync("saglik"));
        async Task<(HttpStatusCode Kod, string Govde)> Gonder(string ileti, string? jeton)
        {
            using var istek = new HttpRequestMessage(HttpMethod.Post, "mcp") { Content = new StringContent(ileti, Encoding.UTF8, "application/json") };
            // The token travels in a custom header; leaving it out is how the unauthorized case
            // below is produced.
            if (jeton is not null) istek.Headers.Add("X-AHG-Jeton", jeton);
            using var yanit = await http.SendAsync(istek);
            return (yanit.StatusCode, await yanit.Content.ReadAsStringAsync());
        }
        // Without the token even ping is refused with 401 rather than getting a JSON-RPC reply.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Gonder("""{"jsonrpc":"2.0","id":1,"method":"ping"}""", null)).Kod);
        // The server must echo the protocol version the client sent and report the version string
        // given to its constructor.
        var (kod, govde) = await Gonder("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""", sunucu.Jeton);
        Assert.Equal(HttpStatusCode.OK, kod);
        var baslat = JsonNode.Parse(govde)!["result"]!;
        Assert.Equal(("2025-03-26", "ahg-asistan", "1.2.3"), ((string)baslat["protocolVersion"]!, (string)baslat["serverInfo"]!["name"]!, (string)baslat["serverInfo"]!["version"]!));
        Assert.Equal("{}", JsonNode.Parse((await Gonder("""{"jsonrpc":"2.0","id":2,"method":"ping"}""", sunucu.Jeton)).Govde)!["result"]!.ToJsonString());
        var araclar = JsonNode.Parse((await Gonder("""{"jsonrpc":"2.0","id":3,"method":"tools/list"}""", sunucu.Jeton)).Govde)!["result"]!["tools"]!.AsArray();
        // The catalog size of 15 is also asserted in the stdio test, so changing the catalog means
        // updating both.
        Assert.Equal(15, araclar.Count);
        Assert.Equal("object", (string)araclar[0]!["inputSchema"]!["type"]!);
        // A notification carries no id, so no JSON-RPC reply is due and the server answers 202
        // Accepted.
        Assert.Equal(HttpStatusCode.Accepted, (await Gonder("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", sunucu.Jeton)).Kod);
        // Standard JSON-RPC codes: -32601 for an unknown method, -32602 for tools/call naming an
        // unknown tool, and -32700 for a body that is not JSON.
        Assert.Equal(-32601, (int)JsonNode.Parse((await Gonder("""{"jsonrpc":"2.0","id":4,"method":"yok"}""", sunucu.Jeton)).Govde)!["error"]!["code"]!);
        Assert.Equal(-32602, (int)JsonNode.Parse((await Gonder("""{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"yok"}}""", sunucu.Jeton)).Govde)!["error"]!["code"]!);
        Assert.Equal(-32700, (int)JsonNode.Parse((await Gonder("{bozuk", sunucu.Jeton)).Govde)!["error"]!["code"]!);

        // Disposed before the using scope ends so that the card's removal can be checked inside
        // the test.
        sunucu.Dispose();
        Assert.Null(KopruKarti.Oku());
    }

    [Fact]
    public async Task Araclar_tools_call_ile_yer_tutuculara_karsi_calisir()
    {
        // Logs into the portal placeholder for real cookies and drives McpIsleyici directly with
        // the shared catalog, skipping HTTP.
        var isleyici = new McpIsleyici(new KopruAraclari(new DenemeBaglami(await portal.GirisYapAsync(), arama.Ictihat)), KopruAraclari.Katalog, "1.0");
        Assert.Equal("UYAP'a bağlı. Kullanıcı: AYŞE YILMAZ.", Metin(await Cagir(isleyici, "uyap_durumu", new { })));
        // The unit code 1101 and court id 1001 seen in these results are the values the following
        // calls pass back in.
        Assert.Contains("tablo=1101  İcra Dairesi", Metin(await Cagir(isleyici, "yargi_birimleri", new { yargi_turu = 2 })));
        Assert.Contains("birim_id=1001  İSTANBUL 5. İCRA DAİRESİ", Metin(await Cagir(isleyici, "mahkemeler", new { yargi_turu = 2, yargi_birimi = "1101", ad_suzgeci = "istanbul" })));
        // Given a file number, the search returns a key=value detail block for one file; given a
        // page instead, it returns one-line rows, as the next assertion shows.
        Assert.Contains("dosya_id=D1\ndosya_no=2024/15\nevrak_sayisi=4", Metin(await Cagir(isleyici, "dosya_ara", new { yargi_birimi = "1101", birim_id = "1001", dosya_no = "2024/15" })));
        Assert.Contains("dosya_id=D2  2024/16  İSTANBUL 5. İCRA DAİRESİ  İlamsız Takip  Açık  Veli Gıda", Metin(await Cagir(isleyici, "dosya_ara", new { yargi_birimi = "1101", birim_id = "1001", sayfa = 1 })));
        Assert.Contains("evrak_id=E13", Metin(await Cagir(isleyici, "dosya_evraklari", new { dosya_id = "D1" })));
        // Both reads start before either is awaited, so two document reads run concurrently
        // through one handler.
        var ilk = Cagir(isleyici, "evrak_oku", new { dosya_id = "D1", evrak_id = "E11" });
        var ikinci = Cagir(isleyici, "evrak_oku", new { dosya_id = "D1", evrak_id = "E13" });
        Assert.Contains("ÖDEME EMRİ", Metin(await ilk));
        Assert.Contains("Tebligat mazbatası", Metin(await ikinci));
        Assert.Contains("2025/88", Metin(await Cagir(isleyici, "durusmalar", new { baslangic = "2026-12-10", bitis = "2026-12-31" })));
        // The debtor name is given as a lowercase fragment and still selects the debtor; the plate
        // comes back masked.
        var egm = Metin(await Cagir(isleyici, "borclu_sorgusu", new { dosya_id = "D1", tur = "egm", borclu_adi = "ali" }));
        Assert.Contains("## Ali Veli (22222222220) — EGM Araç", egm);
        Assert.Contains("34 A** 12", egm);
        Assert.Contains("KÜNYE: Yargıtay 3. Hukuk Dairesi", Metin(await Cagir(isleyici, "ictihat_ara", new { sorgu = "tahliye taahhüdü" })));
        Assert.Contains("TBK m. 352", Metin(await Cagir(isleyici, "karar_getir", new { kaynak = "yargitay", esas_no = "2021/1234", karar_no = "2022/567" })));
        Assert.Contains("dosya_yolu=mevzuat/6098.txt", Metin(await Cagir(isleyici, "mevzuat_ara", new { sorgu = "6098" })));
        Assert.Contains("MADDE 299", Metin(await Cagir(isleyici, "mevzuat_getir", new { dosya_yolu = "mevzuat/6098.txt", madde = "299" })));
        // A non-numeric law number is reported as a tool error inside result, not as a JSON-RPC
        // error.
        var guncel = await Cagir(isleyici, "mevzuat_guncel", new { kanun_no = "abc" });
        Assert.True((bool)guncel["isError"]!);
        // Missing or invalid arguments produce text starting with HATA rather than an exception.
        Assert.StartsWith("HATA: 'sorgu' boş olamaz.", Metin(await Cagir(isleyici, "web_ara", new { })));
        Assert.StartsWith("HATA: 'adres'", Metin(await Cagir(isleyici, "web_getir", new { adres = "dosya" })));

        // Same catalog without a cookie provider: status reports disconnected, and portal tools
        // return isError with a disconnected message.
        var bagsiz = new McpIsleyici(new KopruAraclari(new DenemeBaglami(null, arama.Ictihat)), KopruAraclari.Katalog, "1.0");
        Assert.StartsWith("UYAP'a bağlı değil.", Metin(await Cagir(bagsiz, "uyap_durumu", new { })));
        var bagli = await Cagir(bagsiz, "dosya_evraklari", new { dosya_id = "D1" });
        Assert.True((bool)bagli["isError"]!);
        Assert.Contains("UYAP'a bağlı değil", Metin(bagli));
    }

    /// <summary>
    /// The bridge talks over the process's standard descriptors, so the test points 0 and 1 at
    /// pipes with these libc calls; the names resolve only on Unix-like systems.
    /// </summary>
    [DllImport("libc", SetLastError = true)] private static extern int pipe(int[] uclar);
    [DllImport("libc", SetLastError = true)] private static extern int dup(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int dup2(int eski, int yeni);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);

    [Fact]
    public async Task Stdio_koprusu_listeyi_kendisi_verir_cagriyi_karttaki_sunucuya_aktarir()
    {
        // StdioKoprusu süreç standart girdi/çıktısıyla konuşur: açılışta bu uçları borulara bağla, hemen geri al.
        int[] girdi = new int[2], cikti = new int[2];
        // pipe fills index 0 with the read end and index 1 with the write end; the bridge will
        // read girdi[0] as stdin and write cikti[1] as stdout.
        Assert.Equal(0, pipe(girdi));
        Assert.Equal(0, pipe(cikti));
        // Copies of the real stdin and stdout, kept so they can be put back right after the bridge
        // starts.
        int eskiGirdi = dup(0), eskiCikti = dup(1);
        dup2(girdi[0], 0);
        dup2(cikti[1], 1);
        // Not awaited; the immediate restore below only works if CalistirAsync has taken hold of
        // the standard streams before it returns its task.
        var kopru = StdioKoprusu.CalistirAsync("9.9");
        dup2(eskiGirdi, 0);
        dup2(eskiCikti, 1);
        // After this only girdi[1], for writing requests, and cikti[0], for reading replies, stay
        // open on the test's side.
        foreach (var fd in new[] { eskiGirdi, eskiCikti, girdi[0], cikti[1] }) close(fd);
        // Owning handles make disposal of the writer and reader close the pipe ends; AutoFlush and
        // a bare newline send each request as one complete line at once.
        using var yaz = new StreamWriter(new FileStream(new SafeFileHandle(girdi[1], true), FileAccess.Write)) { AutoFlush = true, NewLine = "\n" };
        using var oku = new StreamReader(new FileStream(new SafeFileHandle(cikti[0], true), FileAccess.Read));
        async Task<JsonNode> Sor(string ileti)
        {
            await yaz.WriteLineAsync(ileti);
            // Each request expects exactly one reply line; the 20-second limit turns a hang into a
            // failure instead of a stuck run.
            return JsonNode.Parse((await oku.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)))!)!;
        }

        Assert.Equal("9.9", (string)(await Sor("""{"jsonrpc":"2.0","id":1,"method":"initialize"}"""))["result"]!["serverInfo"]!["version"]!);
        Assert.Equal(15, (await Sor("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}"""))["result"]!["tools"]!.AsArray().Count);
        // With the card file deleted there is no server to forward to, so the call comes back as a
        // tool error saying the app is not open.
        File.Delete(KopruKarti.Yol);
        var kapali = (await Sor("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"uyap_durumu","arguments":{}}}"""))["result"]!;
        Assert.True((bool)kapali["isError"]!);
        Assert.StartsWith("AHG Asistan uygulaması açık değil.", Metin(kapali));

        // The bridge was started before this card existed, so forwarding works only because it
        // finds the card when the call arrives.
        using var sunucu = new KopruSunucusu(new KopruAraclari(new DenemeBaglami(null, arama.Ictihat)), "1.0");
        sunucu.Baslat();
        var aktarilan = (await Sor("""{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"mevzuat_ara","arguments":{"sorgu":"6098"}}}"""))["result"]!;
        Assert.False((bool)aktarilan["isError"]!);
        Assert.Contains("dosya_yolu=mevzuat/6098.txt", Metin(aktarilan));
        // Closing the input pipe ends the bridge's read loop, and it must then finish with exit
        // code 0.
        yaz.Close();
        Assert.Equal(0, await kopru.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public void Yapay_zeka_uygulamalarina_kayit_yazilir_yedeklenir_ve_kaldirilir()
    {
        // HOME was redirected under the test root at module start, so the profile path points
        // there and no real config file is touched.
        var ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.StartsWith(TestOrtami.Kok, ev);
        Directory.CreateDirectory(Path.Combine(ev, ".codex"));
        // Seeds an existing JSON config with a server under the key savunma, an unrelated server
        // and a top-level setting, to check what Bagla keeps, drops and backs up.
        File.WriteAllText(Path.Combine(ev, ".claude.json"), """{"mcpServers":{"savunma":{"command":"eski"},"baska":{"command":"x"}},"tema":"koyu"}""");
        // A one-line TOML config that must read back unchanged after the entry is removed.
        File.WriteAllText(Path.Combine(ev, ".codex", "config.toml"), "model = \"gpt-5\"\n");

        var uygulamalar = YapayzekaUygulamalari.Bul().ToDictionary(u => u.Anahtar);
        Assert.True(uygulamalar["claude-code"].Bulundu && uygulamalar["codex"].Bulundu);
        // An app entry without one-click support is refused by Bagla with
        // InvalidOperationException.
        Assert.False(uygulamalar["chatgpt"].TekTikla);
        Assert.Throws<InvalidOperationException>(() => YapayzekaUygulamalari.Bagla(uygulamalar["chatgpt"]));

        // Bagla returns the path of the file it wrote; the new entry runs the app's command with
        // --mcp over stdio.
        var yol = YapayzekaUygulamalari.Bagla(uygulamalar["claude-code"]);
        var yazilan = JsonNode.Parse(File.ReadAllText(yol))!;
        Assert.Equal(("stdio", YapayzekaUygulamalari.Komut, "--mcp"), ((string)yazilan["mcpServers"]!["ahg-asistan"]!["type"]!,
            (string)yazilan["mcpServers"]!["ahg-asistan"]!["command"]!, (string)yazilan["mcpServers"]!["ahg-asistan"]!["args"]![0]!));
        // The savunma entry is gone from the live file but kept in a .savunma-yedek backup beside
        // it, while the top-level setting survives.
        Assert.Null(yazilan["mcpServers"]!["savunma"]);
        Assert.Equal("koyu", (string)yazilan["tema"]!);
        Assert.Contains("savunma", File.ReadAllText(yol + ".savunma-yedek"));
        YapayzekaUygulamalari.Bagla(uygulamalar["codex"]);
        var yeniden = YapayzekaUygulamalari.Bul().ToDictionary(u => u.Anahtar);
        Assert.True(yeniden["claude-code"].Bagli && yeniden["codex"].Bagli);
        // For the TOML-configured app, the entry is written as an [mcp_servers.ahg-asistan] table.
        Assert.Contains("[mcp_servers.ahg-asistan]", File.ReadAllText(Path.Combine(ev, ".codex", "config.toml")));

        // Removal works on freshly scanned entries; afterwards the JSON entry is gone and the TOML
        // file is back to its exact seeded text.
        YapayzekaUygulamalari.Kaldir(yeniden["claude-code"]);
        YapayzekaUygulamalari.Kaldir(yeniden["codex"]);
        Assert.Null(JsonNode.Parse(File.ReadAllText(yol))!["mcpServers"]!["ahg-asistan"]);
        Assert.Equal("model = \"gpt-5\"\n", File.ReadAllText(Path.Combine(ev, ".codex", "config.toml")));
        Assert.False(YapayzekaUygulamalari.Bul().Single(u => u.Anahtar == "claude-code").Bagli);
        // ElleJson produces the snippet for manual setup, which must carry the --mcp argument.
        Assert.Contains("\"--mcp\"", YapayzekaUygulamalari.ElleJson());
    }
}
