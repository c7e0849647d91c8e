/*
 * Reads a follow-up worksheet into TakipSatiri records and later writes result values back into
 * the same workbook, adding any missing result headers to the right of the existing columns. Both
 * directions find columns through BasliklariBul, whose keys are Normalize-d header texts, so
 * matching ignores case, spaces and Turkish letters. Oku stores each row's worksheet row number in
 * SatirNo, and Yaz takes values keyed by that row number and header name. Yaz copies the file to a
 * timestamped backup before saving over it.
 */
using ClosedXML.Excel;

namespace Oblelor.Excel;

/// <summary>
/// Sorgu motorunun doğrudan okuduğu, DOSYASINI EZMEDEN yeni sonuç sütunları ekleyen
/// takip tablosu. Gerçek Oblelor takip dosyası: A "İcra Dairesi", B "Dosya No" (1. Takip No),
/// C "Ücret Dairesi", D "Birim ID" (16xxxxxx).
/// </summary>
public static class MaasHacziTakipExcel
{
    /// <summary>Motorun yazdığı sonuç başlıkları (mevcut başka sütunlarla çakışmaz).</summary>
    public static readonly string[] SonucBasliklari =
    {
        "Maaş Haczi Talebi", "Kabul Kararı", "Müzekkere", "Tebliğ Tarihi", "Tebligat Sonucu",
        "İşveren Yanıtı", "Yanıt İçeriği", "Kesinti Tutarı", "Son Kesinti", "Tekit",
        "Sonraki Adım", "Durum Özeti", "Tarama Tarihi"
    };

    /// <summary>
    /// Throws when the İcra Dairesi or Dosya No column is missing, which includes an empty sheet;
    /// Borçlu, İşveren and Birim ID stay null when their columns are absent.
    /// </summary>
    public static IReadOnlyList<TakipSatiri> Oku(string yol)
    {
        using var wb = new XLWorkbook(yol);
        var sayfa = wb.Worksheets.First();
        var basliklar = BasliklariBul(sayfa);
        // Tries each spelling in order and returns the first column found; 0 means absent, because
        // worksheet columns start at 1.
        int Sutun(params string[] adaylar)
        {
            foreach (var ad in adaylar)
                if (basliklar.TryGetValue(Normalize(ad), out var c)) return c;
            return 0;
        }
        var sIcra = Sutun("İcra Dairesi", "Icra Dairesi");
        var sDosya = Sutun("Dosya No", "DosyaNo");
        var sBorclu = Sutun("Karşı yan", "Borçlu");
        var sSonuc = Sutun("Sonuç", "Sonuc");
        var sBirimId = Sutun("Birim ID", "BirimId");
        if (sIcra == 0 || sDosya == 0)
            throw new InvalidOperationException("Excel'de 'İcra Dairesi' ve 'Dosya No' sütunları bulunamadı.");

        var sonuc = new List<TakipSatiri>();
        // Skip(1) drops the first used row, the header row BasliklariBul read; rows with a blank
        // Dosya No are not returned.
        foreach (var satir in sayfa.RowsUsed().Skip(1))
        {
            var dosya = satir.Cell(sDosya).GetString().Trim();
            if (dosya.Length == 0) continue;
            sonuc.Add(new TakipSatiri
            {
                SatirNo = satir.RowNumber(),
                IcraDairesi = satir.Cell(sIcra).GetString().Trim(),
                DosyaNo = dosya,
                Borclu = sBorclu > 0 ? satir.Cell(sBorclu).GetString().Trim() : null,
                Isveren = sSonuc > 0 ? IsverenCikar(satir.Cell(sSonuc).GetString()) : null,
                BirimId = sBirimId > 0 && (satir.Cell(sBirimId).GetString().Trim() is { Length: > 0 } b) ? b : null
            });
        }
        return sonuc;
    }

    public static string Yaz(string yol, IReadOnlyDictionary<int, IReadOnlyDictionary<string, string>> degerler)
        => Yaz(yol, degerler, SonucBasliklari);

    /// <summary>
    /// Değerleri belirtilen (hangisi varsa/hangisi yazılacaksa) başlıklara yazar.
    /// Sadece listedeki başlığı olan değerler yazılır — kullanılmayan alanlar eklenmez.
    /// </summary>
    public static string Yaz(string yol, IReadOnlyDictionary<int, IReadOnlyDictionary<string, string>> degerler,
        IReadOnlyList<string> sonucBasliklari)
    {
        // For takip.xlsx the backup is takip_yedek_yyyyMMdd_HHmmss.xlsx in the same folder; with
        // overwrite false, File.Copy throws if that name already exists, and this happens before
        // the workbook is opened.
        var yedek = Path.Combine(Path.GetDirectoryName(yol)!,
            Path.GetFileNameWithoutExtension(yol) + $"_yedek_{DateTime.Now:yyyyMMdd_HHmmss}" + Path.GetExtension(yol));
        File.Copy(yol, yedek, false);

        using var wb = new XLWorkbook(yol);
        var sayfa = wb.Worksheets.First();
        var basliklar = BasliklariBul(sayfa);
        var sonSutun = sayfa.LastColumnUsed()?.ColumnNumber() ?? 0;
        var baslikSatiri = sayfa.FirstRowUsed()?.RowNumber() ?? 1;
        // Each header not already present goes one column past the last used column on the header
        // row and is added to the map, so the value loop below can find it.
        foreach (var baslik in sonucBasliklari)
        {
            if (basliklar.ContainsKey(Normalize(baslik))) continue;
            sonSutun++;
            var hucre = sayfa.Cell(baslikSatiri, sonSutun);
            hucre.Value = baslik;
            hucre.Style.Font.Bold = true;
            basliklar[Normalize(baslik)] = sonSutun;
        }
        foreach (var (satirNo, alanlar) in degerler)
            foreach (var (alan, deger) in alanlar)
                if (basliklar.TryGetValue(Normalize(alan), out var sutun))
                    sayfa.Cell(satirNo, sutun).Value = deger;
        sayfa.Columns().AdjustToContents();
        wb.Save();
        return yedek;
    }

    private static Dictionary<string, int> BasliklariBul(IXLWorksheet sayfa)
    {
        var basliklar = new Dictionary<string, int>();
        var ust = sayfa.FirstRowUsed();
        // An empty sheet gives an empty map; if two header cells normalize to the same text, the
        // rightmost column wins.
        if (ust is null) return basliklar;
        foreach (var hucre in ust.CellsUsed())
        {
            var ad = Normalize(hucre.GetString());
            if (ad.Length > 0) basliklar[ad] = hucre.Address.ColumnNumber;
        }
        return basliklar;
    }

    /// <summary>
    /// Sonuç metninden firma (işveren) adını çıkarır: ilk parantezin içindeki metnin
    /// ilk " - " ayracından önceki kısmı (kapanış parantezi yoksa metnin sonuna kadar).
    /// </summary>
    public static string? IsverenCikar(string? sonucMetni)
    {
        // Example: "Kayıtlı (ABC Ltd - Şube 2)" gives "ABC Ltd", "X (ABC Ltd" gives "ABC Ltd", and
        // text with no '(' or only blanks inside gives null.
        var metin = sonucMetni ?? "";
        var ac = metin.IndexOf('(');
        if (ac < 0) return null;
        var kapanis = metin.IndexOf(')', ac + 1);
        var parantezIci = kapanis > ac ? metin[(ac + 1)..kapanis] : metin[(ac + 1)..];
        var ilk = parantezIci.IndexOf(" - ", StringComparison.Ordinal);
        var ad = (ilk > 0 ? parantezIci[..ilk] : parantezIci).Trim();
        return ad.Length > 0 ? ad : null;
    }

    /// <summary>Eşleştirme: büyük/küçük harf, Türkçe harf ve boşluk duyarsız.</summary>
    private static string Normalize(string ad) => ad.Trim().ToUpperInvariant()
        .Replace('ı', 'I').Replace('İ', 'I').Replace('Ş', 'S').Replace('Ğ', 'G')
        .Replace('Ü', 'U').Replace('Ö', 'O').Replace('Ç', 'C').Replace(" ", "");
}
