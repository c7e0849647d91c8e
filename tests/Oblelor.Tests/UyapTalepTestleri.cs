/*
 * Integration tests for the UYAP side of the application: e-signature login, UDF signature checks,
 * building and downloading request documents, batch signing, submission, and building the
 * institution report with its Excel output. Every test needs the shared UyapPortali fixture.
 * Through IstemciAsync, that fixture logs in once per test and yields the cookies for a
 * UyapHttpIstemcisi. Sonuc supplies query results whose raw data defaults to the one-vehicle EGM
 * response. KartKimligi reads the only certificate on the card, which the signing flows then use
 * with UyapPortali.KartPini.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ClosedXML.Excel;
using Oblelor.Belge;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Sorgular;
using Oblelor.Excel;
using Oblelor.Uyap;

namespace Oblelor.Tests;

/// <summary>
/// Joining the "UYAP" collection injects the single shared UyapPortali into the constructor and
/// keeps these tests from running in parallel with others that use the same portal.
/// </summary>
[Collection("UYAP")]
public class UyapTalepTestleri(UyapPortali portal)
{
    /// <summary>
    /// A raw EGM response with one vehicle. Its plate and encrypted-plate values are the same ones
    /// the tests below pass to AracHacziKur, so documents built from this result can be matched
    /// against them.
    /// </summary>
    private const string Egm = """{"hasError":false,"sorguSonucDVO":{"aracBilgileri":{"aracList":[{"plaka":"34 A** 12","plakaSifreli":"UExBS0E=","marka":"FORD"}]}}}""";

    /// <summary>
    /// Each call performs a fresh portal login and wraps the returned cookies in a new client. The
    /// caller owns and disposes it.
    /// </summary>
    private async Task<UyapHttpIstemcisi> IstemciAsync() => await UyapHttpIstemcisi.OlusturAsync(await portal.GirisYapAsync());

    /// <summary>
    /// Passing dosyaId: null also nulls KisiKurumId, giving a result with neither file nor debtor
    /// identity. Passing ham lets a test swap the EGM payload for one that yields no request.
    /// </summary>
    private static SorguSonucu Sonuc(SorguTuru tur, string? dosyaId = "D1", string? ham = Egm) => new()
    {
        DosyaNo = "2024/15", SorguTuru = tur, SorguTarihi = DateTimeOffset.Now, Basarili = true, Borclu = "Ali Veli",
        BirimId = "1001", DosyaId = dosyaId, KisiKurumId = dosyaId is null ? null : "5001", HamVeri = ham,
    };

    /// <summary>
    /// Single() throws unless the card holds exactly one certificate, so a card setup with extra
    /// certificates fails here first.
    /// </summary>
    private static byte[] KartKimligi() => new KartImzalayici().Sertifikalar().Single().Kimlik;

    [Fact]
    public async Task Eimza_ile_giris_avukati_ve_oturum_cerezlerini_verir()
    {
        using var eimza = new EImzaIstemcisi();
        var sertifika = Assert.Single(await eimza.SertifikalarAsync());
        Assert.Contains("AYŞE YILMAZ", sertifika.Sahip);
        var adimlar = new List<string>();
        // The collected progress steps are checked right after the await. This relies on
        // SenkronIlerleme reporting synchronously rather than posting later.
        var giris = await new EImzaGirisAkisi().GirisYapAsync(sertifika.Kimlik, UyapPortali.KartPini, new SenkronIlerleme<string>(adimlar.Add));
        Assert.Equal(("11111111110", "AYŞE", "YILMAZ"), (giris.TcKimlikNo, giris.Adi, giris.Soyadi));
        Assert.Contains("Oturum açılıyor...", adimlar);
        using var istemci = await UyapHttpIstemcisi.OlusturAsync(new Cerezler(giris.Cerezler.Select(c => (c.Name, c.Value))));
        Assert.True(await istemci.OturumAcikMiAsync());

        // The same certificate with a wrong PIN must fail inside the login flow with the
        // e-signature error type, not with a card error.
        var hata = await Assert.ThrowsAsync<EImzaHatasi>(() => new EImzaGirisAkisi().GirisYapAsync(sertifika.Kimlik, "000000"));
        Assert.Equal("PIN hatalı.", hata.Message);
    }

    [Fact]
    public void Kart_imzasi_udf_paketinde_dogrulanir_degisiklik_yakalanir()
    {
        var imzalayici = new KartImzalayici();
        var sertifika = Assert.Single(imzalayici.Sertifikalar());
        Assert.Equal("AYŞE YILMAZ", sertifika.Sahip);
        var icerik = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><template><content><![CDATA[Talep]]></content></template>");
        // The CMS signature from the card goes into the UDF package next to the content it signs.
        // Incele must then find a valid CAdES-BES signature whose expected and found digests
        // match.
        var paket = UdfPaketi.ImzaliPaketKur(icerik, imzalayici.Imzala(icerik, sertifika.Kimlik, UyapPortali.KartPini));
        var rapor = UdfImzaDogrulayici.Incele(paket);
        Assert.True(rapor.Gecerli, string.Join(" ", rapor.Sorunlar));
        Assert.True(rapor.CadesBes);
        Assert.Equal("AYŞE YILMAZ", rapor.Sahip);
        Assert.Equal(rapor.BeklenenOzet, rapor.BulunanOzet);

        // ImzaCikar lifts the untouched signature out of the valid package and pairs it with
        // different bytes. The digest no longer matches, so the report must be invalid.
        var degisik = UdfPaketi.ImzaliPaketKur(Encoding.UTF8.GetBytes("başka içerik"), UdfPaketi.ImzaCikar(paket));
        Assert.False(UdfImzaDogrulayici.Incele(degisik).Gecerli);
        Assert.Equal("Kart şifresi (PIN) hatalı.", Assert.Throws<KartHatasi>(() => imzalayici.Imzala(icerik, sertifika.Kimlik, "000000")).Message);
        // Bare XML content that was never packaged as UDF must not be reported as valid.
        Assert.False(UdfImzaDogrulayici.Incele(icerik).Gecerli);
    }

    [Fact]
    public void Sha512_ozetli_gecerli_imza_gecerli_sayilir()
    {
        using var rsa = RSA.Create(2048);
        using var sertifika = new CertificateRequest("CN=Deneme", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var icerik = Encoding.UTF8.GetBytes("<template/>");
        var cms = new SignedCms(new ContentInfo(icerik), detached: true);
        // The digest OID is the standard SHA-512 identifier. This checks that the verifier is not
        // tied to a single hash algorithm when the signer uses a self-signed certificate.
        cms.ComputeSignature(new CmsSigner(sertifika) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.3") });
        var rapor = UdfImzaDogrulayici.Incele(UdfPaketi.ImzaliPaketKur(icerik, cms.Encode()));
        Assert.True(rapor.Gecerli, string.Join(" ", rapor.Sorunlar));
        // SHA-512 gives 64 bytes, and at two characters per byte the expected digest text is 128
        // long.
        Assert.Equal(128, rapor.BeklenenOzet!.Length);
    }

    [Fact]
    public async Task Talep_evraki_hazirlanir_ve_maas_haczi_parametreleri_gelir()
    {
        using var istemci = await IstemciAsync();
        var parametreler = await new UyapMaasHacziServisi(istemci).ParametreleriGetirAsync("D1", "5001");
        Assert.Equal(["Çalışan Kamu", "Çalışan Özel", "Emekli Kamu", "Emekli Özel"], parametreler.CalismaDurumlari.Select(d => d.Ad));
        Assert.Equal(new MaasVerenKurum(9001, "ABC İNŞAAT ANONİM ŞİRKETİ"), Assert.Single(parametreler.Kurumlar));
        Assert.Equal((1, 85.50m, 7), (parametreler.Talep!.Kod, parametreler.Talep.Masraf, parametreler.Talep.PostaMasrafId));
        // MasrafHesapla returns the request fee of 85.50 for the private-employee status and 0 for
        // the public-employee status, as traced by these two calls.
        Assert.Equal((85.50m, 0m), (parametreler.MasrafHesapla(UyapCalismaDurumu.CalisanOzel), parametreler.MasrafHesapla(UyapCalismaDurumu.CalisanKamu)));

        var servis = new UyapTalepEvrakiServisi(istemci);
        var maas = UyapTalepEvrakiServisi.MaasHacziKur("ABC İNŞAAT ANONİM ŞİRKETİ", 9001, 1, "Çalışan Özel", 85.50m, 7);
        var (baytlar, ad) = await servis.EvrakIndirAsync("D1", "2024/15", "5001", [maas, UyapTalepEvrakiServisi.AracHacziKur("UExBS0E=", "34 A** 12")]);
        // The slash in case number 2024/15 becomes an underscore in the returned file name. The
        // downloaded bytes are then read back as a document to check the merged text.
        Assert.Equal("2024_15_Maaş_Haczi_Talebi.udf", ad);
        var yol = Path.Combine(TestOrtami.GeciciKlasor(), ad);
        File.WriteAllBytes(yol, baytlar);
        var metin = (await BelgeOkuyucu.Ornek.OkuAsync(yol)).Metin;
        Assert.Contains("Borçlu: Ali Veli", metin);
        Assert.Contains("Kurum Adı: ABC İNŞAAT ANONİM ŞİRKETİ", metin);
        Assert.Contains("Plaka: 34 A** 12", metin);

        var turler = new UyapTalepServisi(istemci);
        Assert.Equal(["Araç Haczi Talebi", "Bankaya Haciz Talebi"], (await turler.TalepTurleriGetirAsync("D1", TalepGrubu.Haciz)).Select(t => t.Ad));
        // A request group with no types for this file returns an empty list rather than throwing.
        Assert.Empty(await turler.TalepTurleriGetirAsync("D1", TalepGrubu.Tebligat));
    }

    [Fact]
    public async Task Toplu_arac_ve_maas_haczi_talepleri_hazirlanir_imzalanir_hatalar_dosya_dosya_yazilir()
    {
        using var istemci = await IstemciAsync();
        var akis = new TopluTalepAkisi(istemci);
        var klasor = TestOrtami.GeciciKlasor();
        var adimlar = new List<TopluIlerleme>();
        // Three inputs, three outcomes. A full EGM result is signed. An EGM result without file or
        // debtor identity fails before any request is built. A Mernis result with empty JSON
        // yields no request. The results come back in input order.
        var sonuclar = await akis.YurutAsync([Sonuc(SorguTuru.Egm), Sonuc(SorguTuru.Egm, dosyaId: null), Sonuc(SorguTuru.Mernis, ham: "{}")],
            KartKimligi(), UyapPortali.KartPini, klasor, new SenkronIlerleme<TopluIlerleme>(adimlar.Add));
        Assert.Equal("imzalandı", sonuclar[0].Durum);
        Assert.True(UdfImzaDogrulayici.Incele(File.ReadAllBytes(sonuclar[0].ImzaliYol!)).Gecerli);
        Assert.Contains("AvukatTalepAracHacziDVO", sonuclar[0].TalepBilgileriJson);
        Assert.Equal((false, "dosya/borçlu kimliği alınamadı"), (sonuclar[1].Basarili, sonuclar[1].Durum));
        Assert.Equal("bu sonuçtan talep kurulamadı", sonuclar[2].Durum);
        // The batch reports that all signing happens within a single card session.
        Assert.Contains(adimlar, a => a.Adim.Contains("tek kart oturumu"));

        var secim = new MaasHacziSecimi(Sonuc(SorguTuru.Sgk), 9001, "ABC İNŞAAT ANONİM ŞİRKETİ", 1, "Çalışan Özel") { Masraf = 85.50m, PostaMasrafId = 7 };
        // With a wrong PIN the document is still downloaded. The failure is folded into Durum
        // instead of thrown, ImzaliYol stays null, and the fee set on the selection carries
        // through.
        var maas = Assert.Single(await akis.MaasHacziYurutAsync([secim], KartKimligi(), "000000", klasor));
        Assert.Equal("indirildi — imzalanamadı: Kart şifresi (PIN) hatalı.", maas.Durum);
        Assert.Null(maas.ImzaliYol);
        Assert.Equal(85.50m, maas.Masraf);
    }

    [Fact]
    public async Task Imzali_talep_gonderilir_ve_portal_dosyaya_ekler()
    {
        using var istemci = await IstemciAsync();
        var icerik = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><template><content><![CDATA[Banka haczi]]></content></template>");
        var imzali = UdfPaketi.ImzaliPaketKur(icerik, new KartImzalayici().Imzala(icerik, KartKimligi(), UyapPortali.KartPini));
        var talep = UyapTalepEvrakiServisi.TalepBilgileriJson([UyapTalepEvrakiServisi.AracHacziKur("UExBS0E=", "34 A** 12")]);
        var servis = new UyapTalepGonderimServisi(istemci);
        var evrakTuru = UyapTalepGonderimServisi.EvrakTuruBul(0);
        var ham = Path.Combine(TestOrtami.GeciciKlasor(), "gonderim.json");

        // Passing a path as the last argument makes the service write the raw portal response
        // there. The new document must then appear in the file's document list with the expected
        // type and description.
        var sonuc = await servis.GonderAsync("D6", "5001", 0, 12.5m, talep, evrakTuru, [("talep.udf", imzali)], "nakit", ham);
        Assert.True(sonuc.Basarili, sonuc.Mesaj);
        Assert.True(File.Exists(ham));
        var eklenen = (await new UyapEvrakServisi(istemci).EvraklariListeleAsync("D6")).Single();
        Assert.Equal(("Avukat Portal Haciz Talebi", "Araç Haczi Talebi"), (eklenen.Tur, eklenen.Aciklama));

        // Here the attached content is unsigned XML, so the portal rejects the submission. The
        // raw-response path is omitted.
        var red = await servis.GonderAsync("D6", "5001", 0, 0, talep, evrakTuru, [("talep.udf", icerik)], "nakit");
        Assert.False(red.Basarili);
        Assert.Contains("İmzalı talep evrakı bulunamadı", red.Mesaj);
    }

    [Fact]
    public async Task Kurum_ve_kisi_raporu_bolumlere_ayrilir_ve_excele_yazilir()
    {
        using var istemci = await IstemciAsync();
        var ilerleme = new List<RaporIlerleme>();
        // HamYanitKlasoru sends raw responses to a temporary folder, and progress events are
        // collected in order for the check at the end.
        var rapor = await new KurumRaporuKurucu(istemci) { HamYanitKlasoru = TestOrtami.GeciciKlasor() }.KurAsync(
            new TarafTanimi { Tur = TarafTuru.Kurum, VergiNo = "1234567890" }, [2, 1], true, new SenkronIlerleme<RaporIlerleme>(ilerleme.Add));
        Assert.Equal("ABC İNŞAAT ANONİM ŞİRKETİ", rapor.KurumAdi);
        Assert.All(rapor.Satirlar, s => Assert.Null(s.Hata));
        Assert.Equal(100, rapor.Bolum(RaporBolumu.AleyheIcra).Count()); // 100 satırlık tam sayfadan sonra ikinci sayfa da okunur
        // One file is held apart in HaricTutulan instead of being placed into a section.
        Assert.Equal("K100", Assert.Single(rapor.HaricTutulan).DosyaId);
        var k0 = rapor.Satirlar.Single(s => s.DosyaId == "K0");
        Assert.Equal((10000m, 12500.5m, 12000m, "Haciz aşamasında", "Mehmet Demir"), (k0.Tutar!.Value, k0.ToplamAlacak!.Value, k0.BakiyeBorc!.Value, k0.Asama, k0.KarsiTaraf));
        var h1 = Assert.Single(rapor.Bolum(RaporBolumu.AleyheDava));
        Assert.Equal(("H1", "Davalı", "İşçilik alacağı", 25000m, "Cevap Dilekçesi"), (h1.DosyaId, h1.KurumRolu, h1.Konu, h1.Tutar!.Value, h1.SonEvrakTuru));
        Assert.Equal("H2", Assert.Single(rapor.Bolum(RaporBolumu.LehineDava)).DosyaId);
        Assert.DoesNotContain(rapor.Satirlar, s => s.DosyaId == "H3");
        Assert.Equal(("D1", "3. Şahıs (İşveren)"), (Assert.Single(rapor.Bolum(RaporBolumu.Haricten)).DosyaId, rapor.Bolum(RaporBolumu.Haricten).Single().KurumRolu));
        // The last progress event must show the done count equal to the total, so completion is
        // reported after all work.
        Assert.Equal(ilerleme[^1].Toplam, ilerleme[^1].Yapilan);

        var kisi = await new KurumRaporuKurucu(istemci).KurAsync(new TarafTanimi { Tur = TarafTuru.Kisi, TcKimlikNo = "22222222220", Ad = "Ali", Soyad = "Veli" }, [1], false);
        Assert.Equal("H1", Assert.Single(kisi.Bolum(RaporBolumu.LehineDava)).DosyaId);

        var yol = Path.Combine(TestOrtami.GeciciKlasor(), "rapor.xlsx");
        KurumRaporuExcelYazici.Yaz(rapor, yol);
        using var wb = new XLWorkbook(yol);
        // RowsUsed minus one leaves the data rows under the header of the sheet named for the
        // section.
        Assert.Equal(101, wb.Worksheet(KurumDosyaSatiri.SayfaAdi(RaporBolumu.AleyheIcra)).RowsUsed().Count() - 1);
    }
}

/// <summary>
/// Calls the action on the reporting thread instead of posting it later as Progress&lt;T&gt; does.
/// A list filled during an await is therefore complete when the await returns.
/// </summary>
internal sealed class SenkronIlerleme<T>(Action<T> eylem) : IProgress<T>
{
    /// <summary>
    /// The lock keeps concurrent reports from adding to a non-thread-safe list at the same time.
    /// </summary>
    public void Report(T deger) { lock (this) eylem(deger); }
}
