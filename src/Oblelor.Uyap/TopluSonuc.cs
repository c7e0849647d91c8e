using Oblelor.Core.Sorgular;

namespace Oblelor.Uyap;

/// <summary>Toplu talep akışında bir dosyanın sonucu; imzalanınca gönderim için gereken her şeyi taşır.</summary>
public sealed record TopluSonuc(string DosyaNo, string Borclu, bool Basarili, string Durum)
{
    /// <summary>
    /// These are set only when the download succeeded. Failed rows carry just the status text.
    /// </summary>
    public string? EvrakYolu { get; init; }
    public string? DosyaId { get; init; }
    public string? KisiKurumId { get; init; }
    /// <summary>Talep evrakı hazırlanırken gönderilen talep bilgileri (JSON dizgesi); gönderimde aynısı gider.</summary>
    public string? TalepBilgileriJson { get; init; }
    public decimal Masraf { get; init; }
    /// <summary>
    /// Set only after the signed package passes verification.
    /// </summary>
    public string? ImzaliYol { get; init; }
}

/// <summary>Toplu talep akışının ilerlemesi.</summary>
public sealed record TopluIlerleme(int Sira, int Toplam, string DosyaNo, string Adim);

/// <summary>Maaş haczi talebi istenecek bir sorgu sonucu ve seçilen işveren.</summary>
public sealed record MaasHacziSecimi(SorguSonucu Sonuc, long KurumId, string KurumAdi, int CalismaDurumu, string CalismaDurumuAdi)
{
    public decimal Masraf { get; init; }
    public int PostaMasrafId { get; init; }
    /// <summary>
    /// All three scope options default to true unless the selection turns them off.
    /// </summary>
    public bool MaasinDortteBiri { get; init; } = true;
    public bool AlacaklarinTamami { get; init; } = true;
    public bool EmekliIkramiyesi { get; init; } = true;
}
