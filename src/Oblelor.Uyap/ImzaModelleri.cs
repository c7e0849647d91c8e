using System.Net;

namespace Oblelor.Uyap;

/// <summary>Adalet e-imza uygulamasının listelediği sertifika.</summary>
public sealed record ImzaSertifikasi(string Kimlik, string Sahip, string Veren, DateTime? Baslangic, DateTime? Bitis,
    bool Gecerli, string Terminal)
{
    /// <summary>
    /// A null Bitis prints an empty date inside the parentheses.
    /// </summary>
    public string Gosterim => $"{Sahip} — {Veren} ({Bitis:dd.MM.yyyy} tarihine kadar)";
}

/// <summary>E-imzalı portal girişinin sonucu: avukat ve oturum çerezleri.</summary>
public sealed record EImzaGirisSonucu(string TcKimlikNo, string Adi, string Soyadi, List<Cookie> Cerezler);

/// <summary>PKCS#11 kartındaki sertifika; <see cref="Kimlik"/> kartta sertifika ile anahtarı eşleyen CKA_ID'dir.</summary>
public sealed record KartSertifikasi(string Sahip, string Veren, DateTime NotBefore, DateTime NotAfter, byte[] Kimlik)
{
    /// <summary>Sertifikanın DER baytları.</summary>
    public byte[] Ham { get; init; } = [];

    /// <summary>
    /// Record equality compares the byte[] Kimlik by reference, so two instances read separately
    /// from the same card are not equal.
    /// </summary>
    public string Gosterim => $"{Sahip} — {Veren} ({NotAfter:dd.MM.yyyy} tarihine kadar)";
}

/// <summary>İmzalı UDF'nin doğrulama raporu (<see cref="UdfImzaDogrulayici"/>).</summary>
public sealed record ImzaRaporu(bool Gecerli, string? Sahip, string? Veren, DateTime? ImzaSaati, string OzetAlgoritmasi,
    bool CadesBes, IReadOnlyList<string> Sorunlar)
{
    /// <summary>İçeriğin (content.xml) özeti, küçük harfli onaltılık.</summary>
    public string? BeklenenOzet { get; init; }
    /// <summary>İmzadaki messageDigest, küçük harfli onaltılık.</summary>
    public string? BulunanOzet { get; init; }
}
