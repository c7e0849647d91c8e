/*
 * Sends a batch of signed documents to UYAP from a window. The constructor keeps only results that
 * have a signed file, shows them in a grid with a fee summary, and hides the payment choices when
 * the total fee is zero. Sending needs the confirmation box ticked and a final Yes, then goes
 * through the rows one at a time over one shared HTTP client. Each row's outcome is written into
 * its Sonuc text, and a Sonuc starting with "gönderildi" makes later clicks skip that row, so a
 * second press only retries rows that failed or were not sent.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Oblelor.Core;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Toplu imzalanmış evrakları UYAP'a gönderir.
/// </summary>
public partial class GonderimPenceresi : Window
{
    public sealed class Satir
    {
        public required string DosyaNo { get; init; }
        public required string Borclu { get; init; }
        public required string EvrakAdi { get; init; }
        public required decimal Masraf { get; init; }
        public string MasrafMetni => Masraf > 0 ? $"{Masraf:N2} ₺" : "-";
        public required TopluSonuc Kaynak { get; init; }
        /// <summary>
        /// Status text shown in the grid. The send loop and the final count read its prefix, so
        /// changing the result wording in GonderAsync changes which rows are skipped.
        /// </summary>
        public string Sonuc { get; set; } = "gönderilmedi";
    }

    private readonly List<Satir> _satirlar;

    private const int HacizGrubu = 0;

    public GonderimPenceresi(IReadOnlyList<TopluSonuc> imzalilar)
    {
        InitializeComponent();
        // Results with no signed path are dropped here, which is why ImzaliYol can be dereferenced
        // with ! later.
        _satirlar = imzalilar.Where(s => s.ImzaliYol is not null).Select(s => new Satir
        {
            DosyaNo = s.DosyaNo,
            Borclu = s.Borclu,
            EvrakAdi = Path.GetFileName(s.ImzaliYol)!,
            Masraf = s.Masraf,
            Kaynak = s,
        }).ToList();
        ListeGrid.ItemsSource = _satirlar;
        var toplam = _satirlar.Sum(s => s.Masraf);
        OzetMetni.Text = $"{_satirlar.Count} imzalı evrak, toplam masraf {toplam:N2} ₺";
        OdemeTipiKutusu.ItemsSource = new[]
        {
            new { Deger = "7", Ad = "e-barobirlik kart" },
            new { Deger = "2", Ad = "Barokart" },
        };
        OdemeTipiKutusu.SelectedIndex = 0;
        if (toplam > 0)
        {
            OdemeNotu.Text = "Masraf gönderimle birlikte tahsil edilir; ödenmezse müdürlük tebligatı çıkarmaz.";
        }
        else
        {
            OdemePaneli.Visibility = Visibility.Collapsed;
        }
    }

    public static void Goster(Window sahip, IReadOnlyList<TopluSonuc> imzalilar)
    {
        // All is also true on an empty list, so both "no results" and "no signed results" end with
        // a message instead of an empty window.
        if (imzalilar.All(s => s.ImzaliYol is null))
        {
            MessageBox.Show(sahip, "Gönderilecek imzalı evrak yok. Önce evrakları indirip imzalayın.",
                "Gönderim", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new GonderimPenceresi(imzalilar) { Owner = sahip }.Show();
    }

    private void Onay_Changed(object sender, RoutedEventArgs e)
    {
        // Needs both the ticked checkbox and a non-empty list; the send handler's finally block
        // calls this again to restore the button state.
        GonderButonu.IsEnabled = OnayKutusu.IsChecked == true && _satirlar.Count > 0;
    }

    private async void GonderButonu_Click(object sender, RoutedEventArgs e)
    {
        var odemeTipi = (OdemeTipiKutusu.SelectedValue as string) ?? "7";
        var toplamMasraf = _satirlar.Sum(s => s.Masraf);

        // Son kapı: masraf sıfırdaysa talep tam ödenmeyeceği için reddedilebilir.
        var sifir = _satirlar.Count(s => s.Masraf <= 0);
        var uyari = $"{_satirlar.Count} talep UYAP'a gönderilecek ve GERİ ALINAMAZ.\n\n";
        uyari += toplamMasraf > 0
            ? $"Toplam {toplamMasraf:N2} ₺ masraf {((dynamic?)OdemeTipiKutusu.SelectedItem)?.Ad} hesabından tahsil edilecek.\n\n"
            : "Bu taleplerde masraf yok.\n\n";
        if (sifir > 0)
        {
            uyari += $"DİKKAT: {sifir} satırda masraf 0 görünüyor; bu taleplerde " +
                     "ücret ÖDENMEYECEK. Borçlu emekli değilse talep reddedilebilir.\n\n";
        }
        if (MessageBox.Show(this, uyari + "Devam edilsin mi?",
                "Son onay", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // The controls stay disabled while the loop runs, so a second click cannot start an
        // overlapping send of the same rows.
        GonderButonu.IsEnabled = false;
        OnayKutusu.IsEnabled = false;
        IlerlemeCubugu.Value = 0;
        try
        {
            // A failure here, such as a dropped session, lands in the outer catch. Failures of
            // single rows are caught inside the loop, so the remaining rows are still tried.
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            var servis = new UyapTalepGonderimServisi(istemci);
            var tazeleyici = new DosyaKimligiTazeleyici(istemci);
            for (var i = 0; i < _satirlar.Count; i++)
            {
                var satir = _satirlar[i];
                if (satir.Sonuc.StartsWith("gönderildi")) continue; // gönderim geri alınamaz: yalnız gönderilmemişler gider
                DurumMetni.Text = $"[{i + 1}/{_satirlar.Count}] {satir.DosyaNo} gönderiliyor...";
                // Progress is the share of rows before this one: with 4 rows, the third row (i =
                // 2) shows 50.
                IlerlemeCubugu.Value = 100.0 * i / _satirlar.Count;
                try
                {
                    satir.Sonuc = await GonderAsync(servis, satir, odemeTipi);
                }
                catch (Exception ex)
                {
                    satir.Sonuc = "hata: " + ex.Message;
                }
                // Satir raises no change notifications, so the grid is refreshed to show the new
                // Sonuc.
                ListeGrid.Items.Refresh();
            }
            IlerlemeCubugu.Value = 100;
            var gonderilen = _satirlar.Count(s => s.Sonuc.StartsWith("gönderildi"));
            DurumMetni.Text = $"Bitti: {gonderilen}/{_satirlar.Count} gönderildi.";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Gönderim başarısız.";
            MessageBox.Show(this, "Gönderim başarısız: " + ex.Message +
                "\n\nOturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapın.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            OnayKutusu.IsEnabled = true;
            Onay_Changed(this, new RoutedEventArgs());
        }
    }

    private static async Task<string> GonderAsync(UyapTalepGonderimServisi servis, Satir satir,
        string odemeTipi)
    {
        var kaynak = satir.Kaynak;
        // Rows missing ids or the request body are reported without any network call. Their Sonuc
        // does not start with "gönderildi", so they are tried again on the next click.
        if (kaynak.DosyaId is null || kaynak.KisiKurumId is null || kaynak.TalepBilgileriJson is null)
        {
            return "eksik bilgi: dosya/borçlu kimliği ya da talep gövdesi yok";
        }
        var evrakTuru = UyapTalepGonderimServisi.EvrakTuruBul(HacizGrubu);
        // Builds the per-send file path under the data folder. Slashes in the file number are
        // replaced so they do not become folders, e.g. "12/345" becomes "12_345_" plus the
        // timestamp and ".json".
        var hamYol = Path.Combine(UrunKimligi.VeriKlasoru, "talepler", "_gonderim",
            kaynak.DosyaNo.Replace('/', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
        var pdf = await File.ReadAllBytesAsync(kaynak.ImzaliYol!);
        var sonuc = await servis.GonderAsync(kaynak.DosyaId, kaynak.KisiKurumId, HacizGrubu,
            kaynak.Masraf, kaynak.TalepBilgileriJson, evrakTuru,
            new[] { (Path.GetFileName(kaynak.ImzaliYol!), pdf) }, odemeTipi, hamYol);
        if (!sonuc.Basarili)
        {
            return "RED: " + sonuc.Mesaj;
        }
        return kaynak.Masraf > 0
            ? $"gönderildi ({kaynak.Masraf:N2} ₺ masraf bildirildi) — {sonuc.Mesaj}"
            : "gönderildi, MASRAF YOK — " + sonuc.Mesaj;
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
