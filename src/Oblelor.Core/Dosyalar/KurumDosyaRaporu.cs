namespace Oblelor.Core.Dosyalar;

/// <summary>Raporda bir dosyanın yeri: tarafın aleyhine/lehine dava ya da icra, veya rolü belirlenemeyen.</summary>
public enum RaporBolumu { AleyheDava, LehineDava, AleyheIcra, LehineIcra, Haricten }

/// <summary>Bir dosyanın taraf tablosundaki satırı.</summary>
public sealed record DosyaTarafi(string Rol, string KisiKurum, string Ad, string Vekil);

/// <summary>Kurum/kişi raporundaki tek dosya.</summary>
public sealed class KurumDosyaSatiri
{
    public RaporBolumu Bolum { get; init; }
    public string DosyaId { get; init; } = "";
    public string BirimId { get; init; } = "";
    public string BirimAdi { get; init; } = "";
    public string DosyaNo { get; init; } = "";
    public int YargiTuru { get; init; }
    public string DosyaTuru { get; init; } = "";
    public string DosyaDurumu { get; init; } = "";
    public DateTime? AcilisTarihi { get; init; }
    /// <summary>Raporlanan tarafın dosyadaki rolü (davalı, alacaklı...).</summary>
    public string KurumRolu { get; init; } = "";
    public string KarsiTaraf { get; init; } = "";
    public string Konu { get; init; } = "";
    public decimal? Tutar { get; init; }
    public decimal? ToplamAlacak { get; init; }
    public decimal? BakiyeBorc { get; init; }
    public string Asama { get; init; } = "";
    public string? SonEvrakTuru { get; init; }
    public DateTime? SonEvrakTarihi { get; init; }
    public IReadOnlyList<DosyaTarafi> Taraflar { get; init; } = [];
    public string? Hata { get; init; }

    /// <summary>
    /// Trim drops the separating space when a part is empty, so BirimAdi "" with DosyaNo "12/5"
    /// gives "12/5".
    /// </summary>
    public string DosyaKimligi => $"{BirimAdi} {DosyaNo}".Trim();

    /// <summary>
    /// Haricten, and any value not listed, maps to "Rolü Belirsiz".
    /// </summary>
    public static string SayfaAdi(RaporBolumu bolum) => bolum switch
    {
        RaporBolumu.AleyheDava => "Aleyhe Davalar",
        RaporBolumu.LehineDava => "Lehine Davalar",
        RaporBolumu.AleyheIcra => "Aleyhe İcra Takipleri",
        RaporBolumu.LehineIcra => "Lehine İcra Takipleri",
        _ => "Rolü Belirsiz",
    };

    /// <summary>
    /// ozne is prepended as given, so "Şirket" with AleyheDava gives "Şirket aleyhine dava".
    /// </summary>
    public static string BolumAdiVer(RaporBolumu bolum, string ozne) => bolum switch
    {
        RaporBolumu.AleyheDava => ozne + " aleyhine dava",
        RaporBolumu.LehineDava => ozne + " tarafından açılan dava",
        RaporBolumu.AleyheIcra => ozne + " aleyhine icra takibi",
        RaporBolumu.LehineIcra => ozne + " tarafından başlatılan icra takibi",
        _ => ozne + " rolü belirlenemeyen dosya",
    };
}

/// <summary>Bir kurumun ya da kişinin taraf olduğu açık dosyaların raporu.</summary>
public sealed class KurumDosyaRaporu
{
    /// <summary>
    /// Taraf is required and decides Ozne.
    /// </summary>
    public required TarafTanimi Taraf { get; init; }
    /// <summary>UYAP'ta bulunan kurum adı; kişide ya da bulunamazsa boş.</summary>
    public string KurumAdi { get; init; } = "";
    /// <summary>
    /// Defaults to the date the object is created, without a time part.
    /// </summary>
    public DateTime Tarih { get; init; } = DateTime.Today;
    /// <summary>
    /// Satirlar and HaricTutulan are separate lists, and Bolum filters only Satirlar.
    /// </summary>
    public List<KurumDosyaSatiri> Satirlar { get; init; } = new();
    /// <summary>Tarafın yalnızca diğer haciz/rehin alacaklısı olduğu, mektuba girmeyen dosyalar.</summary>
    public List<KurumDosyaSatiri> HaricTutulan { get; init; } = new();

    /// <summary>Raporun öznesi: "Şirket" ya da "Şahıs".</summary>
    public string Ozne => Taraf.KurumMu ? "Şirket" : "Şahıs";

    /// <summary>
    /// The filter is lazy: it keeps list order and reflects rows added later.
    /// </summary>
    public IEnumerable<KurumDosyaSatiri> Bolum(RaporBolumu bolum) => Satirlar.Where(s => s.Bolum == bolum);
}
