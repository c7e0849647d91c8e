using System.IO.Compression;
using System.Text;
using ClosedXML.Excel;
using Oblelor.Belge;
using Oblelor.Belge.Yazicilar;
using Oblelor.Core.Belgeler;

namespace Oblelor.Tests;

public class BelgeTestleri
{
    private const string Govde = "Davacı vekili, müvekkilinin işyerinden haksız olarak çıkarıldığını ve ücret alacaklarının ödenmediğini ileri sürmüştür. Ğ ı ş İ harfleri korunur.";

    private static BelgeTaslagi Taslak(YazimBicimi bicim)
    {
        var t = new BelgeTaslagi { Baslik = "Deneme dilekçesi", AltBilgi = "Av. Deneme", Bicim = bicim };
        t.Paragraflar.Add(new Paragraf([new Parca("İSTANBUL İŞ MAHKEMESİNE", Kalin: true)]) { Hiza = ParagrafHizasi.Orta });
        t.Paragraflar.Add(new Paragraf([new Parca("Davacı", Kalin: true), Parca.Sek, new Parca(": Ali Şahin")]) { SekmeDuragi = 4 });
        for (var i = 0; i < 3; i++)
            t.Paragraflar.Add(new Paragraf([new Parca(Govde), new Parca(" Altı çizili.", AltiCizili: true)]) { Hiza = ParagrafHizasi.Yasla });
        return t;
    }

    private static async Task<string> Oku(string yol, bool ocr = true) => (await BelgeOkuyucu.Ornek.OkuAsync(yol, ocr)).Metin;

    [Fact]
    public async Task BelgeYazici_her_bicimde_yazar_ve_kutuphane_geri_okur()
    {
        var klasor = TestOrtami.GeciciKlasor();
        foreach (var uzanti in new[] { ".udf", ".pdf", ".docx", ".txt" })
        {
            var yol = Path.Combine(klasor, "dilekce" + uzanti);
            BelgeYazici.Yaz(Taslak(YazimBicimi.Varsayilan), yol);
            var metin = await Oku(yol);
            Assert.Contains("İSTANBUL İŞ MAHKEMESİNE", metin);
            Assert.Contains("Ğ ı ş İ harfleri korunur.", metin);
            Assert.Contains("Ali Şahin", metin);
        }
        Assert.Contains("Davacı\t: Ali Şahin", await Oku(Path.Combine(klasor, "dilekce.docx")));
    }

    [Fact]
    public void YazimBicimi_docx_udf_ve_pdften_cikarilir()
    {
        var klasor = TestOrtami.GeciciKlasor();
        var bicim = new YazimBicimi
        {
            YaziTipi = "Arial", Punto = 11, SatirAraligi = 1.5, ParagrafArasi = 9, IlkSatirGirintisi = 1,
            SolKenar = 3, SagKenar = 2, UstKenar = 2.5, AltKenar = 2.5,
        };
        foreach (var uzanti in new[] { ".docx", ".udf" })
        {
            var yol = Path.Combine(klasor, "ornek" + uzanti);
            BelgeYazici.Yaz(Taslak(bicim), yol);
            var cikan = YazimBicimiCikarici.Cikar(yol)!;
            Assert.Equal(("Arial", 11.0, 1.5, 9.0, 1.0), (cikan.YaziTipi, cikan.Punto, cikan.SatirAraligi, cikan.ParagrafArasi, cikan.IlkSatirGirintisi));
            Assert.Equal((3.0, 2.0), (cikan.SolKenar, cikan.SagKenar));
            Assert.Equal("ornek" + uzanti, cikan.Kaynak);
        }

        // PDF: Times New Roman kurulu değilse ölçüleri aynı Liberation Serif'e, bilinmeyen aile Times New Roman'a düşer.
        var pdf = Path.Combine(klasor, "ornek.pdf");
        BelgeYazici.Yaz(Taslak(bicim with { YaziTipi = "Böyle Bir Yazı Tipi Yok" }), pdf);
        var pdfBicim = YazimBicimiCikarici.Cikar(pdf)!;
        Assert.Matches("Times New Roman|Liberation Serif", pdfBicim.YaziTipi);
        Assert.Equal(11, pdfBicim.Punto);
    }

    [Fact]
    public async Task BelgeOkuyucu_bicimi_icerikten_tanir_ve_metni_okur()
    {
        var k = TestOrtami.GeciciKlasor();
        string Yaz(string ad, byte[] veri) { var y = Path.Combine(k, ad); File.WriteAllBytes(y, veri); return y; }
        string Zip(string ad, params (string Ad, string Icerik)[] girdiler)
        {
            var y = Path.Combine(k, ad);
            using var zip = ZipFile.Open(y, ZipArchiveMode.Create);
            foreach (var (girdi, icerik) in girdiler)
            {
                using var s = new StreamWriter(zip.CreateEntry(girdi).Open());
                s.Write(icerik);
            }
            return y;
        }

        // Uzantısız UDF, düz XML (zipsiz) UDF, ODT, RTF, HTML, EML, TXT (UTF-8 ve 1254), XLSX.
        Assert.Contains("Gizli karar metni", await Oku(Zip("evrak.bin", ("content.xml", "<?xml version=\"1.0\"?><template><content><![CDATA[Gizli karar metni]]></content></template>"))));
        Assert.Contains("Düz XML udf", await Oku(Yaz("duz.udf", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<template format_id=\"1.8\"><content><![CDATA[Düz XML udf]]></content></template>"))));
        Assert.Contains("ODT paragrafı", await Oku(Zip("belge.odt", ("mimetype", "application/vnd.oasis.opendocument.text"),
            ("content.xml", "<office:document-content xmlns:office=\"o\" xmlns:text=\"t\"><text:p>ODT paragrafı</text:p></office:document-content>"))));
        Assert.Contains("Türkçe ğüşıöç", await Oku(Yaz("x.rtf", Encoding.ASCII.GetBytes(@"{\rtf1\ansi\ansicpg1254{\fonttbl{\f0 Arial;}}T\'fcrk\'e7e \'f0\'fc\'fe\'fd\'f6\'e7\par}"))));
        Assert.Equal("Başlık\nGövde", await Oku(Yaz("s.html", Encoding.UTF8.GetBytes("<html><body><h1>Başlık</h1><script>x()</script><p>Gövde</p>" + new string(' ', 10) + "</body></html>"))));
        var eml = await Oku(Yaz("posta", Encoding.UTF8.GetBytes("From: a@b.c\r\nTo: d@e.f\r\nSubject: Tebligat\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>Tebligat ekte</p></body></html>")));
        Assert.Contains("Subject: Tebligat", eml);
        Assert.Contains("Tebligat ekte", eml);
        Assert.Equal("Işık ğüşöç", await Oku(Yaz("u.txt", Encoding.UTF8.GetBytes("Işık ğüşöç"))));
        Assert.Equal("Işık ğüşöç", await Oku(Yaz("w.txt", BicimTanima.Windows1254.GetBytes("Işık ğüşöç"))));
        Assert.Equal("BM hesap özeti", await Oku(Yaz("bm.txt", Encoding.UTF8.GetBytes("BM hesap özeti"))));
        var xlsx = Path.Combine(k, "tablo.xlsx");
        using (var wb = new XLWorkbook()) { wb.AddWorksheet("Borçlar").Cell(1, 1).Value = "Alacak"; wb.Worksheet(1).Cell(1, 2).Value = 125.5; wb.SaveAs(xlsx); }
        Assert.Contains("Alacak | 125.5", await Oku(xlsx));

        // Küçük evrak paketi: ana evrak önce; aynı adlı iki girdi ayrı ayrı okunur.
        var paket = await Oku(Zip("paket.zip", ("ekler/a/ek.txt", "birinci ek"), ("ana_evrak.txt", "ana metin"), ("ekler/b/ek.txt", "ikinci ek")));
        Assert.True(paket.IndexOf("ana metin") < paket.IndexOf("birinci ek"));
        Assert.Contains("ikinci ek", paket);
    }

    [Fact]
    public async Task BelgeOkuyucu_giris_sayfasini_ve_eski_ofisi_reddeder_goruntuyu_atlar()
    {
        var k = TestOrtami.GeciciKlasor();
        var giris = Path.Combine(k, "evrak.udf");
        File.WriteAllText(giris, "<!DOCTYPE html><html><body>Oturumunuz sona erdi. Lütfen e-imza ile giriş yapın.</body></html>");
        Assert.Contains("giriş/hata sayfası", (await Assert.ThrowsAsync<BelgeHatasi>(() => Oku(giris))).Message);

        var ole = Path.Combine(k, "eski.doc");
        File.WriteAllBytes(ole, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0, 0, 0]);
        await Assert.ThrowsAsync<BelgeHatasi>(() => Oku(ole));

        var png = Path.Combine(k, "tarama.png");
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0]);
        var atlanan = await BelgeOkuyucu.Ornek.OkuAsync(png, ocr: false);
        Assert.True(atlanan.AtlandiOcr);
        Assert.Equal("", atlanan.Metin);
        if (!WindowsOcr.Hazir)
        {
            Assert.Contains(WindowsOcr.HazirDegilNedeni!, (await Assert.ThrowsAsync<BelgeHatasi>(() => Oku(png))).Message);
            Assert.False(BelgeOkuyucu.OcrDurumu().Hazir);
        }
        await Assert.ThrowsAsync<BelgeHatasi>(() => Oku(Path.Combine(k, "yok.pdf")));

        // Metin katmanı olmayan (taranmış gibi) PDF: OCR istenmezse atlanır, istenirse hazır değilse hata.
        var taranmis = Path.Combine(k, "taranmis.pdf");
        PdfYazici.Yaz(new BelgeTaslagi(), taranmis);
        Assert.True((await BelgeOkuyucu.Ornek.OkuAsync(taranmis, ocr: false)).AtlandiOcr);
        if (!WindowsOcr.Hazir)
            await Assert.ThrowsAsync<BelgeHatasi>(() => Oku(taranmis));
    }
}
