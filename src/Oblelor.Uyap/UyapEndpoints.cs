using Oblelor.Core.Sorgular;

namespace Oblelor.Uyap;

/// <summary>
/// UYAP Avukat Portalı uç noktaları.
/// Adlandırma: UYAP'ın kendi '.ajx' uygulama adları — elle değiştirilmez.
/// </summary>
public static class UyapEndpoints
{
    /// <summary>Portalın adresi; <c>AHG_UYAP_ADRESI</c> ortam değişkeni verilirse o kullanılır.</summary>
    public static string TabanAdres { get; } = Environment.GetEnvironmentVariable("AHG_UYAP_ADRESI") is { Length: > 0 } adres
        ? adres.TrimEnd('/') + "/"
        : "https://avukat.uyap.gov.tr/";

    // --- Kimlik ---------------------------------------------------------
    public const string KimlikBilgisi = "avukatKisiselBilgileriSorgula.ajx";

    /// <summary>Duruşma listesi (tarih aralığı ile).</summary>
    public const string DurusmaSorgula = "avukat_durusma_sorgula_brd.ajx";

    // --- Borçlu sorguları -------------------------------------------
    public const string SorguBakiyesi = "ws_sorgu_bakiyesi.ajx";
    public const string TalepListesi = "getPortalAvukatTalepList.ajx";
    public const string MaasHacziParametreleri = "getMaasHacziParams_brd.ajx";
    public const string DosyaTarafListesi = "getDosyaTarafListesiWithTarafRol.ajx";
    public const string KurumAdiAra = "kurumAutoSearch.ajx";
    public const string KurumSorgula = "kurumSorgula.ajx";
    public const string DosyaTarafKaydet = "avukatPortalDosyaTarafKaydet.ajx";
    /// <summary>
    /// Unlike most entries, this path ends in .uyap rather than .ajx, as does the document download
    /// path built by EvrakIndir.
    /// </summary>
    public const string TalepEvrakHazirla = "getIcraTalepEvrakHazirla.uyap";
    public const string TalepEvrakiGonder = "avukatIcraTalepEvrakiGonder.ajx";
    public const string GonderilecekEvrakListesi = "dosya_gonderilecek_evrak_listesi_brd.ajx";

    // --- Dosya bilgileri ------------------------------------------------
    public const string DosyaAra = "search_phrase_detayli.ajx";
    public const string DosyaTarafAra = "search_phrase_taraf_detayli.ajx";
    public const string DosyaAyrinti = "dosyaAyrintiBilgileri_brd.ajx";
    public const string DosyaHesap = "dosya_hesap_bilgileri.ajx";
    public const string DosyaTaraflari = "dosya_taraf_bilgileri_brd.ajx";
    public const string BorcluListesi = "dosya_borclu_list.ajx";
    public const string KesinlesmeBilgisi = "dosya_icra_kesinlesme_bilgileri_brd.ajx";
    public const string SafahatBilgileri = "dosya_safahat_bilgileri_brd.ajx";
    public const string TahsilatReddiyat = "dosya_tahsilat_reddiyat_bilgileri_brd.ajx";
    public const string SorguDosyaKontrolu = "ws_sorgu_dosya_kontrolu_brd.ajx";
    public const string EvrakListesi = "list_dosya_evraklar.ajx";

    /// <summary>
    /// The returned path is relative and carries its parameters in the query string, evrakId first
    /// and then dosyaId.
    /// </summary>
    public static string EvrakIndir(string dosyaId, string evrakId)
    {
        // Both ids go through Uri.EscapeDataString, so characters such as '&', '=' or spaces in an
        // id cannot split or corrupt the query string.
        return "download_document_brd.uyap?evrakId=" + Uri.EscapeDataString(evrakId) + "&dosyaId=" + Uri.EscapeDataString(dosyaId);
    }

    /// <summary>Sorgu türüne göre borçlu bilgi sorgusunun yolu.</summary>
    public static string SorguYolu(SorguTuru tur) => tur switch
    {
        SorguTuru.Mernis => "borclu_bilgileri_goruntule_mernis.ajx",
        SorguTuru.Sgk => "borclu_bilgileri_goruntule_sgk_sskCalisaniBilgileri.ajx",
        SorguTuru.Egm => "borclu_bilgileri_goruntule_egm_brd.ajx",
        SorguTuru.Takbis => "borclu_bilgileri_goruntule_takbis.ajx",
        SorguTuru.Banka => "borclu_bilgileri_goruntule_banka.ajx",
        _ => throw new ArgumentOutOfRangeException(nameof(tur), tur, "Bilinmeyen sorgu türü"),
    };
}
