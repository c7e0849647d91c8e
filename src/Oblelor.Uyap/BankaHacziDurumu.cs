using System.Globalization;

namespace Oblelor.Uyap;

public enum BankaYanitSonucu { Bloke, HesapYok, Belirsiz, Okunmadi }

/// <summary>Banka haczi turunda atılacak sıradaki adım.</summary>
public enum BankaAdimKodu { Yok, Bekle, YanitBekle, Incele, ParaIste, TahsilatBekle, TahsilatTakibi, Sonucsuz }

/// <summary>Bir bankanın haciz müzekkeresine verdiği (en son) cevap.</summary>
public sealed record BankaYaniti(string Banka, DateTime? Tarih, BankaYanitSonucu Sonuc, decimal? Tutar, string? Ozet);

/// <summary>Bir dosyadaki banka haczi turunun durumu (<see cref="BankaHacziDurumServisi"/>).</summary>
public sealed class BankaHacziDurumu
{
    public string DosyaNo { get; init; } = "";
    public DateTime? TalepTarihi { get; init; }
    /// <summary>Dosyadaki banka haczi talebi (tur) sayısı.</summary>
    public int TurSayisi { get; init; }
    public DateTime? KabulTarihi { get; init; }
    public string? KabulKarari { get; init; }
    public DateTime? MuzekkereTarihi { get; init; }
    public IReadOnlyList<string> YazilanBankalar { get; init; } = [];
    public IReadOnlyList<BankaYaniti> Yanitlar { get; init; } = [];
    public DateTime? ParaIstemeTarihi { get; init; }
    public decimal TahsilatToplami { get; init; }
    public DateTime? SonTahsilatTarihi { get; init; }
    public BankaAdimKodu AdimKodu { get; init; }
    /// <summary>
    /// The default text matches AdimKodu's default, Yok, the first enum member.
    /// </summary>
    public string SonrakiAdim { get; init; } = "banka haczi talebi yok";
    public int TalepEvrakiSayisi { get; init; }
    public int ToplamEvrak { get; init; }
    /// <summary>Dosyada görülen talep türleri (banka talebi bulunamadığında yol gösterir).</summary>
    public string? GorulenTalepler { get; init; }
    /// <summary>İçeriği indirilip okunan evrak sayısı.</summary>
    public int IncelenenEvrak { get; init; }

    /// <summary>
    /// Only responses marked Bloke are counted; HesapYok, Belirsiz and Okunmadi answers still count
    /// in Yanitlar.Count used by Ozet.
    /// </summary>
    public int BlokeSayisi => Yanitlar.Count(y => y.Sonuc == BankaYanitSonucu.Bloke);

    /// <summary>
    /// A Bloke answer with no amount adds 0, so it raises BlokeSayisi but not this total.
    /// </summary>
    public decimal BlokeToplami => Yanitlar.Where(y => y.Sonuc == BankaYanitSonucu.Bloke).Sum(y => y.Tutar ?? 0m);

    /// <summary>Her bankanın cevabı bir satırda: banka, tarih, sonuç, tutar ve not.</summary>
    public string YanitDokumu => string.Join("\n", Yanitlar.Select(y =>
        $"{y.Banka} — {y.Tarih:dd.MM.yyyy} — {y.Sonuc}" +
        (y.Tutar is { } t ? " — " + t.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " ₺" : "") +
        (string.IsNullOrEmpty(y.Ozet) ? "" : " (" + y.Ozet + ")")));

    /// <summary>
    /// With no request date the summary shows the search counts instead, e.g. "banka haczi talebi
    /// bulunamadı (4 talep, 37 evrak)"; otherwise something like "3/5 banka yanıtı, 1 bloke — …".
    /// </summary>
    public string Ozet => TalepTarihi is null
        ? $"banka haczi talebi bulunamadı ({TalepEvrakiSayisi} talep, {ToplamEvrak} evrak)"
          + (GorulenTalepler is null ? "" : ": " + GorulenTalepler)
        : $"{Yanitlar.Count}/{YazilanBankalar.Count} banka yanıtı, {BlokeSayisi} bloke — {SonrakiAdim}";
}
