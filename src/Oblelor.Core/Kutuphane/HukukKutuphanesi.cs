/*
 * Holds a fixed catalog of law and resource data that is built once at type initialization, with
 * no methods. TemelKanunlar pairs each law's short code with its title and number. KaynakGruplari
 * groups titled web links under headings. KitaplikUzantilari is a set of document extensions
 * stored with a leading dot and compared with OrdinalIgnoreCase, so ".PDF" matches ".pdf" but
 * "pdf" without the dot matches nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Oblelor.Core.Kutuphane;

/// <summary>
/// Uygulamanın yerleşik hukuk kaynak kataloğu: temel kanunlar ve gruplanmış resmî kaynak bağlantıları.
/// </summary>
public static class HukukKutuphanesi
{
    /// <summary>
    /// Each target-typed new builds a TemelKanun from three positional arguments: short code, full
    /// title and law number. The list keeps the order written here, and since the property is
    /// getter-only every read returns the same instance. The "6284" entry uses its law number as
    /// its code.
    /// </summary>
    public static IReadOnlyList<TemelKanun> TemelKanunlar { get; } =
    [
        new("AY", "Türkiye Cumhuriyeti Anayasası", 2709),
        new("TMK", "Türk Medenî Kanunu", 4721),
        new("TBK", "Türk Borçlar Kanunu", 6098),
        new("TTK", "Türk Ticaret Kanunu", 6102),
        new("HMK", "Hukuk Muhakemeleri Kanunu", 6100),
        new("İİK", "İcra ve İflâs Kanunu", 2004),
        new("TCK", "Türk Ceza Kanunu", 5237),
        new("CMK", "Ceza Muhakemesi Kanunu", 5271),
        new("CGTİK", "Ceza ve Güvenlik Tedbirlerinin İnfazı Hakkında Kanun", 5275),
        new("KK", "Kabahatler Kanunu", 5326),
        new("İşK", "İş Kanunu", 4857),
        new("İMK", "İş Mahkemeleri Kanunu", 7036),
        new("SSGSS", "Sosyal Sigortalar ve Genel Sağlık Sigortası Kanunu", 5510),
        new("TKHK", "Tüketicinin Korunması Hakkında Kanun", 6502),
        new("KMK", "Kat Mülkiyeti Kanunu", 634),
        new("İYUK", "İdari Yargılama Usulü Kanunu", 2577),
        new("VUK", "Vergi Usul Kanunu", 213),
        new("AATUHK", "Amme Alacaklarının Tahsil Usulü Hakkında Kanun", 6183),
        new("HK", "Harçlar Kanunu", 492),
        new("TebK", "Tebligat Kanunu", 7201),
        new("AvK", "Avukatlık Kanunu", 1136),
        new("NK", "Noterlik Kanunu", 1512),
        new("HUAK", "Hukuk Uyuşmazlıklarında Arabuluculuk Kanunu", 6325),
        new("KVKK", "Kişisel Verilerin Korunması Kanunu", 6698),
        new("6284", "Ailenin Korunması ve Kadına Karşı Şiddetin Önlenmesine Dair Kanun", 6284),
        new("TVK", "Türk Vatandaşlığı Kanunu", 5901)
    ];

    /// <summary>
    /// The four groups are built from nested collection expressions, each a heading plus a list of
    /// (title, URL) pairs, holding 3, 5, 6 and 6 links, 20 in all; group and link order stays as
    /// written.
    /// </summary>
    public static IReadOnlyList<KaynakGrubu> KaynakGruplari { get; } =
    [
        new("Mevzuat ve Resmî Gazete",
        [
            new("Resmî Gazete", "https://www.resmigazete.gov.tr"),
            new("Mevzuat Bilgi Sistemi", "https://www.mevzuat.gov.tr"),
            new("TBMM — Kanun Teklifleri", "https://www.tbmm.gov.tr")
        ]),
        new("Karar Arama",
        [
            new("Yargıtay Karar Arama", "https://karararama.yargitay.gov.tr"),
            new("Danıştay Karar Arama", "https://karararama.danistay.gov.tr"),
            new("Anayasa Mahkemesi Kararlar Bilgi Bankası", "https://kararlarbilgibankasi.anayasa.gov.tr"),
            new("UYAP Emsal Karar", "https://emsal.uyap.gov.tr"),
            new("AİHM — HUDOC", "https://hudoc.echr.coe.int")
        ]),
        new("Meslek ve Yargı",
        [
            new("UYAP Avukat Portal", "https://avukat.uyap.gov.tr"),
            new("Türkiye Barolar Birliği", "https://www.barobirlik.org.tr"),
            new("Adalet Bakanlığı", "https://www.adalet.gov.tr"),
            new("Arabuluculuk Daire Başkanlığı", "https://adb.adalet.gov.tr"),
            new("Türkiye Noterler Birliği", "https://www.tnb.org.tr"),
            new("e-Devlet Kapısı", "https://www.turkiye.gov.tr")
        ]),
        new("Sicil, Tebligat ve Oranlar",
        [
            new("MERSİS — Merkezi Sicil", "https://mersis.ticaret.gov.tr"),
            new("Türkiye Ticaret Sicili Gazetesi", "https://www.ticaretsicil.gov.tr"),
            new("UETS — Elektronik Tebligat", "https://www.etebligat.gov.tr"),
            new("TCMB — Faiz Oranları", "https://www.tcmb.gov.tr"),
            new("TÜİK — Enflasyon (ÜFE/TÜFE)", "https://www.tuik.gov.tr"),
            new("SGK", "https://www.sgk.gov.tr")
        ])
    ];

    /// <summary>Kitaplığa alınabilen belge uzantıları (büyük/küçük harf duyarsız).</summary>
    public static readonly HashSet<string> KitaplikUzantilari = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".docx", ".doc", ".udf", ".txt", ".rtf", ".odt", ".epub", ".md", ".html", ".htm"
    };
}
