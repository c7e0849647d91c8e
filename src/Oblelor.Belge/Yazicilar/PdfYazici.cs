/*
 * Turns a document draft into an A4 PDF with MigraDoc. Yaz first installs a process-wide font
 * resolver once, then picks a usable font family. It builds a MigraDoc document whose Normal
 * style, page margins and footer come from the draft's format settings, and adds one paragraph per
 * draft line with its formatted runs. Finally it renders and saves the file. The nested resolver
 * serves both the family check and the rendering.
 */
using Oblelor.Core.Belgeler;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace Oblelor.Belge.Yazicilar;

/// <summary>
/// Belge taslağını MigraDoc üzerinden PDF'e çevirir.
/// </summary>
public static class PdfYazici
{
    /// <summary>
    /// Guards the one-time assignment of the global font resolver, which every thread in the
    /// process shares.
    /// </summary>
    private static readonly object Kilit = new();
    private static bool _fontHazir;

    public static void Yaz(BelgeTaslagi taslak, string yol)
    {
        // Must run before YaziTipiSec, because the XFont probe there resolves families through the
        // global resolver set here.
        FontlariHazirla();

        var bicim = taslak.Bicim;
        var yaziTipi = YaziTipiSec(bicim.YaziTipi);

        var doc = new Document();
        doc.Info.Title = taslak.Baslik;
        doc.Info.Subject = taslak.Baslik;
        doc.Info.Author = "";

        var normal = doc.Styles["Normal"];
        normal.Font.Name = yaziTipi;
        normal.Font.Size = Unit.FromPoint(bicim.Punto);
        // With the Multiple rule, the numeric value of SatirAraligi acts as a factor of the line
        // height, so 1.5 gives one-and-a-half spacing.
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
        normal.ParagraphFormat.LineSpacing = Unit.FromPoint(bicim.SatirAraligi);
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(bicim.ParagrafArasi);

        var section = doc.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(bicim.SolKenar);
        section.PageSetup.RightMargin = Unit.FromCentimeter(bicim.SagKenar);
        section.PageSetup.TopMargin = Unit.FromCentimeter(bicim.UstKenar);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(bicim.AltKenar);
        section.PageSetup.FooterDistance = Unit.FromCentimeter(1.0);

        // Altbilgi: sağ alta sayfa numarası
        var footer = section.Footers.Primary.AddParagraph();
        // Footer text is four points smaller than body text but never below 7: Punto 12 gives 8,
        // and Punto 10 gives 7.
        footer.Format.Font.Size = Unit.FromPoint(Math.Max(7, bicim.Punto - 4));
        footer.Format.Font.Color = Colors.Gray;
        footer.Format.Alignment = ParagraphAlignment.Right;
        // When footer text exists, the line becomes left-aligned, and a right tab stop at the text
        // width pushes the page counter to the right margin.
        if (taslak.AltBilgi.Length > 0)
        {
            footer.Format.Alignment = ParagraphAlignment.Left;
            // A4 is 21 cm wide, so left and right margins of 2.5 cm place the stop at 16 cm.
            var genislik = Unit.FromCentimeter(21.0 - bicim.SolKenar - bicim.SagKenar);
            footer.Format.AddTabStop(genislik, TabAlignment.Right);
            footer.AddText(taslak.AltBilgi);
            footer.AddTab();
        }
        // The page and page-count fields are filled in at render time, for example "Sayfa 2 / 5".
        footer.AddText("Sayfa ");
        footer.AddPageField();
        footer.AddText(" / ");
        footer.AddNumPagesField();

        foreach (var satir in taslak.Paragraflar)
        {
            var paragraf = section.AddParagraph();
            paragraf.Format.Alignment = satir.Hiza switch
            {
                ParagrafHizasi.Orta => ParagraphAlignment.Center,
                ParagrafHizasi.Sag => ParagraphAlignment.Right,
                ParagrafHizasi.Yasla => ParagraphAlignment.Justify,
                _ => ParagraphAlignment.Left,
            };
            // An explicit first-line indent wins; otherwise only justified paragraphs take the
            // document default, and all others start flush.
            var ilkSatir = satir.IlkSatirGirintisi
                ?? (satir.Hiza == ParagrafHizasi.Yasla ? bicim.IlkSatirGirintisi : 0.0);
            paragraf.Format.LeftIndent = Unit.FromCentimeter(satir.SolGirinti);
            paragraf.Format.FirstLineIndent = Unit.FromCentimeter(ilkSatir);
            // Paragraph-level spacing and size override the Normal style only when the draft line
            // sets them.
            if (satir.SonrasiBosluk is { } sonrasi)
            {
                paragraf.Format.SpaceAfter = Unit.FromPoint(sonrasi);
            }
            if (satir.Punto is { } punto)
            {
                paragraf.Format.Font.Size = Unit.FromPoint(punto);
            }
            if (satir.SekmeDuragi is { } durak)
            {
                paragraf.Format.TabStops.AddTabStop(Unit.FromCentimeter(durak), TabAlignment.Left);
            }

            foreach (var parca in satir.Parcalar)
            {
                if (parca.Sekme)
                {
                    paragraf.AddTab();
                    continue;
                }
                // Empty text runs are skipped so that no empty formatted text is added, while tab
                // parts are added even though they carry no text.
                if (parca.Metin.Length == 0)
                {
                    continue;
                }
                var ft = paragraf.AddFormattedText(parca.Metin);
                ft.Bold = parca.Kalin;
                ft.Italic = parca.Italik;
                if (parca.AltiCizili)
                {
                    ft.Underline = MigraDocCore.DocumentObjectModel.Underline.Single;
                }
            }
        }

        // The true argument selects Unicode text encoding for the PDF.
        var renderer = new PdfDocumentRenderer(true) { Document = doc };
        renderer.RenderDocument();
        // GetFullPath makes a bare file name resolve against the current directory, so
        // GetDirectoryName yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        renderer.PdfDocument.Save(yol);
    }

    /// <summary>
    /// Returns the requested family if building an XFont for it through the installed resolver
    /// succeeds; a blank name or any exception falls back to Times New Roman.
    /// </summary>
    private static string YaziTipiSec(string istenen)
    {
        if (string.IsNullOrWhiteSpace(istenen))
        {
            return "Times New Roman";
        }

        try
        {
            _ = new PdfSharpCore.Drawing.XFont(istenen, 12);
            return istenen;
        }
        catch (Exception)
        {
            return "Times New Roman";
        }
    }

    private static void FontlariHazirla()
    {
        lock (Kilit)
        {
            // Later calls return here, so only one resolver instance is ever installed.
            if (_fontHazir)
            {
                return;
            }
            GlobalFontSettings.FontResolver = new YaziTipiCozucu();
            _fontHazir = true;
        }
    }

    /// <summary>
    /// Sistemde olmayan aileyi sessizce ilk yazı tipine çevirmeyen çözücü: bulunamayan aile için
    /// <c>null</c> döner, böylece <see cref="YaziTipiSec"/> Times New Roman'a düşer. Times New Roman,
    /// Arial ve Courier New kurulu değilse ölçüleri aynı Liberation ailesi kullanılır.
    /// </summary>
    private sealed class YaziTipiCozucu : IFontResolver
    {
        /// <summary>
        /// The lookup is case-insensitive, so "arial" also maps to Liberation Sans.
        /// </summary>
        private static readonly Dictionary<string, string> Esdegerler = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Times New Roman"] = "Liberation Serif",
            ["Arial"] = "Liberation Sans",
            ["Courier New"] = "Liberation Mono",
        };

        /// <summary>
        /// NullIfFontNotFound makes a missing family return null instead of a substitute, which
        /// lets ResolveTypeface try the equivalent family.
        /// </summary>
        private readonly PdfSharpCore.Utils.FontResolver _sistem = new() { NullIfFontNotFound = true };

        public string DefaultFontName => "Times New Roman";

        /// <summary>
        /// Asks for the family as given first, and only on failure for its Liberation equivalent; a
        /// family with no match and no equivalent yields null.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string aile, bool kalin, bool italik) =>
            _sistem.ResolveTypeface(aile, kalin, italik)
            ?? (Esdegerler.TryGetValue(aile, out var esdeger) ? _sistem.ResolveTypeface(esdeger, kalin, italik) : null)!;

        /// <summary>
        /// Font bytes come from the same system resolver that produced the face name.
        /// </summary>
        public byte[] GetFont(string yuz) => _sistem.GetFont(yuz);
    }
}
