using System.Globalization;
using System.Text.Json;
namespace Oblelor.Uyap;

/// <summary>UYAP JSON cevaplarını tip denetimli okur: alanlar eksik olabiliyor, sayı ya da metin olarak dönebiliyor.</summary>
static class JsonOku
{
    /// <summary>Metin alanı; sayı/mantıksal değerler metne çevrilir, eksik/null ya da başka tip ise "".</summary>
    public static string Metin(JsonElement nesne, string ad) =>
        nesne.TryGetProperty(ad, out var eleman) ? (eleman.ValueKind == JsonValueKind.String ? eleman.GetString() ?? "" : eleman.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? eleman.ToString() : "") : "";

    /// <summary>Bazen sayı, bazen metin gelen tam sayı alanı.</summary>
    public static int? TamSayi(JsonElement nesne, string ad)
    {
        if (!nesne.TryGetProperty(ad, out var eleman))
        {
            return null;
        }
        // A number that does not fit Int32, such as 3000000000 or 1.5, returns null; it is not
        // retried as text.
        if (eleman.ValueKind == JsonValueKind.Number && eleman.TryGetInt32(out var sayi))
        {
            return sayi;
        }
        // Integer style allows surrounding spaces and a sign, so " -42 " gives -42.
        return eleman.ValueKind == JsonValueKind.String && int.TryParse(eleman.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out sayi) ? sayi : null;
    }

    /// <summary>Maddi/para değeri alanları — bazen sayı, bazen "10.000,00" gibi biçimlenmiş metin.</summary>
    public static decimal? Ondalik(JsonElement nesne, string ad)
    {
        if (!nesne.TryGetProperty(ad, out var eleman))
        {
            return null;
        }
        if (eleman.ValueKind == JsonValueKind.Number && eleman.TryGetDecimal(out var sayi))
        {
            return sayi;
        }
        var metin = eleman.ValueKind == JsonValueKind.String ? eleman.GetString() ?? "" : "";
        if (metin.Length == 0)
        {
            return null;
        }
        // Invariant culture without thousands separators is tried first: "10000.50" gives
        // 10000.50. "10.000,00" fails that and parses as Turkish to 10000.00, but "10.000" parses
        // invariantly as 10.
        return decimal.TryParse(metin, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out sayi) ||
            decimal.TryParse(metin, NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out sayi) ? sayi : null;
    }

    /// <summary>Tarih alanları — sayı (Unix milisaniye), milisaniye içeren metin ya da "yyyy-MM-dd", "dd.MM.yyyy", "dd.MM.yyyy HH:mm" gibi metin biçimleri olabiliyor.</summary>
    public static DateTime? Tarih(JsonElement nesne, string ad)
    {
        if (!nesne.TryGetProperty(ad, out var eleman))
        {
            return null;
        }
        if (eleman.ValueKind == JsonValueKind.Number)
        {
            // Numeric values are taken as epoch milliseconds and converted to local time.
            return eleman.TryGetInt64(out var sayi) ? DateTimeOffset.FromUnixTimeMilliseconds(sayi).LocalDateTime : null;
        }
        var metin = eleman.ValueKind == JsonValueKind.String ? eleman.GetString() ?? "" : "";
        if (metin.Length == 0)
        {
            return null;
        }
        // Only digit strings above 10^11 are treated as milliseconds; shorter digit strings go on
        // to format parsing.
        if (long.TryParse(metin, out var rakam) && rakam > 100_000_000_000)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(rakam).LocalDateTime;
        }
        // The exact formats are tried in this list order with invariant culture; the 'T' in the
        // fifth format is a literal character.
        if (DateTime.TryParseExact(metin, ["yyyy-MM-dd HH:mm:ss.F", "yyyy-MM-dd HH:mm:ss.FFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih))
        {
            return tarih;
        }
        // As a last resort the general invariant parser is used; text it cannot read gives null.
        return DateTime.TryParse(metin, CultureInfo.InvariantCulture, DateTimeStyles.None, out tarih) ? tarih : null;
    }

    /// <summary>Kök nesnedeki dizi alanının nesne elemanları; alan eksikse ya da dizi değilse boş geçer, nesne olmayan elemanlar atlanır.</summary>
    public static IEnumerable<JsonElement> Dizi(JsonElement kok, string ad)
    {
        // As an iterator this runs only when enumerated; a missing or non-array field yields
        // nothing, not an error.
        if (!kok.TryGetProperty(ad, out var dizi) || dizi.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }
        foreach (var eleman in dizi.EnumerateArray())
        {
            if (eleman.ValueKind == JsonValueKind.Object)
            {
                yield return eleman;
            }
        }
    }
}
