/*
 * Collects vehicle records from a JSON response of any shape. Cikar parses the text, Gez walks
 * arrays and objects depth-first, and AracOku turns each object carrying a usable plate token into
 * an EgmArac, reading fields through IlkDolu. Empty, whitespace-only or malformed input yields an
 * empty list rather than an exception.
 */
using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>
/// EGM cevabından araç listesini çıkarır. Cevap, iç içe dizi ve nesneleriyle birlikte gezilir.
/// </summary>
public static class EgmAracCikarici
{
    private static readonly string[] JetonAdlari = ["plakaSifreli", "sifreliPlaka"];
    private static readonly string[] MaskeliAdlari = ["plaka", "plakaYildizli", "plakaNo"];
    /// <summary>
    /// Description values are joined with spaces in this order, skipping repeats: marka A, model B
    /// and ticariAd B give "A B".
    /// </summary>
    private static readonly string[] AciklamaAdlari = ["marka", "model", "ticariAd", "renk", "cins"];

    public static IReadOnlyList<EgmArac> Cikar(string? hamVeri)
    {
        if (string.IsNullOrWhiteSpace(hamVeri))
            return Array.Empty<EgmArac>();
        try
        {
            using var belge = JsonDocument.Parse(hamVeri);
            var sonuc = new List<EgmArac>();
            Gez(belge.RootElement, sonuc, 0);
            return sonuc;
        }
        catch (JsonException)
        {
            return Array.Empty<EgmArac>();
        }
    }

    private static void Gez(JsonElement oge, List<EgmArac> sonuc, int derinlik)
    {
        // The root has depth 0, so anything nested deeper than ten levels is skipped silently;
        // scalars are ignored because the switch has no other case.
        if (derinlik > 10)
            return;
        switch (oge.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var eleman in oge.EnumerateArray())
                    Gez(eleman, sonuc, derinlik + 1);
                break;
            case JsonValueKind.Object:
                // An object recognized as a vehicle is not searched further, so a vehicle nested
                // inside another vehicle is not collected.
                if (AracOku(oge) is { } arac)
                    sonuc.Add(arac);
                else
                {
                    foreach (var ozellik in oge.EnumerateObject())
                        Gez(ozellik.Value, sonuc, derinlik + 1);
                }
                break;
        }
    }

    /// <summary>
    /// Bir nesne araç ise <see cref="EgmArac"/>, değilse <c>null</c>. Jeton olmadan araç sayılmaz;
    /// yıldız içeren jeton kabul edilmez.
    /// </summary>
    private static EgmArac? AracOku(JsonElement nesne)
    {
        var jeton = IlkDolu(nesne, JetonAdlari);
        // A token is required and must not contain '*'; the masked plate and the description may
        // both end up empty.
        if (jeton.Length == 0 || jeton.Contains('*'))
            return null;

        var maske = IlkDolu(nesne, MaskeliAdlari);
        var parcalar = new List<string>();
        foreach (var adi in AciklamaAdlari)
        {
            var deger = IlkDolu(nesne, [adi]);
            if (deger.Length > 0 && !parcalar.Contains(deger))
                parcalar.Add(deger);
        }
        return new EgmArac(jeton, maske, string.Join(" ", parcalar));
    }

    private static string IlkDolu(JsonElement nesne, string[] adlar)
    {
        foreach (var ad in adlar)
        {
            var deger = JsonOku.Metin(nesne, ad);
            if (deger.Length > 0)
                return deger;
        }
        return "";
    }
}
