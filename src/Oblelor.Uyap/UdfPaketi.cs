using System.IO;
using System.IO.Compression;
using System.Text;

namespace Oblelor.Uyap;

/// <summary>
/// UYAP dilekçe/evrak dosyalarının (.udf) biçimi.
/// <para>
/// İmzalı bir .udf bir ZIP'tir: içinde <c>content.xml</c> (evrak içeriği) ve onun imzası
/// <c>sign.sgn</c> (DER-kodlu, ayrık – "detached" – CMS/PKCS#7) bulunur. Taslak (henüz imzalanmamış)
/// ise düz XML olabilir.
/// </para>
/// </summary>
public static class UdfPaketi
{
    /// <summary>ZIP arşivinin içindeki asıl evrak içeriği girdi adı.</summary>
    private const string IcerikAdi = "content.xml";
    /// <summary>ZIP arşivinin içindeki imza zarfı girdi adı.</summary>
    private const string ImzaAdi = "sign.sgn";

    /// <summary>Sihirli numara (PK\x03\x04) ile bu paketin ZIP olup olmadığını sınar.</summary>
    public static bool ZipMi(byte[] baytlar) =>
        baytlar.Length > 3 && baytlar[0] == 0x50 && baytlar[1] == 0x4B && baytlar[2] == 0x03 && baytlar[3] == 0x04;

    /// <summary>Bu evrak zaten imzalanmış mı? (ZIP arşivinde <c>sign.sgn</c> girdisi varsa imzalanmıştır.)</summary>
    public static bool ImzaliMi(byte[] udf)
    {
        // Plain XML drafts are rejected here because ZipArchive would throw on them.
        if (!ZipMi(udf))
        {
            return false;
        }

        using var akim = new MemoryStream(udf, writable: false);
        using var arsiv = new ZipArchive(akim, ZipArchiveMode.Read);
        return arsiv.GetEntry(ImzaAdi) != null;
    }

    /// <summary>Düz XML gövdesi (.udf'in taslak/düz biçimi).</summary>
    public static byte[] IcerikCikar(byte[] udf)
    {
        if (!ZipMi(udf))
        {
            // Input that is not a ZIP is treated as the XML body itself and returned unchanged.
            return udf;
        }

        using var akim = new MemoryStream(udf, writable: false);
        using var arsiv = new ZipArchive(akim, ZipArchiveMode.Read);
        var giris = arsiv.GetEntry(IcerikAdi)
                    ?? throw new InvalidOperationException("UDF paketinde content.xml yok; dosya bozuk olabilir.");
        using var ic = giris.Open();
        using var bellek = new MemoryStream();
        ic.CopyTo(bellek);
        return bellek.ToArray();
    }

    /// <summary>
    /// UDF'in ZIP'ine gömülü DER-kodlu PKCS#7 ayrık imzayı (<c>sign.sgn</c>) çıkarır.
    /// </summary>
    public static byte[] ImzaCikar(byte[] udf)
    {
        // There is no ZIP check here, so input that is not a ZIP makes ZipArchive throw. Incele
        // checks before calling this.
        using var akim = new MemoryStream(udf, writable: false);
        using var arsiv = new ZipArchive(akim, ZipArchiveMode.Read);
        var giris = arsiv.GetEntry(ImzaAdi)
                    ?? throw new InvalidOperationException("UDF paketinde sign.sgn yok.");
        using var ic = giris.Open();
        using var bellek = new MemoryStream();
        ic.CopyTo(bellek);
        return bellek.ToArray();
    }

    /// <summary>
    /// Ham ayrık PKCS#7 imzayla, imzalı bir UDF paketi kurar: ZIP arşivi içinde
    /// <c>content.xml</c> (<paramref name="icerikXml"/>) ve <c>sign.sgn</c>
    /// (<paramref name="imzaDer"/>).
    /// </summary>
    public static byte[] ImzaliPaketKur(byte[] icerikXml, byte[] imzaDer)
    {
        using var akim = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. The disposal writes the
        // central directory, so ToArray must come after this block or the ZIP is incomplete.
        using (var arsiv = new ZipArchive(akim, ZipArchiveMode.Create, leaveOpen: true))
        {
            Yaz(arsiv, IcerikAdi, icerikXml);
            Yaz(arsiv, ImzaAdi, imzaDer);
        }
        return akim.ToArray();
    }

    /// <summary>Bir girdiyi ZIP arşivine ekler.</summary>
    private static void Yaz(ZipArchive arsiv, string ad, byte[] veri)
    {
        var girdi = arsiv.CreateEntry(ad, CompressionLevel.Optimal);
        // In Create mode only one entry stream may be open at a time. Disposing it here lets the
        // next entry be created.
        using var akis = girdi.Open();
        akis.Write(veri, 0, veri.Length);
    }

    /// <summary>Düz XML taslağını imzalamadan önce UDF konteynerine alır (zaten ZIP ise olduğu gibi bırakır).</summary>
    public static byte[] ZipeCevir(byte[] udf)
    {
        if (ZipMi(udf))
        {
            // An existing ZIP is returned as is, even if it has no content.xml.
            return udf;
        }

        using var akim = new MemoryStream();
        using (var arsiv = new ZipArchive(akim, ZipArchiveMode.Create, leaveOpen: true))
        {
            Yaz(arsiv, IcerikAdi, udf);
        }
        return akim.ToArray();
    }

    /// <summary>Bir .udf'in içindeki girdiler, adları ve boyutlarıyla.</summary>
    public static IReadOnlyList<string> Girisler(byte[] udf)
    {
        if (!ZipMi(udf))
        {
            // A draft has no entries, so a single placeholder line is returned.
            return ["(düz XML)"];
        }

        using var akim = new MemoryStream(udf, writable: false);
        using var arsiv = new ZipArchive(akim, ZipArchiveMode.Read);
        // Length is the uncompressed size.
        return arsiv.Entries.Select(g => $"{g.Name} ({g.Length} bayt)").ToList();
    }

    /// <summary>UDF'in XML gövdesi metin olarak.</summary>
    public static string IcerikMetni(byte[] udf) => Encoding.UTF8.GetString(IcerikCikar(udf));
}
