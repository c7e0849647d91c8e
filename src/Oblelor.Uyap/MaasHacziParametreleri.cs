using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>Borçlunun çalışma durumu (UYAP kodu ve adı).</summary>
public sealed record CalismaDurumu(int Kod, string Ad)
{
    /// <summary>
    /// Lists that display records through ToString show only the name.
    /// </summary>
    public override string ToString() => Ad;
}

/// <summary>Dosyanın taraflarından maaş veren kurum.</summary>
public sealed record MaasVerenKurum(long KurumId, string KurumAdi)
{
    public override string ToString() => KurumAdi;
}

/// <summary>UYAP'ın çalışma durumu kodları.</summary>
public static class UyapCalismaDurumu
{
    /// <summary>
    /// MasrafHesapla depends on 1 and 3 being the özel codes.
    /// </summary>
    public const int CalisanKamu = 0;
    public const int CalisanOzel = 1;
    public const int EmekliKamu = 2;
    public const int EmekliOzel = 3;
}

/// <summary>Maaş haczi talebinin seçenekleri: çalışma durumları, maaş veren kurumlar ve talebin kodu/masrafı.</summary>
public sealed record MaasHacziParametreleri(List<CalismaDurumu> CalismaDurumlari, List<MaasVerenKurum> Kurumlar, string HamYanit)
{
    public TalepTipi? Talep { get; init; }

    /// <summary>Yalnızca devam eden özel sektör istihkakında (çalışan/emekli özel) talep masrafı vardır.</summary>
    public decimal MasrafHesapla(int calismaDurumu) =>
        calismaDurumu is UyapCalismaDurumu.CalisanOzel or UyapCalismaDurumu.EmekliOzel ? Talep?.Masraf ?? 0 : 0;
}
