/*
 * Loads a tracking list from an Excel workbook, wraps each record in a grid-bound Satir, then
 * checks each file's bank garnishment status on UYAP one row at a time and writes the results back
 * into the same workbook. Satir exposes the Excel fields plus notifying text properties that the
 * scan fills from the returned BankaHacziDurumu. The buttons enforce the order: choose the Excel
 * file, run the scan, then write. The scan can be cancelled through _iptal. An error on one row is
 * recorded in that row's summary, while cancellation or a failure outside the row loop stops the
 * whole scan.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using Oblelor.Core;
using Oblelor.Excel;
using Oblelor.Uyap;
using Microsoft.Win32;

namespace Oblelor.App;

/// <summary>
/// Banka haczi izleme penceresi — takip listesindeki her dosyanın banka haczi
/// durumunu UYAP'tan inceler ve sonuçları Excel'e yazar.
/// </summary>
public partial class BankaHacziTakipPenceresi : Window
{
    /// <summary>Excel'e yazılan sütunlar.</summary>
    private static readonly string[] SonucBasliklari =
    [
        "Banka Haczi Talebi",
        "Banka Haczi Turu",
        "Kabul Kararı",
        "Banka Müzekkeresi",
        "Yazılan Banka",
        "Yanıt Veren Banka",
        "Bloke Banka",
        "Bloke Tutarı",
        "Banka Yanıtları",
        "Para İsteme",
        "Tahsilat",
        "Son Tahsilat",
        "Banka Sonraki Adım",
        "Banka Durum Özeti",
        "Banka Tarama Tarihi",
    ];

    /// <summary>
    /// The grid's item source; it is refilled on each successful Excel load. A non-null Durum on a
    /// row marks it as having results for totals and for writing.
    /// </summary>
    private readonly List<Satir> _satirlar = [];
    /// <summary>
    /// Set only after a successful read; writing always targets this same workbook.
    /// </summary>
    private string? _excelYolu;
    /// <summary>
    /// Exists only while a scan is running; the finally block disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _iptal;

    public BankaHacziTakipPenceresi() => InitializeComponent();

    public static void Goster(Window sahip)
    {
        // Shown modeless through Show, so the owner window stays usable while a scan runs.
        var pencere = new BankaHacziTakipPenceresi { Owner = sahip };
        pencere.Show();
    }

    private void ExcelSecButonu_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Banka haczi takip listesi",
            Filter = "Excel dosyaları (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Tüm dosyalar (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // The workbook is read before any state changes, so a failed read keeps the previous
            // path and rows.
            var kayitlar = MaasHacziTakipExcel.Oku(dlg.FileName);
            _excelYolu = dlg.FileName;
            ExcelYolu.Text = dlg.FileName;
            _satirlar.Clear();
            foreach (var kayit in kayitlar)
                _satirlar.Add(new Satir { Kaynak = kayit });
            // Clearing the source first makes the grid re-read the list, since the same List
            // instance is assigned again and List raises no change notifications.
            SatirGrid.ItemsSource = null;
            SatirGrid.ItemsSource = _satirlar;
            DurumMetni.Text = $"{_satirlar.Count} dosya okundu. 'Taramayı Başlat' ile devam edin.";
            BaslatButonu.IsEnabled = _satirlar.Count > 0;
            // Writing stays off until a scan produces results for the newly loaded rows.
            ExceleYazButonu.IsEnabled = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Excel okunamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void IptalButonu_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token. The loop checks it at the top of each row and the awaited UYAP
        // calls receive it. Outside a scan _iptal is null and only the status text changes.
        _iptal?.Cancel();
        DurumMetni.Text = "Durduruluyor — işlenen dosya tamamlanacak...";
    }

    private async void BaslatButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_satirlar.Count == 0) return;

        _iptal = new CancellationTokenSource();
        var ct = _iptal.Token;
        BaslatButonu.IsEnabled = false;
        ExcelSecButonu.IsEnabled = false;
        IptalButonu.IsEnabled = true;
        IlerlemeCubugu.Value = 0;

        // Documents fetched during the scan go under the data folder; CreateDirectory does nothing
        // if the folder already exists.
        string evraklar = Path.Combine(UrunKimligi.VeriKlasoru, "evraklar", "_banka_haczi_takip");
        Directory.CreateDirectory(evraklar);

        try
        {
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici, ct);
            // The lambda adapts the document reader to return only the extracted text. The
            // checkbox is read once here, so changing it mid-scan has no effect.
            var durumServisi = new BankaHacziDurumServisi(
                istemci,
                async (yol, ocr, iptal) => (await Oblelor.Belge.BelgeOkuyucu.Ornek.OkuAsync(yol, ocr, iptal)).Metin,
                IcerikKutusu.IsChecked == true);
            var birimServisi = new UyapBirimServisi(istemci);
            var aramaSrv = new UyapDosyaAramaServisi(istemci);
            // Maps an enforcement office name to its unit id for the length of this scan. A null
            // lookup result is stored too, so later rows with the same office skip the query and
            // are reported as not found.
            var birimOnbellek = new Dictionary<string, string>();

            for (int i = 0; i < _satirlar.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var satir = _satirlar[i];
                // Progress is set before each row is processed. For example, the 2nd of 4 rows (i
                // = 1) shows 25; the value reaches 100 only after the loop ends.
                IlerlemeCubugu.Value = 100.0 * i / _satirlar.Count;
                DurumMetni.Text = $"[{i + 1}/{_satirlar.Count}] {satir.DosyaNo} inceleniyor...";
                satir.Ozet = "inceleniyor";
                // Clearing Durum keeps an earlier scan's result out of the totals and the Excel
                // write if this row fails.
                satir.Durum = null; // önceki taramanın sonucu sayılmasın

                try
                {
                    // A unit id carried on the Excel row takes precedence; the cache and the
                    // lookup are used only when it is null.
                    string? birimId = satir.Kaynak.BirimId;
                    if (birimId == null && !birimOnbellek.TryGetValue(satir.Kaynak.IcraDairesi, out birimId))
                    {
                        birimId = await birimServisi.BirimIdBulAsync(satir.Kaynak.IcraDairesi, ct);
                        birimOnbellek[satir.Kaynak.IcraDairesi] = birimId!;
                    }
                    if (birimId == null)
                    {
                        satir.Ozet = $"icra dairesi UYAP'ta bulunamadı: '{satir.Kaynak.IcraDairesi}'";
                        continue;
                    }
                    if (!DosyaKimligiTazeleyici.DosyaNoAyristir(satir.DosyaNo, out int yil, out int sira))
                    {
                        satir.Ozet = "dosya numarası çözülemedi";
                        continue;
                    }
                    string? dosyaId = await aramaSrv.DosyaIdBulAsync(birimId, yil, sira, "1101", "2", ct);
                    if (dosyaId == null)
                    {
                        satir.Ozet = "dosya UYAP'ta bulunamadı";
                        continue;
                    }

                    var durum = await durumServisi.IncelemeYapAsync(satir.DosyaNo, dosyaId, evraklar, ct);
                    satir.Durum = durum;
                    // The round suffix is added only for more than one round. For example,
                    // TurSayisi 3 gives the request date followed by " (3. tur)".
                    satir.TalepMetni = Tarih(durum.TalepTarihi) + (durum.TurSayisi > 1 ? $" ({durum.TurSayisi}. tur)" : "");
                    satir.MuzekkereMetni = Tarih(durum.MuzekkereTarihi);
                    // Shown as replies over banks written to; for example, 2 replies from 5 banks
                    // gives "2/5". With no written-bank list only the reply count is shown, and
                    // with no replies the text is empty.
                    satir.YanitMetni = durum.Yanitlar.Count > 0
                        ? (durum.YazilanBankalar.Count > 0 ? $"{durum.Yanitlar.Count}/{durum.YazilanBankalar.Count}" : durum.Yanitlar.Count.ToString())
                        : "";
                    // For example, 2 blocked banks totalling 1500 give "2 banka" plus the total
                    // with two decimals in the current culture. The amount is left off when the
                    // total is not positive.
                    satir.BlokeMetni = durum.BlokeSayisi != 0
                        ? $"{durum.BlokeSayisi} banka" + (durum.BlokeToplami > 0 ? $" ≈{durum.BlokeToplami:N2} ₺" : "")
                        : "";
                    satir.ParaIstemeMetni = Tarih(durum.ParaIstemeTarihi);
                    satir.TahsilatMetni = durum.TahsilatToplami > 0 ? $"{durum.TahsilatToplami:N2} ₺" : "";
                    satir.SonrakiAdim = durum.SonrakiAdim;
                    satir.YanitDokumu = durum.YanitDokumu;
                    satir.Ozet = durum.Ozet;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    satir.Ozet = "hata: UYAP isteği zaman aşımına uğradı";
                }
                catch (Exception ex)
                {
                    // Bir dosyanın hatası tüm taramayı durdurmaz — satıra yazılır, döngü sürer.
                    satir.Ozet = "hata: " + ex.Message;
                }
            }
            IlerlemeCubugu.Value = 100;

            // These totals only count rows whose status was returned in this scan, because every
            // row's Durum was cleared when the scan reached it.
            int sayi = _satirlar.Count(s => s.Durum != null);
            int blokeli = _satirlar.Count(s => s.Durum?.BlokeSayisi > 0);
            int paraIstemeli = _satirlar.Count(s => s.Durum?.AdimKodu == BankaAdimKodu.ParaIste);
            decimal toplam = _satirlar.Sum(s => s.Durum?.BlokeToplami ?? 0);
            DurumMetni.Text = $"Tarama bitti: {sayi} dosyada banka haczi talebi, {blokeli} dosyada bloke"
                + (toplam > 0 ? $" (≈{toplam:N2} ₺)" : "")
                + (paraIstemeli > 0 ? $", {paraIstemeli} dosyada PARA İSTENMELİ" : "") + ".";
            ExceleYazButonu.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            DurumMetni.Text = "Durduruldu.";
            // After a stop, writing is allowed if at least one row finished before the
            // cancellation.
            ExceleYazButonu.IsEnabled = _satirlar.Any(s => s.Durum != null);
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Tarama başarısız.";
            // Reached when something fails outside the per-row handling, such as creating the HTTP
            // client.
            MessageBox.Show(this, "Tarama başarısız: " + ex.Message
                + "\n\nUYAP oturumu düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapın.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Disposing and nulling the source keeps later cancel clicks harmless. The buttons are
            // restored however the scan ended.
            _iptal?.Dispose();
            _iptal = null;
            IptalButonu.IsEnabled = false;
            BaslatButonu.IsEnabled = true;
            ExcelSecButonu.IsEnabled = true;
        }
    }

    private void ExceleYazButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_excelYolu == null) return;

        try
        {
            // Keyed by each record's source row number, so the writer can put results back on
            // their original rows. Rows without a Durum are skipped.
            var sonuclar = new Dictionary<int, IReadOnlyDictionary<string, string>>();
            foreach (var satir in _satirlar.Where(s => s.Durum != null))
            {
                var d = satir.Durum!;
                sonuclar[satir.Kaynak.SatirNo] = new Dictionary<string, string>
                {
                    ["Banka Haczi Talebi"] = Tarih(d.TalepTarihi),
                    ["Banka Haczi Turu"] = d.TurSayisi > 0 ? d.TurSayisi.ToString() : "",
                    ["Kabul Kararı"] = d.KabulTarihi is { } k
                        ? $"{k:dd.MM.yyyy}" + (d.KabulKarari is { } kk && kk.Length > 0 ? " (" + kk + ")" : "")
                        : "",
                    ["Banka Müzekkeresi"] = Tarih(d.MuzekkereTarihi),
                    ["Yazılan Banka"] = d.YazilanBankalar.Count > 0 ? d.YazilanBankalar.Count.ToString() : "",
                    ["Yanıt Veren Banka"] = d.Yanitlar.Count > 0 ? d.Yanitlar.Count.ToString() : "",
                    ["Bloke Banka"] = string.Join(", ", d.Yanitlar.Where(y => y.Sonuc == BankaYanitSonucu.Bloke).Select(y => y.Banka)),
                    ["Bloke Tutarı"] = d.BlokeToplami > 0 ? d.BlokeToplami.ToString("N2") : "",
                    ["Banka Yanıtları"] = d.YanitDokumu,
                    ["Para İsteme"] = Tarih(d.ParaIstemeTarihi),
                    ["Tahsilat"] = d.TahsilatToplami > 0 ? d.TahsilatToplami.ToString("N2") : "",
                    ["Son Tahsilat"] = Tarih(d.SonTahsilatTarihi),
                    ["Banka Sonraki Adım"] = d.SonrakiAdim,
                    ["Banka Durum Özeti"] = d.Ozet,
                    ["Banka Tarama Tarihi"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                };
            }
            if (sonuclar.Count == 0)
            {
                MessageBox.Show(this, "Yazılacak sonuç yok.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Yaz returns the path of the backup copy, which both messages show.
            string yedek = MaasHacziTakipExcel.Yaz(_excelYolu, sonuclar, SonucBasliklari);
            DurumMetni.Text = $"{sonuclar.Count} satır Excel'e yazıldı. Yedek: {Path.GetFileName(yedek)}";
            MessageBox.Show(this, $"{sonuclar.Count} satır yazıldı.\n\nÖzgün dosyanın yedeği:\n{yedek}",
                "Excel güncellendi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Excel'e yazılamadı: " + ex.Message
                + "\n\nDosya Excel'de açıksa kapatıp tekrar deneyin.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns an empty string for null; otherwise formats the date as day.month.year.
    /// </summary>
    private static string Tarih(DateTime? t) => t?.ToString("dd.MM.yyyy") ?? "";

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Grid'deki her satır: Excel'den gelen alanlar + UYAP incelemesinden gelenler.</summary>
    public sealed class Satir : INotifyPropertyChanged
    {
        /// <summary>
        /// Required and init-only; DosyaNo, IcraDairesi and Borclu below pass through from it
        /// unchanged.
        /// </summary>
        public required TakipSatiri Kaynak { get; init; }
        /// <summary>
        /// Raises no change notification. The window reads it for totals and for writing, and the
        /// text properties below are what the grid shows.
        /// </summary>
        public Oblelor.Uyap.BankaHacziDurumu? Durum { get; set; }

        public string DosyaNo => Kaynak.DosyaNo;
        public string IcraDairesi => Kaynak.IcraDairesi;
        public string Borclu => Kaynak.Borclu;

        private string _talepMetni = "";
        public string TalepMetni { get => _talepMetni; set { _talepMetni = value; Bildir(); } }
        private string _muzekkereMetni = "";
        public string MuzekkereMetni { get => _muzekkereMetni; set { _muzekkereMetni = value; Bildir(); } }
        private string _yanitMetni = "";
        public string YanitMetni { get => _yanitMetni; set { _yanitMetni = value; Bildir(); } }
        private string _blokeMetni = "";
        public string BlokeMetni { get => _blokeMetni; set { _blokeMetni = value; Bildir(); } }
        private string _paraIstemeMetni = "";
        public string ParaIstemeMetni { get => _paraIstemeMetni; set { _paraIstemeMetni = value; Bildir(); } }
        private string _tahsilatMetni = "";
        public string TahsilatMetni { get => _tahsilatMetni; set { _tahsilatMetni = value; Bildir(); } }
        private string _sonrakiAdim = "";
        public string SonrakiAdim { get => _sonrakiAdim; set { _sonrakiAdim = value; Bildir(); } }
        private string _yanitDokumu = "";
        public string YanitDokumu { get => _yanitDokumu; set { _yanitDokumu = value; Bildir(); } }
        /// <summary>
        /// The initial summary text is shown for rows the scan has not reached yet.
        /// </summary>
        private string _ozet = "sırada";
        public string Ozet { get => _ozet; set { _ozet = value; Bildir(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so each property raises a
        /// notification under its own name.
        /// </summary>
        private void Bildir([CallerMemberName] string? ad = null) => PropertyChanged?.Invoke(this, new(ad));
    }
}
