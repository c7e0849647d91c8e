/*
 * Checks a signed UDF package on its own: confirms it is a ZIP that holds sign.sgn, decodes
 * sign.sgn as a detached CMS signature over the extracted content, and builds a report of
 * integrity, signer names, signing time, digest algorithm and whether a CAdES-BES indicator is
 * present. Structural problems return at once with a single reason, while later findings are
 * collected as the checks continue. MessageDigestOku reuses the same attribute parsing to read
 * only the digest from a signature block.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace Oblelor.Uyap;

/// <summary>
/// İmzalı UDF'nin içten doğrulaması: imza bütünlüğü, messageDigest ve CAdES-BES göstergesi.
/// </summary>
public static class UdfImzaDogrulayici
{
    /// <summary>
    /// OIDs of the signed CMS attributes this class reads.
    /// </summary>
    private const string SigningCertificateV2 = "1.2.840.113549.1.9.16.2.47";
    private const string MessageDigest = "1.2.840.113549.1.9.4";
    private const string SigningTime = "1.2.840.113549.1.9.5";

    public static ImzaRaporu Incele(byte[] imzaliUdf)
    {
        var sorunlar = new System.Collections.Generic.List<string>();

        // Checks run in order: ZIP format, then sign.sgn presence, then extraction, each returning
        // early on failure.
        if (!UdfPaketi.ZipMi(imzaliUdf))
            return Basarisiz("Paket ZIP değil; imzalı UDF ZIP olmalı.");
        if (!UdfPaketi.ImzaliMi(imzaliUdf))
            return Basarisiz("Pakette sign.sgn yok.");

        byte[] icerik, imza;
        try
        {
            icerik = UdfPaketi.IcerikCikar(imzaliUdf);
            imza = UdfPaketi.ImzaCikar(imzaliUdf);
        }
        catch (System.Exception ex)
        {
            return Basarisiz("Paket okunamadı: " + ex.Message);
        }

        SignedCms cms;
        SignerInfo signer;
        try
        {
            // Detached mode means the signed bytes are not inside sign.sgn; the separately
            // extracted content is supplied so the signature can be checked against it.
            cms = new SignedCms(new ContentInfo(icerik), detached: true);
            cms.Decode(imza);
        }
        catch (System.Exception ex)
        {
            return Basarisiz("sign.sgn PKCS#7 olarak çözülemedi: " + ex.Message);
        }
        // Only the first signer is examined.
        if (cms.SignerInfos.Count == 0)
            return Basarisiz("İmzada imzalayan bilgisi yok.");
        signer = cms.SignerInfos[0];

        // The digest algorithm's friendly name is used for the report, then its OID, then "?".
        var ozet = signer.DigestAlgorithm.FriendlyName ?? signer.DigestAlgorithm.Value ?? "?";

        var butunluk = true;
        // Only the signature itself is checked, not the certificate; a failure clears the
        // integrity flag, but the checks go on so other problems are still reported.
        try { cms.CheckSignature(verifySignatureOnly: true); }
        catch (CryptographicException ex)
        {
            butunluk = false;
            sorunlar.Add("İmza içerikle uyuşmuyor: " + ex.Message);
        }

        // The digest is recomputed with the algorithm the signer names, or SHA-256 if that OID is
        // missing or unknown.
        var beklenenOzet = CryptographicOperations.HashData(   // imzanın adını verdiği özet algoritmasıyla
            HashAlgorithmName.TryFromOid(signer.DigestAlgorithm.Value ?? "", out var ozetAdi) ? ozetAdi : HashAlgorithmName.SHA256, icerik);
        var bulunanOzet = OzniteliktenOzet(signer);
        // A missing messageDigest is reported but does not clear the integrity flag by itself.
        if (bulunanOzet is null)
            sorunlar.Add("İmzada messageDigest özniteliği yok.");
        else if (!bulunanOzet.SequenceEqual(beklenenOzet))
        {
            butunluk = false;
            sorunlar.Add("messageDigest, content.xml özetiyle eşleşmiyor — imza başka bir içeriğe ait.");
        }

        // CAdES-BES is judged only by the presence of a signing-certificate-v2 signed attribute;
        // its absence is reported but leaves the integrity flag alone.
        var cadesBes = signer.SignedAttributes.Cast<CryptographicAttributeObject>()
            .Any(a => a.Oid.Value == SigningCertificateV2);

        // Early-exit report: integrity false, no names or time, digest "?", no CAdES indicator,
        // and a single reason.
        ImzaRaporu Basarisiz(string neden) =>
            new(false, null, null, null, "?", false, new[] { neden });

        if (!cadesBes)
            sorunlar.Add("CAdES-BES göstergesi (signing-certificate-v2) yok; UYAP bu imzayı kabul etmeyebilir.");

        // Both digests are given as lowercase hex so they can be compared as text.
        return new ImzaRaporu(
            butunluk,
            Kisalt(signer.Certificate?.Subject),
            Kisalt(signer.Certificate?.Issuer),
            ImzaSaatiOku(signer),
            ozet,
            cadesBes,
            sorunlar)
        {
            BeklenenOzet = Convert.ToHexString(beklenenOzet).ToLowerInvariant(),
            BulunanOzet = bulunanOzet is null ? null : Convert.ToHexString(bulunanOzet).ToLowerInvariant(),
        };
    }

    /// <summary>
    /// İmza (PKCS#7) bloğundan messageDigest özniteliğini küçük harfli onaltılık metin olarak okur;
    /// okunamazsa null.
    /// </summary>
    public static string? MessageDigestOku(byte[] imzaDer)
    {
        // Any decode failure returns null instead of throwing.
        try
        {
            // Decoded without content, because only the signed attributes are needed here.
            var cms = new System.Security.Cryptography.Pkcs.SignedCms();
            cms.Decode(imzaDer);
            if (cms.SignerInfos.Count == 0) return null;
            var ozet = OzniteliktenOzet(cms.SignerInfos[0]);
            return ozet is null ? null : Convert.ToHexString(ozet).ToLowerInvariant();
        }
        catch (Exception) { return null; }
    }

    /// <summary>Signed attribute'lardan messageDigest değerini (OCTET STRING etiketi ve uzunluğu atlanarak) çıkarır.</summary>
    private static byte[]? OzniteliktenOzet(SignerInfo imzalayan)
    {
        foreach (var ozn in imzalayan.SignedAttributes.Cast<CryptographicAttributeObject>())
        {
            if (ozn.Oid.Value != MessageDigest || ozn.Values.Count == 0) continue;
            var tlv = ozn.Values[0].RawData;
            // A value shorter than three bytes, or one not tagged as OCTET STRING, is skipped.
            if (tlv.Length <= 2 || tlv[0] != 0x04) continue;
            // Drops the tag and one length byte, so 04 20 followed by 32 bytes yields a 32-byte
            // SHA-256 digest.
            return tlv[2..];
        }
        return null;
    }

    /// <summary>
    /// signingTime özniteliğinden imza zamanı.
    /// </summary>
    private static System.DateTime? ImzaSaatiOku(SignerInfo imzalayan)
    {
        foreach (var ozn in imzalayan.SignedAttributes.Cast<CryptographicAttributeObject>())
        {
            if (ozn.Oid.Value != SigningTime) continue;
            if (ozn.Values.Count == 0) continue;
            // Only a value decoded as Pkcs9SigningTime is returned; other values are skipped.
            if (ozn.Values[0] is Pkcs9SigningTime s) return s.SigningTime;
        }
        return null;
    }

    /// <summary>"CN=Ad Soyad, SERIALNUMBER=..." içinden CN değeri.</summary>
    private static string? Kisalt(string? ayirtEdiciAd)
    {
        if (string.IsNullOrWhiteSpace(ayirtEdiciAd)) return null;
        // Returns the first CN part without its prefix, so "SERIALNUMBER=1, CN=X Y" gives "X Y";
        // with no CN part, the whole name is returned.
        foreach (var parca in ayirtEdiciAd.Split(','))
        {
            var t = parca.Trim();
            if (t.StartsWith("CN=", System.StringComparison.OrdinalIgnoreCase))
                return t[3..];
        }
        return ayirtEdiciAd;
    }
}
