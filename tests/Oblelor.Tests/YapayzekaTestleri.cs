/*
 * Tests for the AI features: the consultation engine's tool-call loop, file analysis, and document
 * generation. They run against the scripted command-line provider under stubs, plus
 * HepAracIsteyen, which asks for a tool on every turn. The AramaServisi class fixture supplies the
 * case-law index that AsistanAraclari searches.
 */
using Oblelor.Ictihat;
using Oblelor.Yapayzeka;

namespace Oblelor.Tests;

public class YapayzekaTestleri(AramaServisi servis) : IClassFixture<AramaServisi>
{
    /// <summary>
    /// Points the command-line provider at the scripted executable under the repository's stubs
    /// folder.
    /// </summary>
    private static readonly ClaudeCliSaglayici Claude = new(Path.Combine(YerTutucu.DepoKoku, "stubs", "claude.exe"));

    /// <summary>Her çağrıda araç isteyen ve istemleri biriktiren sağlayıcı: motorun tur sınırlarını sınamak için.</summary>
    private sealed class HepAracIsteyen(string aracCagrisi) : IYapayzekaSaglayici
    {
        public List<string> Istemler { get; } = new();
        public bool Kullanilabilir => true;
        public string? KullanilamamaNedeni => null;
        public Task<string> UretAsync(string istem, CancellationToken ct = default)
        {
            Istemler.Add(istem);
            // Every prompt is recorded. A tool request is returned until the engine's final-turn
            // prompt containing "Artık araç çağırma" arrives, and then a plain answer.
            return Task.FromResult(istem.Contains("Artık araç çağırma") ? "**Son** yanıt" : aracCagrisi);
        }
    }

    [Fact]
    public async Task Danisma_claude_cli_ile_arastirip_yanitlar()
    {
        var motor = new DanismaMotoru(Claude, new AsistanAraclari(servis.Ictihat));
        var adimlar = new List<string>();
        // Earlier chat turns, the new question and attached document text are passed separately.
        // The traces show which tools ran and with what input.
        var yanit = await motor.SorAsync([new SohbetMesaji(SohbetRolu.Kullanici, "Kira nedir?"), new SohbetMesaji(SohbetRolu.Asistan, "Bir sözleşmedir.")],
            "Kiracının tahliye taahhüdü ne zaman geçerlidir? 6098", "Kira sözleşmesi ekte.", new SenkronIlerleme<string>(adimlar.Add));
        Assert.Equal([new AracIzi("ictihat_ara", "Kiracının tahliye taahhüdü ne zaman geçerlidir? 6098"), new AracIzi("mevzuat_ara", "6098")], yanit.Izler);
        Assert.Contains("Yargıtay 3. Hukuk Dairesi 2021/1234 E. 2022/567 K.", yanit.Metin);
        Assert.Contains("Yüklediğiniz dosyadaki belgeler dikkate alındı.", yanit.Metin);
        Assert.Contains("İçtihat aranıyor: Kiracının tahliye taahhüdü ne zaman geçerlidir? 6098 (1/2)", adimlar);
    }

    [Fact]
    public async Task Danisma_arac_turu_sinirinda_durur_ve_son_turda_arac_tanimi_vermez()
    {
        var saglayici = new HepAracIsteyen("""{"arac":"ictihat_ara","girdi":{"sorgu":"tahliye"}}""");
        var yanit = await new DanismaMotoru(saglayici, new AsistanAraclari(servis.Ictihat)).SorAsync([], "Soru?");
        // Three tool turns plus one final prompt give four prompts and three traces. Only the
        // final prompt omits the tool protocol text, so no tool can be called there.
        Assert.Equal(4, saglayici.Istemler.Count);
        Assert.Equal(3, yanit.Izler.Count);
        Assert.Equal("Son yanıt", yanit.Metin);
        Assert.DoesNotContain("VERİ İSTEME PROTOKOLÜ", saglayici.Istemler[^1]);
        Assert.Contains("VERİ İSTEME PROTOKOLÜ", saglayici.Istemler[0]);

        // Araç çıktısı bütçeyi aşınca bir tur daha beklenmeden son yanıt istenir.
        var buyuk = new HepAracIsteyen("""{"istekler":[""" + string.Join(",", Enumerable.Repeat("""{"arac":"mevzuat_getir","girdi":{"dosya_yolu":"mevzuat/6098.txt"}}""", 80)) + "]}");
        var kesik = await new DanismaMotoru(buyuk, new AsistanAraclari(servis.Ictihat)).SorAsync([], "Soru?");
        Assert.Equal(2, buyuk.Istemler.Count);
        Assert.Contains("Araç çıktısı sınırına ulaşıldı", buyuk.Istemler[^1]);
        Assert.Equal("Son yanıt", kesik.Metin);

        // Cevabın ortasındaki JSON araç isteği sayılmaz; cevabın kendisidir.
        var ortada = new HepAracIsteyen(new string('a', 300) + """ {"arac":"web_ara"}""");
        var duz = await new DanismaMotoru(ortada, new AsistanAraclari(servis.Ictihat)).SorAsync([], "Soru?");
        Assert.Single(ortada.Istemler);
        Assert.Empty(duz.Izler);
    }

    [Fact]
    public async Task Dosya_analizi_evraklardan_ozet_ve_sorgular_cikarir()
    {
        var sonuc = await new DosyaAnalizcisi(Claude).AnalizEtAsync("İstanbul 5. İcra 2024/15",
            [new EvrakMetni { Ad = "Ödeme Emri", Metin = "Borçlu 6098 sayılı Kanun uyarınca kira borcunu ödemedi. Ek açıklama." },
             new EvrakMetni { Ad = "Banka Cevabı", Metin = "Hesapta 12.500 TL bloke edildi." }],
            icraDosyasi: true, ekTalimat: "Satış süresini değerlendir.");
        // A null HamCikti means the model output was parsed into fields successfully.
        Assert.Null(sonuc.HamCikti);
        Assert.StartsWith("Dosyada 2 evrak var: Ödeme Emri, Banka Cevabı.", sonuc.Ozet);
        Assert.Equal(["6098"], sonuc.MevzuatSorgulari);
        Assert.Equal("Borçlu 6098 sayılı Kanun uyarınca kira borcunu ödemedi", sonuc.AramaSorgulari[0]);
        Assert.Equal("Son evrak: Banka Cevabı", sonuc.GelinenAsama);
        Assert.Equal(2, sonuc.EksikIslemler.Count);
        Assert.Equal("Talimat: Satış süresini değerlendir.", sonuc.EkDegerlendirme);

        // Truncated JSON cannot be parsed, so the raw text is kept and the summary falls back to a
        // heading plus the recovered partial text.
        var bozuk = DosyaAnalizcisi.Coz("{\n\"ozet\": \"Yarım kalan");
        Assert.NotNull(bozuk.HamCikti);
        Assert.Equal("ÖZET\nYarım kalan", bozuk.Ozet);
    }

    [Fact]
    public async Task Dilekce_ve_mutalaa_kaynak_ve_uslup_ornekleriyle_uretilir()
    {
        Kaynak[] kaynaklar = [new() { Kunye = "Yargıtay 3. HD 2021/1234 E.", Metin = "Tahliye taahhüdü yazılı olmalı." }];
        Kaynak[] uslup = [new() { Kunye = "Eski dilekçe", Metin = "SAYIN MAHKEMEYE" }];
        var uretici = new BelgeUretici(Claude);
        var dilekce = await uretici.UretAsync(BelgeTuru.Dilekce, "Tahliye", "Kiracı taahhüt ettiği tarihte çıkmadı.", kaynaklar, uslupOrnekleri: uslup);
        Assert.StartsWith("DİLEKÇE\n\nKONU: Tahliye", dilekce);
        Assert.Contains("Kiracı taahhüt ettiği tarihte çıkmadı.", dilekce);
        Assert.Contains("1. Yargıtay 3. HD 2021/1234 E.", dilekce);
        Assert.Contains("Üslup 1 örnek belgeden alındı: Eski dilekçe", dilekce);
        var mutalaa = await uretici.UretAsync(BelgeTuru.HukukiMutalaa, "Kira", "Soru", []);
        Assert.StartsWith("HUKUKİ MÜTALAA", mutalaa);
        Assert.Contains("Sunulan kaynaklarda bu konuda bir karar bulunmamaktadır.", mutalaa);
        // A prompt built without style examples contains no section for the lawyer's own writing.
        Assert.DoesNotContain("AVUKATIN KENDİ YAZDIĞI", BelgeUretici.IstemKur(BelgeTuru.HukukiMutalaa, "Kira", "Soru", kaynaklar));
    }
}
