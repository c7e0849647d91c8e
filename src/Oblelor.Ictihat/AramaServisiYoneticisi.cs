/*
 * Starts a local Python search service from the corpus folder's virtual environment, waits until
 * it answers, and stops it again. BaslatAsync first probes the service's "saglik" endpoint on the
 * loopback address. Only if that probe fails does it launch the script with the port and poll
 * until it is healthy, the process dies or 90 seconds pass. The launched process is held in
 * _surec, which restart and dispose use to stop it. YenidenBaslatAsync also kills other python
 * processes from a venv_semantik folder before starting again.
 */
using System.Diagnostics;
using System.IO;

namespace Oblelor.Ictihat;

/// <summary>
/// arama_servisi.py'yi kendi venv'i içinde başlatır, hazır olana kadar bekler, çıkarken durdurur.
/// </summary>
public sealed class AramaServisiYoneticisi : IAsyncDisposable
{
    /// <summary>
    /// Used both in Adres and in the --port argument, so the client and the child process agree on
    /// the port.
    /// </summary>
    private const int VarsayilanPort = 8765;
    private readonly string _korpusKlasoru;
    private readonly int _port;
    /// <summary>
    /// Stays null when an already-running service answered the probe, so DisposeAsync never stops a
    /// service this instance did not launch.
    /// </summary>
    private Process? _surec;

    public Uri Adres { get; }

    public AramaServisiYoneticisi(string korpusKlasoru, int port = VarsayilanPort)
    {
        _korpusKlasoru = korpusKlasoru;
        _port = port;
        Adres = new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Korpus klasörünü bulur: Documents altındaki varsayılan klasör yoksa null döner.
    /// </summary>
    public static string? VarsayilanKorpusKlasoru()
    {
        // Only this one location under the user profile is checked.
        var belgeler = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "turk-ictihat-korpusu");
        if (Directory.Exists(belgeler)) return belgeler;
        return null;
    }

    /// <summary>Servis zaten ayaktaysa onu kullanır; değilse başlatır ve hazır olmasını bekler.</summary>
    public async Task BaslatAsync(CancellationToken ct = default)
    {
        if (await AyaktaMiAsync(ct)) return;

        // Expects the Windows venv layout, with python.exe under Scripts.
        var python = Path.Combine(_korpusKlasoru, ".venv_semantik", "Scripts", "python.exe");
        var betik = Path.Combine(_korpusKlasoru, "arama_servisi.py");
        if (!File.Exists(python))
            throw new FileNotFoundException(
                "Arama servisinin Python ortamı bulunamadı: " + python +
                "\nturk-ictihat-korpusu klasöründe .venv_semantik kurulu olmalı.", python);
        if (!File.Exists(betik))
            throw new FileNotFoundException("Arama servisi betiği bulunamadı: " + betik, betik);

        // The script path is quoted so a corpus folder containing spaces stays a single argument.
        _surec = Process.Start(new ProcessStartInfo
        {
            FileName = python,
            Arguments = $"\"{betik}\" --port {_port}",
            WorkingDirectory = _korpusKlasoru,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Arama servisi süreci başlatılamadı.");

        await HazirOlmasiniBekleAsync(TimeSpan.FromSeconds(90), ct);
    }

    /// <summary>
    /// Servisi yeniden başlatır. Dikkat: servisi ayrı terminalde elle başlatmış biri varsa
    /// (Vektör İndeksleme Programı böyle yapar), bu süreçleri de öldürür.
    /// </summary>
    public async Task YenidenBaslatAsync(CancellationToken ct = default)
    {
        try
        {
            // Kill can throw if the process exits between the check and the call; that exception
            // is ignored.
            if (_surec is { HasExited: false }) _surec.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
        _surec?.Dispose();
        _surec = null;
        DisaridakiOrnekleriKapat();
        // Gives the killed processes time to exit; if an old instance still answered the health
        // probe, BaslatAsync would return without starting a new one.
        await Task.Delay(1500, ct);
        await BaslatAsync(ct);
    }

    private static void DisaridakiOrnekleriKapat()
    {
        foreach (var p in Process.GetProcessesByName("python"))
        {
            try
            {
                // MainModule can throw for processes this user cannot inspect; those are skipped.
                // Any python whose path contains "venv_semantik" matches, in any letter case.
                if (p.MainModule?.FileName?.Contains("venv_semantik", StringComparison.OrdinalIgnoreCase) == true)
                    p.Kill(entireProcessTree: true);
            }
            catch (Exception) { }
            finally { p.Dispose(); }
        }
    }

    private async Task<bool> AyaktaMiAsync(CancellationToken ct)
    {
        try
        {
            // The 2-second timeout makes a hung service count as not ready rather than blocking
            // the caller.
            using var istemci = new HttpClient { BaseAddress = Adres, Timeout = TimeSpan.FromSeconds(2) };
            using var yanit = await istemci.GetAsync("saglik", ct);
            return yanit.IsSuccessStatusCode;
        }
        catch
        {
            // Every exception, including cancellation, is reported as "not up".
            return false;
        }
    }

    private async Task HazirOlmasiniBekleAsync(TimeSpan zamanAsimi, CancellationToken ct)
    {
        // Each pass checks for process exit before probing, so a script that crashes fails at once
        // with its exit code instead of waiting out the deadline.
        var bitis = DateTimeOffset.UtcNow + zamanAsimi;
        while (DateTimeOffset.UtcNow < bitis)
        {
            if (_surec is { HasExited: true })
                throw new InvalidOperationException(
                    $"Arama servisi beklenmedik şekilde kapandı (çıkış kodu {_surec.ExitCode}).");
            if (await AyaktaMiAsync(ct)) return;
            await Task.Delay(500, ct);
        }
        // The process is left running here; DisposeAsync still stops it later.
        throw new TimeoutException($"Arama servisi {zamanAsimi.TotalSeconds:0} saniyede hazır olmadı.");
    }

    /// <summary>Servise bağlanan istemci; çağıran sahiplenir.</summary>
    public HttpClient IstemciOlustur() =>
        new() { BaseAddress = Adres, Timeout = TimeSpan.FromMinutes(3) };

    public async ValueTask DisposeAsync()
    {
        if (_surec is { HasExited: false } surec)
        {
            try
            {
                surec.Kill(entireProcessTree: true);
                // Waits without a token so disposal finishes only once the tree has exited.
                await surec.WaitForExitAsync();
            }
            catch (InvalidOperationException) { }
        }
        _surec?.Dispose();
        _surec = null;
    }
}
