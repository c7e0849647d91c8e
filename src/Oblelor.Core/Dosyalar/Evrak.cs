/*
 * Holds one document record and builds its display label from the optional date, the type or
 * attachment type with its order number, and a short readable unit number.
 */
namespace Oblelor.Core.Dosyalar;

public sealed class Evrak
{
    public required string EvrakId { get; init; }
    public required string DosyaId { get; init; }
    public string? Tur { get; init; }
    public string? BirimEvrakNo { get; init; }
    public string? Tarih { get; init; }
    public bool EkMi { get; init; }
    public int? Sira { get; init; }
    public string? EkTuru { get; init; }
    public string? UstTur { get; init; }

    public string? Aciklama { get; init; }

    public string? Gonderen { get; init; }

    public string Ad
    {
        get
        {
            var temel = string.IsNullOrWhiteSpace(Tur) ? "Evrak" : Tur!;
            // An attachment takes EkTuru as its name only when it reads like a type name; for
            // example, "Bilirkişi raporu" with Sira 2 gives "Bilirkişi raporu (ek 2)", while
            // "x.pdf" gives "Evrak (Ek 2)".
            if (EkMi) temel = TurGibiMi(EkTuru) ? $"{EkTuru} (ek {Sira})" : $"{temel} (Ek {Sira})";
            var etiket = string.IsNullOrWhiteSpace(Tarih) ? temel : Tarih + " — " + temel;
            return OkunurNo is { } no ? etiket + " [" + no + "]" : etiket;
        }
    }

    private string? OkunurNo
    {
        get
        {
            // "2023/15" is shown, but "12 34" is dropped because of the space.
            if (string.IsNullOrWhiteSpace(BirimEvrakNo) || BirimEvrakNo.Length > 12) return null;
            return BirimEvrakNo.All(k => char.IsLetterOrDigit(k) || k == '-' || k == '/') ? BirimEvrakNo : null;
        }
    }

    /// <summary>
    /// Rejects file-like names with a 2–4 character extension, code-like values, and text with no
    /// lowercase letter.
    /// </summary>
    private static bool TurGibiMi(string? deger) =>
        !string.IsNullOrWhiteSpace(deger)
        && deger!.Length <= 60
        && !System.Text.RegularExpressions.Regex.IsMatch(deger, @"\.[A-Za-z0-9]{2,4}$")
        && !System.Text.RegularExpressions.Regex.IsMatch(deger, @"^[A-Z0-9_]+$")
        && deger.Any(char.IsLower);
}
