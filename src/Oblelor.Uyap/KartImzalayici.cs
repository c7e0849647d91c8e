/*
 * Produces detached CAdES-BES signatures with a key that stays on a PKCS#11 smart card, and lists
 * the certificates the card holds. Each public call goes through Calistir, which takes a
 * process-wide semaphore, loads the library, opens a session on the first slot with a token, runs
 * a callback, then unloads and releases. During signing, the callback logs in with the PIN and
 * finds the certificate and the private key that share the given CKA_ID. It wraps them in a
 * KartRsa and builds one SignedCms per content, so a batch needs one PIN entry. Card and driver
 * errors reach callers as KartHatasi.
 */
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;

namespace Oblelor.Uyap;

/// <summary>CAdES-BES kart imzalayıcı: imza, SignedCms'e verilen karta bağlı bir RSA üzerinden donanımda atılıyor.</summary>
public sealed class KartImzalayici
{
    /// <summary>Varsayılan AKİS PKCS#11 kütüphanesi; <c>AHG_PKCS11_KUTUPHANESI</c> ortam değişkeni verilirse o.</summary>
    public static string VarsayilanKutuphane { get; } =
        Environment.GetEnvironmentVariable("AHG_PKCS11_KUTUPHANESI") is { Length: > 0 } yol ? yol : @"C:\Windows\System32\akisp11.dll";

    /// <summary>Süreç genelinde aynı anda en fazla bir kart işlemi yürütülür; kilit süresi içinde alınamazsa "meşgul" hatası verilir.</summary>
    private static readonly SemaphoreSlim Kilit = new(1, 1);
    /// <summary>
    /// Wait limit for the semaphore. A second caller waits up to 90 seconds for a running card
    /// operation, then gets the "busy" error.
    /// </summary>
    private static readonly TimeSpan KilitZamanAsimi = TimeSpan.FromSeconds(90);

    private readonly string _kutuphane;

    public KartImzalayici(string? kutuphane = null)
    {
        // A null argument selects the environment-variable or default path; an empty string is
        // kept as given and then fails the File.Exists check.
        _kutuphane = kutuphane ?? VarsayilanKutuphane;
    }

    /// <summary>Takılı PKCS#11 kartında taşınan sertifikalar.</summary>
    public IReadOnlyList<KartSertifikasi> Sertifikalar()
    {
        var sonuc = new List<KartSertifikasi>();
        // No login happens here, so the certificates are read as public objects. The lazy iterator
        // is drained inside the callback, while the session is still open.
        Calistir((oturum, fabrikalar) =>
        {
            foreach (var (sertifika, _) in SertifikaNesneleri(oturum, fabrikalar))
            {
                sonuc.Add(sertifika);
            }
        });
        return sonuc;
    }

    /// <summary>Tek içerik imzalama. İmzayı atan anahtar, verilen kimliğe sahip sertifikaya ait olmalı.</summary>
    public byte[] Imzala(byte[] icerik, byte[] kimlik, string pin) => Imzala([icerik], kimlik, pin)[0];

    /// <summary>Toplu imzalama: bütün içerikler için BİR oturumda, kart bir kez açılıp PIN bir kez giriliyor.</summary>
    public IReadOnlyList<byte[]> Imzala(IReadOnlyList<byte[]> icerikler, byte[] kimlik, string pin)
    {
        // An empty batch returns at once, without locking, loading the library or asking for the
        // PIN.
        if (icerikler.Count == 0)
        {
            return [];
        }
        var imzalar = new List<byte[]>(icerikler.Count);
        Calistir((oturum, fabrikalar) =>
        {
            try
            {
                // Login comes first because the private key object is looked up and used only
                // after it. PIN failures get their own messages instead of the generic wrapper in
                // Calistir.
                oturum.Login(CKU.CKU_USER, pin);
            }
            catch (Pkcs11Exception ex)
            {
                throw new KartHatasi(PinHatasi(ex));
            }
            try
            {
                // FirstOrDefault on the tuple sequence yields a default tuple whose Sertifika is
                // null when no CKA_ID matches, so the ?? turns "not found" into a KartHatasi.
                var sertifika = SertifikaNesneleri(oturum, fabrikalar).FirstOrDefault(s => s.Sertifika.Kimlik.SequenceEqual(kimlik)).Sertifika
                    ?? throw new KartHatasi("Seçilen sertifika kartta bulunamadı.");
                // The private key is matched to the certificate only by an equal CKA_ID.
                var ozelNesne = OzelAnahtarBul(oturum, fabrikalar, kimlik) ?? throw new KartHatasi("Sertifikaya ait özel anahtar kartta bulunamadı.");
                // A single KartRsa is shared by every content in the batch. It borrows the
                // session, and disposing it releases only the public key copy.
                using var kartRsa = new KartRsa(oturum, ozelNesne, sertifika.Ham);
                foreach (var icerik in icerikler)
                {
                    // Each content gets its own signature and its own signing time. The output
                    // list keeps the input order.
                    imzalar.Add(CadesKur(icerik, sertifika.Ham, kartRsa));
                }
            }
            finally
            {
                try
                {
                    // Logout runs even when signing throws. A failing logout is swallowed so that
                    // it does not replace the original exception.
                    oturum.Logout();
                }
                catch (Pkcs11Exception)
                {
                    // Oturum zaten kapanıyor.
                }
            }
        });
        return imzalar;
    }

    /// <summary>Giriş hatasını kullanıcıya gösterilecek Türkçe mesaja çevirir.</summary>
    private static string PinHatasi(Pkcs11Exception ex)
    {
        // Maps PKCS#11 return codes to user messages. Any other code falls back to a message that
        // includes the library's own text.
        return ex.RV switch
        {
            CKR.CKR_PIN_INCORRECT => "Kart şifresi (PIN) hatalı.",
            CKR.CKR_PIN_LOCKED => "Kart KİLİTLENDİ. Çok sayıda hatalı PIN girildi; kartın PUK ile açılması gerekiyor.",
            CKR.CKR_PIN_INVALID => "PIN biçimi geçersiz.",
            CKR.CKR_USER_ALREADY_LOGGED_IN => "Kart oturumu zaten açık.",
            _ => $"Karta giriş yapılamadı: {ex.Message}",
        };
    }

    /// <summary>CAdES-BES: ayrık imza + imzalı nitelikler (imzalama zamanı, ESS signing-certificate-v2) + kartın imzası.</summary>
    private static byte[] CadesKur(byte[] icerik, byte[] sertifikaDer, KartRsa kartRsa)
    {
        using var sertifika = new X509Certificate2(sertifikaDer);
        var contentInfo = new ContentInfo(icerik);
        // Detached, so the signature does not embed the content and verifiers must supply the same
        // bytes.
        var cms = new SignedCms(contentInfo, detached: true);
        // kartRsa acts as the private key. ComputeSignature calls its SignHash, which sends the
        // work to the card.
        var cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, sertifika, kartRsa)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // sha256
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
        cmsSigner.SignedAttributes.Add(SigningCertificateV2(sertifika));
        // silent: true keeps the call from prompting the user; the PIN has already been supplied
        // through Login.
        cms.ComputeSignature(cmsSigner, silent: true);
        return cms.Encode();
    }

    /// <summary>signing-certificate-v2 (RFC 5035): sertifikanın SHA-256 özeti + veren-adı/seri-numarası.</summary>
    private static AsnEncodedData SigningCertificateV2(X509Certificate2 sertifika)
    {
        // The ESS certificate hash covers the whole DER certificate, matching the SHA-256 named in
        // hashAlgorithm below.
        var sertifikaOzeti = SHA256.HashData(sertifika.RawData);
        // Read as unsigned big-endian so a serial whose first byte has the high bit set does not
        // turn negative. WriteInteger then adds the leading zero DER needs.
        var seri = new BigInteger(sertifika.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true);
        var writer = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        using (writer.PushSequence())                        // SigningCertificateV2
        using (writer.PushSequence())                        // certs
        using (writer.PushSequence())                        // ess-cert-id-v2
        {
            // The hashAlgorithm AlgorithmIdentifier is written out explicitly with only its OID
            // and no parameters.
            writer.PushSequence();                           // hashAlgorithm
            writer.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1");
            writer.PopSequence();
            writer.WriteOctetString(sertifikaOzeti);
            using (writer.PushSequence())                    // issuerSerial
            {
                // The issuer is a GeneralNames sequence holding a single directoryName, which is
                // the context-specific constructed [4] tag wrapping the certificate's raw issuer
                // Name.
                using (writer.PushSequence())                // issuer
                using (writer.PushSequence(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 4, isConstructed: true)))
                {
                    writer.WriteEncodedValue(sertifika.IssuerName.RawData);
                }
                writer.WriteInteger(seri);
            }
        }
        // The DER bytes are returned as an attribute value with this OID as its type, ready to add
        // to SignedAttributes.
        return new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"), writer.Encode());
    }

    /// <summary>PKCS#11 kütüphanesini yükler, ilk takılı karta salt-okunur oturum açar ve verilen işi süreç-genel kilit altında çalıştırır.</summary>
    private void Calistir(Action<ISession, Pkcs11InteropFactories> islem)
    {
        // The library path is checked before the lock is taken, so a missing driver fails at once
        // instead of waiting.
        if (!File.Exists(_kutuphane))
        {
            throw new KartHatasi($"AKİS PKCS#11 kütüphanesi bulunamadı: {_kutuphane}\n\"Akis Kart İzleme Aracı\" kurulu olmalı.");
        }
        // When Wait times out the method throws before the try block, so the finally never
        // releases a semaphore slot this call did not take.
        if (!Kilit.Wait(KilitZamanAsimi))
        {
            throw new KartHatasi("Kart meşgul — başka bir imza işlemi sürüyor ya da sürücü yanıt vermiyor. Açık imzalama pencerelerini kapatıp tekrar deneyin.");
        }
        var fabrikalar = new Pkcs11InteropFactories();
        IPkcs11Library? kutuphane = null;
        try
        {
            // The library is loaded and unloaded on every call, and only one thread uses it while
            // the semaphore is held.
            kutuphane = fabrikalar.Pkcs11LibraryFactory.LoadPkcs11Library(fabrikalar, _kutuphane, AppType.SingleThreaded);
            var yuvalar = kutuphane.GetSlotList(SlotsType.WithTokenPresent);
            if (yuvalar.Count == 0)
            {
                throw new KartHatasi("Takılı kart bulunamadı. Kartı okuyucuya takın.");
            }
            // Only the first slot with a token present is used, so with several readers the other
            // cards are ignored.
            using var oturum = yuvalar[0].OpenSession(SessionType.ReadOnly);
            islem(oturum, fabrikalar);
        }
        catch (Pkcs11Exception ex)
        {
            // Only Pkcs11Exception is wrapped here. A KartHatasi thrown inside the callback passes
            // through with its message unchanged.
            throw new KartHatasi("Kart erişiminde hata: " + ex.Message);
        }
        finally
        {
            kutuphane?.Dispose();
            Kilit.Release();
        }
    }

    /// <summary>
    /// Lazy iterator that depends on the session. It must be fully consumed before Calistir closes
    /// the session.
    /// </summary>
    private static IEnumerable<(KartSertifikasi Sertifika, IObjectHandle Nesne)> SertifikaNesneleri(ISession oturum, Pkcs11InteropFactories fabrikalar)
    {
        var filtre = new List<IObjectAttribute> { fabrikalar.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
        foreach (var nesne in oturum.FindAllObjects(filtre))
        {
            var nitelikler = oturum.GetAttributeValue(nesne, [CKA.CKA_VALUE, CKA.CKA_ID]);
            var der = nitelikler[0].GetValueAsByteArray();
            var kimlik = nitelikler[1].GetValueAsByteArray();
            X509Certificate2 sertifika;
            try
            {
                sertifika = new X509Certificate2(der);
            }
            catch (CryptographicException)
            {
                // Certificate objects whose value does not parse as X.509 are skipped silently.
                continue;
            }
            // The card's CKA_ID becomes Kimlik, the key later passed back to Imzala. Ham keeps the
            // original DER for building the CMS.
            yield return (new KartSertifikasi(CnCikar(sertifika.Subject), CnCikar(sertifika.Issuer), sertifika.NotBefore, sertifika.NotAfter, kimlik) { Ham = der }, nesne);
        }
    }

    private static IObjectHandle? OzelAnahtarBul(ISession oturum, Pkcs11InteropFactories fabrikalar, byte[] kimlik)
    {
        var filtre = new List<IObjectAttribute>
        {
            fabrikalar.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            fabrikalar.ObjectAttributeFactory.Create(CKA.CKA_ID, kimlik),
        };
        // If several private keys share the ID, the first one returned by the card is used.
        return oturum.FindAllObjects(filtre).FirstOrDefault();
    }

    /// <summary>CN= alanını ayırt edici addan çıkarır; bulunamazsa tamamı döner.</summary>
    private static string CnCikar(string ayirtEdiciAd)
    {
        // For example, "SERIALNUMBER=1, CN=Ornek" yields "Ornek". The first CN= part wins, and a
        // name with no CN comes back unchanged.
        foreach (var parca in ayirtEdiciAd.Split(','))
        {
            var temiz = parca.Trim();
            if (temiz.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return temiz[3..];
            }
        }
        return ayirtEdiciAd;
    }
}
