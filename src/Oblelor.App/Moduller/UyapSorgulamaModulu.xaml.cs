/*
 * A WPF module that runs bulk debtor queries on the UYAP portal for a list of enforcement files
 * and manages the results. The file list comes from an Excel sheet into _dosyalar. A query run
 * sends that list and the ticked query types to UyapDosyaSorgulayici over the current portal
 * session. New results are merged into _sonSorguSonuclari, saved through SorguSonucuDeposu and
 * shown in SonucGrid. From there the user can export the results to Excel or open salary (SGK) or
 * vehicle (EGM) garnishment request windows for results that pass TalepUygunMu. The expected order
 * is: connect to the portal, import the list, run the query, then export or build requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Moduller;
using Oblelor.Core.Sorgular;
using Oblelor.Excel;
using Oblelor.Uyap;
using Microsoft.Win32;


namespace Oblelor.App.Moduller;

public partial class UyapSorgulamaModulu : UserControl, IModul
{
    public string Ad => "UYAP Sorgulama";
    public string Aciklama => "Toplu borçlu sorguları (MERNİS, SGK, EGM, TAKBİS, Banka)";
    public string Simge => "\uE721"; // Search
    public string Grup => "UYAP";
    public int Sira => 10;
    /// <summary>
    /// The licence feature key this module declares; the "icra" tools area below is gated
    /// separately through LisansYoneticisi.
    /// </summary>
    public string? LisansOzelligi => "uyap";

    /// <summary>Sonuçları aynı dosyayla eşleştirmek için daire + dosya no anahtarı.</summary>
    private static string Anahtar(string? icraDairesi, string dosyaNo)
        => (icraDairesi ?? "").Trim().ToUpperInvariant() + "|" + dosyaNo.Trim();

    /// <summary>
    /// The current import, replaced as a whole by each successful Excel read; it sets which files a
    /// query run covers and which earlier results that run overwrites.
    /// </summary>
    private IReadOnlyList<DosyaKaydi> _dosyalar = Array.Empty<DosyaKaydi>();
    /// <summary>
    /// The results shown in SonucGrid, kept in step with SorguSonucuDeposu: loaded from it here,
    /// saved to it after each run, cleared in it by TemizleButonu_Click.
    /// </summary>
    private IReadOnlyList<SorguSonucu> _sonSorguSonuclari = Array.Empty<SorguSonucu>();

    public UyapSorgulamaModulu()
    {
        InitializeComponent();
        DurumMetni.Text = "Üst şeritten 'UYAP'a Bağlan' ile portala giriş yapın, sonra dosya listesini içe aktarın.";
        // Restores results saved by an earlier session, so results survive until the user clears
        // them.
        _sonSorguSonuclari = SorguSonucuDeposu.Yukle();
        if (_sonSorguSonuclari.Count > 0)
        {
            SonucGrid.ItemsSource = _sonSorguSonuclari;
            DurumMetni.Text = $"Önceki sorgudan {_sonSorguSonuclari.Count} sonuç geri yüklendi.";
        }
        // Runs after the restore so the export and clear buttons match the restored count.
        SonucDugmeleriniGuncelle();
        // Without the "icra" licence the toggle and the tools panel are both hidden;
        // IcraAlaniButonu_Click checks the licence again on its own.
        if (!LisansYoneticisi.Acik("icra"))
        {
            IcraAlaniButonu.Visibility = Visibility.Collapsed;
            IcraAraclari.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The button stays disabled only while the session check runs; finally re-enables it before
    /// the hearing window opens, and that window opens only when the check returns true.
    /// </summary>
    private async void DurusmaButonu_Click(object sender, RoutedEventArgs e)
    {
        DurusmaButonu.IsEnabled = false;
        try
        {
            if (!await UyapOturumu.Ornek.OturumAcikMiAsync())
            {
                MessageBox.Show(Window.GetWindow(this),
                    "UYAP'a bağlı değilsiniz.\n\nDuruşma listesi portaldan çekiliyor; önce 'UYAP'a Bağlan' düğmesiyle e-imzanızla giriş yapın. Gösterge yeşile döndükten sonra tekrar deneyin.",
                    "UYAP'a bağlı değil", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        finally { DurusmaButonu.IsEnabled = true; }

        DurusmaPenceresi.Goster(Window.GetWindow(this));
    }
    /// <summary>
    /// Same guard as DurusmaButonu_Click, here before opening the institution report window.
    /// </summary>
    private async void KurumRaporuButonu_Click(object sender, RoutedEventArgs e)
    {
        KurumRaporuButonu.IsEnabled = false;
        try
        {
            if (!await UyapOturumu.Ornek.OturumAcikMiAsync())
            {
                MessageBox.Show(Window.GetWindow(this),
                    "UYAP'a bağlı değilsiniz.\n\nDuruşma listesi portaldan çekiliyor; önce 'UYAP'a Bağlan' düğmesiyle e-imzanızla giriş yapın. Gösterge yeşile döndükten sonra tekrar deneyin.",
                    "UYAP'a bağlı değil", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        finally { KurumRaporuButonu.IsEnabled = true; }

        KurumRaporuPenceresi.Goster(Window.GetWindow(this));
    }

    /// <summary>
    /// Asks for confirmation only when results exist; clearing also empties the store, so the
    /// constructor will not restore them; the imported file list is left untouched.
    /// </summary>
    private void TemizleButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_sonSorguSonuclari.Count > 0)
        {
            var cevap = MessageBox.Show(Window.GetWindow(this),
                $"{_sonSorguSonuclari.Count} sorgu sonucu silinecek. " +
                "Kaydetmediyseniz önce 'Excel'e Aktar' ile dışa aktarın.\n\nDevam edilsin mi?",
                "Sonuçları temizle", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (cevap != MessageBoxResult.Yes) return;
        }
        _sonSorguSonuclari = Array.Empty<SorguSonucu>();
        SonucGrid.ItemsSource = null;
        SorguSonucuDeposu.Temizle();
        IlerlemeCubugu.Value = 0;
        SonucDugmeleriniGuncelle();
        DurumMetni.Text = _dosyalar.Count > 0
            ? $"Sonuçlar temizlendi. {_dosyalar.Count} dosya listede duruyor."
            : "Sonuçlar temizlendi.";
    }

    /// <summary>
    /// Both buttons depend only on whether any result exists; the request button's state is
    /// recalculated at the same time.
    /// </summary>
    private void SonucDugmeleriniGuncelle()
    {
        var sonucVar = _sonSorguSonuclari.Count > 0;
        ExcelAktarButonu.IsEnabled = sonucVar;
        TemizleButonu.IsEnabled = sonucVar;
        TalepDugmesiniGuncelle();
    }

    /// <summary>Seçim değişince talep gerekçesi durum çubuğunda.</summary>
    private void SonucGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => TalepDugmesiniGuncelle();

    private void SonucGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SonucGrid.SelectedItem is SorguSonucu s)
            SorguSonucPenceresi.Goster(Window.GetWindow(this), s);
    }

    /// <summary>
    /// Enables the request button when the current or any selected row qualifies. If rows are
    /// selected but none qualifies, the status bar shows why the first selected row fails. For
    /// example, a selected TAKBIS row gives "Talep evrakı için: gayrimenkul haczi henüz eklenmedi
    /// ...".
    /// </summary>
    private void TalepDugmesiniGuncelle()
    {
        var secili = SonucGrid.SelectedItems.OfType<SorguSonucu>().ToList();
        TalepButonu.IsEnabled = SeciliAracliSonuc() != null;
        if (secili.Count == 0 || SeciliAracliSonuc() != null) return;
        DurumMetni.Text = "Talep evrakı için: " + Engel(secili[0]);
    }

    /// <summary>Seçili tek sonuçtan talep: SGK sonucundan maaş haczi, EGM sonucundan araç haczi.</summary>
    private void TalepButonu_Click(object sender, RoutedEventArgs e)
    {
        // Only SGK and EGM results can qualify, so any result that is not SGK is EGM. An EGM
        // result goes to the batch vehicle window as a one-element list.
        if (SeciliAracliSonuc() is not { } s) return;
        if (s.SorguTuru == SorguTuru.Sgk) MaasHacziPenceresi.Goster(Window.GetWindow(this), s);
        else TopluTalepPenceresi.Goster(Window.GetWindow(this), [s]);
    }

    /// <summary>Listedeki uygun EGM sonuçlarından toplu araç haczi talebi.</summary>
    private void TopluEgmButonu_Click(object sender, RoutedEventArgs e)
    {
        // Scans every row in the grid, not only the selected ones; the eligibility rule is the
        // same one the single-row button uses.
        var adaylar = SonucGrid.Items.OfType<SorguSonucu>()
            .Where(s => s.SorguTuru == SorguTuru.Egm && TalepUygunMu(s)).ToList();
        if (adaylar.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Araç haczi talebi kurulabilecek EGM sonucu yok.\n\n" +
                "Gerekli: sorgu başarılı, ham yanıtta şifreli plaka jetonu var, dosya ve borçlu kimliği elde.",
                "Uygun sonuç yok", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TopluTalepPenceresi.Goster(Window.GetWindow(this), adaylar);
    }

    private void MaasHacziTakipButonu_Click(object sender, RoutedEventArgs e)
        => MaasHacziTakipPenceresi.Goster(Window.GetWindow(this));

    private void BankaHacziTakipButonu_Click(object sender, RoutedEventArgs e)
        => BankaHacziTakipPenceresi.Goster(Window.GetWindow(this));

    // "İcra departmanlarına özel alan" kartı.
    private void IcraAlaniButonu_Click(object sender, RoutedEventArgs e)
    {
        if (!LisansYoneticisi.Acik("icra"))
        {
            MessageBox.Show(Window.GetWindow(this),
                "İcra departmanlarına özel alan geliştirme aşamasındadır; lisansınızın " +
                "bu alana yetkisi bulunmamaktadır. Tamamlandıkça güncellemelerle kademeli " +
                "olarak kullanıma açılacaktır.",
                "Geliştirme aşamasında", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Toggles the panel and swaps the button caption so the caption names the action the next
        // click will take.
        var acik = IcraAraclari.Visibility == Visibility.Visible;
        IcraAraclari.Visibility = acik ? Visibility.Collapsed : Visibility.Visible;
        IcraAlaniButonu.Content = acik ? "İcra departmanlarına özel alan (geliştirme aşamasında)" : "İcra araçlarını gizle";
    }

    /// <summary>Listedeki uygun SGK sonuçlarından toplu maaş haczi talebi.</summary>
    private void TopluSgkButonu_Click(object sender, RoutedEventArgs e)
    {
        // The SGK counterpart of TopluEgmButonu_Click; candidates need at least one workplace
        // where the debtor is still employed.
        var adaylar = SonucGrid.Items.OfType<SorguSonucu>()
            .Where(s => s.SorguTuru == SorguTuru.Sgk && TalepUygunMu(s)).ToList();
        if (adaylar.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Maaş haczi kurulabilecek SGK sonucu yok.\n\n" +
                "Gerekli: sorgu başarılı, borçlunun HÂLEN çalıştığı bir işyeri var, dosya ve borçlu kimliği elde.",
                "Uygun sonuç yok", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TopluMaasHacziPenceresi.Goster(Window.GetWindow(this), adaylar);
    }

    /// <summary>
    /// Returns a readable reason that follows the checks of TalepUygunMu in the same order: a
    /// failed query, an unsupported type, missing file or debtor ids, then the type-specific parse
    /// of the raw response. A qualifying result returns "uygun.".
    /// </summary>
    private static string Engel(SorguSonucu s)
    {
        if (!s.Basarili) return "sorgu başarısız.";
        // The empty block lets SGK and EGM go on to the later checks; every other type returns a
        // fixed reason at once.
        if (s.SorguTuru is SorguTuru.Sgk or SorguTuru.Egm) { /* talep destekli */ }
        else return s.SorguTuru switch
        {
            SorguTuru.Takbis => "gayrimenkul haczi henüz eklenmedi (TAKBİS yanıtında taşınmaz jetonu doğrulanmadı).",
            SorguTuru.Banka => "banka haczi talebi bu ekrandan üretilmez; icra araçlarındaki banka haczi akışını kullanın.",
            _ => $"{s.SorguTuru} sorgusundan haciz talebi üretilmez.",
        };

        if (string.IsNullOrWhiteSpace(s.DosyaId) || string.IsNullOrWhiteSpace(s.KisiKurumId))
            return "dosya/borçlu kimliği yok — sorguyu bu sürümle yeniden çalıştırın.";
        if (s.SorguTuru == SorguTuru.Sgk)
        {
            // Parses the stored raw SGK response into workplace registrations and separates three
            // cases: no registration at all, all registrations ended, or at least one current.
            var tesciller = SgkTescilCikarici.Cikar(s.HamVeri);
            if (tesciller.Count == 0) return "SGK yanıtında işyeri kaydı yok.";
            if (!tesciller.Any(t => t.HalenCalisiyor))
                return $"SGK'da {tesciller.Count} işyeri var ama hepsinden çıkış yapılmış — " +
                       "borçlu hâlen çalışmıyor, maaş haczi gönderilemez.";
            return "uygun.";
        }

        // EGM qualifies when at least one vehicle entry can be extracted; otherwise the message
        // tells apart a raw response with no plate field from no stored raw response.
        if (EgmAracCikarici.Cikar(s.HamVeri).Count > 0) return "uygun.";
        return !string.IsNullOrWhiteSpace(s.HamVeri)
            ? "ham yanıtta şifreli plaka alanı bulunamadı — satıra çift tıklayıp ham yanıtı inceleyin."
            : "sorgunun ham yanıtı saklanmamış.";
    }

    /// <summary>
    /// Prefers the grid's current (focused) row if it qualifies, then the first qualifying row
    /// among the selected ones; returns null when none qualifies.
    /// </summary>
    private SorguSonucu? SeciliAracliSonuc()
    {
        if (SonucGrid.CurrentItem is SorguSonucu s && TalepUygunMu(s)) return s;
        return SonucGrid.SelectedItems.OfType<SorguSonucu>().FirstOrDefault(TalepUygunMu);
    }

    /// <summary>Talep (maaş/araç haczi) yalnız sorgunun kendi yanıtından kurulur;
    /// sorgu başarılı, dosya ve borçlu kimliği elde olmalıdır.</summary>
    private static bool TalepUygunMu(SorguSonucu s)
    {
        // Base conditions shared by both request types: the query succeeded and both the file id
        // and the debtor id are present.
        if (!(s.Basarili && !string.IsNullOrWhiteSpace(s.DosyaId) && !string.IsNullOrWhiteSpace(s.KisiKurumId))) return false;
        return s.SorguTuru switch
        {
            SorguTuru.Sgk => SgkTescilCikarici.Cikar(s.HamVeri).Any(t => t.HalenCalisiyor),
            SorguTuru.Egm => EgmAracCikarici.Cikar(s.HamVeri).Count > 0,
            _ => false,
        };
    }

    /// <summary>
    /// Makes text usable as a file name: null becomes empty, each invalid file-name character
    /// becomes '_', and the result is cut to 60 characters. For example, on Windows "A/B" becomes
    /// "A_B".
    /// </summary>
    private static string Temizle(string? metin)
    {
        var sonuc = (metin ?? "").Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            sonuc = sonuc.Replace(c, '_');
        return sonuc.Length <= 60 ? sonuc : sonuc.Substring(0, 60);
    }

    /// <summary>
    /// With an existing file, explorer's "/select," argument opens the folder with that file
    /// highlighted; otherwise the folder itself opens.
    /// </summary>
    private static void KlasoruAc(string klasor, string? seciliDosya)
    {
        try
        {
            var arguman = seciliDosya != null && File.Exists(seciliDosya)
                ? "/select,\"" + seciliDosya + "\""
                : "\"" + klasor + "\"";
            Process.Start(new ProcessStartInfo("explorer.exe", arguman)
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.SystemDirectory,
            });
        }
        catch (Exception)
        {
            // If Explorer cannot be started, the folder path is copied to the clipboard instead; a
            // clipboard failure is ignored.
            try { Clipboard.SetText(klasor); }
            catch (Exception) { }
        }
    }

    private void DosyaIceAktarButonu_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Excel dosyası (*.xlsx)|*.xlsx", Title = "Dosya listesini seçin" };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // _dosyalar and the grid change only after a successful read; if reading throws, the
            // earlier list stays in place.
            _dosyalar = DosyaKaydiExcelOkuyucu.Oku(dialog.FileName);
            DosyaGrid.ItemsSource = _dosyalar;
            DurumMetni.Text = $"{_dosyalar.Count} dosya içe aktarıldı.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), $"Dosya okunamadı: {ex.Message}",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void SorguCalistirButonu_Click(object sender, RoutedEventArgs e)
    {
        // Guards run in this order: session started, files imported, at least one type ticked.
        // This one reads the synchronous OturumBaslatildi flag rather than the asynchronous check
        // the other buttons use.
        if (!UyapOturumu.Ornek.OturumBaslatildi)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Önce 'UYAP'a Bağlan' ile portala giriş yapın.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_dosyalar.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Önce bir dosya listesi içe aktarın.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Types are collected in a fixed order from the check boxes and passed as they are to the
        // batch query.
        var sorguTurleri = new List<SorguTuru>();
        if (MernisKutu.IsChecked == true) sorguTurleri.Add(SorguTuru.Mernis);
        if (SgkKutu.IsChecked == true) sorguTurleri.Add(SorguTuru.Sgk);
        if (EgmKutu.IsChecked == true) sorguTurleri.Add(SorguTuru.Egm);
        if (TakbisKutu.IsChecked == true) sorguTurleri.Add(SorguTuru.Takbis);
        if (BankaKutu.IsChecked == true) sorguTurleri.Add(SorguTuru.Banka);

        if (sorguTurleri.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "En az bir sorgu türü seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SorguCalistirButonu.IsEnabled = false;
        // The bar counts files, matching TamamlananDosyaSayisi in the progress reports.
        IlerlemeCubugu.Maximum = _dosyalar.Count;
        IlerlemeCubugu.Value = 0;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        try
        {
            try
            {
                var cerezSaglayici = UyapOturumu.Ornek.CerezSaglayici;
                // One HTTP client, built from the session's cookie provider, serves all four
                // services and is disposed when the run ends.
                using (var istemci = await UyapHttpIstemcisi.OlusturAsync(cerezSaglayici, CancellationToken.None))
                {
                    var dosyaArama = new UyapDosyaAramaServisi(istemci);
                    var borcluServisi = new UyapBorcluServisi(istemci);
                    var birimServisi = new UyapBirimServisi(istemci);
                    var sorgulayici = new UyapDosyaSorgulayici(istemci, dosyaArama, borcluServisi, birimServisi);
                    // A Progress<T> created on the UI thread posts its callbacks back to that
                    // thread, so the handler can update controls directly.
                    var ilerleme = new Progress<SorguIlerleme>(i =>
                    {
                        IlerlemeCubugu.Value = i.TamamlananDosyaSayisi;
                        DurumMetni.Text = $"{i.TamamlananDosyaSayisi}/{i.ToplamDosyaSayisi} — {i.GuncelDosyaNo} işleniyor...";
                    });
                    var yeniSonuclar = await sorgulayici.TopluSorguCalistirAsync(_dosyalar, sorguTurleri, ilerleme, CancellationToken.None);

                    // Aynı dosya + aynı tür için eski sonuç yenisiyle değişir; diğerleri korunur.
                    var sorgulananlar = _dosyalar.Select(d => Anahtar(d.IcraDairesi, d.DosyaNo)).ToHashSet();
                    // An old result is kept if its type was not queried in this run or its file
                    // was not in the list. For example, old MERNIS and SGK rows for file key
                    // "X|12", with only SGK run over a list holding X|12: MERNIS is kept, the old
                    // SGK row is dropped and the new one is appended.
                    var korunanlar = _sonSorguSonuclari
                        .Where(s => !sorguTurleri.Contains(s.SorguTuru) || !sorgulananlar.Contains(Anahtar(s.IcraDairesi, s.DosyaNo)))
                        .ToList();
                    _sonSorguSonuclari = korunanlar.Concat(yeniSonuclar).ToList();
                    SonucGrid.ItemsSource = _sonSorguSonuclari;
                    // Saved after every completed run, so a restart restores the merged set.
                    SorguSonucuDeposu.Kaydet(_sonSorguSonuclari);
                    SonucDugmeleriniGuncelle();

                    var hatali = yeniSonuclar.Count(s => !s.Basarili);
                    DurumMetni.Text = $"Tamamlandı: {yeniSonuclar.Count} yeni sonuç ({hatali} hatalı)" +
                        (korunanlar.Count > 0 ? $", {korunanlar.Count} önceki sonuç korundu" : "") +
                        ". 'Excel'e Aktar' ile kaydedebilirsiniz.";

                    // When every new result failed, the connection manager is told the session may
                    // have dropped; otherwise it only polls. The quota is refreshed in both cases.
                    if (yeniSonuclar.Count > 0 && hatali == yeniSonuclar.Count)
                        await UyapBaglantiYoneticisi.Ornek.SorunBildirAsync("Sorguların tamamı hata verdi; oturum düşmüş olabilir.");
                    else
                        await UyapBaglantiYoneticisi.Ornek.YoklaAsync();
                    await UyapBaglantiYoneticisi.Ornek.KotayiTazeleAsync();
                }
            }
            catch (Exception ex)
            {
                // Any exception in the run, the merge or the save ends here; the problem report is
                // not awaited so the error dialog appears at once.
                _ = UyapBaglantiYoneticisi.Ornek.SorunBildirAsync(ex.Message);
                MessageBox.Show(Window.GetWindow(this),
                    "Sorgu sırasında hata: " + ex.Message + "\n\nOturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapmayı deneyin.",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            // Runs on success and on failure; the bar is hidden but keeps its last value.
            SorguCalistirButonu.IsEnabled = true;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
        }
    }

    private void ExcelAktarButonu_Click(object sender, RoutedEventArgs e)
    {
        if (_sonSorguSonuclari.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Aktarılacak sonuç yok.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog { Filter = "Excel dosyası (*.xlsx)|*.xlsx", FileName = "sorgu_sonuclari.xlsx" };
        if (dialog.ShowDialog() != true) return;

        // The report is built before the try, and only IO and access errors are caught while
        // writing; any other exception propagates from the handler.
        var rapor = SorguRaporuKurucu.Kur(_sonSorguSonuclari);
        try
        {
            SorguSonucuExcelYazici.Yaz(rapor, dialog.FileName);
            DurumMetni.Text = $"Sonuçlar '{dialog.FileName}' konumuna yazıldı ({rapor.Satirlar.Count} satır" +
                (rapor.Tesciller.Count > 0 ? $", {rapor.Tesciller.Count} SGK tescili" : "") + ").";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this), "Excel yazılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
