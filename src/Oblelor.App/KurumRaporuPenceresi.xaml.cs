/*
 * A WPF window that reads a party from the form: an institution by tax number, MERSİS number or
 * title, or a person by identity number and name. It checks that a UYAP session is open, then runs
 * a KurumRaporuKurucu scan over the ticked case kinds. Progress flows through a Progress callback
 * into the status text and bar. The finished or partial report is kept in _rapor, shown in the
 * grid with a summary line, and can be saved as an .xlsx file. The start, cancel, Excel and close
 * handlers share _iptal, _rapor and _suruyor, so only one scan runs at a time.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core;
using Oblelor.Core.Dosyalar;
using Oblelor.Uyap;
using Microsoft.Win32;

namespace Oblelor.App;

/// <summary>
/// Kurum Raporu — bir kurum ya da kişinin taraf olduğu derdest dosyaların tek Excel listesi.
/// </summary>
public partial class KurumRaporuPenceresi : Window
{
    /// <summary>Taramada alınan ham yanıtların yazıldığı klasör.</summary>
    private static readonly string HamKlasor = Path.Combine(UrunKimligi.VeriKlasoru, "evraklar", "_kurum_raporu");

    /// <summary>
    /// A new source is made for each scan; the cancel and close buttons signal whichever one is
    /// current.
    /// </summary>
    private CancellationTokenSource? _iptal;
    /// <summary>
    /// Cleared at the start of each scan. After a cancellation it may hold a partial report. The
    /// Excel button writes whatever is here.
    /// </summary>
    private KurumDosyaRaporu? _rapor;
    /// <summary>
    /// Set before the first await and cleared in finally, so a second click cannot start an
    /// overlapping scan.
    /// </summary>
    private bool _suruyor;

    public KurumRaporuPenceresi()
    {
        InitializeComponent();
        DurumMetni.Text = "Kurum ya da kişiyi seçip numara veya ad yazın; 'Dosyaları Tara ve Raporla' düğmesine basın.";
    }

    // ---- Form okuma ----

    /// <summary>Rakam dışındakiler (nokta/boşluk) silinir.</summary>
    internal static string Numara(string? mesaj) => new(mesaj?.Where(char.IsDigit).ToArray() ?? []);

    /// <summary>
    /// Null, empty or whitespace-only input becomes null, so an empty digit string from Numara is
    /// stored as null rather than "".
    /// </summary>
    internal static string? Metin(string? mesaj) => string.IsNullOrWhiteSpace(mesaj) ? null : mesaj.Trim();

    private void TarafTuru_Checked(object sender, RoutedEventArgs e)
    {
        // InitializeComponent sırasında tetiklenirse paneller henüz bağlanmamış olabilir.
        if (KurumAlanlari is null || KisiAlanlari is null) return;
        // IsChecked is a nullable bool, so an indeterminate state is treated the same as the
        // person option.
        var kurum = KurumSecimi.IsChecked == true;
        KurumAlanlari.Visibility = kurum ? Visibility.Visible : Visibility.Collapsed;
        KisiAlanlari.Visibility = kurum ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Digits are pulled out first, so "123 456 7890" counts as 10 digits and passes. Length checks
    /// apply only when something was typed, and at least one identifier must be present. Any
    /// failure shows a warning and returns null.
    /// </summary>
    private TarafTanimi? TarafOku()
    {
        if (KurumSecimi.IsChecked == true)
        {
            var vergiNo = Numara(VergiNoKutusu.Text);
            var mersisNo = Numara(MersisNoKutusu.Text);
            var unvan = Metin(KurumAdiKutusu.Text);
            if (vergiNo.Length > 0 && vergiNo.Length != 10) return Uyar("Vergi numarası 10 haneli olmalı.");
            if (mersisNo.Length > 0 && mersisNo.Length != 16) return Uyar("MERSİS numarası 16 haneli olmalı.");
            if (vergiNo.Length == 0 && mersisNo.Length == 0 && unvan is null)
                return Uyar("Vergi no, MERSİS no ya da unvandan en az biri girilmeli.");
            // Metin turns the digit strings into null when they are empty, so an unused number is
            // left unset.
            return new TarafTanimi { Tur = TarafTuru.Kurum, VergiNo = Metin(vergiNo), MersisNo = Metin(mersisNo), Ad = unvan };
        }
        var tc = Numara(TcKimlikKutusu.Text);
        var ad = Metin(KisiAdKutusu.Text);
        var soyad = Metin(KisiSoyadKutusu.Text);
        if (tc.Length > 0 && tc.Length != 11) return Uyar("TC kimlik numarası 11 haneli olmalı.");
        if (tc.Length == 0 && ad is null && soyad is null)
            return Uyar("TC kimlik no ya da ad/soyaddan en az biri girilmeli.");
        return new TarafTanimi { Tur = TarafTuru.Kisi, TcKimlikNo = Metin(tc), Ad = ad, Soyad = soyad };
    }

    /// <summary>
    /// Returns null typed as TarafTanimi so each validation branch can warn and fail in one return
    /// statement.
    /// </summary>
    private TarafTanimi? Uyar(string mesaj)
    {
        MessageBox.Show(this, mesaj, "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }

    /// <summary>Sahip pencereye bağlı, modsuz açılır.</summary>
    public static void Goster(Window sahip)
    {
        // With Owner set, the window stays above the main window. Show, rather than ShowDialog,
        // leaves the main window usable during a scan.
        var pencere = new KurumRaporuPenceresi { Owner = sahip };
        pencere.Show();
        pencere.Activate();
    }

    // ---- Tarama ----

    private async void BaslatButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_suruyor) return;
        var taraf = TarafOku();
        if (taraf is null) return;
        // Each ticked box adds its fixed numeric code in this order; the list is passed unchanged
        // to KurAsync.
        var turler = new List<int>();
        if (IcraKutu.IsChecked == true) turler.Add(2);
        if (HukukKutu.IsChecked == true) turler.Add(1);
        if (CezaKutu.IsChecked == true) turler.Add(0);
        if (IdariKutu.IsChecked == true) turler.Add(6);
        if (SatisKutu.IsChecked == true) turler.Add(11);
        if (ArabuluculukKutu.IsChecked == true) turler.Add(25);
        if (TazminatKutu.IsChecked == true) turler.Add(26);
        if (turler.Count == 0)
        {
            MessageBox.Show(this, "En az bir yargı türü seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The UI is reset before the first await, so old rows and summary vanish and the buttons
        // reflect a running scan immediately.
        _suruyor = true;
        _iptal = new CancellationTokenSource();
        var ct = _iptal.Token;
        BaslatButonu.IsEnabled = false;
        IptalButonu.IsEnabled = true;
        ExcelButonu.IsEnabled = false;
        IlerlemeCubugu.Value = 0;
        SatirGrid.ItemsSource = null;
        OzetMetni.Text = "";
        _rapor = null;
        // Declared outside try so the cancellation handler can still reach the partially built
        // report.
        KurumRaporuKurucu? kurucu = null;
        try
        {
            // Oturum yoklaması.
            DurumMetni.Text = "UYAP oturumu yoklanıyor...";
            if (!await UyapOturumu.Ornek.OturumAcikMiAsync())
            {
                DurumMetni.Text = "UYAP'a bağlı değilsiniz.";
                MessageBox.Show(this,
                    "UYAP'a bağlı değilsiniz.\n\nDuruşma listesi portaldan çekiliyor; önce 'UYAP'a Bağlan' düğmesiyle e-imzanızla giriş yapın. Gösterge yeşile döndükten sonra tekrar deneyin.",
                    "UYAP'a bağlı değil", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning here still runs finally, which re-enables the start button.
                return;
            }
            Directory.CreateDirectory(HamKlasor);
            // The HTTP client is disposed when the try block ends, whether the scan finishes, is
            // cancelled or fails.
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici, ct);
            kurucu = new KurumRaporuKurucu(istemci) { HamYanitKlasoru = HamKlasor };
            // Progress is created on the UI thread, so this callback updates controls safely. The
            // Toplam check avoids dividing by zero; for example, 30 of 120 done gives a bar value
            // of 25.
            var ilerleme = new Progress<RaporIlerleme>(p =>
            {
                DurumMetni.Text = p.Mesaj;
                if (p.Toplam > 0) IlerlemeCubugu.Value = 100.0 * p.Yapilan / p.Toplam;
            });
            _rapor = await kurucu.KurAsync(taraf, turler, EvrakKutu.IsChecked == true, ilerleme, ct);
            // Kurum seçiliyken ad kutusu boşsa bulunan kurum adını yerleştir.
            if (taraf.KurumMu && string.IsNullOrWhiteSpace(KurumAdiKutusu.Text) && _rapor.KurumAdi.Length > 0)
                KurumAdiKutusu.Text = _rapor.KurumAdi;
            Goster(_rapor);
            IlerlemeCubugu.Value = 100;
        }
        catch (OperationCanceledException)
        {
            // Keeps what the builder had collected so far. If cancellation came before the builder
            // existed, kurucu is null and _rapor stays null.
            if ((_rapor = kurucu?.Rapor) is not null) Goster(_rapor);
            DurumMetni.Text = "Tarama durduruldu; toplanan dosyalarla rapor yazılabilir.";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Tarama başarısız.";
            MessageBox.Show(this, "Rapor kurulamadı: " + ex.Message + "\n\nOturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapmayı deneyin.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _suruyor = false;
            BaslatButonu.IsEnabled = true;
            IptalButonu.IsEnabled = false;
            // A lifted comparison with a null count is false, so the Excel button stays disabled
            // unless one of the two lists has rows.
            ExcelButonu.IsEnabled = _rapor?.Satirlar?.Count > 0 || _rapor?.HaricTutulan?.Count > 0;
        }
    }

    private void Goster(KurumDosyaRaporu rapor)
    {
        var ozne = rapor.Ozne;
        // Regular rows are sorted by section, unit and file number. Excluded rows follow, sorted
        // by unit and file number, and are flagged as excluded so their section label is replaced.
        SatirGrid.ItemsSource = rapor.Satirlar
            .OrderBy(s => s.Bolum).ThenBy(s => s.BirimAdi).ThenBy(s => s.DosyaNo)
            .Select(s => SatirGorunumu.Olustur(s, ozne, false))
            .Concat(rapor.HaricTutulan
                .OrderBy(s => s.BirimAdi).ThenBy(s => s.DosyaNo)
                .Select(s => SatirGorunumu.Olustur(s, ozne, true)))
            .ToList();
        // Counts each section of the regular rows separately. Excluded rows get only their own
        // total.
        OzetMetni.Text =
            $"Aleyhe dava {rapor.Satirlar.Count(s => s.Bolum == RaporBolumu.AleyheDava)} · " +
            $"Lehe dava {rapor.Satirlar.Count(s => s.Bolum == RaporBolumu.LehineDava)} · " +
            $"Aleyhe icra {rapor.Satirlar.Count(s => s.Bolum == RaporBolumu.AleyheIcra)} · " +
            $"Lehe icra {rapor.Satirlar.Count(s => s.Bolum == RaporBolumu.LehineIcra)} · " +
            $"Belirsiz {rapor.Satirlar.Count(s => s.Bolum == RaporBolumu.Haricten)} · " +
            $"Hariç (diğer haciz/rehin alacaklısı) {rapor.HaricTutulan.Count}";
    }

    /// <summary>Grid satır modeli; kolonlar XAML'da tanımlı.</summary>
    private sealed record SatirGorunumu(string Bolum, string Birim, string DosyaNo, string Rol,
        string KarsiTaraf, string Konu, string Tutar, string Asama, bool Hatali, bool Haric)
    {
        /// <summary>
        /// Amounts use Turkish formatting, so 1234567.5 shows as "1.234.567,50 TL" and a missing
        /// amount shows as "-". Hatali is true only when Hata is non-empty.
        /// </summary>
        public static SatirGorunumu Olustur(KurumDosyaSatiri s, string ozne, bool haric) => new(
            haric ? "Diğer haciz/rehin (mektup dışı)" : KurumDosyaSatiri.BolumAdiVer(s.Bolum, ozne),
            s.BirimAdi,
            s.DosyaNo,
            s.KurumRolu,
            s.KarsiTaraf,
            s.Konu,
            s.Tutar is { } t ? t.ToString("#,##0.00", new CultureInfo("tr-TR")) + " TL" : "-",
            s.Asama,
            s.Hata?.Length > 0,
            haric);
    }

    private void IptalButonu_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling only signals the token; requests already in flight finish first. The scan
        // handler's cancellation branch then shows whatever was collected.
        _iptal?.Cancel();
        DurumMetni.Text = "Durduruluyor — süren istekler tamamlanıyor...";
    }

    private void ExcelButonu_Click(object sender, RoutedEventArgs e)
    {
        // Same condition as the one that enables the button, so a stale click does nothing.
        if (_rapor is null || (_rapor.Satirlar.Count == 0 && _rapor.HaricTutulan.Count == 0)) return;
        // The file name prefers the found institution name, then the party's identity text, then
        // the subject name.
        var ad = _rapor.KurumAdi.Length > 0 ? _rapor.KurumAdi : _rapor.Taraf.Kimlik;
        if (ad.Length == 0) ad = _rapor.Ozne; // kimlik de boşsa özne adı kullanılır
        // Every character not allowed in file names becomes an underscore; for example, "A/B"
        // becomes "A_B".
        foreach (var c in Path.GetInvalidFileNameChars()) ad = ad.Replace(c, '_');
        var dialog = new SaveFileDialog
        {
            Filter = "Excel dosyası (*.xlsx)|*.xlsx",
            FileName = $"{ad} - Derdest Dosya Raporu {DateTime.Today:yyyy-MM-dd}.xlsx"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Write failures are caught and shown as a message, so the window stays open with the
            // report intact.
            Oblelor.Excel.KurumRaporuExcelYazici.Yaz(_rapor, dialog.FileName);
            DurumMetni.Text = "Rapor yazıldı: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Excel yazılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e)
    {
        // Signals any running scan before closing, so its requests stop being started.
        _iptal?.Cancel();
        Close();
    }
}
