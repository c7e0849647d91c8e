/*
 * Writes a document draft as a ZIP archive holding a single content.xml. Yaz walks the paragraphs
 * while filling two buffers: the plain text of the whole document, and the paragraph markup whose
 * slices point into that text by character offset and length. Dilim builds one slice with its run
 * formatting, while small helpers convert centimetres to points, format numbers invariantly and
 * escape XML. The text is written into a CDATA block, followed by the page margins, the markup and
 * the body style.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using Oblelor.Core.Belgeler;

namespace Oblelor.Belge.Yazicilar;

/// <summary>
/// Ulusal Yargı Ağı (UYAP) editöründe açılabilen .UDF (Uyap Document Format) biçimini üretir.
///
/// UDF bir ZIP arşividir; içindeki content.xml düz metni CDATA bloğunda,
/// paragraf ve biçim bilgisini ise ayrı öğelerde taşır.
/// </summary>
public static class UdfYazici
{
    public static void Yaz(BelgeTaslagi taslak, string yol)
    {
        // Offsets in the markup index into this buffer, so each slice must be written using the
        // current length before its text is appended.
        var metin = new StringBuilder();
        var ogeler = new StringBuilder();
        var bicim = taslak.Bicim;

        foreach (var satir in taslak.Paragraflar)
        {
            var stil = new StringBuilder();
            // Alignment is written as the numeric code from Hiza; justified, for example, is 3.
            stil.Append(" Alignment=\"").Append(Hiza(satir.Hiza)).Append('"');
            var solPt = Cm2Pt(satir.SolGirinti);
            // This is the same first-line rule as in PdfYazici: an explicit indent, or else the
            // document default for justified paragraphs only.
            var ilkSatirCm = satir.IlkSatirGirintisi
                ?? (satir.Hiza == ParagrafHizasi.Yasla ? bicim.IlkSatirGirintisi : 0.0);
            var ilkPt = Cm2Pt(ilkSatirCm);
            if (solPt != 0)
            {
                stil.Append(" LeftIndent=\"").Append(SayiMetni(solPt)).Append('"');
            }
            if (ilkPt != 0)
            {
                stil.Append(" FirstLineIndent=\"").Append(SayiMetni(ilkPt)).Append('"');
            }
            // Spacing below falls back to the document's paragraph spacing and is omitted when it
            // is zero or negative.
            var sonrasiPt = satir.SonrasiBosluk ?? bicim.ParagrafArasi;
            if (sonrasiPt > 0)
            {
                stil.Append(" SpaceBelow=\"").Append(SayiMetni(sonrasiPt)).Append('"');
            }
            // Only spacing above single is written, and only as the extra part: SatirAraligi 1.5
            // gives LineSpacing "0.5", and 1.0 writes nothing.
            if (bicim.SatirAraligi > 1.01)
            {
                stil.Append(" LineSpacing=\"").Append(SayiMetni(bicim.SatirAraligi - 1.0)).Append('"');
            }
            ogeler.Append("<paragraph").Append(stil).Append('>');

            // A paragraph without parts gets one empty part, so it still emits a slice that covers
            // its newline.
            var parcalar = satir.Parcalar.Count > 0 ? satir.Parcalar : [new Parca("", false, false, false)];
            for (var i = 0; i < parcalar.Count; i++)
            {
                var parca = parcalar[i];
                // Every paragraph ends with a newline counted in its last slice: parts "Ab" and
                // "c" starting at offset 0 yield slices 0/2 and 2/2 and the text "Abc" plus a
                // newline.
                var sonuncu = i == parcalar.Count - 1;
                if (parca.Sekme)
                {
                    // Sekme, metinde tek karakterlik bir tab öğesi olarak yer alır.
                    ogeler.Append("<tab startOffset=\"").Append(metin.Length).Append("\" length=\"1\" />");
                    metin.Append('\t');
                    if (sonuncu)
                    {
                        // Sekmeyle biten satırın sonu için ayrı bir dilim.
                        ogeler.Append(Dilim(metin.Length, 1, null, satir.Punto, bicim));
                        metin.Append('\n');
                    }
                    continue;
                }
                var t = parca.Metin;
                var uzunluk = t.Length + (sonuncu ? 1 : 0);
                ogeler.Append(Dilim(metin.Length, uzunluk, parca, satir.Punto, bicim));
                metin.Append(t);
                if (sonuncu)
                {
                    metin.Append('\n');
                }
            }
            ogeler.Append("</paragraph>");
        }

        var icerik = new StringBuilder();
        icerik.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n\n<template format_id=\"1.8\" >\n");
        // Any "]]>" in the text is split across two CDATA sections so the block cannot close
        // early; the parsed text stays unchanged, so the slice offsets still hold.
        icerik.Append("<content><![CDATA[").Append(metin.ToString().Replace("]]>", "]]]]><![CDATA[>")).Append("]]></content>\n");
        // Margins are converted from centimetres to points, so 2.5 cm becomes 70.87.
        icerik.Append("<properties><pageFormat mediaSizeName=\"1\"")
            .Append(" leftMargin=\"").Append(SayiMetni(Cm2Pt(bicim.SolKenar))).Append('"')
            .Append(" rightMargin=\"").Append(SayiMetni(Cm2Pt(bicim.SagKenar))).Append('"')
            .Append(" topMargin=\"").Append(SayiMetni(Cm2Pt(bicim.UstKenar))).Append('"')
            .Append(" bottomMargin=\"").Append(SayiMetni(Cm2Pt(bicim.AltKenar))).Append('"')
            .Append(" paperOrientation=\"1\" headerFOffset=\"20.0\" footerFOffset=\"20.0\" /></properties>\n");
        icerik.Append("<elements resolver=\"hvl-default\" >\n").Append(ogeler).Append("\n</elements>\n");
        // The body family and size go into the hvl-default style that the elements name as
        // resolver, so a slice needs an explicit size only when it differs.
        icerik.Append("<styles><style name=\"default\" description=\"Geçerli\" family=\"Dialog\" size=\"12\" bold=\"false\" italic=\"false\" />")
            .Append("<style name=\"hvl-default\" family=\"").Append(Xml(bicim.YaziTipi)).Append("\" size=\"").Append(SayiMetni(bicim.Punto)).Append("\" description=\"Gövde\" /></styles>\n");
        icerik.Append("</template>\n");

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        // FileMode.Create overwrites an existing file. The using declarations dispose the entry
        // stream, then the archive, then the file, so the archive directory is written before the
        // file closes.
        using var akis = new FileStream(yol, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(akis, ZipArchiveMode.Create);
        using var giris = zip.CreateEntry("content.xml", CompressionLevel.Optimal).Open();
        // The bytes are UTF-8 without a byte order mark, matching the encoding declared in the
        // header.
        var baytlar = new UTF8Encoding(false).GetBytes(icerik.ToString());
        giris.Write(baytlar, 0, baytlar.Length);
    }

    /// <summary>
    /// Builds one content slice. Style attributes appear only when set, and family with size only
    /// when the paragraph size differs from the body size by more than 0.01 points; a null part
    /// gives a plain slice.
    /// </summary>
    private static string Dilim(int baslangic, int uzunluk, Parca? parca, double? punto, YazimBicimi b)
    {
        var oge = new StringBuilder("<content");
        if (parca is { Kalin: true })
        {
            oge.Append(" bold=\"true\"");
        }
        if (parca is { Italik: true })
        {
            oge.Append(" italic=\"true\"");
        }
        if (parca is { AltiCizili: true })
        {
            oge.Append(" underline=\"true\"");
        }
        if (punto is { } p && Math.Abs(p - b.Punto) > 0.01)
        {
            oge.Append(" family=\"").Append(Xml(b.YaziTipi)).Append("\" size=\"").Append(SayiMetni(p)).Append('"');
        }
        oge.Append(" startOffset=\"").Append(baslangic).Append("\" length=\"").Append(uzunluk).Append("\" />");
        return oge.ToString();
    }

    private static int Hiza(ParagrafHizasi h) => h switch
    {
        ParagrafHizasi.Orta => 1,
        ParagrafHizasi.Sag => 2,
        ParagrafHizasi.Yasla => 3,
        _ => 0,
    };

    /// <summary>
    /// The result is rounded to two decimals, so 1.25 cm gives 35.43 pt.
    /// </summary>
    private static double Cm2Pt(double cm) => Math.Round(cm * 72.0 / 2.54, 2);

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator, and the format gives one or two
    /// decimals: 12 becomes "12.0" and 70.866 becomes "70.87".
    /// </summary>
    private static string SayiMetni(double d) => d.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Escapes markup characters for use in attribute values, and a null result becomes an empty
    /// string.
    /// </summary>
    private static string Xml(string s) => SecurityElement.Escape(s) ?? "";
}
