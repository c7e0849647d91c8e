/*
 * Three pickers are chained: the jurisdiction type loads its units, and the unit loads its courts.
 * Each request uses a new UYAP HTTP client built from the session cookies. A file is chosen in a
 * dialog. Analysis then lists the file's documents, archives them into the evrak store with
 * progress, writes an Excel index and reads each archived document, with optional OCR. The texts
 * go to the analyzer, and the formatted result is published to the shared search environment as
 * file context and reviewed documents for other modules. Every failure is shown in the status text
 * instead of being thrown.
 */
using System.Text;
using Oblelor.Belge;
using Oblelor.Core.Depo;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Moduller;
using Oblelor.Excel;
using Oblelor.Ictihat;
using Oblelor.Uyap;
using Oblelor.Yapayzeka;

namespace Oblelor.App.Moduller;

/// <summary>
/// Dosya Analizi: UYAP'tan seçilen dosyanın evrakları tür klasörlerine indirilir (dizin Excel'iyle),
/// okunur ve <see cref="DosyaAnalizcisi"/> ile incelenir; sonuç dilekçe ve danışma modüllerine bağlam olur.
/// </summary>
public partial class DosyaAnaliziModulu : UserControl, IModul
{
    public string Ad => "Dosya Analizi";
    public string Aciklama => "UYAP dosyasının evraklarını indirip yapay zekâyla inceleme";
    public string Simge => "\uE9F9";
    public string Grup => "UYAP";
    public int Sira => 15;
    public string? LisansOzelligi => "uyap";

    /// <summary>
    /// Used as the default when no type is selected, and to mark icra files for the analyzer.
    /// </summary>
    private const int IcraYargiTuru = 2;
    /// <summary>
    /// Null until a file is chosen; the analysis button is enabled only while it is set.
    /// </summary>
    private DosyaOzeti? _dosya;

    public DosyaAnaliziModulu()
    {
        InitializeComponent();
        YargiTuruKutusu.ItemsSource = YargiTuru.Hepsi;
    }

    /// <summary>
    /// Falls back to the icra code when nothing is selected.
    /// </summary>
    private int SeciliYargiTuru => (YargiTuruKutusu.SelectedItem as YargiTuru)?.Kod ?? IcraYargiTuru;

    private async void YargiTuruKutusu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // The client is disposed when the handler ends, so each lookup opens and closes its
            // own.
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            YargiBirimiKutusu.ItemsSource = await new UyapBirimServisi(istemci).YargiBirimleriGetirAsync(SeciliYargiTuru);
            // If the list is not empty, selecting its first unit raises that box's
            // SelectionChanged, which loads the courts in turn.
            YargiBirimiKutusu.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Birimler alınamadı (UYAP'a bağlı mısınız?): " + ex.Message;
        }
    }

    private async void YargiBirimiKutusu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared or empty unit list leaves the courts untouched.
        if (YargiBirimiKutusu.SelectedItem is not YargiBirimi birim) return;
        try
        {
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            BirimKutusu.ItemsSource = await new UyapBirimServisi(istemci).MahkemeleriGetirAsync(SeciliYargiTuru, birim.Tablo);
            BirimKutusu.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Mahkemeler alınamadı: " + ex.Message;
        }
    }

    private void DosyaSecButonu_Click(object sender, RoutedEventArgs e)
    {
        if (BirimKutusu.SelectedItem is not Mahkeme mahkeme || YargiBirimiKutusu.SelectedItem is not YargiBirimi birim)
        {
            DurumMetni.Text = "Önce yargı türünü, birimi ve mahkemeyi seçin.";
            return;
        }
        _dosya = DosyaSecimPenceresi.Sec(Window.GetWindow(this), mahkeme.BirimAdi, mahkeme.BirimId, birim.Tablo, birim.Tablo == "1101" ? "2" : "0");
        DosyaMetni.Text = _dosya is null ? "Dosya seçilmedi." : $"{_dosya.BirimAdi} {_dosya.DosyaNo} — {_dosya.DosyaTuru}";
        AnalizButonu.IsEnabled = _dosya is not null;
    }

    private async void AnalizButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_dosya is null) return;
        var saglayici = YapayzekaSaglayicilari.Olustur();
        if (!saglayici.Kullanilabilir)
        {
            DurumMetni.Text = saglayici.KullanilamamaNedeni;
            return;
        }
        // This label names the archive, titles the Excel index, prefixes each source's citation
        // and becomes the shared file description.
        var tanim = $"{_dosya.BirimAdi} {_dosya.DosyaNo}";
        AnalizButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        try
        {
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            var evrakServisi = new UyapEvrakServisi(istemci);
            DurumMetni.Text = "Evrak listesi alınıyor...";
            var evraklar = await evrakServisi.EvraklariListeleAsync(_dosya.DosyaId);
            var arsiv = await new EvrakArsivleyici(evrakServisi).ArsivleAsync(EvrakDeposu.VarsayilanKok, tanim, evraklar,
                new Progress<(int Tamam, int Toplam, string Etiket)>(p =>
                {
                    // Three of twelve done gives 25; a total of zero shows 0 and does not divide.
                    IlerlemeCubugu.Value = p.Toplam == 0 ? 0 : 100.0 * p.Tamam / p.Toplam;
                    DurumMetni.Text = "İndiriliyor: " + p.Etiket;
                }));
            // Written for every record, failed downloads included, so the index lists the
            // documents that did not download too.
            EvrakArsivExcel.Yaz(Path.Combine(arsiv.Klasor, "Evrak Dizini.xlsx"), tanim,
                arsiv.Kayitlar.Select(k => new EvrakArsivExcel.Satir(k.Sira, k.Evrak, k.GoreliYol, k.Durum, k.Hata)).ToList());

            var metinler = new List<EvrakMetni>();
            var belgeler = new List<Kaynak>();
            // Records with a download error are not read.
            foreach (var kayit in arsiv.Kayitlar.Where(k => k.Durum != EvrakArsivleyici.Hata))
            {
                DurumMetni.Text = "Okunuyor: " + kayit.Evrak.Ad;
                try
                {
                    var belge = await BelgeOkuyucu.Ornek.OkuAsync(Path.Combine(arsiv.Klasor, kayit.GoreliYol), OcrKutusu.IsChecked == true);
                    // Documents without text are skipped silently and are not counted as read.
                    if (belge.Metin.Trim().Length == 0) continue;
                    metinler.Add(new EvrakMetni { Ad = kayit.Evrak.Ad, Metin = belge.Metin });
                    belgeler.Add(new Kaynak { Kunye = $"{tanim} — {kayit.Evrak.Ad}", Metin = belge.Metin });
                }
                catch (BelgeHatasi) { /* okunamayan evrak analize girmez; dizinde yine görünür */ }
            }

            DurumMetni.Text = $"{metinler.Count} evrak inceleniyor...";
            // icraDosyasi is true only when the selected type is code 2, or when none is selected.
            var analiz = await new DosyaAnalizcisi(saglayici).AnalizEtAsync(tanim, metinler,
                icraDosyasi: SeciliYargiTuru == IcraYargiTuru, ekTalimat: TalimatKutusu.Text);
            var metin = AnalizMetni(analiz);
            SonucMetni.Text = metin;
            // The shared context changes only after a successful analysis; a failure leaves the
            // previous context in place.
            AramaOrtami.Ornek.DosyaBaglaminiAyarla(tanim, metin);
            AramaOrtami.Ornek.IncelenenBelgeleriAyarla(belgeler);
            // For example, "(7/10 evrak okundu)" when 7 of 10 archived documents yielded text.
            DurumMetni.Text = $"Analiz tamamlandı ({metinler.Count}/{arsiv.Kayitlar.Count} evrak okundu). Evraklar: {arsiv.Klasor}";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Analiz yapılamadı: " + ex.Message;
        }
        finally
        {
            AnalizButonu.IsEnabled = true;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds headed sections in a fixed order. Blank lines are dropped and a section with nothing
    /// left is omitted. A single line is written plain, and several lines are bulleted: ["a", " ",
    /// "b"] gives the heading, "• a" and "• b".
    /// </summary>
    private static string AnalizMetni(DosyaAnaliziSonucu a)
    {
        var sb = new StringBuilder();
        void Bolum(string baslik, IEnumerable<string> satirlar)
        {
            var liste = satirlar.Where(s => s.Trim().Length > 0).ToList();
            if (liste.Count == 0) return;
            sb.AppendLine(baslik);
            foreach (var s in liste) sb.AppendLine(liste.Count == 1 ? s : "• " + s);
            sb.AppendLine();
        }
        Bolum("ÖZET", [a.Ozet]);
        Bolum("GELİNEN AŞAMA", [a.GelinenAsama]);
        Bolum("YAPILMAMIŞ / SONUÇLANDIRILMAMIŞ İŞLEMLER", a.EksikIslemler);
        Bolum("HUKUKİ MESELELER", a.HukukiMeseleler);
        Bolum("ÖNERİLEN İÇTİHAT ARAMALARI", a.AramaSorgulari);
        Bolum("İLGİLİ MEVZUAT", a.MevzuatSorgulari);
        Bolum("EK DEĞERLENDİRME", [a.EkDegerlendirme]);
        // TrimEnd removes the blank line left after the last section.
        return sb.ToString().TrimEnd();
    }
}
