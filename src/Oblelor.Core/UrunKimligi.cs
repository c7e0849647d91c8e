namespace Oblelor.Core;

/// <summary>
/// Ürünün tek kimlik dosyası: marka adı, eski adlar ve kullanıcının bilgisayarındaki
/// adresler burada toplanır.
///
/// Marka sonradan değiştiği için eski ad geriye doğru uyumluluk için burada açıkça
/// duruyor: eski konumdaki veriler yeni konuma taşınabilsin diye.
/// </summary>
public static class UrunKimligi
{
    public const string Ad = "AHG Asistan";
    public const string KisaAd = "AHG";
    public const string Slogan = "Avukatlar için hukuk asistanı";

    /// <summary>Kurulum ve klasör adı için teknik ad.</summary>
    public const string TeknikAd = "AHGAsistan";

    /// <summary>MCP araç kaydının adı.</summary>
    public const string McpKayitAdi = "ahg-asistan";

    public const string SiteAdresi = "https://hukukyardimci.example";
    public const string IndirmeAdresi = "https://hukukyardimci.example/indir/";

    /// <summary>Haber metni için adresler. Önce alan adının altı;
    /// o olmazsa GitHub ayna.</summary>
    public static readonly string[] HaberAdresleri = new[]
    {
        "https://hukukyardimci.example/haberler.json",
        "https://raw.githubusercontent.com/ornek-kullanici/haber-aynasi/main/haberler.json",
    };

    public const string AramaAdresi = "https://hukukyardimci.example/api";

    /// <summary>Eski markanın klasör adı. Şimdi veri AppData'daki yeni klasöre taşındı.</summary>
    private const string EskiKlasorAdi = "Oblelor";

    /// <summary>
    /// Always the first entry, the site's own address.
    /// </summary>
    public static string HaberAdresi => HaberAdresleri[0];

    /// <summary>Kişisel veri (AppData).</summary>
    public static string VeriKlasoru { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        KisaAd + " Asistan");

    /// <summary>Evrak ve üretilen taslaklar — belgelerde, kullanıcının bulduğu yerde.</summary>
    public static string BelgeKlasoru { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        KisaAd + " Asistan");

    /// <summary>Eski konumdaki verileri yeni konuma toplar. Yeni konumda zaten bir
    /// şey varsa üzerine yazmıyor.</summary>
    public static void VeriKlasorleriniTasi()
    {
        try
        {
            var eskiAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EskiKlasorAdi);
            // Moves only when the new folder is absent, so existing data is never merged or
            // overwritten; in that case the old folder stays where it is.
            if (Directory.Exists(eskiAppData) && !Directory.Exists(VeriKlasoru))
                Directory.Move(eskiAppData, VeriKlasoru);
        }
        catch (Exception)
        {
            // Taşınamadıysa sessizce geç — eski konumdaki veri yerinde kalır.
        }

        // A separate try, so a failed AppData move does not stop the documents move.
        try
        {
            var eskiBelge = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), EskiKlasorAdi);
            if (!Directory.Exists(eskiBelge))
                return;

            // Only these three subfolders move; anything else in the old folder stays there.
            foreach (var klasor in new[] { "Teshis", "Talepler", "Sonuclar" })
            {
                var eski = Path.Combine(eskiBelge, klasor);
                var yeni = Path.Combine(BelgeKlasoru, klasor);
                // Checked per subfolder: one already in the new place leaves its old copy
                // untouched.
                if (Directory.Exists(eski) && !Directory.Exists(yeni))
                {
                    // Directory.Move needs the destination's parent to exist; this does nothing
                    // when it already does.
                    Directory.CreateDirectory(BelgeKlasoru);
                    Directory.Move(eski, yeni);
                }
            }
        }
        catch (Exception)
        {
            // Sessizce geç.
        }
    }
}
