using System.Globalization;
using System.Text.RegularExpressions;
using Oblelor.Core.Metin;

namespace Oblelor.Core.Belgeler;

/// <summary>
/// Karar dokümanı (UYAP/emsal/ilam). Düz metni, UYAP'ın resmî şablon biçimine —
/// Times New Roman 12 pt, 1.15, iki yana yaslı gövde — çevirip DOCX/PDF taslağı kurar.
/// <para>
/// Karar düz metin olarak gelir, paragraf yapısı yoktur. Bu derleyici metni önce
/// <see cref="KararBicimleyici"/>'den geçirip paragrafa böler, sonra her paragrafı
/// sırayla başlık, etiket satırı, madde ya da gövde olarak biçimler.
/// </para>
/// </summary>
public static partial class KararTaslagi
{
    /// <summary>
    /// tr-TR is needed so ToUpper maps "i" to dotted "İ"; the invariant culture would give "I" and
    /// misspell court names.
    /// </summary>
    private static readonly CultureInfo TurkceKultur = new("tr-TR");

    /// <summary>Karar belgelerinin üretim biçimi (UYAP şablonunun kendi bicimi).</summary>
    public static YazimBicimi KararBicimi { get; } = new()
    {
        YaziTipi = "Times New Roman",
        Punto = 12.0,
        SatirAraligi = 1.15,
        ParagrafArasi = 6.0,
        IlkSatirGirintisi = 1.25,
        IkiYanaYasla = true,
    };

    /// <summary>
    /// Karar künyesi: kaynak, mahkeme, esas numarası, karar numarası ve tarih.
    /// </summary>
    public sealed record Kunye(string Kaynak, string Mahkeme, string EsasNo, string KararNo, string Tarih)
    {
        /// <summary>
        /// Künyenin tek satırlık metni; tarih varsa parantez içinde sona eklenir.
        /// </summary>
        public string Metin => $"{Mahkeme} {EsasNo} E. {KararNo} K." +
            (string.IsNullOrWhiteSpace(Tarih) ? "" : $" ({Tarih})");
    }

    /// <summary>
    /// Builds the draft in a fixed order: court name, the Esas/Karar line, then the body paragraphs
    /// in their original order.
    /// </summary>
    public static BelgeTaslagi Kur(Kunye kunye, string hamMetin)
    {
        // A null Kaynak throws in KaynakAdi here, before any paragraph is added.
        var belge = new BelgeTaslagi
        {
            Baslik = kunye.Metin,
            AltBilgi = $"{kunye.Metin} · {KaynakAdi(kunye.Kaynak)}",
            Bicim = KararBicimi,
        };

        // Mahkemenin adı büyük harfle, kalın ve ortalı olarak en üste yazılır.
        if (!string.IsNullOrWhiteSpace(kunye.Mahkeme))
        {
            belge.Paragraflar.Add(new Paragraf(new[] { new Parca(kunye.Mahkeme.Trim().ToUpper(TurkceKultur), true) })
            {
                Hiza = ParagrafHizasi.Orta,
                IlkSatirGirintisi = 0,
                Punto = 13.0,
                SonrasiBosluk = 2.0,
            });
        }

        // Esas/Karar/Tarih tek bir ortalı satırda.
        var ekSatir = $"Esas No: {kunye.EsasNo}    Karar No: {kunye.KararNo}" +
            (string.IsNullOrWhiteSpace(kunye.Tarih) ? "" : $"    Karar Tarihi: {kunye.Tarih}");
        // This line is always added, even when the numbers are empty, e.g. "Esas No:     Karar No:
        // ".
        belge.Paragraflar.Add(new Paragraf(new[] { new Parca(ekSatir) })
        {
            Hiza = ParagrafHizasi.Orta,
            IlkSatirGirintisi = 0,
            SonrasiBosluk = 12.0,
        });

        var metin = KararBicimleyici.Duzenle(hamMetin);

        // Gövdenin başındaki kısa satırlar ortalanır; 150 karakterden uzun bir
        // paragraf geldiğinde gövdenin başı bitmiş sayılır.
        var bolumler = metin.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        var govdenBasi = true;
        foreach (var ham in bolumler)
        {
            var p = ham.Trim();
            // RemoveEmptyEntries keeps whitespace-only blocks, so they only disappear after Trim.
            if (p.Length == 0) continue;

            // The flag never resets. After the first paragraph over 150 characters, later short
            // lines fall through to the heading, label and item rules instead of being centred.
            if (p.Length > 150) govdenBasi = false;
            // Label lines are excluded so that e.g. "Davacı: X" near the top gets the label layout
            // and is not centred.
            if (govdenBasi && p.Length <= 60 && !EtiketSatiri().IsMatch(p))
            {
                // Only all-caps lines are bold here; title-case lines such as "Dosya incelendi"
                // stay centred but plain.
                belge.Paragraflar.Add(new Paragraf(new[] { new Parca(p, BaslikMi(p)) })
                {
                    Hiza = ParagrafHizasi.Orta,
                    IlkSatirGirintisi = 0,
                    SonrasiBosluk = 2.0,
                });
                continue;
            }

            // "KARAR", "HÜKÜM", "TÜRK MİLLETİ ADINA" gibi gerçek başlıklar ortalı ve kalın.
            if (OrtaliBaslikMi(p))
            {
                // This check must come before BaslikMi, because every centred heading also passes
                // BaslikMi and would otherwise be left-aligned.
                belge.Paragraflar.Add(new Paragraf(new[] { new Parca(p, true) })
                {
                    Hiza = ParagrafHizasi.Orta,
                    IlkSatirGirintisi = 0,
                    SonrasiBosluk = 8.0,
                });
                continue;
            }

            // Diğer kısa, büyük harfli satırlar sola yaslı kalın başlık olur.
            if (BaslikMi(p))
            {
                belge.Paragraflar.Add(new Paragraf(new[] { new Parca(p, true) })
                {
                    Hiza = ParagrafHizasi.Sol,
                    IlkSatirGirintisi = 0,
                    SonrasiBosluk = 4.0,
                });
                continue;
            }

            // "Etiket: değer" satırları: kalın etiket, sekme, ardından değer.
            var etiket = EtiketSatiri().Match(p);
            // All-caps label lines such as "DAVACI : ALİ VELİ" pass BaslikMi, so they are already
            // bold headings and never reach this branch.
            if (etiket.Success)
            {
                belge.Paragraflar.Add(new Paragraf(new[]
                {
                    new Parca(etiket.Groups["etiket"].Value.Trim(), true),
                    Parca.Sek,
                    new Parca(": " + etiket.Groups["deger"].Value.Trim()),
                })
                {
                    // Hanging indent: the first line starts at 0, the tab jumps to the 4.5 stop,
                    // and wrapped value lines align under the value.
                    Hiza = ParagrafHizasi.Sol,
                    SolGirinti = 4.5,
                    IlkSatirGirintisi = -4.5,
                    SekmeDuragi = 4.5,
                    SonrasiBosluk = 2.0,
                });
                continue;
            }

            // "1) ..", "a) ..", "- ..", "•" ile başlayan maddeler asılı girintiyle yazılır.
            if (MaddeMi(p))
            {
                // Runs after the label rule, so "a) Davacı: X" becomes a label row, not an item.
                belge.Paragraflar.Add(new Paragraf(new[] { new Parca(p) })
                {
                    Hiza = ParagrafHizasi.Yasla,
                    SolGirinti = 0.75,
                    IlkSatirGirintisi = -0.75,
                });
                continue;
            }

            // Normal gövde paragrafı: şablonun iki yana yaslı biçimi.
            belge.Paragraflar.Add(new Paragraf(new[] { new Parca(p) })
            {
                Hiza = ParagrafHizasi.Yasla,
            });
        }

        return belge;
    }

    /// <summary>
    /// Unknown sources are returned unchanged.
    /// </summary>
    private static string KaynakAdi(string kaynak) => kaynak.ToLowerInvariant() switch
    {
        "yargitay" => "Yargıtay",
        "danistay" => "Danıştay",
        "aym_norm" => "Anayasa Mahkemesi — Norm Denetimi",
        "aym_bb" => "Anayasa Mahkemesi — Bireysel Başvuru",
        "emsal" => "UYAP Emsal",
        _ => kaynak,
    };

    /// <summary>
    /// Bir satırın ortalanacak gerçek bir başlık olup olmadığı. Yalnızca
    /// <see cref="BaslikMi"/> eşiğini geçen satırlara bakılır; "TÜRK MİLLETİ ADINA" içerenler,
    /// bilinen başlık sözcükleri ve MAHKEMESİ / DAİRESİ / KURULU / BAŞKANLIĞI ile bitenler kabul edilir.
    /// </summary>
    private static bool OrtaliBaslikMi(string p) => BaslikMi(p) && (p.Trim() switch
    {
        var t when t.Contains("TÜRK MİLLETİ ADINA") => true,
        "KARAR" or "HÜKÜM" or "SONUÇ" or "CEVAP" or "GEREKÇE"
            or "SONUÇ VE KARAR" or "KARAR VE SONUÇ"
            or "YARGITAY KARARI" or "DANIŞTAY KARARI" or "ANAYASA MAHKEMESİ KARARI" or "İLAM" or "DAVA" or "İNCELEME VE GEREKÇE"
            => true,
        var t => t.EndsWith("MAHKEMESİ") || t.EndsWith("DAİRESİ") || t.EndsWith("KURULU") || t.EndsWith("BAŞKANLIĞI"),
    });

    ///<summary>
    /// Satırın <em>başlık</em> sayılacak kadar kısa ve büyük-harfli olup olmadığına karar verir.
    /// Kriter: en fazla 80 karakter, tek satır, küçük harf yok, en az üç harf,
    /// sonunda nokta, virgül ya da iki nokta yok.
    /// </summary>
    private static bool BaslikMi(string p)
    {
        // Example: "T.C." is rejected, with only two letters and a trailing dot; "1. HUKUK
        // DAİRESİ" passes.
        if (p.Length > 80 || p.Contains('\n')) return false;
        var buyukHarf = 0;
        foreach (var ch in p)
        {
            if (char.IsLetter(ch))
            {
                // Any single lowercase letter rules the line out; digits and punctuation are
                // neither counted nor rejected.
                if (char.IsLower(ch)) return false;
                buyukHarf++;
            }
        }
        return buyukHarf >= 3 && !p.EndsWith('.') && !p.EndsWith(',') && !p.EndsWith(':');
    }

    private static bool MaddeMi(string p) => Madde().IsMatch(p);

    /// <summary>
    /// "Etiket: değer" biçimindeki satırlar: kısa bir etiket, iki nokta ve ardından değer.
    /// </summary>
    [GeneratedRegex(@"^(?<etiket>[A-ZÇĞİÖŞÜa-zçğıöşü][A-ZÇĞİÖŞÜa-zçğıöşü0-9 .\-/()']{1,34}?)\s*:\s*(?<deger>\S.{0,120})$")]
    private static partial Regex EtiketSatiri();

    /// <summary>"1)", "1.", "a)", "- ", "• " gibi numara/işaretle başlayan madde satırları.</summary>
    [GeneratedRegex(@"^(\d{1,3}[.)-]|[a-zçğıöşü][.)]|[-•–])\s+\S")]
    private static partial Regex Madde();
}
