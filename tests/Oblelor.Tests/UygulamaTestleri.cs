/*
 * Tests for application logic that runs without WPF: turning a query result into titled display
 * sections, the on-disk store of recent results, reading external documents with per-file errors,
 * and choosing an AI provider from settings. The stores and the provider registry are static, so
 * these tests act on shared state that persists between calls.
 */
using Oblelor.App;
using Oblelor.Core.Ayarlar;
using Oblelor.Core.Depo;
using Oblelor.Core.Sorgular;
using Oblelor.Yapayzeka;

namespace Oblelor.Tests;

/// <summary>Uygulamanın WPF'siz parçaları: sorgu sunumu, son sorgu deposu, harici belge okuma, sağlayıcı seçimi.</summary>
public class UygulamaTestleri
{
    /// <summary>
    /// An SGK response with two workplace registrations. The second has an exit date, which lets
    /// the table show a left-job status.
    /// </summary>
    private const string Sgk = """
        {"hasError":false,"sorguSonucDVO":{"sskBilgi":{"data":{"tescilListesi":{"islemSonucAciklama":"2 kayıt","tescil":[
        {"isyeriUnvani":"ABC A.Ş.","isyeriSicilNo":"0123","iseGirisTarihi":"01.02.2020","istenCikisTarihi":""},
        {"isyeriUnvani":"ESKİ LTD.","isyeriSicilNo":"0999","iseGirisTarihi":"01.01.2015","istenCikisTarihi":"31.12.2019"}]}}}}}
        """;

    /// <summary>
    /// A failed result carries the error message 401, and a successful one carries none. All other
    /// fields are fixed so titles and subtitles can be compared.
    /// </summary>
    private static SorguSonucu Sonuc(bool basarili, string? ham) => new()
    {
        DosyaNo = "2024/15", IcraDairesi = "İstanbul 5. İcra Dairesi", SorguTuru = SorguTuru.Sgk, SorguTarihi = new DateTimeOffset(2026, 12, 1, 10, 30, 0, TimeSpan.Zero),
        Basarili = basarili, Borclu = "Ali Veli", OzetSonuc = "Ali Veli: 2 kayıt", HamVeri = ham, HataMesaji = basarili ? null : "401",
    };

    [Fact]
    public void Sorgu_sunumu_ozet_tescil_ve_ham_alan_bolumlerini_kurar()
    {
        var sunum = SorguSunumKurucu.Kur(Sonuc(true, Sgk));
        Assert.Equal("SGK SSK Çalışanı — Ali Veli", sunum.Baslik);
        Assert.StartsWith("İstanbul 5. İcra Dairesi 2024/15 · ", sunum.AltBaslik);
        // Sections come in this order: summary, the registration table, the remaining response
        // fields flattened to dotted paths, then the registration array under its own path.
        Assert.Equal(["Özet", "SGK işyeri tescilleri", "Yanıt alanları", "sskBilgi.data.tescilListesi.tescil"], sunum.Bolumler.Select(b => b.Baslik));
        Assert.True(sunum.Bolumler[0].AnahtarDeger);
        Assert.Equal(["Sonuç", "Ali Veli: 2 kayıt"], sunum.Bolumler[0].Satirlar[0]);
        Assert.Equal(["ESKİ LTD.", "0999", "01.01.2015", "31.12.2019", "Ayrılmış"], sunum.Bolumler[1].Satirlar[1]);
        Assert.Equal(["sskBilgi.data.tescilListesi.islemSonucAciklama", "2 kayıt"], Assert.Single(sunum.Bolumler[2].Satirlar));

        // Non-JSON raw data on a failed result produces only one section, holding the error. The
        // subtitle ends with the failure marker.
        var hatali = SorguSunumKurucu.Kur(Sonuc(false, "<html>"));
        Assert.EndsWith("BAŞARISIZ", hatali.AltBaslik);
        Assert.Contains(Assert.Single(hatali.Bolumler).Satirlar, s => s[0] == "Hata" && s[1] == "401");
    }

    [Fact]
    public void Son_sorgu_sonuclari_kaydedilir_okunur_temizlenir()
    {
        // Save, load and clear must run in this order because the store is static. Clear leaves
        // the next load empty.
        SorguSonucuDeposu.Kaydet([Sonuc(true, Sgk), Sonuc(false, null)]);
        var okunan = SorguSonucuDeposu.Yukle();
        Assert.Equal([true, false], okunan.Select(s => s.Basarili));
        Assert.Equal(SorguTuru.Sgk, okunan[0].SorguTuru);
        Assert.Equal(Sgk, okunan[0].HamVeri);
        SorguSonucuDeposu.Temizle();
        Assert.Empty(SorguSonucuDeposu.Yukle());
    }

    [Fact]
    public async Task Harici_belgeler_okunur_kopyalanir_okunamayanlar_nedeniyle_doner()
    {
        var k = TestOrtami.GeciciKlasor();
        File.WriteAllText(Path.Combine(k, "not.txt"), "Kira sözleşmesi örneği");
        File.WriteAllBytes(Path.Combine(k, "eski.doc"), [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0]);
        File.WriteAllText(Path.Combine(k, "bos.txt"), "  ");
        var adimlar = new List<string>();
        // Each file is read on its own. Readable ones become sources, and the rest return reasons
        // prefixed with the file name in input order. tasima: true copies read files into the
        // store.
        var sonuc = await HariciBelge.OkuAsync(new[] { "not.txt", "eski.doc", "bos.txt" }.Select(a => Path.Combine(k, a)),
            new SenkronIlerleme<string>(adimlar.Add), tasima: true);
        var kaynak = Assert.Single(sonuc.Eklenenler);
        Assert.Equal(("Harici belge: not.txt", "Kira sözleşmesi örneği"), (kaynak.Kunye, kaynak.Metin));
        Assert.Equal(2, sonuc.Hatalar.Count);
        Assert.StartsWith("eski.doc: Eski Office biçimi", sonuc.Hatalar[0]);
        Assert.Equal("bos.txt: belgede okunabilir metin yok.", sonuc.Hatalar[1]);
        // The copy lands in the _harici folder under the default store root, and the store's
        // classifier files it under external copies.
        Assert.True(File.Exists(Path.Combine(EvrakDeposu.VarsayilanKok, "_harici", "not.txt")));
        Assert.Equal(DepoKategorisi.HariciKopyalar, EvrakDeposu.Kategori(EvrakDeposu.VarsayilanKok, Path.Combine(HariciBelge.KopyaKlasoru, "not.txt")));
        Assert.Equal("[1/3] not.txt okunuyor...", adimlar[0]);
    }

    [Fact]
    public void Saglayici_ayara_gore_secilir_otomatikte_hazir_olan_ilk_http_yoksa_claude_code()
    {
        // Default settings fall back to the command-line provider.
        Assert.IsType<ClaudeCliSaglayici>(YapayzekaSaglayicilari.Olustur(new UygulamaAyarlari()));
        var ozel = new UygulamaAyarlari().SaglayiciIle(YapayzekaKaynagi.Ozel, new SaglayiciAyari { TabanAdres = "http://127.0.0.1:1/v1", Model = "m" });
        var secilen = Assert.IsType<HttpYapayzekaSaglayici>(YapayzekaSaglayicilari.Olustur(ozel));
        Assert.Equal(("m", true), (secilen.KullanilanModel, secilen.Kullanilabilir));
        Assert.IsType<ClaudeCliSaglayici>(YapayzekaSaglayicilari.Olustur(ozel with { Yapayzeka = YapayzekaKaynagi.ClaudeCode }));
        // Choosing OpenAi without configuring it gives a provider that reports itself unavailable.
        Assert.False(YapayzekaSaglayicilari.Olustur(ozel with { Yapayzeka = YapayzekaKaynagi.OpenAi }).Kullanilabilir);

        var bildirim = 0;
        EventHandler say = (_, _) => bildirim++;
        // The event is static, so the handler is removed right after the single notification to
        // avoid counting in other tests.
        YapayzekaSaglayicilari.Degisti += say;
        YapayzekaSaglayicilari.DegisiklikBildir();
        YapayzekaSaglayicilari.Degisti -= say;
        Assert.Equal(1, bildirim);
        Assert.Equal(6, Enum.GetValues<YapayzekaKaynagi>().Select(YapayzekaSaglayicilari.Etiket).Distinct().Count());
    }
}
