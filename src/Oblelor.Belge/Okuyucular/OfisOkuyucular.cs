/*
 * Turns office, web, mail and plain-text files into plain text. Each public method takes a file
 * path, opens the container (zip archive, XML, workbook, RTF stream or MIME message) and walks its
 * structure, writing text runs, line breaks and table rows (cells joined by " | ") into one
 * string. Byte-level text decoding goes through BicimTanima, and the HTML and EML paths share
 * HtmlMetni. Apart from the WordprocessingML namespace the methods share no state, so they can be
 * called in any order. A missing required archive entry raises BelgeHatasi.
 */
using ClosedXML.Excel;
using HtmlAgilityPack;
using MimeKit;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Oblelor.Core.Belgeler;

namespace Oblelor.Belge.Okuyucular;

internal static class OfisOkuyucular
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static string Udf(string yol)
    {
        string xmlMetin;
        // The bytes are decoded before the format is known; only a leading XML declaration in the
        // decoded text decides that it is used directly instead of opening the file as a zip.
        string duzMetin = BicimTanima.MetinCoz(File.ReadAllBytes(yol));
        if (duzMetin.TrimStart().StartsWith("<?xml")) // zipsiz, düz XML UDF (Windows-1254 ise de aynı çözümle)
            xmlMetin = duzMetin;
        else
        using (var arsiv = ZipFile.OpenRead(yol))
        {
            // In the zip form the XML comes from the content.xml entry and is always decoded as
            // UTF-8, whatever MetinCoz produced for the raw file.
            using var stream = (arsiv.GetEntry("content.xml")
                ?? throw new BelgeHatasi("UDF içinde content.xml yok.")).Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            xmlMetin = Encoding.UTF8.GetString(ms.ToArray());
        }

        XDocument doc;
        // Malformed XML is rethrown as BelgeHatasi, so callers see one error type, and the parser
        // exception is kept as the inner exception.
        try
        {
            doc = XDocument.Parse(xmlMetin);
        }
        catch (System.Xml.XmlException xmlEx)
        {
            throw new BelgeHatasi("UDF content.xml çözümlenemedi: " + xmlEx.Message, xmlEx);
        }
        var kok = doc.Root!;
        // The main text is the inner text of the content element; if that element is missing, the
        // main text is an empty string.
        string anaMetin = (kok.Element("content")?.Value ?? "").Trim();

        var alanlar = new Dictionary<string, string>();
        var data = kok.Element("data");
        if (data is not null)
        {
            // Each child of data becomes a name/value pair. Blank values are dropped, and TryAdd
            // keeps the first value when a name repeats.
            foreach (var alan in data.Elements())
            {
                string deger = alan.Value.Trim();
                if (deger.Length > 0) alanlar.TryAdd(alan.Name.LocalName, deger);
            }
        }
        string sonuc = anaMetin;
        // Names are substituted longest first, so a longer name is replaced before a shorter one
        // that could match inside it at a word boundary. A name must stand as a whole word, and
        // doubling $ stops values such as "$1" from being read as group references.
        foreach (var ad in alanlar.Keys.OrderByDescending(a => a.Length))
        {
            sonuc = Regex.Replace(sonuc,
                @"\b" + Regex.Escape(ad) + @"\b", alanlar[ad].Replace("$", "$$"));
        }
        // Values that never reached the text, for example a field whose name does not occur in
        // content, are appended one per line, so no field value is lost.
        var eklenmeyenler = alanlar.Values.Where(d => !sonuc.Contains(d)).ToList();
        if (eklenmeyenler.Count > 0)
            sonuc = (sonuc + "\n" + string.Join("\n", eklenmeyenler)).Trim();
        return sonuc;
    }

    public static string Docx(string yol)
    {
        using var arsiv = ZipFile.OpenRead(yol);
        using var stream = (arsiv.GetEntry("word/document.xml")
            ?? throw new BelgeHatasi("DOCX içinde word/document.xml yok.")).Open();
        var belge = XDocument.Load(stream);
        // A document with no body yields an empty string instead of an error.
        var govde = belge.Root?.Element(W + "body");
        if (govde is null) return "";

        var sb = new StringBuilder();
        // Every descendant is visited, but only paragraphs outside any table and tables not nested
        // in another table are emitted, so text inside tables is written once, by the table
        // branch.
        foreach (var oge in govde.Descendants())
        {
            if (oge.Name == W + "p" && !oge.Ancestors(W + "tbl").Any())
            {
                sb.AppendLine(ParagrafMetni(oge));
            }
            else if (oge.Name == W + "tbl" && !oge.Ancestors(W + "tbl").Any())
            {
                // Descendants also reaches rows of nested tables, so those rows come out as their
                // own lines after the row that holds them.
                foreach (var satir in oge.Descendants(W + "tr"))
                {
                    // Each cell's paragraphs are joined with spaces. A row with cells "A", "" and
                    // "B" becomes "A |  | B", and a row whose cells are all empty is skipped.
                    var hucreler = satir.Elements(W + "tc")
                        .Select(h => string.Join(" ",
                            h.Descendants(W + "p").Select(ParagrafMetni)).Trim())
                        .ToList();
                    if (hucreler.Any(h => h.Length > 0))
                        sb.AppendLine(string.Join(" | ", hucreler));
                }
            }
        }
        return sb.ToString();
    }

    private static string ParagrafMetni(XElement p)
    {
        var sb = new StringBuilder();
        // Only text, tab and break elements add output, and both break forms become a newline;
        // formatting elements contribute nothing.
        foreach (var oge in p.Descendants())
        {
            if (oge.Name == W + "t") sb.Append(oge.Value);
            else if (oge.Name == W + "tab") sb.Append('\t');
            else if (oge.Name == W + "br" || oge.Name == W + "cr") sb.Append('\n');
        }
        return sb.ToString();
    }

    public static string Xlsx(string yol)
    {
        using var wb = new XLWorkbook(yol);
        var sb = new StringBuilder();
        foreach (var sheet in wb.Worksheets)
        {
            // A header line is written for every sheet, even one with no used cells.
            sb.AppendLine($"--- SAYFA: {sheet.Name} ---");
            var aralik = sheet.RangeUsed();
            if (aralik is null) continue;
            foreach (var satir in aralik.Rows())
            {
                // GetFormattedString gives the displayed text, so numbers and dates keep their
                // cell formatting.
                var hucreler = satir.Cells().Select(h => h.GetFormattedString()).ToList();
                if (hucreler.Any(h => h.Trim().Length > 0))
                    sb.AppendLine(string.Join(" | ", hucreler));
            }
        }
        return sb.ToString();
    }

    public static string Rtf(string yol)
    {
        // Latin-1 maps each byte to the char of the same value, so any char of 128 or more is a
        // raw byte. Such bytes are gathered and decoded together as Windows-1254 once an ASCII
        // char, a break or a group end follows.
        string rtf = File.ReadAllText(yol, Encoding.Latin1);
        var sb = new StringBuilder();
        var birakilacaklar = new Stack<bool>();
        bool birak = false;
        int uc = 1, atlanacak = 0;
        var baytlar = new List<byte>();
        void BaytlariBosalt()
        {
            if (baytlar.Count == 0) return;
            sb.Append(BicimTanima.Windows1254.GetString(baytlar.ToArray()));
            baytlar.Clear();
        }

        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            if (c == '{') { birakilacaklar.Push(birak); continue; }
            if (c == '}')
            {
                BaytlariBosalt();
                birak = birakilacaklar.Count > 0 ? birakilacaklar.Pop() : false;
                continue;
            }
            if (c != '\\')
            {
                if (c is not ('\r' or '\n') && !birak)
                {
                    if (atlanacak > 0) { atlanacak--; continue; }
                    if (c < 128) { BaytlariBosalt(); sb.Append(c); }
                    else baytlar.Add((byte)c);
                }
                continue;
            }
            if (i + 1 >= rtf.Length) break;
            char n = rtf[i + 1];
            if (n == '\'' && i + 3 < rtf.Length)
            {
                if (!birak && atlanacak == 0)
                    baytlar.Add(Convert.ToByte(rtf.Substring(i + 2, 2), 16));
                else if (atlanacak > 0) atlanacak--;
                i += 3; continue;
            }
            // \* marks a destination that may be ignored, so the rest of its group is skipped.
            if (n == '*') { birak = true; i++; continue; }
            if (n is '\\' or '{' or '}')
            {
                if (!birak) { BaytlariBosalt(); sb.Append(n); }
                i++; continue;
            }
            if (n == '~') { if (!birak) sb.Append(' '); i++; continue; }
            if (!char.IsLetter(n)) { i++; continue; }

            // A control word is its letters plus an optional signed number and one delimiting
            // space; i is set so that the loop increment lands on the first char after them.
            int j = i + 1;
            while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
            string komut = rtf[(i + 1)..j];
            int k = j;
            var sayi = new StringBuilder();
            if (k < rtf.Length && (rtf[k] == '-' || char.IsDigit(rtf[k])))
            {
                sayi.Append(rtf[k]); k++;
                while (k < rtf.Length && char.IsDigit(rtf[k])) { sayi.Append(rtf[k]); k++; }
            }
            if (k < rtf.Length && rtf[k] == ' ') k++;
            i = k - 1;
            if (birak) continue;
            switch (komut)
            {
                case "par": case "row": case "line": BaytlariBosalt(); sb.Append('\n'); break;
                case "tab": case "cell": BaytlariBosalt(); sb.Append('\t'); break;
                case "uc": uc = int.TryParse(sayi.ToString(), out var o) ? o : 1; break;
                case "u":
                    BaytlariBosalt();
                    if (int.TryParse(sayi.ToString(), out var kod))
                    {
                        if (kod < 0) kod += 65536;
                        sb.Append((char)kod);
                        atlanacak = uc;
                    }
                    break;
                // These destinations hold no body text, so the rest of their group is skipped.
                case "info": case "pict": case "fonttbl": case "colortbl":
                case "footnote": case "stylesheet": case "header": case "footer":
                    birak = true; break;
            }
        }
        // Bytes still pending at the end of input are flushed.
        BaytlariBosalt();
        return sb.ToString();
    }

    public static string Odt(string yol)
    {
        using var arsiv = ZipFile.OpenRead(yol);
        using var stream = (arsiv.GetEntry("content.xml")
            ?? throw new BelgeHatasi("ODT içinde content.xml yok.")).Open();
        var doc = XDocument.Load(stream);
        // Every text node is taken in document order, trimmed, and kept only if not empty, so
        // headings, paragraphs and table cells alike become separate lines.
        return string.Join("\n", doc.DescendantNodes().OfType<XText>()
            .Select(t => t.Value.Trim()).Where(t => t.Length > 0));
    }

    public static string Html(string yol) => HtmlMetni(BicimTanima.MetinCoz(File.ReadAllBytes(yol)));

    public static string HtmlMetni(string html)
    {
        var belge = new HtmlDocument();
        belge.LoadHtml(html);
        // SelectNodes returns null when nothing matches, hence the empty fallback. The matches are
        // copied to a list before removal, so the tree is not changed while it is being
        // enumerated.
        foreach (var dugum in belge.DocumentNode.SelectNodes("//script|//style")?.ToList()
            ?? [])
            dugum.Remove();
        // Text nodes are entity-decoded and trimmed, and empty ones are dropped, so each remaining
        // fragment becomes its own line.
        var parcalar = belge.DocumentNode.DescendantsAndSelf()
            .Where(n => n.NodeType == HtmlNodeType.Text)
            .Select(n => WebUtility.HtmlDecode(n.InnerText).Trim())
            .Where(t => t.Length > 0);
        return string.Join("\n", parcalar);
    }

    public static bool GirisSayfasiMi(string metin)
    {
        // Runs of whitespace collapse to single spaces, so the 400-char limit counts visible text
        // only; longer text is never classed as such a page.
        string tek = string.Join(" ", metin.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (tek.Length >= 400) return false;
        string k = tek.ToLowerInvariant();
        string[] isaretler = ["oturum", "giriş yap", "giris yap", "e-imza", "mobil imza",
                          "yetkiniz yok", "hata olu", "lütfen tekrar", "portal"];
        // Matching is by substring on the lowercased text, so a marker also matches inside longer
        // words.
        return isaretler.Any(k.Contains);
    }

    public static string Eml(string yol)
    {
        var mesaj = MimeMessage.Load(yol);
        var sb = new StringBuilder();
        // A header line is written only when its value has text, so empty address lists and a
        // missing subject are left out.
        void AlanEkle(string ad, string deger)
        {
            if (!string.IsNullOrWhiteSpace(deger)) sb.AppendLine($"{ad}: {deger}");
        }
        AlanEkle("From", mesaj.From.ToString());
        AlanEkle("To", mesaj.To.ToString());
        AlanEkle("Cc", mesaj.Cc.ToString());
        AlanEkle("Date", mesaj.Date.ToString("dd.MM.yyyy HH:mm"));
        AlanEkle("Subject", mesaj.Subject);
        sb.AppendLine();
        string? govde = mesaj.TextBody;
        // The plain-text body is preferred; the HTML body is converted only when the plain one is
        // missing or blank.
        if (string.IsNullOrWhiteSpace(govde) && mesaj.HtmlBody is { } html)
            govde = HtmlMetni(html);
        sb.AppendLine(govde ?? "");
        // Only attachments that are MIME parts with a file name are listed; their contents are not
        // read.
        var dosyalar = mesaj.Attachments.OfType<MimePart>().Select(p => p.FileName)
            .Where(f => !string.IsNullOrEmpty(f)).ToList();
        if (dosyalar.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("EKLER: " + string.Join(", ", dosyalar));
        }
        return sb.ToString();
    }

    public static string Txt(string yol) => BicimTanima.MetinCoz(File.ReadAllBytes(yol));
}
