/*
 * Starts and stops the local Python server scripts under stubs and sets up the UYAP portal test
 * environment. YerTutucu launches a script on a given port and blocks until the port accepts TCP
 * connections. UyapPortali runs the card setup script, copies its exported variables into the
 * process, then starts the portal and e-signature scripts. It also logs in through the portal's
 * three-step chain. The UYAP collection shares one UyapPortali across its tests and disposes it
 * once at the end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Oblelor.Uyap;

namespace Oblelor.Tests;

/// <summary>stubs/ altındaki bir Python yer tutucusunu boş bir yerel portta başlatır, testten sonra durdurur.</summary>
internal sealed class YerTutucu : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the folder holding AHGAsistan.sln. Script
    /// and data paths are resolved against it.
    /// </summary>
    public static string DepoKoku { get; } = Kok();

    private readonly Process _surec;

    public int Port { get; }
    public string Adres => $"http://127.0.0.1:{Port}/";

    public YerTutucu(string betik, int port, params string[] argumanlar)
    {
        Port = port;
        var bilgi = new ProcessStartInfo(Path.Combine(DepoKoku, "stubs", betik));
        foreach (var a in new[] { "--port", port.ToString() }.Concat(argumanlar))
            bilgi.ArgumentList.Add(a);
        _surec = Process.Start(bilgi)!;
        // Polls the port up to 100 times with 100 ms pauses, about ten seconds, and returns on the
        // first successful connection.
        for (var i = 0; i < 100; i++)
        {
            try { using var tcp = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException(betik + " başlamadı.");
    }

    public static int BosPort() => CoreTestleri.BosPort();

    public static string Veri(string ad) => Path.Combine(DepoKoku, "tests", "Oblelor.Tests", "Veri", ad);

    public void Dispose()
    {
        // Kill throws InvalidOperationException when there is no running process to stop. That
        // case is ignored so disposal still releases the handle.
        try { _surec.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _surec.Dispose();
    }

    private static string Kok()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "AHGAsistan.sln"))) d = d.Parent!;
        return d.FullName;
    }
}

/// <summary>UYAP portalı yer tutucusu: testlerin hepsi aynı portala (AHG_UYAP_ADRESI) sırayla bağlanır.</summary>
public sealed class UyapPortali : IDisposable
{
    public const string KartPini = "123456";

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string ad, string deger, int ustuneYaz);

    /// <summary>
    /// The portal listens on the shared test port and serves data from uyap.json.
    /// </summary>
    private readonly YerTutucu _portal = new("uyap_portali.py", TestOrtami.UyapPortu, "--veri", YerTutucu.Veri("uyap.json"));
    private readonly YerTutucu _eimza;

    /// <summary>Portalın yanında softhsm2 kartını (stubs/kart_kur.sh) ve e-imza uygulaması yer tutucusunu kurar.</summary>
    public UyapPortali()
    {
        var kart = Path.Combine(TestOrtami.Kok, "kart");
        var kur = Process.Start(new ProcessStartInfo("bash", [Path.Combine(YerTutucu.DepoKoku, "stubs", "kart_kur.sh"), kart]) { RedirectStandardOutput = true })!;
        foreach (var satir in kur.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each line has the form export NAME=VALUE. The name is the text after "export " up to
            // the first '=', and the value is everything after it, so "export A=b=c" gives A and
            // b=c.
            var (ad, deger) = (satir["export ".Length..].Split('=', 2)[0], satir.Split('=', 2)[1]);
            Environment.SetEnvironmentVariable(ad, deger);
            setenv(ad, deger, 1); // softhsm2 ayarını yerel kütüphane de görsün
        }
        // Standard output is read to the end before waiting, so a full output pipe cannot block
        // the script.
        kur.WaitForExit();
        // The e-signature script uses a fixed port rather than a free one.
        _eimza = new YerTutucu("eimza_uygulamasi.py", 5975, "--kart", kart);
    }

    /// <summary>Giriş zincirini (/, web1.uyap, login.uyap) geçici bir sertifikayla imzalanmış giriş metniyle yürütür.</summary>
    public async Task<IUyapCerezSaglayici> GirisYapAsync()
    {
        var kap = new CookieContainer();
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = kap }) { BaseAddress = new Uri(UyapEndpoints.TabanAdres) };
        (await http.GetAsync("/")).EnsureSuccessStatusCode();
        using var rsa = RSA.Create(2048);
        using var sertifika = new CertificateRequest("CN=Deneme Avukat", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The login text is signed as detached CMS with a self-signed certificate valid from one
        // day before to one day after now. The signature is sent in base64 with txId=1.
        var cms = new SignedCms(new ContentInfo(Convert.FromBase64String(GirisMetni)), detached: true);
        cms.ComputeSignature(new CmsSigner(sertifika));
        var dogrulama = await http.GetStringAsync("web1.uyap?signature=" + Uri.EscapeDataString(Convert.ToBase64String(cms.Encode())) + "&txId=1");
        Assert.Contains("true", dogrulama);
        (await http.PostAsync("login.uyap", new StringContent("{}"))).EnsureSuccessStatusCode();
        // The cookies collected across the three requests become the session for
        // UyapHttpIstemcisi.
        return new Cerezler(kap.GetCookies(new Uri(UyapEndpoints.TabanAdres)).Select(c => (c.Name, c.Value)).ToList());
    }

    private const string GirisMetni = "QWRhbGV0IEJha2FubMSxxJ/EsSBCaWxnaSDEsMWfbGVtIEdlbmVsIE3DvGTDvHJsw7zEn8O8IHRhcmFmxLFuZGFuIGdlbGnFn3RpcmlsZW4gdXlndWxhbWF5YSBlLWltemEgZ2lyacWfIHlhcG1hayBpc3RpeW9ydW0u";

    public void Dispose()
    {
        _portal.Dispose();
        _eimza.Dispose();
    }
}

internal sealed class Cerezler(IEnumerable<(string Ad, string Deger)> cerezler) : IUyapCerezSaglayici
{
    public Task<IEnumerable<(string Ad, string Deger)>> CerezleriGetirAsync(CancellationToken ct) => Task.FromResult(cerezler);
}

/// <summary>
/// xUnit creates UyapPortali once for every class in the "UYAP" collection, runs those classes one
/// after another, and disposes it after the last.
/// </summary>
[CollectionDefinition("UYAP")]
public sealed class UyapKoleksiyonu : ICollectionFixture<UyapPortali>;
