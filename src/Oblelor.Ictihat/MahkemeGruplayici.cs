using System.Linq;
using Oblelor.Core.Metin;

namespace Oblelor.Ictihat;

/// <summary>Mahkeme filtresi listesinde gösterilen grup: ad + o gruba bağlı ham mahkeme adları.</summary>
public sealed class MahkemeGrubu
{
    public required string Ad { get; init; }
    public required IReadOnlyList<string> Mahkemeler { get; init; }
    public int Sayi { get; init; }
}

/// <summary>
/// Ham mahkeme adlarını (ör. "Ankara 12. İdare Mahkemesi") kaynağa göre
/// (Yargıtay/Danıştay/Emsal/AYM) hazır gruplara ayırır. Tanınmayan adlar kaynağın "Diğer" grubuna düşer.
/// Yargıtay sıralaması önemli: içtihatları birleştirme / büyük genel kurul, hukuk ve ceza genel kurulundan
/// önce aranır.
/// </summary>
public static class MahkemeGruplayici
{
    public static IReadOnlyList<MahkemeGrubu> Grupla(string kaynak, IEnumerable<MahkemeOzeti> mahkemeler)
    {
        // Sırayı koruyan (ilk görülen sırada) bir sözlük — gruplar kaynaktaki orijinal sıraya göre
        // birleşiyor, sonradan sayıya göre yeniden sıralanıyor.
        var gruplar = new Dictionary<string, List<MahkemeOzeti>>();
        var sira = new List<string>();
        foreach (var m in mahkemeler)
        {
            var ad = GrupAdi(kaynak, m.Ad);
            if (!gruplar.TryGetValue(ad, out var liste)) { liste = new List<MahkemeOzeti>(); gruplar[ad] = liste; sira.Add(ad); }
            liste.Add(m);
        }
        // OrderByDescending is stable, so groups with equal Sayi keep first-seen order; empty
        // input gives an empty list.
        return sira
            .Select(ad => new MahkemeGrubu
            {
                Ad = ad,
                Mahkemeler = gruplar[ad].Select(m => m.Ham).Distinct().ToList(),
                Sayi = gruplar[ad].Sum(m => m.Sayi)
            })
            .OrderByDescending(g => g.Sayi)
            .ToList();
    }

    private static string GrupAdi(string kaynak, string mahkeme)
    {
        // Case-sensitive; an unknown source puts every court into one "Diğer" group.
        return kaynak switch
        {
            "yargitay" => YargitayGrubu(mahkeme),
            "danistay" => DanistayGrubu(mahkeme),
            "emsal" => EmsalGrubu(mahkeme),
            "aym_bb" => AymBireyselGrubu(mahkeme),
            "aym_norm" => "Norm Denetimi",
            _ => "Diğer"
        };
    }

    private static string YargitayGrubu(string ad)
    {
        // Matching is on the folded text, and every literal is written in that lowercase,
        // diacritic-free form, so new phrases must be too.
        var k = TurkceMetin.Katlastir(ad);
        // Checks run top to bottom and the first match wins, so a name holding both a plenary
        // phrase and "hukuk genel kurulu" lands here; reordering would move it.
        if (k.Contains("ictihatlari birlestirme") || k.Contains("buyuk genel kurul"))
            return "İçtihadı Birleştirme ve Büyük Genel Kurul";
        if (k.Contains("baskanlar kurulu"))
            return "Başkanlar Kurulları";
        if (k.Contains("hukuk genel kurulu"))
            return "Hukuk Genel Kurulu";
        if (k.Contains("ceza genel kurulu"))
            return "Ceza Genel Kurulu";
        if (k.Contains("hukuk dairesi"))
            return "Hukuk Daireleri";
        if (k.Contains("ceza dairesi"))
            return "Ceza Daireleri";
        return "Diğer";
    }

    private static string DanistayGrubu(string ad)
    {
        // Önce daha özel ifade aranıyor — kurul adları da "daire" içerdiğinden genel daire
        // kontrolünden önce ayrılıyor.
        var k = TurkceMetin.Katlastir(ad);
        if (k.Contains("vergi dava daireleri"))
            return "Vergi Dava Daireleri Kurulu";
        if (k.Contains("idare dava daireleri") || k.Contains("idari dava daireleri"))
            return "İdari Dava Daireleri Kurulu";
        if (k.Contains("daire"))
            return "Daireler";
        return "Diğer";
    }

    private static string EmsalGrubu(string ad)
    {
        var k = TurkceMetin.Katlastir(ad);
        if (k.Contains("bolge adliye"))
            return "Bölge Adliye Mahkemeleri";
        if (k.Contains("asliye ticaret"))
            return "Asliye Ticaret Mahkemeleri";
        if (k.Contains("fikri") || k.Contains("sinai") || k.Contains("sinae"))
            return "Fikrî ve Sınaî Haklar Mahkemeleri";
        // Must stay after "bolge adliye": a name like "Bölge Adliye Mahkemesi 3. Hukuk Dairesi"
        // contains "dairesi" and would otherwise be filed as a high court.
        if (k.Contains("dairesi") || k.Contains("genel kurul"))
            return "Yüksek Mahkeme Kararları";
        return "Diğer Yerel Mahkemeler";
    }

    private static string AymBireyselGrubu(string ad)
    {
        var k = TurkceMetin.Katlastir(ad);
        if (k.Contains("bolum"))
            return "Bölümler";
        if (k.Contains("genel kurul"))
            return "Genel Kurul";
        return "Diğer";
    }
}
