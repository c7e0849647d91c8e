/*
 * Turns a saved chat into a report in two forms: a self-contained HTML page with inline styles,
 * and a BelgeTaslagi of styled paragraphs for a PDF or Word writer. Both walk the messages in
 * order. Each user message becomes a numbered question. Each other message is parsed with
 * BasitBicim.Ayristir into blocks that BlokHtml or BlokEkle render, followed by its consulted
 * sources when there are any. On the HTML path every piece of chat text goes through Kacis before
 * it is written, while the draft path passes plain strings to Parca.
 */
using System.Net;
using System.Text;
using Oblelor.Core.Belgeler;

namespace Oblelor.Core.Danisma;

/// <summary>Tamamlanmış bir sohbeti rapora çevirir: bağımsız HTML sayfası ya da (PDF/Word çıktısı için) düzenli bir <see cref="BelgeTaslagi"/>.</summary>
public static class DanismaRaporu
{
    /// <summary>
    /// Holds pairs of description and pattern separated by "|", in the form a file dialog Filter
    /// takes. The order is HTML, PDF, Word, UDF.
    /// </summary>
    public static string DosyaSuzgeci =
        "HTML raporu (*.html)|*.html|" +
        "PDF (*.pdf)|*.pdf|" +
        "Word belgesi (*.docx)|*.docx|" +
        "UYAP belgesi (*.udf)|*.udf";
    /// <summary>
    /// avukat may be empty, and then it is left out of the header line. It must not be null,
    /// because its Length is read.
    /// </summary>
    public static string Html(SohbetKaydi sohbet, string avukat)
    {
        var s = new StringBuilder();
        s.AppendLine("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\">");
        s.AppendLine($"<title>{Kacis(sohbet.Baslik)} — Danışma Raporu</title>");
        s.AppendLine("""
            <style>
            :root { color-scheme: light; }
            body { font-family: "Segoe UI", Arial, sans-serif; max-width: 860px; margin: 32px auto; padding: 0 20px; color: #1f2937; line-height: 1.55; }
            header { border-bottom: 2px solid #1e4e9c; padding-bottom: 12px; margin-bottom: 24px; }
            header h1 { margin: 0 0 4px; font-size: 22px; color: #1e4e9c; }
            header .kunye { color: #6b7280; font-size: 13px; }
            .belgeler { background: #f3f6fb; border-left: 3px solid #8fb4ec; padding: 8px 12px; font-size: 13px; margin-bottom: 24px; }
            .soru { margin-top: 28px; }
            .soru h2 { font-size: 15px; margin: 0 0 8px; color: #1e4e9c; }
            .soru .metin { background: #eff6ff; border-radius: 6px; padding: 10px 14px; white-space: pre-wrap; }
            .yanit { margin-top: 12px; }
            .yanit h3 { font-size: 14px; margin: 16px 0 6px; }
            .yanit h4 { font-size: 13.5px; margin: 12px 0 4px; }
            .yanit p { margin: 0 0 10px; text-align: justify; }
            .yanit ul, .yanit ol { margin: 0 0 10px 22px; padding: 0; }
            .yanit li { margin-bottom: 4px; }
            .kaynaklar { font-size: 12px; color: #6b7280; border-top: 1px dashed #d6dee9; padding-top: 6px; margin-top: 10px; white-space: pre-wrap; }
            footer { margin-top: 40px; font-size: 11.5px; color: #9ca3af; border-top: 1px solid #e5e7eb; padding-top: 8px; }
            @media print { body { margin: 0; max-width: none; } .soru { page-break-inside: avoid; } }
            </style></head><body>
            """);

        s.AppendLine($"<header>");
        s.AppendLine($"<h1>{Kacis(sohbet.Baslik)}</h1>");
        s.AppendLine($"<div class=\"kunye\">Hukuki danışma raporu · {sohbet.Olusturma:dd.MM.yyyy} – {sohbet.SonGuncelleme:dd.MM.yyyy}"
                     + (avukat.Length > 0 ? $" · {Kacis(avukat)}" : "") + "</div>");
        s.AppendLine("</header>");

        if (sohbet.Belgeler.Count > 0)
        {
            s.AppendLine("<div class=\"belgeler\"><b>Konuşmaya dahil belgeler:</b><br>");
            // Document titles are encoded one by one and then joined with <br>, so markup inside a
            // title cannot break the list.
            s.AppendLine(string.Join("<br>", sohbet.Belgeler.Select(Kacis)));
            s.AppendLine("</div>");
        }

        // Counts only user messages, so replies never advance the question number.
        var soruSayisi = 0;
        foreach (var m in sohbet.Mesajlar)
        {
            if (m.KullaniciMi)
            {
                soruSayisi++;
                s.AppendLine("<section class=\"soru\">");
                s.AppendLine($"<h2>{soruSayisi}. Soru <span style=\"font-weight:normal;color:#9ca3af;font-size:12px\">({m.Zaman:dd.MM.yyyy HH:mm})</span></h2>");
                // Question text is escaped but keeps its own line breaks, because the metin class
                // uses white-space: pre-wrap.
                s.AppendLine($"<div class=\"metin\">{Kacis(m.Metin.Trim())}</div>");
                s.AppendLine("</section>");
            }
            else
            {
                s.AppendLine("<div class=\"yanit\">");
                // Replies are not escaped as a whole. Each block goes through BlokHtml, which
                // escapes the text and adds tags only for headings, lists and bold runs.
                foreach (var blok in BasitBicim.Ayristir(m.Metin))
                    s.AppendLine(BlokHtml(blok));
                if (m.Kaynaklar.Trim().Length > 0)
                    s.AppendLine($"<div class=\"kaynaklar\"><b>Bakılan kaynaklar</b>\n{Kacis(m.Kaynaklar.Trim())}</div>");
                s.AppendLine("</div>");
            }
        }

        s.AppendLine("<footer>Bu rapor Kalemdar uygulamasının danışma modülünde üretilmiştir. Yapay zekâ yanıtları hukuki görüş değildir; atıf yapılan karar ve mevzuat metinleri kullanılmadan önce doğrulanmalıdır.</footer>");
        s.AppendLine("</body></html>");
        return s.ToString();
    }

    /// <summary>
    /// Level 1 headings become h3 and all deeper levels become h4. List items carry no source
    /// numbers, so an ol always renumbers from 1.
    /// </summary>
    private static string BlokHtml(BasitBicim.Blok b) => b.Tur switch
    {
        BasitBicim.BlokTuru.Baslik => b.Seviye <= 1 ? $"<h3>{Satir(b.Metin)}</h3>" : $"<h4>{Satir(b.Metin)}</h4>",
        BasitBicim.BlokTuru.MaddeListesi => "<ul>" + string.Join("", b.Maddeler.Select(m => $"<li>{Satir(m)}</li>")) + "</ul>",
        BasitBicim.BlokTuru.NumaraliListe => "<ol>" + string.Join("", b.Maddeler.Select(m => $"<li>{Satir(m)}</li>")) + "</ol>",
        _ => $"<p>{Satir(b.Metin)}</p>",
    };

    /// <summary>
    /// Splits the text into bold and plain runs and escapes each run separately, so &lt;b&gt; is
    /// the only markup this adds.
    /// </summary>
    private static string Satir(string metin)
    {
        var s = new StringBuilder();
        foreach (var (parca, kalin) in BasitBicim.Parcala(metin))
            s.Append(kalin ? $"<b>{Kacis(parca)}</b>" : Kacis(parca));
        return s.ToString();
    }
    private static string Kacis(string s) => WebUtility.HtmlEncode(s);

    /// <summary>Aynı içeriği PDF/Word üretici tarafından basılacak bir belge taslağına çevirir — kalın ifadeler,
    /// başlıklar ve liste girintileri korunur.</summary>
    public static BelgeTaslagi Taslak(SohbetKaydi sohbet, string avukat)
    {
        // The base formatting is set once on the draft. The paragraphs below override size,
        // alignment and spacing one by one.
        var t = new BelgeTaslagi
        {
            Baslik = $"{sohbet.Baslik} — Danışma Raporu",
            Bicim = new YazimBicimi { YaziTipi = "Times New Roman", Punto = 11, SatirAraligi = 1.15, ParagrafArasi = 6, IlkSatirGirintisi = 0, IkiYanaYasla = true },
            AltBilgi = $"Danışma raporu · {sohbet.Olusturma:dd.MM.yyyy}" + (avukat.Length > 0 ? $" · {avukat}" : ""),
        };
        // The title and subtitle lines mirror the HTML header. Here avukat is written unescaped,
        // because the output is not markup.
        t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca(sohbet.Baslik, Kalin: true) })
            { Hiza = ParagrafHizasi.Orta, Punto = 14, SonrasiBosluk = 2 });
        t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca(
            $"Hukuki danışma raporu · {sohbet.Olusturma:dd.MM.yyyy} – {sohbet.SonGuncelleme:dd.MM.yyyy}"
            + (avukat.Length > 0 ? $" · {avukat}" : ""), Italik: true) })
            { Hiza = ParagrafHizasi.Orta, Punto = 10, SonrasiBosluk = 12 });

        if (sohbet.Belgeler.Count > 0)
            t.Paragraflar.Add(new Paragraf(new[]
            {
                new Belgeler.Parca("Konuşmaya dahil belgeler: ", Kalin: true),
                new Belgeler.Parca(string.Join("; ", sohbet.Belgeler)),
            }) { Hiza = ParagrafHizasi.Sol, Punto = 10, SonrasiBosluk = 12 });

        var soruSayisi = 0;
        foreach (var m in sohbet.Mesajlar)
        {
            if (m.KullaniciMi)
            {
                soruSayisi++;
                t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca($"{soruSayisi}. Soru ({m.Zaman:dd.MM.yyyy})", Kalin: true) })
                    { Hiza = ParagrafHizasi.Sol, Punto = 12, SonrasiBosluk = 4 });
                // Each line of a question becomes its own indented italic paragraph. Splitting on
                // \n and then trimming \r handles both LF and CRLF, so "a\r\nb" gives the
                // paragraphs "a" and "b".
                foreach (var satir in m.Metin.Trim().Split('\n'))
                    t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca(satir.TrimEnd('\r'), Italik: true) })
                        { Hiza = ParagrafHizasi.Sol, SolGirinti = .5, SonrasiBosluk = 2 });
                // A "Yanıt" label follows every question, even when no reply comes after it.
                t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca("Yanıt", Kalin: true) })
                    { Hiza = ParagrafHizasi.Sol, SonrasiBosluk = 4 });
            }
            else
            {
                foreach (var blok in BasitBicim.Ayristir(m.Metin))
                    BlokEkle(t, blok);
                if (m.Kaynaklar.Trim().Length > 0)
                {
                    t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca("Bakılan kaynaklar", Kalin: true) })
                        { Hiza = ParagrafHizasi.Sol, Punto = 9, SonrasiBosluk = 1 });
                    foreach (var kaynak in m.Kaynaklar.Trim().Split('\n'))
                        t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca(kaynak.TrimEnd('\r')) })
                            { Hiza = ParagrafHizasi.Sol, Punto = 9, SolGirinti = .5, SonrasiBosluk = 1 });
                }
                // An empty paragraph separates each reply, including its sources, from the next
                // question.
                t.Paragraflar.Add(Paragraf.Bos);
            }
        }
        return t;
    }

    private static void BlokEkle(BelgeTaslagi t, BasitBicim.Blok b)
    {
        switch (b.Tur)
        {
            case BasitBicim.BlokTuru.Baslik:
                // A heading is written as one bold run, so KalinSoy removes the ** markers instead
                // of splitting the text into runs.
                t.Paragraflar.Add(new Paragraf(new[] { new Belgeler.Parca(BasitBicim.KalinSoy(b.Metin), Kalin: true) })
                    { Hiza = ParagrafHizasi.Sol, Punto = b.Seviye <= 1 ? 12 : 11, SonrasiBosluk = 4 });
                break;
            case BasitBicim.BlokTuru.MaddeListesi:
            case BasitBicim.BlokTuru.NumaraliListe:
                var sira = 0;
                foreach (var m in b.Maddeler)
                {
                    sira++;
                    // Numbers come from the item's position in this block, not from the source
                    // text: the items "3) a" and "7) b" become "1. a" and "2. b".
                    var parcalar = new List<Belgeler.Parca> { new(b.Tur == BasitBicim.BlokTuru.NumaraliListe ? $"{sira}. " : "• ") };
                    parcalar.AddRange(BasitBicim.Parcala(m).Select(p => new Belgeler.Parca(p.Parca, p.Kalin)));
                    // A left indent combined with a negative first-line indent makes the marker
                    // hang to the left of the wrapped item text.
                    t.Paragraflar.Add(new Paragraf(parcalar) { Hiza = ParagrafHizasi.Yasla, SolGirinti = 1, IlkSatirGirintisi = -.5, SonrasiBosluk = 3 });
                }
                break;
            default:
                // The paragraph keeps the bold runs found by Parcala and is justified with no
                // first-line indent.
                t.Paragraflar.Add(new Paragraf(
                    BasitBicim.Parcala(b.Metin).Select(p => new Belgeler.Parca(p.Parca, p.Kalin)).ToList())
                    { Hiza = ParagrafHizasi.Yasla, IlkSatirGirintisi = 0 });
                break;
        }
    }
}
