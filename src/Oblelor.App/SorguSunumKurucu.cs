/*
 * Turns a query result into display sections without interpreting the values. Kur builds a
 * key/value summary and, for Sgk or Egm results, adds a typed table when the extractor returns
 * rows. It then appends sections derived from the raw JSON response and drops every section that
 * has no rows. Gez walks the JSON recursively. It flattens scalar leaves into dotted-path
 * key/value rows and turns arrays of objects into tables of their own.
 */
using System.Text.Json;
using Oblelor.Core.Sorgular;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>Sorgu sonucunun pencerede gösterilen bölümü: sütunlu satırlar ya da anahtar → değer.</summary>
public sealed record SorguBolumu(string Baslik, IReadOnlyList<string> Sutunlar, IReadOnlyList<IReadOnlyList<string>> Satirlar, bool AnahtarDeger);

public sealed record SorguSunumu(string Baslik, string AltBaslik, IReadOnlyList<SorguBolumu> Bolumler);

/// <summary>
/// <see cref="SorguSonucPenceresi"/> için sonucu bölümlere ayırır; veriyi yorumlamaz, düzenler:
/// özet, türe özgü tablo (SGK tescilleri, EGM araçları) ve ham yanıtın alanları.
/// </summary>
public static class SorguSunumKurucu
{
    /// <summary>
    /// Shared column headers for every key/value section.
    /// </summary>
    private static readonly string[] AnahtarDegerSutunlari = ["Alan", "Değer"];

    public static SorguSunumu Kur(SorguSonucu sonuc)
    {
        // AnahtarDeger drops blank values, so a failed query may show only a few of these summary
        // rows.
        var bolumler = new List<SorguBolumu>
        {
            AnahtarDeger("Özet", [
                ("Sonuç", sonuc.OzetSonuc), ("Hata", sonuc.HataMesaji), ("Borçlu", sonuc.Borclu), ("TC / Vergi No", sonuc.BorcluTcVn),
                ("İcra dairesi", sonuc.IcraDairesi), ("Dosya no", sonuc.DosyaNo), ("Dosya kimliği", sonuc.DosyaId), ("Birim kimliği", sonuc.BirimId)]),
        };
        if (sonuc.SorguTuru == SorguTuru.Sgk && SgkTescilCikarici.Cikar(sonuc.HamVeri) is { Count: > 0 } tesciller)
            bolumler.Add(new SorguBolumu("SGK işyeri tescilleri", ["İşyeri", "Sicil no", "Giriş", "Çıkış", "Durum"],
                tesciller.Select(t => (IReadOnlyList<string>)[t.Unvan, t.Sicil, t.GirisTarihi, t.CikisTarihi, t.HalenCalisiyor ? "Çalışıyor" : "Ayrılmış"]).ToList(), false));
        if (sonuc.SorguTuru == SorguTuru.Egm && EgmAracCikarici.Cikar(sonuc.HamVeri) is { Count: > 0 } araclar)
            bolumler.Add(new SorguBolumu("Araçlar", ["Plaka", "Açıklama"],
                araclar.Select(a => (IReadOnlyList<string>)[a.MaskeliPlaka, a.Aciklama]).ToList(), false));
        bolumler.AddRange(HamBolumler(sonuc.HamVeri));

        var baslik = SorguTuruAdlari.Ad(sonuc.SorguTuru) + (string.IsNullOrWhiteSpace(sonuc.Borclu) ? "" : " — " + sonuc.Borclu);
        // Empty pieces are skipped before joining. A successful query with no office or file
        // number therefore yields only the formatted timestamp.
        var alt = string.Join(" · ", new[] { $"{sonuc.IcraDairesi} {sonuc.DosyaNo}".Trim(), sonuc.SorguTarihi.ToString("dd.MM.yyyy HH:mm"),
            sonuc.Basarili ? "" : "BAŞARISIZ" }.Where(p => p.Length > 0));
        // Sections with zero rows are removed; for example, a raw response holding only nulls
        // gives an empty "Yanıt alanları" section that disappears here.
        return new SorguSunumu(baslik, alt, bolumler.Where(b => b.Satirlar.Count > 0).ToList());
    }

    /// <summary>Ham yanıtın <c>sorguSonucDVO</c> (yoksa kök) alanları: düz alanlar anahtar → değer, nesne dizileri ayrı tablo.</summary>
    private static IEnumerable<SorguBolumu> HamBolumler(string? hamVeri)
    {
        // Null, blank or unparsable raw data yields no sections rather than an error.
        if (string.IsNullOrWhiteSpace(hamVeri)) yield break;
        JsonElement kok;
        try { kok = JsonDocument.Parse(hamVeri).RootElement; }
        catch (JsonException) { yield break; }
        // When the root object has sorguSonucDVO, only that subtree is shown and the other root
        // properties are ignored.
        if (kok.ValueKind == JsonValueKind.Object && kok.TryGetProperty("sorguSonucDVO", out var dvo))
            kok = dvo;

        var duz = new List<(string, string?)>();
        var tablolar = new List<SorguBolumu>();
        Gez(kok, "", duz, tablolar);
        // The flat section is yielded before the tables, although both are collected during the
        // same walk.
        yield return AnahtarDeger("Yanıt alanları", duz);
        foreach (var t in tablolar) yield return t;
    }

    /// <summary>
    /// Paths are dotted property names; for {"a":{"b":1}}, one flat row "a.b" = "1" is added.
    /// </summary>
    private static void Gez(JsonElement oge, string yol, List<(string, string?)> duz, List<SorguBolumu> tablolar)
    {
        switch (oge.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var alan in oge.EnumerateObject())
                    Gez(alan.Value, yol.Length == 0 ? alan.Name : yol + "." + alan.Name, duz, tablolar);
                break;
            // An array with at least one object becomes a table, and its non-object elements are
            // dropped. Columns are the union of scalar property names in first-seen order, and a
            // row that lacks a column gets "".
            case JsonValueKind.Array when oge.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.Object):
                var satirlar = oge.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
                var sutunlar = satirlar.SelectMany(s => s.EnumerateObject()).Where(a => Skaler(a.Value)).Select(a => a.Name).Distinct().ToList();
                if (sutunlar.Count > 0)
                    tablolar.Add(new SorguBolumu(yol.Length == 0 ? "Kayıtlar" : yol, sutunlar,
                        satirlar.Select(s => (IReadOnlyList<string>)sutunlar.Select(c => s.TryGetProperty(c, out var d) && Skaler(d) ? d.ToString() : "").ToList()).ToList(), false));
                // Non-scalar values inside each row are walked with a 1-based index, e.g.
                // "kisiler[2].adres".
                for (var i = 0; i < satirlar.Count; i++)
                    foreach (var alan in satirlar[i].EnumerateObject().Where(a => !Skaler(a.Value)))
                        Gez(alan.Value, $"{yol}[{i + 1}].{alan.Name}", duz, tablolar);
                break;
            // An array without objects becomes one comma-joined row, so [1,2] gives "1, 2". An
            // empty array gives "", which AnahtarDeger later drops.
            case JsonValueKind.Array:
                duz.Add((yol, string.Join(", ", oge.EnumerateArray().Select(e => e.ToString()))));
                break;
            default:
                // A scalar root is labelled "Yanıt". JSON null becomes a null value, which
                // AnahtarDeger drops.
                duz.Add((yol.Length == 0 ? "Yanıt" : yol, oge.ValueKind == JsonValueKind.Null ? null : oge.ToString()));
                break;
        }
    }

    /// <summary>
    /// Strings, numbers, booleans and null count as scalar.
    /// </summary>
    private static bool Skaler(JsonElement e) => e.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array);

    /// <summary>
    /// Rows with null or whitespace values are left out; the final true marks the key/value layout.
    /// </summary>
    private static SorguBolumu AnahtarDeger(string baslik, IEnumerable<(string Ad, string? Deger)> alanlar) =>
        new(baslik, AnahtarDegerSutunlari,
            alanlar.Where(a => !string.IsNullOrWhiteSpace(a.Deger)).Select(a => (IReadOnlyList<string>)[a.Ad, a.Deger!]).ToList(), true);
}
