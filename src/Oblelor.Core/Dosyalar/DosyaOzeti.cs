namespace Oblelor.Core.Dosyalar;

/// <summary>Birim dosya listesindeki bir dosya.</summary>
public sealed record DosyaOzeti(string DosyaId, string DosyaNo, string BirimAdi, string DosyaTuru,
    string DosyaDurumu, string AcilisTarihi, string TarafKarakteri)
{
    /// <summary>Listede gösterilen satır: numara, tür, durum ve taraflar.</summary>
    public string Gosterim => string.Join(" · ", new[] { DosyaNo, DosyaTuru, DosyaDurumu, TarafKarakteri }.Where(s => s.Length > 0));
}

/// <summary>Dosyanın safahat (işlem geçmişi) satırı.</summary>
public sealed class Safahat
{
    /// <summary>
    /// Every field defaults to an empty string, so readers never get null here.
    /// </summary>
    public string Birim { get; init; } = "";
    public string Tarih { get; init; } = "";
    public string IslemTuru { get; init; } = "";
    public string Aciklama { get; init; } = "";
    public string Durum { get; init; } = "";
}

/// <summary>Dosyanın tahsilat ya da reddiyat kaydı.</summary>
public sealed class TahsilatKaydi
{
    /// <summary>
    /// Text fields default to empty strings.
    /// </summary>
    public string DosyaNo { get; init; } = "";
    public string Birim { get; init; } = "";
    public string Tur { get; init; } = "";
    /// <summary>
    /// The date and amounts are nullable: null means the value is absent, which is distinct from
    /// zero.
    /// </summary>
    public DateTime? Tarih { get; init; }
    public string OdeyenKisi { get; init; } = "";
    public string MakbuzNo { get; init; } = "";
    public decimal? Tutar { get; init; }
    public decimal? Kalan { get; init; }
}

/// <summary>Taraf aramasında bulunan dosya.</summary>
public sealed record TarafDosyaKaydi(string DosyaId, string DosyaNo, string BirimId, string BirimAdi, string DosyaTurKod,
    string DosyaTur, string DosyaDurum, string DosyaDurumKod, DateTime? AcilisTarihi);

/// <summary>Dosya hesabının bir kalemi (grup, ad, tutar).</summary>
public sealed record HesapKalemi(int GrupId, string Ad, decimal? Tutar);
