/*
 * Reads a list of enforcement files from an Excel workbook, checks each one against UYAP through
 * the current session, and writes the findings back into the same workbook. Choosing a workbook
 * fills _satirlar with one Satir per sheet row and binds the list to the grid. A scan walks those
 * rows in order: it resolves the office's unit id, then the file id, then asks
 * MaasHacziDurumServisi for the salary-garnishment status and copies it into the row's display
 * properties. Writing is enabled only after a scan, and it uses only rows whose Durum was set,
 * keyed by their original sheet row number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Oblelor.Belge;
using Oblelor.Core;
using Oblelor.Excel;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Maaş haczi takibi penceresi — Excel'deki dosya listesini oturumdaki UYAP
/// bağlantısıyla sırayla inceler; maaş haczi talebi, kabul kararı, müzekkere
/// tarihi, tebliğ/yanıt durumu ve kesinti hareketlerini Excel'e yazar.
/// </summary>
public partial class MaasHacziTakipPenceresi : Window
{
    /// <summary>DataGrid'in her tur için kurduğu görünüm satırı.</summary>
    public sealed class Satir : INotifyPropertyChanged
    {
        /// <summary>Excel'deki özgün satır — yazma buna göre yapılır.</summary>
        public required TakipSatiri Kaynak { get; init; }

        /// <summary>
        /// These four properties read straight from Kaynak and raise no change notifications,
        /// because the source row is fixed once the Satir is created.
        /// </summary>
        public string DosyaNo => Kaynak.DosyaNo;
        public string IcraDairesi => Kaynak.IcraDairesi;
        public string Borclu => Kaynak.Borclu;
        public string Isveren => Kaynak.Isveren;

        /// <summary>
        /// Each settable text property raises PropertyChanged through Bildir, so the DataGrid cell
        /// refreshes as soon as the scan loop assigns a new value.
        /// </summary>
        public string TalepMetni
        {
            get => _talepMetni;
            set { _talepMetni = value; Bildir(); }
        }

        public string MuzekkereMetni
        {
            get => _muzekkereMetni;
            set { _muzekkereMetni = value; Bildir(); }
        }

        public string TebligMetni
        {
            get => _tebligMetni;
            set { _tebligMetni = value; Bildir(); }
        }

        public string YanitMetni
        {
            get => _yanitMetni;
            set { _yanitMetni = value; Bildir(); }
        }

        public string KesintiMetni
        {
            get => _kesintiMetni;
            set { _kesintiMetni = value; Bildir(); }
        }

        public string SonrakiAdim
        {
            get => _sonrakiAdim;
            set { _sonrakiAdim = value; Bildir(); }
        }

        public string Ozet
        {
            get => _ozet;
            set { _ozet = value; Bildir(); }
        }

        /// <summary>Tarama sonucu — Excel'e yazılırken kullanılır.</summary>
        public MaasHacziDurumu? Durum { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter notifies under its
        /// own name without passing a string.
        /// </summary>
        private void Bildir([CallerMemberName] string? ad = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));

        private string _talepMetni = "";
        private string _muzekkereMetni = "";
        private string _tebligMetni = "";
        private string _yanitMetni = "";
        private string _kesintiMetni = "";
        private string _sonrakiAdim = "";
        /// <summary>
        /// A row shows the summary "sırada" and empty columns until a scan reaches it.
        /// </summary>
        private string _ozet = "sırada";
    }

    /// <summary>
    /// Holds the rows of the current workbook. The grid binds to this list, and both the scan and
    /// the write walk it.
    /// </summary>
    private readonly List<Satir> _satirlar = new();
    /// <summary>
    /// This is set only after a workbook is read successfully. While it is null, the write handler
    /// returns without doing anything.
    /// </summary>
    private string? _excelYolu;
    /// <summary>
    /// This is non-null only while a scan runs. The scan's finally block disposes it and clears it.
    /// </summary>
    private CancellationTokenSource? _iptal;

    public MaasHacziTakipPenceresi()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Show opens the window modelessly, so the caller keeps running instead of waiting for the
    /// window to close.
    /// </summary>
    public static void Goster(Window sahip)
    {
        var pencere = new MaasHacziTakipPenceresi { Owner = sahip };
        pencere.Show();
    }

    private void ExcelSecButonu_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Maaş haczi takip listesi",
            Filter = "Excel dosyaları (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Tüm dosyalar (*.*)|*.*",
        };
        // If the dialog is cancelled or closed, the current rows and path stay unchanged.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // The workbook is read before any state changes. If Oku throws, the previous path and
            // rows remain and only an error box appears.
            var kayitlar = MaasHacziTakipExcel.Oku(dialog.FileName);
            _excelYolu = dialog.FileName;
            ExcelYolu.Text = dialog.FileName;

            _satirlar.Clear();
            foreach (var kayit in kayitlar)
                _satirlar.Add(new Satir { Kaynak = kayit });

            // ItemsSource is cleared first to force a rebind, because the same List object is
            // reassigned and a plain List raises no collection-change events.
            SatirGrid.ItemsSource = null;
            SatirGrid.ItemsSource = _satirlar;

            // Rows with a blank employer are still kept and scanned; this count only warns the
            // user.
            var eksik = _satirlar.Count(s => string.IsNullOrWhiteSpace(s.Isveren));
            DurumMetni.Text = $"{_satirlar.Count} dosya okundu"
                + (eksik > 0 ? $" ({eksik} satırda işveren adı çıkarılamadı)" : "")
                + ". 'Taramayı Başlat' ile devam edin.";
            // Writing stays disabled after every load until a scan produces results for the new
            // rows.
            BaslatButonu.IsEnabled = _satirlar.Count > 0;
            ExceleYazButonu.IsEnabled = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Excel okunamadı: " + ex.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// This only signals the token. The loop sees it at its next per-row check, or inside whichever
    /// awaited UYAP call is observing ct. The scan's finally block then restores the buttons.
    /// </summary>
    private void IptalButonu_Click(object sender, RoutedEventArgs e)
    {
        _iptal?.Cancel();
        DurumMetni.Text = "Durduruluyor — işlenen dosya tamamlanacak...";
    }

    /// <summary>
    /// Satırları sırayla inceler. Her dosya kendi içinde try/catch ile:
    /// bir arıza döngüyü durdurmaz. Hata satıra "hata: …" olarak yazılır.
    /// </summary>
    private async void BaslatButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_satirlar.Count == 0) return;
        _iptal = new CancellationTokenSource();
        var ct = _iptal.Token;
        BaslatButonu.IsEnabled = false;
        ExcelSecButonu.IsEnabled = false;
        IptalButonu.IsEnabled = true;
        IlerlemeCubugu.Value = 0;

        // Her dosyanın evraklarının indiği ortak çalışma klasörü.
        string klasor = Path.Combine(UrunKimligi.VeriKlasoru,
            "evraklar", "_maas_haczi_takip");
        // CreateDirectory does nothing when the folder already exists, so every scan reuses the
        // same folder.
        Directory.CreateDirectory(klasor);

        try
        {
            // The HTTP client takes its cookies from the existing UYAP session and is disposed
            // when the try block ends. If creating it fails, the outer catch reports a failed
            // scan.
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(
                UyapOturumu.Ornek.CerezSaglayici, ct);
            // The OCR checkbox is read once here, so changing it during a scan has no effect until
            // the next start. The lambda passes on only the Metin of BelgeOkuyucu's result.
            var durumServisi = new MaasHacziDurumServisi(istemci,
                // Evrak metni için genel belge okuyucu.
                async (yol, ocr, t) => (await BelgeOkuyucu.Ornek.OkuAsync(yol, ocr, t)).Metin,
                OcrKutusu.IsChecked == true);
            var birimServisi = new UyapBirimServisi(istemci);
            var aramaSrv = new UyapDosyaAramaServisi(istemci);
            // Maps an office name to its unit id for this scan only, so rows that share an office
            // query UYAP once. A failed lookup is stored as null as well, so later rows of that
            // office are skipped without a new query.
            var birimOnbellek = new Dictionary<string, string>();

            for (int i = 0; i < _satirlar.Count; i++)
            {
                // Cancellation is checked once per row, before any work on it, so a stop between
                // rows ends the loop before the next row is touched.
                ct.ThrowIfCancellationRequested();
                var satir = _satirlar[i];
                // Progress is set before the row is processed. With 3 rows the bar shows 0, 33.3
                // and 66.7, and it reaches 100 only after the loop ends.
                IlerlemeCubugu.Value = 100.0 * i / _satirlar.Count;
                DurumMetni.Text = $"[{i + 1}/{_satirlar.Count}] {satir.DosyaNo} inceleniyor...";
                satir.Ozet = "inceleniyor";
                satir.Durum = null; // önceki taramanın sonucu sayılmasın

                try
                {
                    // If the Excel row already carries a unit id, that id is used as is and the
                    // name lookup is skipped.
                    string? birimId = satir.Kaynak.BirimId;
                    if (birimId == null)
                    {
                        // İcra müdürlüğü adı Excel'den gelir; UYAP'taki birim kodu eşleştirilir.
                        if (!birimOnbellek.TryGetValue(satir.Kaynak.IcraDairesi, out birimId))
                        {
                            birimId = await birimServisi.BirimIdBulAsync(satir.Kaynak.IcraDairesi, ct);
                            birimOnbellek[satir.Kaynak.IcraDairesi] = birimId;
                        }
                        if (birimId == null)
                        {
                            satir.Ozet = $"icra dairesi UYAP'ta bulunamadı: '{satir.Kaynak.IcraDairesi}'";
                            continue;
                        }
                    }

                    // DosyaNoAyristir splits the file number into year and sequence. A row whose
                    // number cannot be split is marked and skipped.
                    if (!DosyaKimligiTazeleyici.DosyaNoAyristir(satir.DosyaNo, out int yil, out int sira))
                    {
                        satir.Ozet = "dosya numarası çözülemedi";
                        continue;
                    }
                    string? dosyaId = await aramaSrv.DosyaIdBulAsync(
                        birimId, yil, sira, "1101", "2", ct);
                    // A null id means the search found no matching file. The row is marked and the
                    // loop moves on to the next row.
                    if (dosyaId == null)
                    {
                        satir.Ozet = "dosya UYAP'ta bulunamadı";
                        continue;
                    }

                    var durum = await durumServisi.IncelemeYapAsync(
                        satir.DosyaNo, dosyaId, satir.Isveren, klasor, ct);

                    // Durum is set before the display texts. This marks the row as found, both for
                    // the summary counts and for the Excel write.
                    satir.Durum = durum;
                    satir.TalepMetni = Tarih(durum.TalepTarihi);
                    satir.MuzekkereMetni = Tarih(durum.MuzekkereTarihi);
                    satir.TebligMetni = Tarih(durum.TebligTarihi);
                    satir.YanitMetni = Tarih(durum.YanitTarihi);
                    // A total of zero or less leaves the cell empty. A positive total is formatted
                    // with two decimals in the current culture, followed by a lira sign.
                    satir.KesintiMetni = durum.TahsilatToplami > 0
                        ? durum.TahsilatToplami.ToString("N2") + " ₺"
                        : "";
                    satir.SonrakiAdim = durum.SonrakiAdim;
                    satir.Ozet = durum.Ozet;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // kullanıcı iptali — döngünün dışına
                }
                catch (OperationCanceledException)
                {
                    // A cancellation the user did not ask for is treated as a request timeout. It
                    // is recorded on this row only, and the loop continues.
                    satir.Ozet = "hata: UYAP isteği zaman aşımına uğradı";
                }
                catch (Exception ex)
                {
                    // Any other error is recorded on this row only. The row's Durum stays null, so
                    // it is left out of the counts and the write.
                    satir.Ozet = "hata: " + ex.Message;
                }
            }

            IlerlemeCubugu.Value = 100;
            // bulunan counts only rows that got a result in this run, because every visited row's
            // Durum was reset first. The next three counts group rows by next-step code.
            int bulunan = _satirlar.Count(s => s.Durum != null);
            int yanit = _satirlar.Count(s => s.Durum?.AdimKodu == SonrakiAdimKodu.BankaBekle);
            int tekit = _satirlar.Count(s => s.Durum?.AdimKodu == SonrakiAdimKodu.TekitGonder);
            int m356 = _satirlar.Count(s => s.Durum?.AdimKodu == SonrakiAdimKodu.IsverenSorumluluguDavasi);
            DurumMetni.Text =
                $"Tarama bitti: {bulunan} dosyada maaş haczi talebi, {yanit} işveren yanıtı"
                + (tekit > 0 ? $", {tekit} dosyada TEKİT gerekli" : "")
                + (m356 > 0 ? $", {m356} dosyada işveren sorumluluğu (m.356/357)" : "")
                + ".";
            // This is enabled even when no row got a result. In that case the write handler
            // reports that there is nothing to write.
            ExceleYazButonu.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            DurumMetni.Text = "Durduruldu.";
            // After a stop, writing is allowed only if at least one row finished before the
            // cancellation.
            ExceleYazButonu.IsEnabled = _satirlar.Any(s => s.Durum != null);
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Tarama başarısız.";
            MessageBox.Show(this,
                "Tarama başarısız: " + ex.Message
                + "\n\nUYAP oturumu düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapın.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // This runs for every outcome, so the buttons are always restored. A later stop click
            // then finds _iptal null and does nothing.
            _iptal?.Dispose();
            _iptal = null;
            IptalButonu.IsEnabled = false;
            BaslatButonu.IsEnabled = true;
            ExcelSecButonu.IsEnabled = true;
        }
    }

    private void ExceleYazButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_excelYolu == null)
            return;
        try
        {
            // Keys are the original sheet row numbers from Kaynak.SatirNo, and each value maps a
            // column header to its cell text. If two rows share a row number, only the last one's
            // values are kept.
            var satirlar = new Dictionary<int, IReadOnlyDictionary<string, string>>();
            foreach (var s in _satirlar.Where(s => s.Durum != null))
            {
                var d = s.Durum!;
                // The decision text is added in parentheses only when it is non-empty. The reply
                // cell shows "yok" when there is no reply date, otherwise the date with the reply
                // type. The tekit cell is empty when the count is zero, otherwise it shows the
                // count and the last date.
                satirlar[s.Kaynak.SatirNo] = new Dictionary<string, string>
                {
                    ["Maaş Haczi Talebi"] = Tarih(d.TalepTarihi),
                    ["Kabul Kararı"] = d.KabulTarihi != null
                        ? $"{d.KabulTarihi:dd.MM.yyyy}" + (d.KabulKarari is { Length: > 0 } k ? " (" + k + ")" : "")
                        : "",
                    ["Müzekkere"] = Tarih(d.MuzekkereTarihi),
                    ["Tebliğ Tarihi"] = Tarih(d.TebligTarihi),
                    ["Tebligat Sonucu"] = d.TebligSonucu ?? "",
                    ["İşveren Yanıtı"] = d.YanitTarihi == null
                        ? "yok"
                        : $"{d.YanitTarihi:dd.MM.yyyy} ({d.YanitTuru})",
                    ["Yanıt İçeriği"] = d.YanitOzeti ?? "",
                    ["Kesinti Tutarı"] = d.TahsilatToplami > 0
                        ? d.TahsilatToplami.ToString("N2") : "",
                    ["Son Kesinti"] = Tarih(d.SonTahsilatTarihi),
                    ["Tekit"] = d.TekitSayisi > 0
                        ? $"{d.TekitSayisi} ({d.SonTekitTarihi:dd.MM.yyyy})" : "",
                    ["Sonraki Adım"] = d.SonrakiAdim,
                    ["Durum Özeti"] = d.Ozet,
                    ["Tarama Tarihi"] = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                };
            }
            if (satirlar.Count == 0)
            {
                MessageBox.Show(this, "Yazılacak sonuç yok.", "Excel",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Yaz returns the path of a backup of the original workbook. The full path is shown in
            // the message box and only the file name in the status line.
            string yedek = MaasHacziTakipExcel.Yaz(_excelYolu, satirlar);
            DurumMetni.Text = $"{satirlar.Count} satır Excel'e yazıldı. Yedek: {Path.GetFileName(yedek)}";
            MessageBox.Show(this,
                $"{satirlar.Count} satır yazıldı.\n\nÖzgün dosyanın yedeği:\n{yedek}",
                "Excel güncellendi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Excel'e yazılamadı: " + ex.Message
                + "\n\nDosya Excel'de açıksa kapatıp tekrar deneyin.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Formats a nullable date as day.month.year. A null date becomes an empty string, so a missing
    /// date leaves its cell blank.
    /// </summary>
    private static string Tarih(System.DateTime? t) => t?.ToString("dd.MM.yyyy") ?? "";

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
