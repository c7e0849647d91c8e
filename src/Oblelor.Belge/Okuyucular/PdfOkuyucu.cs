/*
 * Reads PDFs in two ways. Metin extracts each page's text in content order, one block per page.
 * SayfaGoruntuleri lazily renders pages to PNG bytes at OcrDpi for OCR, up to a page limit.
 */
using System.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Oblelor.Belge.Okuyucular;

internal static class PdfOkuyucu
{
    public const int OcrDpi = 200;
    public const int OcrAzamiSayfa = 40;

    public static string Metin(string yol)
    {
        using var belge = PdfDocument.Open(yol);
        var sb = new System.Text.StringBuilder();
        foreach (var sayfa in belge.GetPages())
            sb.AppendLine(ContentOrderTextExtractor.GetText(sayfa));
        return sb.ToString();
    }

    /// <summary>
    /// As an iterator, it keeps the file open until enumeration ends or is disposed, and it
    /// disposes each page bitmap after encoding. The counter lets through only the first azamiSayfa
    /// pages, so a 50-page file yields 40 images by default.
    /// </summary>
    public static IEnumerable<byte[]> SayfaGoruntuleri(string yol, int azamiSayfa = OcrAzamiSayfa)
    {
        using var akim = File.OpenRead(yol);
        var secenek = new PDFtoImage.RenderOptions(OcrDpi);
        int sayac = 0;
        using var bitmaps = PDFtoImage.Conversion.ToImages(akim, true, null, secenek).GetEnumerator();
        while (bitmaps.MoveNext())
        {
            using var bitmap = bitmaps.Current;
            if (sayac++ >= azamiSayfa) yield break;
            using var veri = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
            yield return veri.ToArray();
        }
    }
}
