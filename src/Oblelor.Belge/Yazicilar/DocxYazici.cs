/*
 * Writes a BelgeTaslagi as a .docx package with the OpenXML SDK. Document-wide font, size and
 * spacing go into the style defaults. Each paragraph overrides alignment, indentation, tab stop,
 * spacing and size where the draft sets them, and runs carry bold, italic and underline. The
 * footer holds the optional footer text, a right tab stop at the text width and PAGE/NUMPAGES
 * fields. The closing section properties set A4 size and margins and link that footer.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Oblelor.Core.Belgeler;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;

namespace Oblelor.Belge.Yazicilar;

/// <summary>
/// Belge taslağını Word (.docx) olarak yazar: A4, kenarlar, varsayılan yazı tipi/punto/aralıklar
/// biçimden; paragraf hizası, girintiler, sekme durağı, kalın/italik/altı çizili parçalar ve
/// altbilgide "Sayfa X / Y".
/// </summary>
public static class DocxYazici
{
    /// <summary>
    /// Twips per centimetre: 1440 per inch divided by 2.54 is about 567.
    /// </summary>
    private const int CmTwip = 567;

    public static void Yaz(BelgeTaslagi taslak, string yol)
    {
        var bicim = taslak.Bicim;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        using var belge = WordprocessingDocument.Create(yol, WordprocessingDocumentType.Document);
        belge.PackageProperties.Title = taslak.Baslik;
        var ana = belge.AddMainDocumentPart();

        ana.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(new DocDefaults(
            new RunPropertiesDefault(new RunPropertiesBaseStyle(
                new RunFonts { Ascii = bicim.YaziTipi, HighAnsi = bicim.YaziTipi, ComplexScript = bicim.YaziTipi, EastAsia = bicim.YaziTipi },
                new FontSize { Val = YarimPunto(bicim.Punto) },
                new FontSizeComplexScript { Val = YarimPunto(bicim.Punto) })),
            new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(new SpacingBetweenLines
            {
                Line = ((int)Math.Round(bicim.SatirAraligi * 240)).ToString(CultureInfo.InvariantCulture),
                LineRule = LineSpacingRuleValues.Auto,
                After = Twip20(bicim.ParagrafArasi),
            }))));

        var altbilgi = ana.AddNewPart<FooterPart>();
        var altParagraf = new Paragraph(new ParagraphProperties(
            new Tabs(new TabStop { Val = TabStopValues.Right, Position = (int)((21.0 - bicim.SolKenar - bicim.SagKenar) * CmTwip) }),
            new Justification { Val = taslak.AltBilgi.Length > 0 ? JustificationValues.Left : JustificationValues.Right }));
        // The footer is four points smaller than the body, but never below 7: 12 pt gives 8, and
        // 10 pt gives 7.
        var altPunto = new FontSize { Val = YarimPunto(Math.Max(7, bicim.Punto - 4)) };
        if (taslak.AltBilgi.Length > 0)
            altParagraf.Append(AltbilgiParcasi(taslak.AltBilgi, altPunto), new Run(new RunProperties((FontSize)altPunto.CloneNode(true)), new TabChar()));
        // PAGE and NUMPAGES are simple fields, so Word shows the current page number and the total
        // page count.
        altParagraf.Append(AltbilgiParcasi("Sayfa ", altPunto), new SimpleField(AltbilgiParcasi("1", altPunto)) { Instruction = "PAGE" },
            AltbilgiParcasi(" / ", altPunto), new SimpleField(AltbilgiParcasi("1", altPunto)) { Instruction = "NUMPAGES" });
        altbilgi.Footer = new Footer(altParagraf);

        var govde = new Body();
        foreach (var satir in taslak.Paragraflar)
        {
            // An explicit first-line indent wins. Otherwise justified paragraphs take the format's
            // default and all others get 0.
            var ilkSatir = satir.IlkSatirGirintisi ?? (satir.Hiza == ParagrafHizasi.Yasla ? bicim.IlkSatirGirintisi : 0.0);
            var girinti = new Indentation { Left = ((int)Math.Round(satir.SolGirinti * CmTwip)).ToString(CultureInfo.InvariantCulture) };
            // A negative value becomes a hanging indent: -0.5 cm gives Hanging 284, since 283.5
            // rounds to even.
            if (ilkSatir >= 0)
                girinti.FirstLine = ((int)Math.Round(ilkSatir * CmTwip)).ToString(CultureInfo.InvariantCulture);
            else
                girinti.Hanging = ((int)Math.Round(-ilkSatir * CmTwip)).ToString(CultureInfo.InvariantCulture);

            var ozellik = new ParagraphProperties();
            // Paragraph properties are appended in schema order (tabs, spacing, ind, jc).
            if (satir.SekmeDuragi is { } durak)
                ozellik.Append(new Tabs(new TabStop { Val = TabStopValues.Left, Position = (int)Math.Round(durak * CmTwip) }));
            if (satir.SonrasiBosluk is { } sonrasi)
                ozellik.Append(new SpacingBetweenLines { After = Twip20(sonrasi) });
            ozellik.Append(girinti, new Justification
            {
                Val = satir.Hiza switch
                {
                    ParagrafHizasi.Orta => JustificationValues.Center,
                    ParagrafHizasi.Sag => JustificationValues.Right,
                    ParagrafHizasi.Yasla => JustificationValues.Both,
                    _ => JustificationValues.Left,
                },
            });

            var paragraf = new Paragraph(ozellik);
            foreach (var parca in satir.Parcalar)
            {
                // The paragraph's Punto, when set, is applied to every run of that paragraph.
                var rpr = new RunProperties();
                if (parca.Kalin) rpr.Append(new Bold());
                if (parca.Italik) rpr.Append(new Italic());
                if (satir.Punto is { } punto) rpr.Append(new FontSize { Val = YarimPunto(punto) }); // şema sırası: sz, u'dan önce
                if (parca.AltiCizili) rpr.Append(new Underline { Val = UnderlineValues.Single });
                paragraf.Append(parca.Sekme
                    ? new Run(rpr, new TabChar())
                    : new Run(rpr, new Text(parca.Metin) { Space = SpaceProcessingModeValues.Preserve }));
            }
            govde.Append(paragraf);
        }

        // Section properties are appended as the body's last child. 11906×16838 twips is A4.
        govde.Append(new SectionProperties(
            new FooterReference { Type = HeaderFooterValues.Default, Id = ana.GetIdOfPart(altbilgi) },
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin
            {
                Left = (uint)Math.Round(bicim.SolKenar * CmTwip),
                Right = (uint)Math.Round(bicim.SagKenar * CmTwip),
                Top = (int)Math.Round(bicim.UstKenar * CmTwip),
                Bottom = (int)Math.Round(bicim.AltKenar * CmTwip),
                Footer = CmTwip,
            }));
        ana.Document = new Document(govde);
    }

    private static Run AltbilgiParcasi(string metin, FontSize punto) =>
        new(new RunProperties((FontSize)punto.CloneNode(true)), new Text(metin) { Space = SpaceProcessingModeValues.Preserve });

    /// <summary>
    /// Sizes are in half-points: 11.5 pt becomes 23.
    /// </summary>
    private static string YarimPunto(double punto) => ((int)Math.Round(punto * 2)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Spacing is in twentieths of a point: 6 pt becomes 120.
    /// </summary>
    private static string Twip20(double pt) => ((int)Math.Round(pt * 20)).ToString(CultureInfo.InvariantCulture);
}
