using System.Net;
using System.Text;
using Oblelor.Core;
using Oblelor.Core.Ayarlar;
using Oblelor.Core.Belgeler;
using Oblelor.Core.Danisma;
using Oblelor.Core.Depo;
using Oblelor.Core.Haberler;
using Oblelor.Core.Lisans;
using Oblelor.Core.Metin;

namespace Oblelor.Tests;

public class CoreTestleri
{
    [Fact]
    public void Ayarlar_kaydedilip_geri_okunur()
    {
        var ayar = new UygulamaAyarlari { Yapayzeka = YapayzekaKaynagi.Ozel, AramaServisiAdresi = "http://127.0.0.1:9" }
            .SaglayiciIle(YapayzekaKaynagi.Ozel, new SaglayiciAyari { Model = "yerel", TabanAdres = "http://127.0.0.1:1/v1" })
            with { BelgeBicimi = new YazimBicimi { YaziTipi = "Arial", Punto = 11 }, UslupOrnekYollari = ["a.udf"] };
        ayar.Kaydet();

        var okunan = UygulamaAyarlari.Yukle();
        Assert.Equal(YapayzekaKaynagi.Ozel, okunan.Yapayzeka);
        Assert.Equal("yerel", okunan.Saglayici(YapayzekaKaynagi.Ozel).Model);
        Assert.Null(okunan.Saglayici(YapayzekaKaynagi.Google).Model);
        Assert.Equal("Arial", okunan.BelgeBicimi!.YaziTipi);
        Assert.Equal(11, okunan.BelgeBicimi.Punto);
        Assert.Equal(["a.udf"], okunan.UslupOrnekYollari);
        Assert.Equal(12, new YazimBicimi { Punto = 0 }.Punto);
    }

    [Fact]
    public void Lisans_yoksa_bozuksa_ya_da_imzasizsa_reddedilir()
    {
        LisansDeposu.Kaldir();
        Assert.Same(LisansDurumu.Yok, LisansDeposu.Yukle());

        var klasor = TestOrtami.GeciciKlasor();
        var bozuk = Path.Combine(klasor, "bozuk.lisans");
        File.WriteAllText(bozuk, "{ lisans değil");
        var durum = LisansDeposu.Kur(bozuk);
        Assert.False(durum.Gecerli);
        Assert.Contains("bozuk", durum.Hata);

        var sahte = Path.Combine(klasor, "sahte.lisans");
        File.WriteAllText(sahte, """
            {"Seri":"A-1","MusteriAdi":"Av. Deneme","Eposta":"a@b.c","Baslangic":"2020-01-01","Bitis":"2099-01-01",
             "Ozellikler":["uyap","yaz"],"Imza":"AAECAwQ="}
            """);
        durum = LisansDeposu.Kur(sahte);
        Assert.False(durum.Gecerli);
        Assert.Equal("A-1", durum.Lisans!.Seri);
        Assert.Contains("imza", durum.Hata, StringComparison.OrdinalIgnoreCase);
        Assert.False(File.Exists(LisansDeposu.VarsayilanYol));
    }

    [Fact]
    public void TurkceMetin_katlar_ve_konumlari_ozgun_metne_geri_cevirir()
    {
        Assert.Equal("gecici madde ıi".Length, TurkceMetin.Katlastir("GEÇİCİ MADDE Iİ").Length);
        Assert.Equal("gecici madde ii", TurkceMetin.Katlastir("GEÇİCİ MADDE Iİ"));

        var metin = "Birinci  satır\r\n\tGEÇİCİ Madde 1 — şöyle";
        var sade = TurkceMetin.Sadelestir(metin);
        Assert.Equal("birinci satir gecici madde 1 — soyle", sade.Metin);
        var aranan = TurkceMetin.SorguyuSadelestir("  geçici   MADDE ");
        var konum = Assert.Single(TurkceMetin.TumKonumlar(sade.Metin, aranan));
        var bas = sade.Konumlar[konum];
        var son = sade.Konumlar[konum + aranan.Length - 1];
        Assert.Equal("GEÇİCİ Madde", metin[bas..(son + 1)]);
        Assert.Equal([0, 3], TurkceMetin.TumKonumlar("abcabc", "abc"));
    }

    [Fact]
    public void EvrakDeposu_kategorileri_olcer_ve_secilenleri_temizler()
    {
        var kok = TestOrtami.GeciciKlasor();
        string Yaz(string yol, int gunOnce)
        {
            var tam = Path.Combine(kok, yol);
            Directory.CreateDirectory(Path.GetDirectoryName(tam)!);
            File.WriteAllText(tam, new string('x', 100));
            File.SetLastWriteTime(tam, DateTime.Now.AddDays(-gunOnce));
            return tam;
        }
        var eskiAnaliz = Yaz("dosya1/evrak.pdf", 40);
        var yeniAnaliz = Yaz("dosya1/alt/evrak2.udf", 2);
        var tarama = Yaz("_maas_haczi_takip/d/yanit.pdf", 60);
        var liste = Yaz("_maas_haczi_takip/_liste/x.json", 60);
        var harici = Yaz("_harici/kopya.docx", 90);
        var teshis = Yaz("olcum.tsv", 90);

        var olcum = EvrakDeposu.Olc(kok).ToDictionary(o => o.Kategori);
        Assert.Equal(2, olcum[DepoKategorisi.AnalizKlasorleri].DosyaSayisi);
        Assert.Equal(200, olcum[DepoKategorisi.AnalizKlasorleri].Bayt);
        Assert.True(olcum[DepoKategorisi.AnalizKlasorleri].EnEski < olcum[DepoKategorisi.AnalizKlasorleri].EnYeni);
        Assert.Equal(File.GetLastWriteTime(eskiAnaliz), olcum[DepoKategorisi.AnalizKlasorleri].EnEski);
        Assert.Equal(1, olcum[DepoKategorisi.TaramaBelgeleri].DosyaSayisi);
        Assert.Equal(1, olcum[DepoKategorisi.HariciKopyalar].DosyaSayisi);
        Assert.Equal(2, olcum[DepoKategorisi.TeshisKayitlari].DosyaSayisi);

        var sonuc = EvrakDeposu.OtomatikTemizle(30, kok);
        Assert.Equal(2, sonuc.SilinenDosya);
        Assert.Equal(200, sonuc.KazanilanBayt);
        Assert.False(File.Exists(eskiAnaliz));
        Assert.False(File.Exists(tarama));
        Assert.True(File.Exists(yeniAnaliz) && File.Exists(liste) && File.Exists(harici) && File.Exists(teshis));
        Assert.True(sonuc.SilinenKlasor >= 1);
        Assert.False(Directory.Exists(Path.Combine(kok, "_maas_haczi_takip", "d")));

        sonuc = EvrakDeposu.Temizle(new TemizlemeSecenekleri { HariciKopyalar = true, TeshisKayitlari = true }, kok);
        Assert.Equal(3, sonuc.SilinenDosya);
        Assert.True(File.Exists(yeniAnaliz));
    }

    [Fact]
    public void DuzMetinCozumleyici_basliklari_maddeleri_ve_kalinlari_bicimler()
    {
        var bicim = new YazimBicimi { YaziTipi = "Arial", Punto = 11 };
        var taslak = DuzMetinCozumleyici.Cozumle(
            "# İSTANBUL 3. İŞ MAHKEMESİNE\n\nDavacı **Ali** işten\nçıkarılmıştır.\n\n1. İşe iade\n2. Tazminat\n- not",
            bicim, "Dava dilekçesi");
        Assert.Equal("Dava dilekçesi", taslak.Baslik);
        Assert.Same(bicim, taslak.Bicim);
        Assert.Equal(5, taslak.Paragraflar.Count);
        var baslik = taslak.Paragraflar[0];
        Assert.Equal(ParagrafHizasi.Orta, baslik.Hiza);
        Assert.True(baslik.Parcalar[0].Kalin);
        Assert.Contains(taslak.Paragraflar[1].Parcalar, p => p is { Metin: "Ali", Kalin: true });
        Assert.Equal("1. ", taslak.Paragraflar[2].Parcalar[0].Metin);
        Assert.Equal("• ", taslak.Paragraflar[4].Parcalar[0].Metin);
        Assert.Contains("Davacı Ali işten çıkarılmıştır.", taslak.DuzMetin);
    }

    [Fact]
    public void KararTaslagi_duz_karari_sablona_gore_paragraflara_boler()
    {
        var ham = "T.C.\nYARGITAY\n9. HUKUK DAİRESİ\n\nDavacı vekili dava dilekçesinde müvekkilinin iş\nsözleşmesinin haksız feshedildiğini, ücret ve kıdem alacaklarının ödenmediğini ileri sürerek alacakların tahsilini istemiştir.\nMahkeme: Kabul\n\nHÜKÜM\n1) Davanın kabulüne,";
        var taslak = KararTaslagi.Kur(new KararTaslagi.Kunye("yargitay", "Yargıtay 9. Hukuk Dairesi", "2021/1", "2022/5", "01.02.2022"), ham);
        Assert.Equal("Yargıtay 9. Hukuk Dairesi 2021/1 E. 2022/5 K. (01.02.2022)", taslak.Baslik);
        Assert.Contains("Yargıtay", taslak.AltBilgi);
        Assert.Equal("YARGITAY 9. HUKUK DAİRESİ", taslak.Paragraflar[0].Parcalar[0].Metin);
        Assert.Contains(taslak.Paragraflar, p => p.Hiza == ParagrafHizasi.Yasla
            && p.Parcalar[0].Metin == "Davacı vekili dava dilekçesinde müvekkilinin iş sözleşmesinin haksız feshedildiğini, ücret ve kıdem alacaklarının ödenmediğini ileri sürerek alacakların tahsilini istemiştir.");
        Assert.Contains(taslak.Paragraflar, p => p.SekmeDuragi == 4.5 && p.Parcalar[0] is { Metin: "Mahkeme", Kalin: true });
        Assert.Contains(taslak.Paragraflar, p => p.Hiza == ParagrafHizasi.Orta && p.Parcalar[0] is { Metin: "HÜKÜM", Kalin: true });
        Assert.Contains(taslak.Paragraflar, p => p.SolGirinti == 0.75 && p.Parcalar[0].Metin == "1) Davanın kabulüne,");
    }

    [Fact]
    public void DanismaRaporu_sohbeti_html_ve_taslaga_cevirir()
    {
        var sohbet = new SohbetKaydi { Baslik = "Kıdem <tazminatı>", Belgeler = ["Bordro"] };
        sohbet.Mesajlar.Add(new SohbetMesajKaydi { Rol = "kullanici", Metin = "Kıdem hesaplanır mı?" });
        sohbet.Mesajlar.Add(new SohbetMesajKaydi { Rol = "asistan", Metin = "## Sonuç\n- **Evet**, hesaplanır.", Kaynaklar = "İşK m. 14" });

        var html = DanismaRaporu.Html(sohbet, "Av. Deneme");
        Assert.Contains("Kıdem &lt;tazminatı&gt;", html);
        Assert.Contains("<li><b>Evet</b>, hesaplanır.</li>", html);

        var taslak = DanismaRaporu.Taslak(sohbet, "Av. Deneme");
        Assert.Contains("Av. Deneme", taslak.AltBilgi);
        Assert.Contains(taslak.Paragraflar, p => p.Parcalar.Any(k => k is { Metin: "1. Soru (" } || k.Metin.StartsWith("1. Soru")));
        Assert.Contains(taslak.Paragraflar, p => p.Parcalar.Count > 1 && p.Parcalar[1] is { Metin: "Evet", Kalin: true });
        Assert.Contains("İşK m. 14", taslak.DuzMetin);
    }

    [Fact]
    public async Task HaberDeposu_yerel_sunucudan_akisi_indirir_ve_onbellekten_okur()
    {
        using var sunucu = new HttpListener();
        var port = BosPort();
        sunucu.Prefixes.Add($"http://127.0.0.1:{port}/");
        sunucu.Start();
        _ = Task.Run(async () =>
        {
            var baglam = await sunucu.GetContextAsync();
            var veri = Encoding.UTF8.GetBytes("""
                {"haberler":[{"metin":"Yeni sürüm çıktı"},{"metin":"Eski duyuru","bitis":"2000-01-01"}],
                 "sosyal":[{"ad":"X","adres":"https://x.example"}]}
                """);
            baglam.Response.ContentType = "application/json";
            await baglam.Response.OutputStream.WriteAsync(veri);
            baglam.Response.Close();
        });

        var akis = await HaberDeposu.IndirAsync($"http://127.0.0.1:{port}/haberler.json");
        Assert.NotNull(akis);
        Assert.Equal(["Yeni sürüm çıktı"], HaberDeposu.Gecerli(akis).Select(h => h.Metin));
        var onbellek = HaberDeposu.OnbellektenOku();
        Assert.Equal("X", Assert.Single(onbellek!.Sosyal).Ad);
        Assert.Null(await HaberDeposu.IndirAsync($"http://127.0.0.1:{BosPort()}/yok.json"));
    }

    [Fact]
    public void SohbetDeposu_kaydeder_ve_yeniden_eskiye_listeler()
    {
        var ilk = new SohbetKaydi();
        ilk.Mesajlar.Add(new SohbetMesajKaydi { Metin = "Kira artışı\nne kadar olabilir?" });
        SohbetDeposu.Kaydet(ilk);
        SohbetDeposu.Kaydet(new SohbetKaydi()); // boş sohbet kaydedilmez
        Thread.Sleep(20);
        var ikinci = new SohbetKaydi();
        ikinci.Mesajlar.Add(new SohbetMesajKaydi { Metin = "Tahliye" });
        SohbetDeposu.Kaydet(ikinci);

        var liste = SohbetDeposu.Listele().Where(k => k.Id == ilk.Id || k.Id == ikinci.Id).ToList();
        Assert.Equal([ikinci.Id, ilk.Id], liste.Select(k => k.Id));
        Assert.Equal("Kira artışı ne kadar olabilir?", liste[1].Baslik);
        SohbetDeposu.Sil(ilk.Id);
        Assert.DoesNotContain(SohbetDeposu.Listele(), k => k.Id == ilk.Id);
    }

    internal static int BosPort()
    {
        var dinleyici = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();
        return port;
    }
}
