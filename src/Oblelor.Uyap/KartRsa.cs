/*
 * Presents a card-resident private key as an RSA object so that CmsSigner can use it. SignHash
 * accepts only SHA-256 with PKCS#1 v1.5, prepends the DigestInfo prefix and has the card sign with
 * raw CKM_RSA_PKCS. Verification and public-parameter export use the RSA key from the certificate.
 * The session and key handle are borrowed from the caller and must stay open while signing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;

namespace Oblelor.Uyap;

/// <summary>İmza anahtarı kartta olan RSA uygulaması: imza SignHash ile kartta atılır, DigestInfo önekini biz ekleriz.
/// Parametre ihracı ve doğrulama sertifikadaki açık anahtarla yapılır.</summary>
internal sealed class KartRsa : RSA
{
    /// <summary>SHA-256 DigestInfo DER öneki.</summary>
    private static readonly byte[] Sha256DigestInfoOneki = Convert.FromHexString("3031300D060960864801650304020105000420");
    /// <summary>
    /// Owned by the caller, not disposed here.
    /// </summary>
    private readonly ISession _oturum;
    private readonly IObjectHandle _ozelAnahtar;
    private readonly RSA _acikAnahtar;

    public KartRsa(ISession oturum, IObjectHandle ozelAnahtar, byte[] sertifikaDer)
    {
        _oturum = oturum;
        _ozelAnahtar = ozelAnahtar;
        using (var sert = new X509Certificate2(sertifikaDer))
        {
            _acikAnahtar = sert.GetRSAPublicKey() ?? throw new KartHatasi("Sertifikada RSA açık anahtarı yok.");
        }
        // The key size is copied from the certificate so that code asking KeySize sees the card
        // key's real modulus length.
        KeySizeValue = _acikAnahtar.KeySize;
    }

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256)
        {
            throw new KartHatasi($"Yalnızca SHA-256 destekleniyor (istenen: {hashAlgorithm.Name}). UYAP imzaları SHA-256 kullanıyor.");
        }
        if (padding != RSASignaturePadding.Pkcs1)
        {
            throw new KartHatasi("Yalnızca PKCS#1 v1.5 dolgusu destekleniyor.");
        }
        // CKM_RSA_PKCS pads the input but does not hash it or wrap it in DigestInfo, so the
        // encoded DigestInfo is built here by joining the fixed prefix and the hash.
        var derEklenmis = new byte[Sha256DigestInfoOneki.Length + hash.Length];
        Sha256DigestInfoOneki.CopyTo(derEklenmis, 0);
        hash.CopyTo(derEklenmis, Sha256DigestInfoOneki.Length);
        var mekanizma = _oturum.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
        try
        {
            // The card returns the finished signature.
            return _oturum.Sign(mekanizma, _ozelAnahtar, derEklenmis);
        }
        catch (Pkcs11Exception ex)
        {
            throw new KartHatasi($"Kart imzalama başarısız: {ex.Message}");
        }
    }

    /// <summary>
    /// Signatures are checked in software with the certificate's public key; the card is not used.
    /// </summary>
    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        => _acikAnahtar.VerifyHash(hash, signature, hashAlgorithm, padding);

    /// <summary>
    /// Only public parameters can be exported; asking for private ones throws.
    /// </summary>
    public override RSAParameters ExportParameters(bool includePrivateParameters)
        => includePrivateParameters ? throw new KartHatasi("Özel anahtar karttan çıkarılamaz.") : _acikAnahtar.ExportParameters(false);

    public override void ImportParameters(RSAParameters parameters) => throw new KartHatasi("Kart anahtarı dışarıdan değiştirilemez.");

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        // Hashing happens on the host; only SHA-256 is accepted, in line with SignHash.
        return hashAlgorithm == HashAlgorithmName.SHA256 ? SHA256.HashData(data.AsSpan(offset, count))
            : throw new KartHatasi($"Desteklenmeyen özet algoritması: {hashAlgorithm.Name}");
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
        => hashAlgorithm == HashAlgorithmName.SHA256 ? SHA256.HashData(data) : throw new KartHatasi($"Desteklenmeyen özet algoritması: {hashAlgorithm.Name}");

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the public key is owned here. The session and the private key handle stay with
            // Calistir.
            _acikAnahtar.Dispose();
        }
        base.Dispose(disposing);
    }
}
