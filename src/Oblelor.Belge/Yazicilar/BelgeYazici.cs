using Oblelor.Core.Belgeler;

namespace Oblelor.Belge.Yazicilar;

/// <summary>Üretilen belgeyi uzantısına göre yazar: yazıcı uzantıya göre dallanır.</summary>
public static class BelgeYazici
{
    /// <summary>SaveFileDialog filtresi — UDF birinci; PDF/DOCX, TXT son çare.</summary>
    public const string DosyaSuzgeci =
        "UYAP belgesi (*.udf)|*.udf|PDF (*.pdf)|*.pdf|Word belgesi (*.docx)|*.docx|Metin (*.txt)|*.txt";

    public static void Yaz(BelgeTaslagi taslak, string yol)
    {
        // The extension is lower-cased invariantly, so ".UDF" or ".Pdf" pick the same writer as
        // their lower-case forms.
        switch (Path.GetExtension(yol).ToLowerInvariant())
        {
            case ".udf":  UdfYazici.Yaz(taslak, yol);  break;
            case ".pdf":  PdfYazici.Yaz(taslak, yol);  break;
            case ".docx": DocxYazici.Yaz(taslak, yol); break;
            // Any other extension, or none, falls back to plain text; UTF8Encoding(false) writes
            // no byte-order mark.
            default:      File.WriteAllText(yol, taslak.DuzMetin, new System.Text.UTF8Encoding(false)); break;
        }
    }
}
