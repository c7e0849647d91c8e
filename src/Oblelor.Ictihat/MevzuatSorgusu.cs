using System.Text.RegularExpressions;

namespace Oblelor.Ictihat;

/// <summary>
/// Arayüzden girilen serbest metinden mevzuat araması için aday sorgular üretir.
/// İfade mevzuat adı ("Avukatlık Kanunu"), numara ("1136", "5237") ya da ikisini birden içerebilir.
/// </summary>
public static class MevzuatSorgusu
{
    /// <summary>5237 sayılı, KHK 644 sayılı...</summary>
    private static readonly Regex SayiliDeseni = new(
        @"(\d{3,5})\s*say[ıi]l[ıi]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Dört-beş basamaklı bağımsız sayı.</summary>
    private static readonly Regex DortBesBasamak = new(@"(?<!\d)(\d{4,5})(?!\d)");

    /// <summary>Üç-beş basamaklı bağımsız sayı.</summary>
    private static readonly Regex UcBesBasamak = new(@"(?<!\d)(\d{3,5})(?!\d)");

    /// <summary>Madde göndermeleri (m. 5, md. 12/A, 3. madde); numara aranmadan önce çıkarılır.</summary>
    private static readonly Regex MaddeGondermesi = new(
        @"\b(?:m\.?|md\.?|madde)\s*\d+(?:\s*/\s*\w+)?|\b\d+\s*\.?\s*madde\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Aday sorgu listesi, en güçlüden zayıfa doğru: (1) numara, (2) sadeleştirilmiş ad, (3) ham metin.
    /// Tekrarlayan adaylar eklenmez.
    /// </summary>
    public static IReadOnlyList<string> Adaylar(string ifade)
    {
        // Null or blank input yields an empty list; otherwise the trimmed raw text is always the
        // last entry.
        var aday = new List<string>();
        ifade = (ifade ?? "").Trim();
        if (ifade.Length == 0)
            return aday;
        // "5237 sayılı Türk Ceza Kanunu" gives "5237", then "Türk Ceza Kanunu", then the full
        // text.
        var numara = NumarayiBul(ifade);
        if (numara.Length > 0)
            aday.Add(numara);
        var ad = AdiSadelestir(ifade);
        if (ad.Length > 2 && !aday.Contains(ad))
            aday.Add(ad);
        if (!aday.Contains(ifade))
            aday.Add(ifade);
        return aday;
    }

    /// <summary>
    /// İfadeden mevzuat numarasını çıkarır: önce "5237 sayılı", sonra madde göndermelerinden arındırılmış
    /// 4-5 basamak, en sonunda 3-5 basamak; bulunamazsa boş.
    /// </summary>
    public static string NumarayiBul(string ifade)
    {
        // The "sayılı" form is matched on the raw text, so in "644 sayılı ... 5237" it yields 644.
        var sayili = SayiliDeseni.Match(ifade);
        if (sayili.Success)
            return sayili.Groups[1].Value;
        // Article references are blanked first so "md. 1500" is not taken as a law number.
        var maddesiz = MaddeGondermesi.Replace(ifade, " ");
        // Four or five digits win over three, so "KHK 644 ve 5237" yields 5237.
        var dortBes = DortBesBasamak.Match(maddesiz);
        if (dortBes.Success)
            return dortBes.Groups[1].Value;
        var ucBes = UcBesBasamak.Match(maddesiz);
        return ucBes.Success ? ucBes.Groups[1].Value : "";
    }

    /// <summary>
    /// İfadeden yalnız adı bırakır: madde göndermeleri, "sayılı" ibareleri, 3-5 basamaklı sayılar ve fazla boşluk çıkarılır;
    /// "5237 sayılı Türk Ceza Kanunu" → "Türk Ceza Kanunu".
    /// </summary>
    public static string AdiSadelestir(string ifade)
    {
        // Articles are removed before bare numbers; dropping "125" from "madde 125" first would
        // leave the word "madde" in the name.
        var ad = MaddeGondermesi.Replace(ifade, " ");
        ad = SayiliDeseni.Replace(ad, " ");
        ad = Regex.Replace(ad, @"(?<!\d)\d{3,5}(?!\d)", " ");
        ad = Regex.Replace(ad, @"[\s,;:]+", " ").Trim(' ', '-', '–', '.', ',');
        return ad;
    }
}
