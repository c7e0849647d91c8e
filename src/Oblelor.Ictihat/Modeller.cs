using System.Text.Json.Serialization;

namespace Oblelor.Ictihat;

/// <summary>Arama sonucunda listelenen tek bir kararın özet bilgisi.</summary>
public sealed class KararOzeti
{
    public required string Kaynak { get; init; }
    public string? Mahkeme { get; init; }
    public required string EsasNo { get; init; }
    public required string KararNo { get; init; }
    public string? Tarih { get; init; }
    public string? Ozet { get; init; }
    public double? Skor { get; init; }

    /// <summary>
    /// A null Mahkeme leaves a leading space. The date part appears only when Tarih has non-space
    /// text, e.g. "Yargıtay 2020/1 E. 2021/5 K.".
    /// </summary>
    public string Kunye => $"{Mahkeme} {EsasNo} E. {KararNo} K.{(string.IsNullOrWhiteSpace(Tarih) ? "" : " (" + Tarih + ")")}";

    /// <summary>Arama sonuçlarında listenin alt satırı; yalnız skor varsa görünür.</summary>
    public string SkorGorunur => Skor.HasValue ? "Visible" : "Collapsed";

    /// <summary>Arama sonuçlarında listenin alt satırı; yalnız özet dolu ise görünür.</summary>
    public string OzetGorunur =>
        !string.IsNullOrWhiteSpace(Ozet) ? "Visible" : "Collapsed";
}

/// <summary>Mevzuat aramasında listelenen tek bir mevzuatın özet bilgisi.</summary>
public sealed class MevzuatOzeti
{
    public required string Baslik { get; init; }
    public string Numara { get; init; } = "";
    public string KabulTarihi { get; init; } = "";
    public string RgTarihi { get; init; } = "";
    public string RgNo { get; init; } = "";
    public string? Tur { get; init; }
    public required string DosyaYolu { get; init; }
    public string? Ozet { get; init; }
    /// <summary>Metin içinde sorgunun eşleştiği bölüm.</summary>
    public string? Eslesme { get; init; }
}

/// <summary>Arama yapılabilen bir mahkeme kaynağı ve karar sayısı.</summary>
public sealed class MahkemeOzeti
{
    /// <summary>Arayüzde gösterilen ad: "Yargıtay (İBK)", "Danıştay (Tüm Daireler)".</summary>
    public required string Ad { get; init; }
    /// <summary>API'ye gidecek ham anahtar: "Yargıtay", "Danıştay", "Yargıtay (İBK)".</summary>
    public required string Ham { get; init; }
    public int Sayi { get; init; }
}

/// <summary>Anlam bazlı arama indekslerinin durumu. Eksik kaynakları arayüz görünür biçimde belirtir.</summary>
public sealed class IndeksDurumu
{
    /// <summary>
    /// The HTTP client sets false with an empty Hata when the status body is null.
    /// </summary>
    public bool Hazir { get; init; }
    /// <summary>Hiç indeks yoksa veya servis ulaşılamadıysa neden.</summary>
    public string Hata { get; init; } = "";
    /// <summary>Sorgulanabilen indekslerin adları (Anayasa, Mevzuat, Yargıtay…).</summary>
    public IReadOnlyList<string> Kaynaklar { get; init; } = Array.Empty<string>();
    /// <summary>Henüz indekslenmemiş anlam kaynakları; boş değilse uyarı gösterilir.</summary>
    public IReadOnlyList<string> Eksik { get; init; } = Array.Empty<string>();
    /// <summary>Tek satırlı uyarı (hazır değilse sebebi).</summary>
    public string Uyari
    {
        get
        {
            // Ready with nothing missing yields no warning. Not ready shows Hata, or a default
            // text when Hata is empty.
            if (Hazir)
                return Eksik.Count > 0
                    ? $"Anlam bazlı arama şu an yalnızca {string.Join(", ", Kaynaklar)} " +
                      $"kaynaklarında yapılabiliyor. {string.Join(", ", Eksik)} indeksleniyor; " +
                      "bu kaynaklarda anahtar kelime aramasını kullanın."
                    : "";
            return Hata.Length > 0 ? Hata : "Anlam bazlı arama henüz hazır değil.";
        }
    }
}

/// <summary>Mevzuat türü ve o türdeki mevzuat sayısı.</summary>
public sealed class MevzuatTuru
{
    public required string Ad { get; init; }
    public int Sayi { get; init; }
}

/// <summary>Gelişmiş mahkeme aramasının giriş bilgileri.</summary>
public sealed class KararSorgusu
{
    public string Sorgu { get; init; } = "";
    public string Kaynak { get; init; } = "tumu";
    /// <summary>
    /// The default here is 50, while the plain search methods default to 20.
    /// </summary>
    public int Limit { get; init; } = 50;
    /// <summary>Boş değilse aramayı bu mahkeme (ve daireleri) içinde yapar.</summary>
    public IReadOnlyList<string> Mahkemeler { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Either year bound alone counts as a filter in SuzgecVarMi. Whitespace-only number parts do
    /// not count.
    /// </summary>
    public int? BaslangicYil { get; init; }
    public int? BitisYil { get; init; }
    /// <summary>Elle girilen esas/karar numara parçaları.</summary>
    public string EsasYil { get; init; } = "";
    public string EsasSira { get; init; } = "";
    public string KararYil { get; init; } = "";
    public string KararSira { get; init; } = "";
    /// <summary>Mahkeme, yıl aralığı ya da esas/karar numarası süzgeçlerinden biri verilmiş mi.</summary>
    public bool SuzgecVarMi => Mahkemeler.Count > 0 || BaslangicYil.HasValue || BitisYil.HasValue
        || new[] { EsasYil, EsasSira, KararYil, KararSira }.Any(s => !string.IsNullOrWhiteSpace(s));
    /// <summary>Ne sorgu metni ne süzgeç varsa sorgu boştur.</summary>
    public bool BosMu => Sorgu.Trim().Length == 0 && !SuzgecVarMi;
}

/// <summary>Tek bir belge (karar ya da mevzuat metni).</summary>
public sealed class Kaynak
{
    public required string Kunye { get; init; }
    public required string Metin { get; init; }
}
