/*
 * Exercises the portal client services against a placeholder portal: each test logs in for
 * cookies, builds a UyapHttpIstemcisi from them and drives one service or a group of services. The
 * tests check parsed values, error texts, quota use and progress reports. Document text is read
 * with BelgeOkuyucu, which the garnishment services receive as a delegate. Joining the UYAP
 * collection keeps these tests from running in parallel with the bridge tests that log into the
 * same portal.
 */
using Oblelor.Belge;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Sorgular;
using Oblelor.Uyap;

namespace Oblelor.Tests;

[Collection("UYAP")]
public class UyapSorguTestleri(UyapPortali portal)
{
    /// <summary>
    /// Collects every progress report; the lock covers reports arriving from more than one thread.
    /// </summary>
    private sealed class Ilerleme<T> : IProgress<T>
    {
        public List<T> Raporlar { get; } = new();
        public void Report(T deger) { lock (Raporlar) Raporlar.Add(deger); }
    }

    /// <summary>
    /// Each call builds a new client from a new login; every test disposes its client with using.
    /// </summary>
    private async Task<UyapHttpIstemcisi> IstemciAsync() => await UyapHttpIstemcisi.OlusturAsync(await portal.GirisYapAsync());

    /// <summary>
    /// Adapts BelgeOkuyucu to the path, OCR flag and token to text shape that the garnishment
    /// services take; because the continuation reads Result, a failed read surfaces as an
    /// AggregateException.
    /// </summary>
    private static Task<string> BelgeMetni(string yol, bool ocr, CancellationToken ct) =>
        BelgeOkuyucu.Ornek.OkuAsync(yol, ocr, ct).ContinueWith(t => t.Result.Metin, ct);

    [Fact]
    public async Task Toplu_borclu_sorgusu_her_borclu_ve_turde_calisir_bakiyeden_duser()
    {
        using var istemci = await IstemciAsync();
        var kota = new UyapKotaServisi(istemci);
        // Read before the run so the charge can be measured at the end.
        var once = await kota.BakiyeAsync();
        var sorgulayici = new UyapDosyaSorgulayici(istemci, new UyapDosyaAramaServisi(istemci), new UyapBorcluServisi(istemci), new UyapBirimServisi(istemci));
        var ilerleme = new Ilerleme<SorguIlerleme>();
        // Three records: one the portal knows, one with a well-formed number it does not know, and
        // one using a hyphen instead of a slash; every query type is requested.
        var sonuclar = await sorgulayici.TopluSorguCalistirAsync(
            [new DosyaKaydi { IcraDairesi = "İstanbul 5. İcra Dairesi", DosyaNo = "2024/15" },
             new DosyaKaydi { IcraDairesi = "ANKARA 1. İCRA DAİRESİ", DosyaNo = "2023/7" },
             new DosyaKaydi { IcraDairesi = "ANKARA 1. İCRA DAİRESİ", DosyaNo = "2023-7" }],
            Enum.GetValues<SorguTuru>(), ilerleme);

        // 12 rows: 10 for the known file across its debtors and query types, plus one failure row
        // for each of the other two records.
        Assert.Equal(12, sonuclar.Count);
        var d1 = sonuclar.Where(s => s.DosyaNo == "2024/15").ToList();
        Assert.Equal(10, d1.Count);
        // Every row of the known file carries the file and court ids resolved during the run.
        Assert.All(d1, s => Assert.Equal(("D1", "1001"), (s.DosyaId, s.BirimId)));
        Assert.All(d1, s => Assert.True(s.Basarili, s.HataMesaji));
        var ali = d1.Where(s => s.Borclu == "Ali Veli").ToDictionary(s => s.SorguTuru);
        Assert.Equal("Ali Veli: Moda Mah., Kadıköy/İstanbul", ali[SorguTuru.Mernis].OzetSonuc);
        Assert.Equal("Ali Veli: 1 araç: 34 A** 12", ali[SorguTuru.Egm].OzetSonuc);
        Assert.Equal("Ali Veli: 2 tescil kaydı bulundu", ali[SorguTuru.Sgk].OzetSonuc);
        Assert.Contains("2 banka", ali[SorguTuru.Banka].OzetSonuc);
        Assert.Equal("22222222220", ali[SorguTuru.Mernis].BorcluTcVn);
        // Beklenmeyen türde bir alan başarılı sorguyu başarısız yapmaz.
        var kurumSgk = d1.Single(s => s.Borclu == "VELİ GIDA LTD. ŞTİ." && s.SorguTuru == SorguTuru.Sgk);
        Assert.Contains("beklenen alanlar bulunamadı", kurumSgk.OzetSonuc);
        Assert.Equal("Dosya bulunamadı.", sonuclar.Single(s => s.DosyaNo == "2023/7").HataMesaji);
        // The hyphenated number fails with a message naming the YIL/SIRA form.
        Assert.Contains("YIL/SIRA", sonuclar.Single(s => s.DosyaNo == "2023-7").HataMesaji);
        // Only the charge for the whole run is checked: afterwards the balance is exactly 5.0
        // below the starting one.
        Assert.Equal(once - 5.0m, await kota.BakiyeAsync());
        // Four reports for three records: the known file reports twice, with 0 and then 1
        // completed, and each failing record reports once with the number finished before it.
        Assert.Equal([(0, "2024/15"), (1, "2024/15"), (1, "2023/7"), (2, "2023-7")],
            ilerleme.Raporlar.Select(r => (r.TamamlananDosyaSayisi, r.GuncelDosyaNo)));
    }

    [Fact]
    public async Task Durusma_listesi_tarih_araligina_gore_sirali_gelir()
    {
        using var istemci = await IstemciAsync();
        // Both bounds are whole days; 2024/15 must come before 2025/88 in the returned order.
        var liste = await new UyapDurusmaServisi(istemci).DurusmalariGetirAsync(new DateTime(2026, 12, 10), new DateTime(2026, 12, 31));
        Assert.Equal(["2024/15", "2025/88"], liste.Select(d => d.DosyaNo));
        var dava = liste[1];
        Assert.Equal(new DateTime(2026, 12, 20, 14, 30, 0), dava.TarihSaati);
        Assert.Equal("ANKARA 3. ASLİYE HUKUK MAHKEMESİ", dava.Birim);
        Assert.Equal("Ali Veli - Davacı · ABC İNŞAAT A.Ş. - Davalı", dava.Taraflar);
        // The expected text keeps two spaces after the title, exactly as the service returns it.
        Assert.Equal("Hakim  Ahmet Kaya", dava.IzinliHakim);
        Assert.Equal("H1", dava.DosyaId);
    }

    [Fact]
    public async Task Birimler_mahkemeler_dosya_arama_ve_sayfali_liste()
    {
        using var istemci = await IstemciAsync();
        var birimler = new UyapBirimServisi(istemci);
        Assert.Equal([new YargiBirimi("1101", "İcra Dairesi")], await birimler.YargiBirimleriGetirAsync(2));
        Assert.Equal(3, (await birimler.MahkemeleriGetirAsync(2, "1101")).Count);
        // Lowercase and shortened names still resolve to one court, but a generic name that fits
        // no single court gives null.
        Assert.Equal("1001", await birimler.BirimIdBulAsync("İstanbul 5. İcra Dairesi"));
        Assert.Equal("1002", await birimler.BirimIdBulAsync("ankara 1. icra"));
        Assert.Null(await birimler.BirimIdBulAsync("İcra Dairesi"));

        var arama = new UyapDosyaAramaServisi(istemci);
        Assert.Equal("D1", await arama.DosyaIdBulAsync("1001", 2024, 15));
        Assert.Null(await arama.DosyaIdBulAsync("1001", 2024, 99));
        // Pages are 1-based: with size 3, page 1 holds 3 of the 4 files and page 2 the remaining
        // 1, while toplam counts all pages.
        var (ilk, toplam) = await arama.DosyalariListeleAsync("1001", "1101", "2", false, 1, 3);
        var (ikinci, _) = await arama.DosyalariListeleAsync("1001", "1101", "2", false, 2, 3);
        Assert.Equal((3, 4, 1), (ilk.Count, toplam, ikinci.Count));
        // Gosterim joins number, follow-up type, status and debtor with middle dots.
        Assert.Equal("2024/15 · İlamsız Takip · Açık · Ali Veli", ilk[0].Gosterim);
        // With the flag set to true the list holds only D5.
        Assert.Equal("D5", Assert.Single((await arama.DosyalariListeleAsync("1001", "1101", "2", true)).Dosyalar).DosyaId);
    }

    [Fact]
    public async Task Evrak_listelenir_indirilir_html_yanit_oturum_dusmesi_sayilir()
    {
        using var istemci = await IstemciAsync();
        var servis = new UyapEvrakServisi(istemci);
        var evraklar = await servis.EvraklariListeleAsync("D1");
        Assert.Equal(["E11", "E12", "E13", "E14"], evraklar.Select(e => e.EvrakId));
        Assert.True(evraklar[1].EkMi);
        Assert.Equal("Ödeme Emri", evraklar[1].UstTur);

        var klasor = TestOrtami.GeciciKlasor();
        // The download is saved into the given folder with a .udf extension and must be readable
        // by BelgeOkuyucu.
        var yol = await servis.EvrakIndirAsync(evraklar[0], klasor);
        Assert.EndsWith(".udf", yol);
        Assert.Contains("ÖDEME EMRİ", (await BelgeOkuyucu.Ornek.OkuAsync(yol)).Metin);
        // Only the .html name of the fourth document is checked here; the archive test shows the
        // same document recorded as an error with a session-dropped message.
        Assert.Equal(".html", (await servis.EvrakBaytlariniIndirAsync(evraklar[3])).DosyaAdi);
    }

    [Fact]
    public async Task Bakiye_ucret_safahat_ve_tahsilat_okunur()
    {
        using var istemci = await IstemciAsync();
        Assert.NotNull(await new UyapKotaServisi(istemci).BakiyeAsync());
        var detay = new UyapDosyaDetayServisi(istemci);
        // UcretliMiAsync returns a number rather than a bool: 1 for D1 and 0 for D2.
        Assert.Equal(1, await detay.UcretliMiAsync("D1"));
        Assert.Equal(0, await detay.UcretliMiAsync("D2"));
        var safahat = await detay.SafahatGetirAsync("D1");
        Assert.Equal(["Takip Açıldı", "Tebliğ"], safahat.Select(s => s.IslemTuru));
        var (tahsilat, reddiyat) = await detay.TahsilatGetirAsync("D1", "35");
        Assert.Equal([2000m, 1500.5m], tahsilat.Select(t => t.Tutar));
        // Kalan is the amount left after each collection: 8499.50 after the second payment.
        Assert.Equal(8499.50m, tahsilat[1].Kalan);
        Assert.Equal((new DateTime(2024, 3, 10), 17.50m), (Assert.Single(reddiyat).Tarih, reddiyat[0].Tutar));
    }

    [Fact]
    public async Task Dosya_kimligi_tazelenir_arac_sgk_ve_kurum_cikarilir()
    {
        using var istemci = await IstemciAsync();
        var tazeleyici = new DosyaKimligiTazeleyici(istemci);
        // Every result carries the stale id ESKI and differs only in where a court id can be
        // found.
        SorguSonucu Sonuc(string? birimId, string? ham) => new()
        {
            DosyaNo = "2024/15", SorguTuru = SorguTuru.Egm, SorguTarihi = DateTimeOffset.Now, Basarili = true, DosyaId = "ESKI", BirimId = birimId, HamVeri = ham,
        };
        // The file id is resolved again from the row's court id, or else from a birimId inside the
        // raw JSON; with neither, the old id is returned.
        Assert.Equal("D1", await tazeleyici.TazeleAsync(Sonuc("1001", null)));
        Assert.Equal("D1", await tazeleyici.TazeleAsync(Sonuc(null, """{"x":[{"birimId":"1001"}]}""")));
        Assert.Equal("ESKI", await tazeleyici.TazeleAsync(Sonuc(null, "{}")));

        var egm = """{"hasError":false,"sorguSonucDVO":{"aracBilgileri":{"aracList":[{"plaka":"34 A** 12","plakaSifreli":"JETON","marka":"FORD","model":"FOCUS"},{"plaka":"06 B** 1","plakaSifreli":"06 B** 1"}]}}}""";
        // The second vehicle, whose plakaSifreli equals its plate and which has no make or model,
        // is dropped; make and model are joined with one space.
        Assert.Equal(new EgmArac("JETON", "34 A** 12", "FORD FOCUS"), Assert.Single(EgmAracCikarici.Cikar(egm)));
        var sgk = """{"sorguSonucDVO":{"sskBilgi":{"data":{"tescilListesi":{"tescil":[{"isyeriUnvani":"ABC","iseGirisTarihi":"01.02.2020","istenCikisTarihi":""},{"isyeriUnvani":"ESKİ","iseGirisTarihi":"01.01.2015","istenCikisTarihi":"31.12.2019"}]}}}}}""";
        // An empty exit date counts as still employed, and unparsable input gives an empty list
        // instead of an exception.
        Assert.Equal([true, false], SgkTescilCikarici.Cikar(sgk).Select(t => t.HalenCalisiyor));
        Assert.Empty(SgkTescilCikarici.Cikar("bozuk"));

        var kurumlar = new UyapKurumAramaServisi(istemci);
        Assert.Equal(9001, Assert.Single(await kurumlar.AraAsync("abc inşaat anonim")).KisiKurumId);
        // The full name finds one institution while a bare short form finds none.
        Assert.Empty(await kurumlar.AraAsync("ABC"));
        // With two candidates no institution is chosen and both are returned; an unambiguous name
        // resolves directly.
        var (secilen, adaylar) = await kurumlar.IsyeriIcinCozAsync("ABC İNŞAAT A.Ş.");
        Assert.Null(secilen);
        Assert.Equal([9001L, 9002L], adaylar.Select(a => a.KisiKurumId));
        Assert.Equal(9003, (await kurumlar.IsyeriIcinCozAsync("T. GARANTİ BANKASI A.Ş.")).Kurum!.KisiKurumId);
    }

    [Fact]
    public async Task Banka_ve_maas_haczi_takibi_sonraki_adimi_belirler()
    {
        using var istemci = await IstemciAsync();
        var klasor = TestOrtami.GeciciKlasor();
        // For D2 one bank reports a block and one reports no account, so the next step is to ask
        // for the money; the block count is 1 and its total is 12500.
        var banka = await new BankaHacziDurumServisi(istemci, BelgeMetni).IncelemeYapAsync("2024/16", "D2", klasor);
        Assert.Equal(BankaAdimKodu.ParaIste, banka.AdimKodu);
        Assert.Equal(["Garanti", "Akbank"], banka.YazilanBankalar);
        Assert.Equal([BankaYanitSonucu.Bloke, BankaYanitSonucu.HesapYok], banka.Yanitlar.Select(y => y.Sonuc));
        Assert.Equal((1, 12500m), (banka.BlokeSayisi, banka.BlokeToplami));
        Assert.Equal("Kabul", banka.KabulKarari);
        Assert.Contains("Garanti", banka.YanitDokumu);
        // D3 has no pending bank step.
        Assert.Equal(BankaAdimKodu.Yok, (await new BankaHacziDurumServisi(istemci, BelgeMetni).IncelemeYapAsync("2024/17", "D3", klasor)).AdimKodu);

        var maas = new MaasHacziDurumServisi(istemci, BelgeMetni);
        // With the employer name given, D3 yields a deduction follow-up, a collection total of
        // 3250.75, and a reply summary and service date taken from its documents.
        var kesinti = await maas.IncelemeYapAsync("2024/17", "D3", "ABC İNŞAAT ANONİM ŞİRKETİ", klasor);
        Assert.Equal(SonrakiAdimKodu.KesintiTakibi, kesinti.AdimKodu);
        Assert.Equal(3250.75m, kesinti.TahsilatToplami);
        Assert.Equal(("kesinti yapılacak", new DateTime(2026, 9, 5, 9, 0, 0)), (kesinti.YanitOzeti, kesinti.TebligTarihi!.Value));
        Assert.Contains("müzekkere 03.09.2026", kesinti.Ozet);
        // Without a reply the next step is a reminder, and YanitTarihi stays null.
        var yanitsiz = await maas.IncelemeYapAsync("2025/3", "D4", null, klasor);
        Assert.Equal(SonrakiAdimKodu.TekitGonder, yanitsiz.AdimKodu);
        Assert.Null(yanitsiz.YanitTarihi);
        Assert.Equal(SonrakiAdimKodu.Yok, (await maas.IncelemeYapAsync("2024/16", "D2", null, klasor)).AdimKodu);
        // TarihCoz reads day/month/year with a 24-hour time.
        Assert.Equal(new DateTime(2026, 9, 5, 9, 0, 0), MaasHacziDurumServisi.TarihCoz("05/09/2026 09:00"));
    }

    [Fact]
    public async Task Evrak_arsivi_tur_klasorlerine_iner_ve_yeniden_calistirilabilir()
    {
        using var istemci = await IstemciAsync();
        var servis = new UyapEvrakServisi(istemci);
        var evraklar = await servis.EvraklariListeleAsync("D1");
        var kok = TestOrtami.GeciciKlasor();
        var arsivci = new EvrakArsivleyici(servis);
        var sonuc = await arsivci.ArsivleAsync(kok, "İSTANBUL 5. İCRA 2024/15", evraklar);
        // The slash in the file label becomes a hyphen in the folder name.
        Assert.Equal(Path.Combine(kok, "İSTANBUL 5. İCRA 2024-15"), sonuc.Klasor);
        // The fourth document, the one served as HTML, is recorded as an error while the first
        // three download.
        Assert.Equal([EvrakArsivleyici.Indirildi, EvrakArsivleyici.Indirildi, EvrakArsivleyici.Indirildi, EvrakArsivleyici.Hata],
            sonuc.Kayitlar.Select(k => k.Durum));
        Assert.True(File.Exists(Path.Combine(sonuc.Klasor, sonuc.Kayitlar[0].GoreliYol)));
        // The second entry lands in a subfolder named after its UstTur.
        Assert.StartsWith("Ödeme Emri" + Path.DirectorySeparatorChar, sonuc.Kayitlar[1].GoreliYol);
        Assert.Contains("oturum düşmüş", sonuc.Kayitlar[3].Hata);

        var tekrar = await arsivci.ArsivleAsync(kok, "İSTANBUL 5. İCRA 2024/15", evraklar);
        // A second run over the same folder marks the three saved files as already present rather
        // than fetching them again; the fourth is not among them.
        Assert.Equal(3, tekrar.Kayitlar.Count(k => k.Durum == EvrakArsivleyici.ZatenVar));
    }

    [Fact]
    public async Task Oturum_cerezi_yoksa_oturum_kapali_ve_sorgu_hata_verir()
    {
        // An empty cookie list gives a client without a session, and the bulk query then reports a
        // failure mentioning 401 instead of throwing.
        using var istemci = await UyapHttpIstemcisi.OlusturAsync(new Cerezler([]));
        Assert.False(await istemci.OturumAcikMiAsync());
        using var acik = await IstemciAsync();
        Assert.True(await acik.OturumAcikMiAsync());

        var sorgulayici = new UyapDosyaSorgulayici(istemci, new UyapDosyaAramaServisi(istemci), new UyapBorcluServisi(istemci), new UyapBirimServisi(istemci));
        var sonuc = Assert.Single(await sorgulayici.TopluSorguCalistirAsync(
            [new DosyaKaydi { IcraDairesi = "İstanbul 5. İcra Dairesi", DosyaNo = "2024/15" }], [SorguTuru.Mernis]));
        Assert.False(sonuc.Basarili);
        Assert.Contains("401", sonuc.HataMesaji);
    }
}
