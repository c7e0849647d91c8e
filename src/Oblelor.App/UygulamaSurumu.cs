/*
 * Reads the assembly's informational version, falling back to its assembly version and then "0".
 * Anything after '+' is cut, so "1.4.0+abc" becomes "1.4.0".
 */
using System.Reflection;

namespace Oblelor.App;

/// <summary>Programın sürüm metni (derlemenin bilgi sürümü).</summary>
public static class UygulamaSurumu
{
    public static string Metin { get; } =
        (typeof(UygulamaSurumu).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(UygulamaSurumu).Assembly.GetName().Version?.ToString() ?? "0").Split('+')[0];
}
