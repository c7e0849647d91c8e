namespace Oblelor.Core.Dosyalar;

public enum TarafTuru { Kurum, Kisi }

/// <summary>Raporu istenen taraf: kurum (vergi/MERSİS no, unvan) ya da kişi (TC kimlik no, ad, soyad).</summary>
public sealed class TarafTanimi
{
    /// <summary>
    /// Tur decides which identifier Kimlik reads. A company uses VergiNo before MersisNo, and a
    /// person uses TcKimlikNo.
    /// </summary>
    public TarafTuru Tur { get; init; }
    public string? VergiNo { get; init; }
    public string? MersisNo { get; init; }
    public string? TcKimlikNo { get; init; }
    public string? Ad { get; init; }
    public string? Soyad { get; init; }

    /// <summary>
    /// Any Tur other than Kurum counts as a person.
    /// </summary>
    public bool KurumMu => Tur == TarafTuru.Kurum;

    /// <summary>Kullanıcının yazdığı ad (kişide ad ve soyad birlikte).</summary>
    public string GirilenAd => string.Join(" ", new[] { Ad, Soyad }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

    /// <summary>Kurumda vergi ya da MERSİS no, kişide TC kimlik no; yoksa boş.</summary>
    public string Kimlik => (KurumMu ? VergiNo ?? MersisNo : TcKimlikNo) ?? "";
}

/// <summary>UYAP yargı türü (kod ve ad).</summary>
public sealed record YargiTuru(int Kod, string Ad)
{
    /// <summary>
    /// Codes are not contiguous (0, 1, 2, 6, 11, 25, 26), so look entries up by Kod, not by list
    /// index.
    /// </summary>
    public static IReadOnlyList<YargiTuru> Hepsi { get; } =
    [
        new(0, "Ceza"), new(1, "Hukuk"), new(2, "İcra"), new(6, "İdari Yargı"),
        new(11, "Satış Memurluğu"), new(25, "Arabuluculuk"), new(26, "Tazminat Komisyonu"),
    ];
}
