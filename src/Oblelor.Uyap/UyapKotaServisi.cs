/*
 * Reads the query balance by posting to the balance endpoint and searching the reply for a
 * sorguBakiye property. It returns null on any failure or when no usable value is found.
 */
using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>
/// UYAP sorgu bakiyesini okur.
/// </summary>
public sealed class UyapKotaServisi
{
    private readonly UyapHttpIstemcisi _istemci;

    public UyapKotaServisi(UyapHttpIstemcisi istemci)
    {
        _istemci = istemci;
    }

    /// <summary>
    /// Yanıttaki "sorguBakiye" değerini döndürür; okunamazsa null döner.
    /// </summary>
    public async Task<decimal?> BakiyeAsync(CancellationToken ct = default)
    {
        // Every exception, including HTTP, parse and cancellation errors, becomes null, so callers
        // cannot tell a failure from a missing value.
        try
        {
            using var dok = await _istemci.PostAsync(UyapEndpoints.SorguBakiyesi, new { disKo = new { } }, ct);
            return SayiyiBul(dok.RootElement);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static decimal? SayiyiBul(JsonElement kok, int derinlik = 0)
    {
        // Depth-first search through nested objects only, down to depth 4; arrays are never
        // entered.
        if (derinlik > 4 || kok.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var prop in kok.EnumerateObject())
        {
            if (prop.NameEquals("sorguBakiye"))
            {
                if (prop.Value.ValueKind == JsonValueKind.Number
                    && prop.Value.TryGetDecimal(out var sayi))
                    return sayi;
                // A sorguBakiye that is neither a decimal-readable number nor a parsable string
                // does not stop the search; its value and later properties are still examined.
                var metin = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : "";
                if (metin.Length > 0)
                {
                    // Önce değişmez kültür, olmazsa Türkçe sayı biçimi denenir.
                    if (decimal.TryParse(metin, System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out sayi)
                        || decimal.TryParse(metin, System.Globalization.NumberStyles.Number,
                            new System.Globalization.CultureInfo("tr-TR"), out sayi))
                        return sayi;
                }
            }

            var ic = SayiyiBul(prop.Value, derinlik + 1);
            if (ic.HasValue) return ic;
        }
        return null;
    }
}
