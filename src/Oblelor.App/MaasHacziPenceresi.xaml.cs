/*
 * Builds a salary garnishment request document for one query result. SGK registration rows are
 * parsed from the raw data and shown first. A UYAP client then refreshes the case id, fetches the
 * parameters and adds institutions found by searching the workplaces where the debtor currently
 * works. The user picks a work status and an institution, and SecimiDegerlendir enables the
 * download button and shows the fee. The download builds the request with the refreshed id, saves
 * the file, opens its folder and then the signing window. _parametreler and _tazeDosyaId are set
 * by YukleAsync and read later by the selection and download code.
 */
using System.IO;
using System.Windows;
using Oblelor.Core;
using Oblelor.Core.Sorgular;
using Oblelor.Uyap;

namespace Oblelor.App;

/// <summary>
/// Maaş haczi talep evrakı üretir: SGK tescil tablosundan çalışanı otomatik bulur, çalışma
/// durumunu ve maaşı ödeyen kurumu seçtirir, evrak ödeme ünitesiyle fiyatlanır ve indirilir.
/// </summary>
public partial class MaasHacziPenceresi : Window
{
    public sealed record SgkSatiri(string Unvan, string Giris, string Cikis)
    {
        /// <summary>
        /// Any non-blank exit value counts as having left, so an empty or whitespace Cikis gives
        /// "Çalışıyor".
        /// </summary>
        public string Durum => string.IsNullOrWhiteSpace(Cikis) ? "Çalışıyor" : "Ayrılmış";
    }

    private readonly SorguSonucu _sonuc;
    /// <summary>
    /// Null until the parameters load, and it stays null if loading fails; the fee is then computed
    /// as 0.
    /// </summary>
    private MaasHacziParametreleri? _parametreler;

    /// <summary>Talep evrakı işlerinde kullanılacak taze UYAP dosya kimliği.</summary>
    private string? _tazeDosyaId;

    public MaasHacziPenceresi(SorguSonucu sonuc)
    {
        InitializeComponent();
        _sonuc = sonuc;
        BaslikMetni.Text = sonuc.DosyaNo + " — " + sonuc.Borclu;
        DurumMetni.Text = "Parametreler alınıyor...";
    }

    public static void Goster(Window sahip, SorguSonucu sonuc)
    {
        var pencere = new MaasHacziPenceresi(sonuc) { Owner = sahip };
        pencere.Show();
        // The window is shown before loading starts, so its status text is visible during the
        // network calls. The returned task is discarded, so only YukleAsync's own catch reports
        // errors.
        _ = pencere.YukleAsync();
    }

    private async Task YukleAsync()
    {
        // The grid is filled from the raw data before any UYAP call, so the rows still appear if
        // those calls fail.
        SgkGrid.ItemsSource = SgkTescilCikarici.Cikar(_sonuc.HamVeri)
            .Select(t => new SgkSatiri(t.Unvan, t.GirisTarihi, t.CikisTarihi))
            .ToList();
        IlerlemeCubugu.Visibility = Visibility.Visible;
        try
        {
            using var istemci =
                await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici, CancellationToken.None);
            // Parametreler taze dosya kimliğiyle istenir.
            _tazeDosyaId = await new DosyaKimligiTazeleyici(istemci)
                .TazeleAsync(_sonuc, CancellationToken.None);
            // The parameters are requested with the refreshed id, not the one stored in the
            // result.
            _parametreler = await new UyapMaasHacziServisi(istemci)
                .ParametreleriGetirAsync(_tazeDosyaId, _sonuc.KisiKurumId, CancellationToken.None);
            DurumKutusu.ItemsSource = _parametreler.CalismaDurumlari;

            // ToList makes a separate list, so adding institutions found from SGK workplaces
            // leaves _parametreler.Kurumlar unchanged.
            var kurumlar = _parametreler.Kurumlar.ToList();
            int eklenen = await IsyeriKurumlariniAraAsync(istemci, kurumlar);

            KurumKutusu.ItemsSource = kurumlar;
            if (kurumlar.Count == 1) KurumKutusu.SelectedIndex = 0;
            // For example, 3 institutions with 2 found by search and 5 statuses give "3 kurum (2
            // tanesi SGK işyeri adından bulundu), 5 çalışma durumu."
            DurumMetni.Text = kurumlar.Count == 0
                ? "Kurum bulunamadı. SGK'daki işyeri unvanı kurum aramasında eşleşmedi; UYAP'ta \"Taraf Ekle\" ile elle eklemeniz gerekebilir."
                : $"{kurumlar.Count} kurum " + (eklenen > 0 ? $"({eklenen} tanesi SGK işyeri adından bulundu), " : ", ")
                  + $"{_parametreler.CalismaDurumlari.Count} çalışma durumu.";
            HamYanitiYaz();
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Parametreler alınamadı.";
            MessageBox.Show(this,
                "Maaş haczi parametreleri alınamadı: " + ex.Message +
                "\n\nOturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapın.", "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
            // Runs even after a failure, so the button and fee text match whatever did load.
            SecimiDegerlendir();
        }
    }

    /// <summary>
    /// Borçlunun halen çalıştığı SGK işyerlerini UYAP'ın kurum aramasıyla bulur ve listede
    /// olmayanları ekler. Dönen: eklenen kurum sayısı.
    /// </summary>
    private async Task<int> IsyeriKurumlariniAraAsync(
        UyapHttpIstemcisi istemci, List<MaasVerenKurum> kurumlar)
    {
        var arama = new UyapKurumAramaServisi(istemci);
        int eklenen = 0;

        // The raw data is parsed again and only rows still marked as currently employed are
        // searched.
        foreach (var tescil in SgkTescilCikarici.Cikar(_sonuc.HamVeri)
                     .Where(t => t.HalenCalisiyor))
        {
            try
            {
                // Each workplace has its own try, so one failed search skips only that workplace
                // and the loop goes on.
                foreach (var k in await arama.IsyeriIcinAraAsync(tescil.Unvan))
                {
                    // The check by id covers both the original entries and ones added earlier in
                    // this loop, so an institution found from two workplaces is added once.
                    if (kurumlar.Any(x => x.KurumId == k.KisiKurumId)) continue;
                    kurumlar.Add(new MaasVerenKurum(k.KisiKurumId, k.KurumAdi));
                    eklenen++;
                }
            }
            catch (Exception) { /* kurum araması ikincil; çalışma durumları yine de kurulur */ }
        }

        return eklenen;
    }

    /// <summary>UYAP'tan dönen ham maaş haczi yanıtını gözlem/teşhis için kaydeder.</summary>
    private void HamYanitiYaz()
    {
        if (_parametreler is null) return;
        try
        {
            string klasor = Path.Combine(UrunKimligi.BelgeKlasoru, "Teshis");
            Directory.CreateDirectory(klasor);
            // Slashes in the case number become underscores, so "12/34" gives
            // "12_34_maas_haczi_parametre.json". The file is overwritten on each load.
            string dosya = Path.Combine(klasor,
                _sonuc.DosyaNo.Replace('/', '_') + "_maas_haczi_parametre.json");
            File.WriteAllText(dosya, _parametreler.HamYanit);
            DurumMetni.Text += " Ham yanıt: " + dosya;
        }
        catch (IOException) { /* teşhis kaydı zorunlu değil */ }
        catch (UnauthorizedAccessException) { }
    }

    private void Secim_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => SecimiDegerlendir();

    private void SecimiDegerlendir()
    {
        var durum = DurumKutusu.SelectedItem as CalismaDurumu;
        // Statuses with code 2 or 3 need no institution, so the institution box is disabled for
        // them.
        bool kurumGerekir = durum is not null && durum.Kod is not (2 or 3);
        KurumKutusu.IsEnabled = kurumGerekir;
        bool indirilebilir = durum is not null &&
                             (!kurumGerekir || KurumKutusu.SelectedItem is MaasVerenKurum);
        IndirButonu.IsEnabled = indirilebilir;
        if (!indirilebilir)
        {
            MasrafMetni.Text = durum is null ? "Çalışma durumu seçin." : "Maaşı ödeyen kurumu seçin.";
            return;
        }

        // With no parameters loaded the fee is 0, which shows the no-fee message.
        decimal masraf = _parametreler?.MasrafHesapla(durum!.Kod) ?? 0;
        MasrafMetni.Text = masraf > 0
            ? $"Masraf: {masraf:N2} ₺ (kuruma çıkacak tebligat gideri). " +
              "Dosyada masraf avansı yoksa müdürlük tebligatı çıkarmaz."
            : "Bu çalışma durumunda masraf alınmıyor.";
    }

    private async void IndirButonu_Click(object sender, RoutedEventArgs e)
    {
        // This repeats the rule from SecimiDegerlendir, so the handler exits if the status or a
        // required institution is not selected.
        if (DurumKutusu.SelectedItem is not CalismaDurumu durum ||
            (KurumKutusu.SelectedItem as MaasVerenKurum is null &&
             durum.Kod is not (2 or 3)))
            return;
        var kurum = KurumKutusu.SelectedItem as MaasVerenKurum;
        IndirButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        DurumMetni.Text = "Talep evrakı UYAP'a ürettiriliyor...";
        try
        {
            using var istemci =
                await UyapHttpIstemcisi.OlusturAsync(UyapOturumu.Ornek.CerezSaglayici, CancellationToken.None);
            var evrakServisi = new UyapTalepEvrakiServisi(istemci);
            // When no institution is needed, an empty name and id 0 are sent.
            var talep = UyapTalepEvrakiServisi.MaasHacziKur(
                kurum?.KurumAdi ?? "", kurum?.KurumId ?? 0,
                durum.Kod, durum.Ad, _parametreler?.MasrafHesapla(durum.Kod) ?? 0,
                _parametreler?.Talep?.PostaMasrafId ?? 0,
                DortteBirKutusu.IsChecked == true, TamamiKutusu.IsChecked == true,
                IkramiyeKutusu.IsChecked == true);
            var (dosyaBytes, adi) = await evrakServisi.EvrakIndirAsync(
                _tazeDosyaId ?? _sonuc.DosyaId, _sonuc.DosyaNo, _sonuc.KisiKurumId, [talep],
                CancellationToken.None);
            string anaDizin = Path.Combine(UrunKimligi.BelgeKlasoru, "Talepler",
                _sonuc.DosyaNo.Replace('/', '_') + "_" + DosyaAdiTemizle(_sonuc.Borclu));
            Directory.CreateDirectory(anaDizin);
            string varsayilanAd = _sonuc.DosyaNo.Replace('/', '_') + "_Maas_Haczi_Talebi.udf";
            // Path.GetFileName keeps only the last part of the name the server returns, so
            // directory parts in it do not move the file out of anaDizin.
            string dosyaAdi = adi is null ? varsayilanAd : Path.GetFileName(adi.Trim());
            foreach (char c in Path.GetInvalidFileNameChars()) dosyaAdi = dosyaAdi.Replace(c, '_');
            // If replacement leaves an empty name or a dot name, the default name is used.
            if (dosyaAdi is "" or "." or "..") dosyaAdi = varsayilanAd;
            string yol = Path.Combine(anaDizin, dosyaAdi);
            await File.WriteAllBytesAsync(yol, dosyaBytes, CancellationToken.None);
            DurumMetni.Text = "İndirildi: " + dosyaAdi;
            EvrakKlasoru.Ac(anaDizin, yol);
            ImzalamaPenceresi.Goster(this, yol);
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Talep evrakı alınamadı.";
            MessageBox.Show(this, "Talep evrakı alınamadı: " + ex.Message, "Hata", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
            SecimiDegerlendir();
        }
    }

    /// <summary>Dosya/klasör adında geçersiz karakterleri alt çizgiye çevirir.</summary>
    private static string DosyaAdiTemizle(string metin)
    {
        string temiz = (metin ?? "").Trim();
        foreach (char c in Path.GetInvalidFileNameChars()) temiz = temiz.Replace(c, '_');
        // Long names are cut to their first 60 characters, so a 75-character debtor name keeps
        // characters 0 to 59.
        return temiz.Length > 60 ? temiz[..60] : temiz;
    }

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
