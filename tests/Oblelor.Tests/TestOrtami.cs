using System.Runtime.CompilerServices;

namespace Oblelor.Tests;

/// <summary>Testlerin veri klasörü (UrunKimligi.VeriKlasoru) kullanıcınınkine değil, geçici bir klasöre düşsün.</summary>
internal static class TestOrtami
{
    /// <summary>
    /// The process id keeps concurrent test processes from sharing one folder.
    /// </summary>
    public static readonly string Kok = Path.Combine(Path.GetTempPath(), "ahg-test-" + Environment.ProcessId);

    /// <summary>UYAP portalı yer tutucusunun portu; UyapEndpoints.TabanAdres ilk okunmadan ayarlanır.</summary>
    public static readonly int UyapPortu = CoreTestleri.BosPort();

    /// <summary>
    /// Runs before any test in the assembly, so the variables below are set before UYAP or
    /// data-folder code first reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void Kur()
    {
        // The folders must exist before the variables point at them.
        Directory.CreateDirectory(Path.Combine(Kok, "veri")); // klasör yoksa GetFolderPath boş döner
        Directory.CreateDirectory(Path.Combine(Kok, "ev"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Kok, "veri"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Kok, "ev"));
        Environment.SetEnvironmentVariable("AHG_UYAP_ADRESI", $"http://127.0.0.1:{UyapPortu}/");
    }

    public static string GeciciKlasor()
    {
        // Only 8 hex characters of a GUID are used. CreateDirectory does not fail on an existing
        // folder, so a collision would silently share a folder.
        var yol = Path.Combine(Kok, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(yol);
        return yol;
    }
}
