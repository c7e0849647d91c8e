/*
 * Contract to run a named tool on JSON input, yielding text and an error flag.
 */
namespace Oblelor.Kopru;

using System.Text.Json;

/// <summary>Araç çalıştırıcı arayüzü.</summary>
public interface IAracYurutucu
{
    Task<(string Metin, bool Hata)> CalistirAsync(string ad, JsonElement girdi, CancellationToken ct);
}
