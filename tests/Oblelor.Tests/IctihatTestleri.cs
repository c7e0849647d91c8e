using System.Net;
using System.Text;
using System.Text.Json;
using Oblelor.Core.Ayarlar;
using Oblelor.Ictihat;
using Oblelor.Yapayzeka;

namespace Oblelor.Tests;

/// <summary>Arama servisi yer tutucusu (stubs/arama_servisi.py) küçük test korpusuyla.</summary>
public sealed class AramaServisi : IDisposable
{
    /// <summary>
    /// The stub runs on a free port over the small test corpus. As a class fixture it is started
    /// once and shared by every test in the class.
    /// </summary>
    private readonly YerTutucu _servis = new("arama_servisi.py", YerTutucu.BosPort(), "--korpus", YerTutucu.Veri("korpus"));

    public string Adres => _servis.Adres;
    public int Port => _servis.Port;
    public IctihatHttpServisi Ictihat { get; }

    public AramaServisi() => Ictihat = new IctihatHttpServisi(new HttpClient { BaseAddress = new Uri(_servis.Adres) });

    public void Dispose() => _servis.Dispose();
}

public class IctihatTestleri(AramaServisi servis) : IClassFixture<AramaServisi>
{
    private IIctihatServisi Ictihat => servis.Ictihat;

    [Fact]
    public async Task Karar_arama_getirme_mahkemeler_kaynaklar_ve_indeks_durumu()
    {
        // The corpus is built so that this query ranks the 2021/1234 decision first.
        var anlam = await Ictihat.SemantikAraAsync("kiracının tahliye taahhüdü geçerliliği");
        Assert.Equal("2021/1234", anlam[0].EsasNo);
        Assert.Equal("Yargıtay 3. Hukuk Dairesi 2021/1234 E. 2022/567 K. (15.03.2022)", anlam[0].Kunye);
        Assert.Equal(["emsal"], (await Ictihat.SemantikAraAsync("tahliye", mahkemeler: ["Bölge Adliye"])).Select(k => k.Kaynak));
        // The "danistay" source has no semantic index in the corpus, so the search throws instead
        // of returning nothing. The index status below reports the same gap.
        Assert.Contains("anlam indeksi", (await Assert.ThrowsAsync<InvalidOperationException>(() => Ictihat.SemantikAraAsync("tebligat", "danistay"))).Message);
        Assert.Equal("2020/88", Assert.Single(await Ictihat.KararAraAsync("kıdem tazminatı")).EsasNo);

        var sorgu = new KararSorgusu { Mahkemeler = ["Yargıtay"], BaslangicYil = 2022 };
        // A court list or a start year counts as a filter. A query with nothing set counts as
        // empty.
        Assert.True(sorgu.SuzgecVarMi && !sorgu.BosMu);
        Assert.True(new KararSorgusu().BosMu);
        Assert.Equal("2022/567", Assert.Single(await Ictihat.SuzgecliAraAsync(sorgu)).KararNo);
        Assert.Contains("TBK m. 352", await Ictihat.KararGetirAsync("yargitay", "2021/1234", "2022/567"));

        var mahkemeler = await Ictihat.MahkemeleriGetirAsync();
        var gruplar = MahkemeGruplayici.Grupla("yargitay", mahkemeler["yargitay"]);
        // Both Yargıtay courts in the corpus fall into a single "Hukuk Daireleri" group.
        Assert.Equal(("Hukuk Daireleri", 2), (Assert.Single(gruplar).Ad, gruplar[0].Sayi));
        Assert.Equal("Bölge Adliye Mahkemeleri", MahkemeGruplayici.Grupla("emsal", mahkemeler["emsal"])[0].Ad);
        Assert.Equal("Danıştay", (await Ictihat.KaynaklariGetirAsync())["danistay"]);
        var durum = await Ictihat.IndeksDurumuGetirAsync();
        Assert.Equal(["Danıştay"], durum.Eksik);
        Assert.Contains("Danıştay indeksleniyor", durum.Uyari);
    }

    [Fact]
    public async Task Mevzuat_turleri_arama_metin_madde_ve_aday_sorgular()
    {
        Assert.Equal(("Kanun", 2), ((await Ictihat.MevzuatTurleriGetirAsync())[0].Ad, (await Ictihat.MevzuatTurleriGetirAsync())[0].Sayi));
        var tbk = Assert.Single(await Ictihat.MevzuatAraAsync("6098"));
        Assert.Equal(("Türk Borçlar Kanunu", "27836"), (tbk.Baslik, tbk.RgNo));
        // The phrase is only in article text, so it is found with Metin scope and missed with the
        // default scope.
        Assert.Single(await Ictihat.MevzuatAraAsync("boşaltmayı üstlendiği", kapsam: MevzuatKapsami.Metin));
        Assert.Empty(await Ictihat.MevzuatAraAsync("boşaltmayı üstlendiği"));

        var metin = await Ictihat.MevzuatGetirAsync(tbk.DosyaYolu);
        var maddeler = MevzuatAyristirici.MaddeleriBul(metin);
        // "1" appears twice. The second is Geçici Madde 1, told apart only by its GEÇİCİ type.
        Assert.Equal(["1", "299", "352", "1"], maddeler.Select(m => m.No));
        var madde = MevzuatAyristirici.MaddeBul(maddeler, "352")!;
        Assert.Equal("MADDE 352 — Kiracıdan kaynaklanan sebepler", madde.Etiket);
        // Bas..Son slices the article out of the raw text. The label turns "352-" into "352 —" and
        // adds the heading.
        Assert.StartsWith("MADDE 352- Kiracı", metin[madde.Bas..madde.Son]);
        Assert.Equal("GEÇİCİ", MevzuatAyristirici.MaddeBul(maddeler, "Geçici Madde 1")!.Tur);
        Assert.Null(MevzuatAyristirici.MaddeBul(maddeler, "353"));
        // The search ignores Turkish case and returns the offset and length in the original text
        // plus the article that holds the match.
        var eslesme = Assert.Single(MevzuatAyristirici.EslesmeleriBul(metin, "BOŞALTMAYI", maddeler));
        Assert.Equal(("boşaltmayı", "352"), (metin.Substring(eslesme.Bas, eslesme.Uzunluk), eslesme.Madde!.No));

        var avukatlik = await Ictihat.MevzuatGetirAsync("mevzuat/1136.txt");
        // A phrase like "1. maddesi" inside an article's text must not break the parse of later
        // articles.
        Assert.Contains("MADDE 1- Bu kanunun 1. maddesi avukatlık mesleğinin kamu hizmeti olduğunu ve avukatın", avukatlik);
        Assert.Equal("MADDE 4 — Avukatlığın niteliği", MevzuatAyristirici.MaddeBul(MevzuatAyristirici.MaddeleriBul(avukatlik), "4")!.Etiket);
        // Candidates come in this order: the bare number, the law name, then the whole query.
        Assert.Equal(["6098", "Türk Borçlar Kanunu", "6098 sayılı Türk Borçlar Kanunu m. 352"], MevzuatSorgusu.Adaylar("6098 sayılı Türk Borçlar Kanunu m. 352"));
    }

    [Fact]
    public async Task Arama_servisi_yoneticisi_ayaktaki_servisi_kullanir_eksikleri_acikca_bildirir()
    {
        var bos = TestOrtami.GeciciKlasor();
        // The port of the stub that is already running: starting succeeds from an empty folder
        // with no Python environment at all.
        await using (var ayakta = new AramaServisiYoneticisi(bos, servis.Port))
            await ayakta.BaslatAsync();

        await using var yonetici = new AramaServisiYoneticisi(bos, YerTutucu.BosPort());
        // On a free port nothing is running, so the first missing piece, the environment folder,
        // is named in the error.
        Assert.Contains(".venv_semantik", (await Assert.ThrowsAsync<FileNotFoundException>(() => yonetici.BaslatAsync())).Message);
        var python = Path.Combine(bos, ".venv_semantik", "Scripts", "python.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(python)!);
        // Even an empty interpreter file is enough to move the failure on to the missing script.
        File.WriteAllText(python, "");
        Assert.Contains("betiği bulunamadı", (await Assert.ThrowsAsync<FileNotFoundException>(() => yonetici.BaslatAsync())).Message);

        // "yerel" başlatma: korpus klasöründe betik ve Python bağı; betik --korpus almadan çağrılır
        File.Delete(python);
        // These links need a Unix host with /usr/bin/python3. The folder then doubles as the
        // corpus, which is why the script starts without --korpus.
        File.CreateSymbolicLink(python, "/usr/bin/python3");
        File.CreateSymbolicLink(Path.Combine(bos, "arama_servisi.py"), Path.Combine(YerTutucu.DepoKoku, "stubs", "arama_servisi.py"));
        foreach (var ad in new[] { "indeks.json", "kararlar", "mevzuat" })
            File.CreateSymbolicLink(Path.Combine(bos, ad), YerTutucu.Veri(Path.Combine("korpus", ad)));
        await yonetici.BaslatAsync();
        Assert.Single(await new IctihatHttpServisi(yonetici.IstemciOlustur()).MevzuatAraAsync("6098"));
    }

    [Fact]
    public async Task Asistan_araclari_arama_servisi_ve_yerel_web_uzerinden_calisir()
    {
        // A local listener plays the web search engine, a public page and the legislation site, so
        // the web tools make no outside requests.
        using var web = new HttpListener();
        var port = YerTutucu.BosPort();
        web.Prefixes.Add($"http://127.0.0.1:{port}/");
        web.Start();
        _ = Task.Run(async () =>
        {
            while (web.IsListening)
            {
                var b = await web.GetContextAsync();
                var yol = b.Request.Url!.AbsolutePath;
                var html = yol switch
                {
                    "/ara/" => $"<html><body><div class='result__body'><a class='result__a' href='//duckduckgo.com/l/?uddg={Uri.EscapeDataString($"http://127.0.0.1:{port}/duyuru")}&rut=x'>SPK &amp; Duyuru</a>"
                               + $"<a class='result__snippet'>{WebUtility.HtmlEncode(b.Request.QueryString["q"])} hakkında karar</a></div></body></html>",
                    "/duyuru" => "<html><head><title>Kurul Kararı</title><script>x()</script></head><body><p>Tedbir kararı alındı.</p></body></html>",
                    "/mevzuat" => "<html><body><p>KANUN " + b.Request.QueryString["MevzuatNo"] + "</p><p>MADDE 128- Güncel metin.</p><p>MADDE 129- Diğer.</p></body></html>",
                    _ => "",
                };
                var veri = Encoding.UTF8.GetBytes(html);
                // Unknown paths get an empty body and 404.
                b.Response.StatusCode = html.Length == 0 ? 404 : 200;
                b.Response.ContentType = "text/html; charset=utf-8";
                await b.Response.OutputStream.WriteAsync(veri);
                b.Response.Close();
            }
        });
        // Set before the tools run so that their search and legislation requests go to the
        // listener.
        Environment.SetEnvironmentVariable("AHG_WEB_ARAMA_ADRESI", $"http://127.0.0.1:{port}/ara/");
        Environment.SetEnvironmentVariable("AHG_MEVZUAT_ADRESI", $"http://127.0.0.1:{port}/");

        var araclar = new AsistanAraclari(Ictihat);
        Task<string> Calistir(string ad, string girdi) => araclar.CalistirAsync(ad, JsonDocument.Parse(girdi).RootElement);
        Assert.Contains("KÜNYE: Yargıtay 3. Hukuk Dairesi 2021/1234 E.", await Calistir("ictihat_ara", """{"sorgu":"tahliye taahhüdü"}"""));
        // Tool errors come back as text starting with "HATA:", not as exceptions.
        Assert.Contains("HATA: 'sorgu' boş olamaz.", await Calistir("ictihat_ara", "{}"));
        Assert.Contains("TBK m. 352", await Calistir("karar_getir", """{"kaynak":"yargitay","esas_no":"2021/1234","karar_no":"2022/567"}"""));
        Assert.Contains("dosya_yolu=mevzuat/6098.txt", await Calistir("mevzuat_ara", """{"sorgu":"6098"}"""));
        // The article is preceded by its label in brackets and a newline.
        Assert.StartsWith("[MADDE 352 — Kiracıdan kaynaklanan sebepler]\nMADDE 352", await Calistir("mevzuat_getir", """{"dosya_yolu":"mevzuat/6098.txt","madde":"352"}"""));
        Assert.Contains("'999' numaralı madde metinde bulunamadı", await Calistir("mevzuat_getir", """{"dosya_yolu":"mevzuat/6098.txt","madde":"999"}"""));
        Assert.Contains("tesliminden sonra", await Calistir("mevzuat_getir", """{"dosya_yolu":"mevzuat/6098.txt","icinde_ara":"TESLİMİNDEN"}"""));
        Assert.Contains("MADDE 128- Güncel metin.", await Calistir("mevzuat_guncel", """{"kanun_no":"6362","madde":"128"}"""));
        // A law number that is not numeric is refused with a HATA message.
        Assert.StartsWith("HATA: 'kanun_no'", await Calistir("mevzuat_guncel", """{"kanun_no":"SPK"}"""));
        var arama = await Calistir("web_ara", """{"sorgu":"SPK tedbir"}""");
        Assert.Contains("- SPK & Duyuru", arama);
        Assert.Contains($"adres=http://127.0.0.1:{port}/duyuru", arama);
        Assert.Contains("SPK tedbir hakkında karar", arama);
        var sayfa = await Calistir("web_getir", $$"""{"adres":"http://127.0.0.1:{{port}}/duyuru"}""");
        Assert.Contains("Kurul Kararı\n\nTedbir kararı alındı.", sayfa);
        // The page is reduced to title, blank line and paragraph text; script content is dropped.
        Assert.DoesNotContain("x()", sayfa);
        Assert.StartsWith("HATA: 'bilinmez' diye bir araç yok", await Calistir("bilinmez", "{}"));
        web.Stop();
    }

    [Fact]
    public async Task Http_saglayici_openai_uyumlu_sunucudan_modelleri_ve_yaniti_alir()
    {
        var saglayici = new HttpYapayzekaSaglayici(YapayzekaKaynagi.Ozel, null, null, servis.Adres + "v1");
        Assert.True(saglayici.Kullanilabilir);
        Assert.Equal(["ahg-yerel-kucuk", "ahg-yerel-buyuk"], await saglayici.OnerilenSiraylaModellerAsync());
        Assert.Equal("HAZIR", await saglayici.UretAsync("Yalnızca 'HAZIR' yaz."));
        // With no model given, the first suggested model is used.
        Assert.Equal("ahg-yerel-kucuk", saglayici.KullanilanModel);
        var dilekce = await new BelgeUretici(new HttpYapayzekaSaglayici(YapayzekaKaynagi.Ozel, "anahtar", "ahg-yerel-buyuk", servis.Adres + "v1"))
            .UretAsync(BelgeTuru.Dilekce, "Tahliye", "Kiracı taahhüt ettiği tarihte çıkmadı.", []);
        Assert.StartsWith("DİLEKÇE\n\nKONU: Tahliye", dilekce);
        Assert.Contains("Kiracı taahhüt ettiği tarihte çıkmadı.", dilekce);

        var anahtarsiz = new HttpYapayzekaSaglayici(YapayzekaKaynagi.OpenAi, null);
        Assert.False(anahtarsiz.Kullanilabilir);
        Assert.Contains("API anahtarı girilmemiş", anahtarsiz.KullanilamamaNedeni);
        // An unusable provider throws when asked to generate.
        await Assert.ThrowsAsync<InvalidOperationException>(() => anahtarsiz.UretAsync("x"));
        Assert.False(new HttpYapayzekaSaglayici(YapayzekaKaynagi.Ozel, null).Kullanilabilir);
    }
}
