/*
 * Pulls workplace registrations out of the raw JSON of an SGK query by walking arrays and objects
 * recursively. An object with a non-empty title under any title key and a non-empty entry date
 * counts as one registration, and its children are not searched further. Empty, whitespace-only or
 * unparsable input yields an empty list. Registrations keep the order in which they appear in the
 * document.
 */
using System.Text.Json;

namespace Oblelor.Core.Sorgular;

/// <summary>Borçlunun SGK'daki bir işyeri tescili; çıkış tarihi yoksa halen çalışıyordur.</summary>
public sealed record SgkTescil(string Unvan, string Sicil, string GirisTarihi, string CikisTarihi)
{
    /// <summary>
    /// The exit date is "" when none of the exit keys holds a value, and that reads as still
    /// employed.
    /// </summary>
    public bool HalenCalisiyor => CikisTarihi.Length == 0;
}

/// <summary>
/// SGK (SSK çalışanı) sorgu cevabından işyeri tescillerini çıkarır. Cevap, iç içe dizi ve
/// nesneleriyle birlikte gezilir; işyeri unvanı ve giriş tarihi olan her nesne bir tescildir.
/// </summary>
public static class SgkTescilCikarici
{
    /// <summary>
    /// Each key list is tried in array order, and the first non-empty value wins.
    /// </summary>
    private static readonly string[] UnvanAdlari = ["isyeriUnvani", "isyeriAdi", "unvan"];
    private static readonly string[] SicilAdlari = ["isyeriSicilNo", "isyeriSicil", "sicilNo"];
    private static readonly string[] GirisAdlari = ["iseGirisTarihi", "girisTarihi"];
    private static readonly string[] CikisAdlari = ["istenCikisTarihi", "cikisTarihi"];

    public static IReadOnlyList<SgkTescil> Cikar(string? hamVeri)
    {
        if (string.IsNullOrWhiteSpace(hamVeri))
            return Array.Empty<SgkTescil>();
        try
        {
            // Every value is copied out as a string before the document is disposed at the end of
            // this block.
            using var belge = JsonDocument.Parse(hamVeri);
            var sonuc = new List<SgkTescil>();
            Gez(belge.RootElement, sonuc, 0);
            return sonuc;
        }
        catch (JsonException)
        {
            return Array.Empty<SgkTescil>();
        }
    }

    private static void Gez(JsonElement oge, List<SgkTescil> sonuc, int derinlik)
    {
        // The root is depth 0, so anything nested deeper than 10 levels is skipped, which bounds
        // the recursion on deeply nested input.
        if (derinlik > 10)
            return;
        if (oge.ValueKind == JsonValueKind.Array)
        {
            foreach (var eleman in oge.EnumerateArray())
                Gez(eleman, sonuc, derinlik + 1);
        }
        else if (oge.ValueKind == JsonValueKind.Object)
        {
            var unvan = IlkDolu(oge, UnvanAdlari);
            var giris = IlkDolu(oge, GirisAdlari);
            // Title and entry date are both required; the registry number and exit date may be
            // empty.
            if (unvan.Length > 0 && giris.Length > 0)
                sonuc.Add(new SgkTescil(unvan, IlkDolu(oge, SicilAdlari), giris, IlkDolu(oge, CikisAdlari)));
            else
                foreach (var ozellik in oge.EnumerateObject())
                    Gez(ozellik.Value, sonuc, derinlik + 1);
        }
    }

    private static string IlkDolu(JsonElement nesne, string[] adlar)
    {
        foreach (var ad in adlar)
        {
            // Both strings and numbers are accepted, and a number is turned into its text, so a
            // number 123 gives "123". Values that are empty after trimming are skipped, and the
            // next key is tried.
            if (nesne.TryGetProperty(ad, out var deger) && deger.ValueKind is JsonValueKind.String or JsonValueKind.Number
                && deger.ToString().Trim() is { Length: > 0 } metin)
                return metin;
        }
        return "";
    }
}
