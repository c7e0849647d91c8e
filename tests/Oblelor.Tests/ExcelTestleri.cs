using ClosedXML.Excel;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Sorgular;
using Oblelor.Excel;

namespace Oblelor.Tests;

/// <summary>
/// Each test writes workbooks into a fresh temporary folder and reads them back with ClosedXML, so
/// the files themselves are what gets checked.
/// </summary>
public class ExcelTestleri
{
    [Fact]
    public void Dosya_listesi_iceri_alinir_ve_mantiksal_hucre_okunur()
    {
        var yol = Path.Combine(TestOrtami.GeciciKlasor(), "liste.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Dosyalar");
            ws.Cell(1, 1).Value = "İcra Dairesi"; ws.Cell(1, 2).Value = "Dosya No";
            // Column 6 is the Infaz flag. Here it holds a real boolean; row 3 holds the text "0",
            // which must also read as false.
            ws.Cell(2, 1).Value = "İstanbul 5. İcra Dairesi"; ws.Cell(2, 2).Value = "2024/15"; ws.Cell(2, 4).Value = "Ali Veli"; ws.Cell(2, 6).Value = true;
            ws.Cell(3, 1).Value = "Ankara 1. İcra Dairesi"; ws.Cell(3, 2).Value = "2023/7"; ws.Cell(3, 6).Value = "0";
            // This row has no file number, so it must be skipped: only two records are expected.
            ws.Cell(4, 1).Value = "boş numara";
            wb.SaveAs(yol);
        }
        var kayitlar = DosyaKaydiExcelOkuyucu.Oku(yol);
        Assert.Equal(["2024/15", "2023/7"], kayitlar.Select(k => k.DosyaNo));
        Assert.Equal("Ali Veli", kayitlar[0].Borclu);
        Assert.Equal([true, false], kayitlar.Select(k => k.Infaz));
    }

    [Fact]
    public void Sorgu_sonuclari_sgk_tescilleriyle_excele_aktarilir()
    {
        // Two registrations. The first has an empty exit date, so its status is ÇALIŞIYOR; the
        // second has one, so it is AYRILDI.
        var sgk = """
            {"hasError":false,"sorguSonucDVO":{"sskBilgi":{"data":{"tescilListesi":{"islemSonucAciklama":"2 kayıt","tescil":[
            {"isyeriUnvani":"ABC İNŞAAT A.Ş.","isyeriSicilNo":"0123456","iseGirisTarihi":"01.02.2020","istenCikisTarihi":""},
            {"isyeriUnvani":"ESKİ LTD.","isyeriSicilNo":"999","iseGirisTarihi":"01.01.2015","istenCikisTarihi":"31.12.2019"}]}}}}}
            """;
        // Only failed results carry an error message; successful ones leave it null.
        SorguSonucu Sonuc(SorguTuru tur, bool basarili, string? ham = null) => new()
        {
            DosyaNo = "2024/15", IcraDairesi = "İstanbul 5. İcra Dairesi", SorguTuru = tur, SorguTarihi = new DateTimeOffset(2026, 12, 1, 10, 30, 0, TimeSpan.FromHours(3)),
            Basarili = basarili, Borclu = "Ali Veli", BorcluTcVn = "11111111110", OzetSonuc = "özet", HamVeri = ham,
            HataMesaji = basarili ? null : "dosya bulunamadı", BirimId = "1001",
        };
        // Two results give two report rows even though the SGK data holds two registrations. The
        // row shows the first registration's number, and both registrations go to Tesciller.
        var rapor = SorguRaporuKurucu.Kur([Sonuc(SorguTuru.Sgk, true, sgk), Sonuc(SorguTuru.Mernis, false)]);
        Assert.Equal(2, rapor.Satirlar.Count);
        Assert.Equal(("0123456", "01.02.2020", "TAMAM"), (rapor.Satirlar[0].IsyeriSicilNo, rapor.Satirlar[0].IseGiris, rapor.Satirlar[0].Durum));
        Assert.Equal("HATA", rapor.Satirlar[1].Durum);
        Assert.Equal(["ÇALIŞIYOR", "AYRILDI"], rapor.Tesciller.Select(t => t.Durum));

        var yol = Path.Combine(TestOrtami.GeciciKlasor(), "sonuc.xlsx");
        SorguSonucuExcelYazici.Yaz(rapor, yol);
        using var wb = new XLWorkbook(yol);
        var ws = wb.Worksheet("Sorgu Sonuçları");
        // Row 1 is the header, so result i sits on sheet row i + 1. Column 5 is the type label, 8
        // the registry number and 11 the error message.
        Assert.Equal("SGK SSK Çalışanı", ws.Cell(2, 5).GetString());
        Assert.Equal("0123456", ws.Cell(2, 8).GetString());
        Assert.Equal("MERNİS", ws.Cell(3, 5).GetString());
        Assert.Equal("dosya bulunamadı", ws.Cell(3, 11).GetString());
        // Row 3 of the registrations sheet is the second registration, after the header.
        Assert.Equal("ESKİ LTD.", wb.Worksheet("SGK Tescilleri").Cell(3, 4).GetString());
    }

    [Fact]
    public void Takip_listesi_okunur_ve_sonuclar_yedekle_baslik_satirina_yazilir()
    {
        var klasor = TestOrtami.GeciciKlasor();
        var yol = Path.Combine(klasor, "takip.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Takip");
            // The header is on row 3, not row 1, so the reader has to find the header row rather
            // than assume it.
            ws.Cell(3, 1).Value = "İcra Dairesi"; ws.Cell(3, 2).Value = "Dosya No"; ws.Cell(3, 3).Value = "Sonuç"; ws.Cell(3, 4).Value = "Birim ID";
            ws.Cell(4, 1).Value = "İstanbul 5. İcra Dairesi"; ws.Cell(4, 2).Value = "2024/15";
            ws.Cell(4, 3).Value = "Çalışıyor (ABC İNŞAAT A.Ş. - 0123456)"; ws.Cell(4, 4).Value = "1001";
            wb.SaveAs(yol);
        }
        var satir = Assert.Single(MaasHacziTakipExcel.Oku(yol));
        // SatirNo is the worksheet row (4), and Isveren is taken from inside the parentheses of
        // the Sonuç text, before " - ".
        Assert.Equal((4, "2024/15", "ABC İNŞAAT A.Ş.", "1001"), (satir.SatirNo, satir.DosyaNo, satir.Isveren, satir.BirimId));

        // Keys are worksheet row numbers and column titles. The return value is a backup path that
        // must exist after writing.
        var yedek = MaasHacziTakipExcel.Yaz(yol, new Dictionary<int, IReadOnlyDictionary<string, string>>
        {
            [4] = new Dictionary<string, string> { ["Kesinti Tutarı"] = "1.250,00", ["Durum Özeti"] = "kesinti var" },
        });
        Assert.True(File.Exists(yedek));
        using var okunan = new XLWorkbook(yol);
        var sayfa = okunan.Worksheet(1);
        var sutun = sayfa.Row(3).CellsUsed().First(c => c.GetString() == "Kesinti Tutarı").Address.ColumnNumber;
        Assert.Equal("1.250,00", sayfa.Cell(4, sutun).GetString());
        // The new column must be added to the existing header row; nothing may be inserted above
        // it.
        Assert.True(sayfa.Row(1).IsEmpty());
        // Added columns must not turn into extra data rows on a second read.
        Assert.Single(MaasHacziTakipExcel.Oku(yol));
    }

    [Fact]
    public void Kurum_raporu_ve_evrak_dizini_excele_yazilir()
    {
        var klasor = TestOrtami.GeciciKlasor();
        var rapor = new KurumDosyaRaporu { Taraf = new TarafTanimi { Tur = TarafTuru.Kurum, VergiNo = "1234567890" }, KurumAdi = "ABC A.Ş." };
        rapor.Satirlar.Add(new KurumDosyaSatiri { Bolum = RaporBolumu.AleyheDava, BirimAdi = "Ankara 3. İş Mahkemesi", DosyaNo = "2024/1", YargiTuru = 1,
            KurumRolu = "Davalı", KarsiTaraf = "Ali Veli", Konu = "İşçilik alacağı", Tutar = 12500.5m, Taraflar = [new("Davacı", "Kişi", "Ali Veli", "Av. X")] });
        rapor.HaricTutulan.Add(new KurumDosyaSatiri { BirimAdi = "İzmir 2. İcra Dairesi", DosyaNo = "2023/9", Hata = "taraf okunamadı" });
        var yol = Path.Combine(klasor, "rapor.xlsx");
        KurumRaporuExcelYazici.Yaz(rapor, yol);
        using (var wb = new XLWorkbook(yol))
        {
            var ozet = wb.Worksheet("Rapor");
            Assert.Equal("ABC A.Ş.", ozet.Cell(1, 1).GetString());
            Assert.Contains("Vergi No: 1234567890", ozet.Cell(2, 1).GetString());
            Assert.Equal("Şirket Aleyhine Açılmış ve Halen Devam Eden Davalar", ozet.Cell(4, 1).GetString());
            // Summary layout: company name on row 1, tax number in row 2, section title on row 4,
            // first entry on row 6 as unit name plus file number.
            Assert.Equal("Ankara 3. İş Mahkemesi 2024/1", ozet.Cell(6, 2).GetString());
            var ayrinti = wb.Worksheet(KurumDosyaSatiri.SayfaAdi(RaporBolumu.AleyheDava));
            // YargiTuru 1 is shown as "Hukuk". Parties are written as "role: name".
            Assert.Equal("Hukuk", ayrinti.Cell(3, 4).GetString());
            Assert.Equal("Davacı: Ali Veli", ayrinti.Cell(3, 17).GetString());
            // The excluded row has no section set and still lands on the "Diğer Haciz-Rehin"
            // sheet, with its error in column 18.
            Assert.Equal("taraf okunamadı", wb.Worksheet("Diğer Haciz-Rehin").Cell(3, 18).GetString());
        }

        var dizin = Path.Combine(klasor, "dizin.xlsx");
        EvrakArsivExcel.Yaz(dizin, "İstanbul 5. İcra 2024/15", [
            new(1, new Evrak { EvrakId = "e1", DosyaId = "d1", Tur = "Tebligat", Tarih = "01.12.2026" }, "Tebligatlar/1.pdf", "indirildi", null)]);
        using var dwb = new XLWorkbook(dizin);
        Assert.Equal("İstanbul 5. İcra 2024/15", dwb.Worksheet(1).Cell(1, 1).GetString());
        // The index puts the title in A1 and the first document on row 5.
        Assert.Equal("Tebligat", dwb.Worksheet(1).Cell(5, 3).GetString());
    }
}
