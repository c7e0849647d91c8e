/*
 * Prepares salary garnishment documents in bulk for the query results it is given, and hands the
 * signed results to GonderimPenceresi for sending. HazirlaAsync runs first. It reads certificates
 * from the smart card and fetches the garnishment parameters and working-status list once. It then
 * turns each still-active SGK registration into a grid row whose paying institution is resolved by
 * the institution search. The user ticks rows and picks institutions. BaslatButonu_Click then
 * converts the ready rows into selections for TopluTalepAkisi, writes each outcome back onto its
 * row and keeps a growing, path-deduplicated list of signed results. The fields _durumlar and
 * _talep are filled by preparation and read by the start handler.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Sorgular;
using Oblelor.Uyap;
using WpfMsg = System.Windows.MessageBox;

namespace Oblelor.App;

/// <summary>Toplu maaş haczi penceresi.
/// SGK tescillerinde hâlen çalışılan her işyeri için kurum arama servisiyle
/// maaşı ödeyen kurum bulunur; seçilen satırlar için evrak hazırlanıp imzalanır.
/// Gönderimi GonderimPenceresi yapar.</summary>
public partial class TopluMaasHacziPenceresi : Window
{
    /// <summary>DataGrid satırı. Kurumu kendisi çözmez, dışarıdan atanır.</summary>
    public sealed class Satir : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at code 1, which in the fallback list from VarsayilanDurumlar is "Çalışan Özel".
        /// </summary>
        private int _calismaDurumu = 1;
        private string _durum = "";
        private bool _dahil;
        private KurumKaydi? _seciliKurum;
        public required SorguSonucu Kaynak { get; init; }
        public required string DosyaNo { get; init; }
        public required string Borclu { get; init; }
        public required string Isyeri { get; init; }
        public IReadOnlyList<KurumKaydi> Adaylar { get; set; } = Array.Empty<KurumKaydi>();
        /// <summary>
        /// Picking a candidate replaces only a "kurum seçin" status with "hazır", so failure or
        /// not-found texts stay. It also notifies Hazir, but not KurumId or KurumAdi, which derive
        /// from this value.
        /// </summary>
        public KurumKaydi? SeciliKurum
        {
            get => _seciliKurum;
            set { _seciliKurum = value;
                if (value != null && Durum.StartsWith("kurum seçin")) Durum = "hazır";
                Bildir(); Bildir(nameof(Hazir)); }
        }
        /// <summary>
        /// Zero stands for "no institution", so an institution whose KisiKurumId is zero or
        /// negative makes the row count as not ready.
        /// </summary>
        public long KurumId => SeciliKurum?.KisiKurumId ?? 0;
        public string KurumAdi => SeciliKurum?.KurumAdi ?? "";
        public bool Hazir => KurumId > 0;
        public bool Dahil
        {
            get => _dahil;
            set { _dahil = value; Bildir(); }
        }
        public int CalismaDurumu
        {
            get => _calismaDurumu;
            set { _calismaDurumu = value; Bildir(); }
        }
        public string Durum
        {
            get => _durum;
            set { _durum = value; Bildir(); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Bildir([CallerMemberName] string? ad = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
    }

    /// <summary>
    /// HazirlaAsync reads element 0 inside its try block, so an empty list ends in the "Hazırlık
    /// başarısız" message.
    /// </summary>
    private readonly IReadOnlyList<SorguSonucu> _sonuclar;
    private readonly List<Satir> _satirlar = new();
    /// <summary>
    /// Kept in the same order as the display strings in SertifikaKutusu, so the box's SelectedIndex
    /// indexes straight into this list.
    /// </summary>
    private IReadOnlyList<KartSertifikasi> _sertifikalar = Array.Empty<KartSertifikasi>();
    private IReadOnlyList<CalismaDurumu> _durumlar = Array.Empty<CalismaDurumu>();
    private TalepTipi? _talep;
    /// <summary>
    /// Non-null only while a run in BaslatButonu_Click is active; its finally block disposes it and
    /// sets it back to null, so the cancel button does nothing outside a run.
    /// </summary>
    private CancellationTokenSource? _iptal;
    private string? _kokKlasor;
    /// <summary>
    /// Grows across runs and is what the send button passes to GonderimPenceresi.
    /// </summary>
    private IReadOnlyList<TopluSonuc> _sonSonuclar = Array.Empty<TopluSonuc>();

    public TopluMaasHacziPenceresi(IReadOnlyList<SorguSonucu> sonuclar)
    {
        InitializeComponent();
        _sonuclar = sonuclar;
        BaslikMetni.Text = "Maaş haczi hazırlanıyor...";
    }

    /// <summary>
    /// The window is shown first and preparation is started without awaiting, so the user sees
    /// progress while rows are built.
    /// </summary>
    public static void Goster(Window sahip, IReadOnlyList<SorguSonucu> sonuclar)
    {
        var pencere = new TopluMaasHacziPenceresi(sonuclar) { Owner = sahip };
        pencere.Show();
        _ = pencere.HazirlaAsync();
    }

    private async Task HazirlaAsync()
    {
        DurumMetni.Text = "Kart okunuyor...";
        try
        {
            // The card is read off the UI thread. A KartHatasi is swallowed, so preparation goes
            // on without certificates and the user can retry with the refresh button.
            var sertifikalar = await Task.Run(() => new KartImzalayici().Sertifikalar());
            _sertifikalar = sertifikalar;
            SertifikaKutusu.ItemsSource = sertifikalar.Select(s => s.Gosterim).ToList();
            if (sertifikalar.Count > 0) SertifikaKutusu.SelectedIndex = 0;
        }
        catch (KartHatasi) { }

        IlerlemeCubugu.Value = 0;
        DurumMetni.Text = "SGK kayıtları taranıyor...";

        try
        {
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            // Parameters are fetched once, using the first result's ids, and reused for every row;
            // _talep later supplies Masraf and PostaMasrafId.
            var hazirlik = await new UyapMaasHacziServisi(istemci)
                .ParametreleriGetirAsync(_sonuclar[0].DosyaId ?? "", _sonuclar[0].KisiKurumId ?? "");
            // Falls back to the fixed four-entry list when the server returns no working statuses.
            _durumlar = hazirlik.CalismaDurumlari.Count > 0 ? hazirlik.CalismaDurumlari : VarsayilanDurumlar();
            DurumSutunu.ItemsSource = _durumlar;
            _talep = hazirlik.Talep;
            var arama = new UyapKurumAramaServisi(istemci);

            int toplam = _sonuclar.Count;
            for (int i = 0; i < toplam; i++)
            {
                var sonuc = _sonuclar[i];
                // Progress per result, before it is processed: with 4 results, the third (i = 2)
                // shows 50%.
                IlerlemeCubugu.Value = 100.0 * i / toplam;
                var tescilTum = SgkTescilCikarici.Cikar(sonuc.HamVeri);
                var tescil = tescilTum.Where(t => t.HalenCalisiyor).ToList();
                foreach (var t in tescil)
                {
                    // One row per file number and workplace title, so a title repeated for the
                    // same DosyaNo is skipped before any search is made.
                    if (_satirlar.Any(s => s.DosyaNo == sonuc.DosyaNo && s.Isyeri == t.Unvan)) continue;
                    DurumMetni.Text = $"[{i + 1}/{toplam}] {sonuc.DosyaNo} — kurum aranıyor";
                    var satir = new Satir { Kaynak = sonuc, DosyaNo = sonuc.DosyaNo, Borclu = sonuc.Borclu ?? "", Isyeri = t.Unvan };
                    try
                    {
                        // A best match makes the row ticked and ready. With no candidates the row
                        // needs manual handling in UYAP. Otherwise the user must choose from the
                        // candidates. A failed search is recorded on the row, which is still
                        // added.
                        var (en, aday) = await arama.IsyeriIcinCozAsync(t.Unvan);
                        satir.Adaylar = aday;
                        if (en != null) { satir.SeciliKurum = en; satir.Dahil = true; satir.Durum = "hazır"; }
                        else if (aday.Count == 0) satir.Durum = "kurum bulunamadı — UYAP'ta elle eklenmeli";
                        else satir.Durum = $"kurum seçin ({aday.Count} aday)";
                    }
                    catch (Exception hata) { satir.Durum = $"kurum araması başarısız: {hata.Message}"; }
                    _satirlar.Add(satir);
                }
            }

            SatirGrid.ItemsSource = _satirlar;
            IlerlemeCubugu.Value = 100;
            int hazirSayi = _satirlar.Count(s => s.Hazir);
            // Rows that are not ready but have candidates are the ones waiting for a choice from
            // the drop-down.
            int secimBekleyen = _satirlar.Count(s => !s.Hazir && s.Adaylar.Count > 0);
            BaslikMetni.Text = $"{_satirlar.Count} işyeri kaydı — {hazirSayi} tanesi hazır"
                + (secimBekleyen > 0 ? $", {secimBekleyen} tanesinde kurum seçilmeli" : "");
            DurumMetni.Text = _satirlar.Count == 0
                ? "Hâlen çalışılan işyeri bulunamadı."
                : "Kurumu seçili olmayan satırlarda açılır listeden kurumu seçin, sonra 'Evrakları Hazırla'ya basın.";
            // Start stays disabled when no row was produced.
            BaslatButonu.IsEnabled = _satirlar.Count > 0;
        }
        catch (Exception hata)
        {
            DurumMetni.Text = "Hazırlık başarısız.";
            WpfMsg.Show(this, $"Hazırlık başarısız: {hata.Message}\n\n"
                + "Oturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapın.",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static IReadOnlyList<CalismaDurumu> VarsayilanDurumlar() => new[]
    {
        new CalismaDurumu(0, "Çalışan Kamu"),
        new CalismaDurumu(1, "Çalışan Özel"),
        new CalismaDurumu(2, "Emekli Kamu"),
        new CalismaDurumu(3, "Emekli Özel"),
    };

    /// <summary>
    /// Repeats the initial certificate read, but reports the count or the card error in the status
    /// text.
    /// </summary>
    private async void YenileButonu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var sertifikalar = await Task.Run(() => new KartImzalayici().Sertifikalar());
            _sertifikalar = sertifikalar;
            SertifikaKutusu.ItemsSource = sertifikalar.Select(s => s.Gosterim).ToList();
            if (sertifikalar.Count > 0) SertifikaKutusu.SelectedIndex = 0;
            DurumMetni.Text = $"{sertifikalar.Count} sertifika bulundu.";
        }
        catch (KartHatasi hata)
        {
            DurumMetni.Text = $"Karta erişilemedi: {hata.Message}";
        }
    }

    /// <summary>
    /// Only requests cancellation; "Durduruldu." appears when the running flow throws
    /// OperationCanceledException.
    /// </summary>
    private void IptalButonu_Click(object sender, RoutedEventArgs e)
    {
        _iptal?.Cancel();
        DurumMetni.Text = "Durduruluyor...";
    }

    private void GonderimButonu_Click(object sender, RoutedEventArgs e) => GonderimPenceresi.Goster(this, _sonSonuclar);
    private async void BaslatButonu_Click(object sender, RoutedEventArgs e)
    {
        // Pushes any pending grid edit, such as a just-clicked checkbox, into the row before Dahil
        // and Hazir are read.
        SatirGrid.CommitEdit();
        var isaretliler = _satirlar.Where(s => s.Dahil).ToList();
        var secilenler = isaretliler.Where(s => s.Hazir).ToList();
        if (secilenler.Count == 0)
        {
            int atlanan = isaretliler.Count - secilenler.Count;
            WpfMsg.Show(this, isaretliler.Count == 0
                ? "Hiçbir satır işaretlenmemiş. Göndermek istediğiniz satırların 'Dahil' kutusunu işaretleyin."
                : $"İşaretli {atlanan} satırda maaşı ödeyen kurum seçilmemiş.\n\n"
                + "'Maaşı ödeyen kurum' sütunundaki açılır listeden kurumu seçin.",
                "Eksik seçim", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // With 5 ticked rows of which 3 are ready, the user is asked about skipping 2; any answer
        // other than Yes aborts.
        int atlanacak = isaretliler.Count - secilenler.Count;
        if (atlanacak > 0 && WpfMsg.Show(this,
                $"{atlanacak} işaretli satırda kurum seçilmediği için atlanacak.\n\n"
                + $"{secilenler.Count} satır için devam edilsin mi?",
                "Bazı satırlar atlanacak", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        int sertIdx = SertifikaKutusu.SelectedIndex;
        string pin = PinKutusu.Password;
        // Null is passed when no certificate is selected or the index is outside the list.
        byte[]? kimlik = sertIdx >= 0 && sertIdx < _sertifikalar.Count ? _sertifikalar[sertIdx].Kimlik : null;
        _kokKlasor = Path.Combine(UrunKimligi.BelgeKlasoru, "Talepler");
        Directory.CreateDirectory(_kokKlasor);
        // Buttons are swapped for the run; the finally block restores them whatever the outcome.
        _iptal = new CancellationTokenSource();
        BaslatButonu.IsEnabled = false;
        IptalButonu.IsEnabled = true;
        var ilerleme = new Progress<TopluIlerleme>(p =>
        {
            // Treats Sira as starting at 1: item 3 of 4 gives 100 × 2 / 4 = 50%.
            IlerlemeCubugu.Value = p.Toplam == 0 ? 0 : 100.0 * (p.Sira - 1) / p.Toplam;
            DurumMetni.Text = $"[{p.Sira}/{p.Toplam}] {p.DosyaNo} — {p.Adim}";
        });
        try
        {
            // The status name is looked up by code in _durumlar, giving an empty string when the
            // code is not in the list.
            var secimler = secilenler.Select(s => new MaasHacziSecimi(s.Kaynak, s.KurumId, s.KurumAdi, s.CalismaDurumu,
                    _durumlar.FirstOrDefault(d => d.Kod == s.CalismaDurumu)?.Ad ?? "")
                {
                    // Sadece devam eden istihkak (çalışan özel / emekli özel) satırlarının masrafı olur; çalışan kamuda poliçe yok.
                    Masraf = s.CalismaDurumu is UyapCalismaDurumu.CalisanOzel or UyapCalismaDurumu.EmekliOzel ? _talep?.Masraf ?? 0 : 0,
                    PostaMasrafId = _talep?.PostaMasrafId ?? 0,
                }).ToList();
            using var istemci = await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici);
            var sonuclar = await new TopluTalepAkisi(istemci).MaasHacziYurutAsync(
                secimler, sertifikaKimligi: kimlik, pin: pin, kokKlasor: _kokKlasor,
                ilerleme: ilerleme, ct: _iptal.Token);
            IlerlemeCubugu.Value = 100;
            // Results are paired with rows by position, so their order must follow the order of
            // secimler. Rows that got a signed file are unticked so a rerun does not include them
            // again.
            for (int i = 0; i < secilenler.Count && i < sonuclar.Count; i++)
            {
                secilenler[i].Durum = sonuclar[i].Durum;
                if (sonuclar[i].ImzaliYol != null) secilenler[i].Dahil = false;
            }
            // Old and new signed results are merged, keeping the first entry per ImzaliYol, so a
            // rerun that writes the same path adds no duplicate.
            _sonSonuclar = _sonSonuclar
                .Where(s => s.ImzaliYol != null)
                .Concat(sonuclar.Where(s => s.ImzaliYol != null))
                .GroupBy(s => s.ImzaliYol!)
                .Select(g => g.First())
                .ToList();
            int imzali = sonuclar.Count(s => s.ImzaliYol != null);
            // Nothing is sent to UYAP here; the text reports signing only, and sending is left to
            // the send button.
            DurumMetni.Text = $"Bitti: {sonuclar.Count(s => s.Basarili)}/{sonuclar.Count} başarılı, {imzali} imzalı "
                + $"(toplam {_sonSonuclar.Count} evrak gönderime hazır). UYAP'a hiçbir şey gönderilmedi.";
            GonderimButonu.IsEnabled = _sonSonuclar.Count > 0;
        }
        catch (OperationCanceledException) { DurumMetni.Text = "Durduruldu."; }
        catch (Exception hata)
        {
            DurumMetni.Text = "İşlem başarısız.";
            WpfMsg.Show(this, hata.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _iptal?.Dispose(); _iptal = null; IptalButonu.IsEnabled = false; BaslatButonu.IsEnabled = true; }
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
