/*
 * Checks a licence JSON in two steps. First it verifies an RSA-SHA256 PKCS#1 signature, made with
 * the embedded public key, over a newline-joined string of the licence fields. Then it compares
 * today's date with the start and end dates. Kur validates a chosen file and copies it into the
 * data folder only when it passes. Yukle re-checks that installed copy on every call, and Kaldir
 * deletes it. Every outcome comes back as a LisansDurumu, which carries a readable reason when the
 * licence is invalid.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Oblelor.Core.Lisans;

/// <summary>
/// Lisans dosyasını okur ve denetler: alanların imzası yayıncının açık anahtarıyla doğrulanır,
/// sonra geçerlilik tarihlerine bakılır. Yalnızca geçerli bir lisans kurulur.
/// </summary>
public static class LisansDeposu
{
    /// <summary>Yayıncının açık anahtarı (RSA, SubjectPublicKeyInfo).</summary>
    private const string YayinciAnahtari =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0P0IVLX9/lGAxx4xgnzwrZT9jQCeGTCAi1aeUjTTtqusqxig1qy4pAOiqZp0LnT5rAQf+C00R124m5wL5soGb8Epp0iuaAhk+28oILiMZslahvmldNQoppBBhYnfDAfyJSJlrnT5oqTc8X3oJvxhgF2X4wLoa49GSdWWxw+YzG66BQsdQxbBdD+PrxfCfaM7EZE95LWsafkoJeRE/TGiRSDSLmFqXnwMobWflTsu1vkNrODIMsloyaba1EOnmIfvaf/r+rvbxxOTzx6+Gwx6tKJYixXORJ9CyONs+cnsRxth/S1nkFRrlGzicl3Vv5KOlzNJsZHuZFS2oG9KoE23dQIDAQAB";

    /// <summary>
    /// This single path is shared by Yukle, Kur and Kaldir.
    /// </summary>
    public static string VarsayilanYol => Path.Combine(UrunKimligi.VeriKlasoru, "lisans.json");

    /// <summary>
    /// A missing file gives LisansDurumu.Yok, meaning not valid with no message. A present file is
    /// fully re-verified, so an installed copy edited later fails.
    /// </summary>
    public static LisansDurumu Yukle() =>
        File.Exists(VarsayilanYol) ? Denetle(File.ReadAllText(VarsayilanYol)) : LisansDurumu.Yok;

    /// <summary>Dosyayı denetler; geçerliyse varsayılan yere kurar.</summary>
    public static LisansDurumu Kur(string dosya)
    {
        LisansDurumu durum;
        // Read failures, such as a missing or locked file, become an invalid result with the
        // exception message. Malformed content is handled inside Denetle.
        try { durum = Denetle(File.ReadAllText(dosya)); }
        catch (Exception ex) { return new LisansDurumu(false, null, "Lisans dosyası okunamadı: " + ex.Message); }
        // Only a valid licence is installed. The original file is copied byte for byte, replacing
        // any earlier one, so Yukle later verifies exactly what passed here.
        if (durum.Gecerli)
        {
            Directory.CreateDirectory(UrunKimligi.VeriKlasoru);
            File.Copy(dosya, VarsayilanYol, overwrite: true);
        }
        return durum;
    }

    public static void Kaldir()
    {
        if (File.Exists(VarsayilanYol))
            File.Delete(VarsayilanYol);
    }

    public static LisansDurumu Denetle(string json)
    {
        Lisans? lisans;
        // Malformed JSON is treated like a missing serial: both return the "corrupt or incomplete"
        // result without the parsed object.
        try { lisans = JsonSerializer.Deserialize<Lisans>(json); }
        catch (JsonException) { lisans = null; }
        if (lisans is null || lisans.Seri.Length == 0)
            return new LisansDurumu(false, null, "Lisans dosyası bozuk ya da eksik.");

        byte[] imza;
        // From here on, failures still return the parsed licence, so callers can show its fields
        // next to the reason.
        try { imza = Convert.FromBase64String(lisans.Imza); }
        catch (FormatException) { return new LisansDurumu(false, lisans, "Lisans imzası okunamadı."); }

        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(YayinciAnahtari), out _);
        // Changing any signed field (serial, customer name, email, either date or the feature
        // list) makes verification fail.
        if (!rsa.VerifyData(ImzalananVeri(lisans), imza, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return new LisansDurumu(false, lisans, "Lisans imzası geçersiz: dosya yayıncı tarafından imzalanmamış ya da değiştirilmiş.");

        // Only the date parts are compared, so both ends are inclusive. With Bitis on 31.12, the
        // licence is valid all of that day and invalid from 1.1.
        var bugun = DateTime.Today;
        if (bugun < lisans.Baslangic.Date)
            return new LisansDurumu(false, lisans, $"Lisans {lisans.Baslangic:dd.MM.yyyy} tarihinde başlıyor.");
        if (bugun > lisans.Bitis.Date)
            return new LisansDurumu(false, lisans, $"Lisansın süresi {lisans.Bitis:dd.MM.yyyy} tarihinde doldu.");
        return new LisansDurumu(true, lisans, null);
    }

    /// <summary>
    /// The signed payload is six fields joined by "\n". Dates are written as yyyy-MM-dd, so any
    /// time of day is not signed. Features are joined by commas in list order, so reordering them
    /// changes the payload.
    /// </summary>
    private static byte[] ImzalananVeri(Lisans l) => Encoding.UTF8.GetBytes(string.Join("\n",
        l.Seri, l.MusteriAdi, l.Eposta, l.Baslangic.ToString("yyyy-MM-dd"), l.Bitis.ToString("yyyy-MM-dd"),
        string.Join(",", l.Ozellikler)));
}
