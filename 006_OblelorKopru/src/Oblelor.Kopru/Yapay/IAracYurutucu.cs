namespace Oblelor.Kopru;

using System.Text.Json;

/// <summary>Araç çalıştırıcı arayüzü.</summary>
public interface IAracYurutucu
{
    Task<(string Cikti, bool HataVar)> CalistirAsync(string ad, JsonElement girdi, CancellationToken ct);
}
