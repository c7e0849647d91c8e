/*
 * Lists four storage categories in a grid, fills their file counts, sizes and oldest dates from
 * `EvrakDeposu.Olc`, and lets the user pick categories plus an optional age limit to delete. A
 * cleanup first shows a confirmation that defaults to No, then calls `EvrakDeposu.Temizle`,
 * re-measures and shows the result. Every row's `Secili` change recomputes the summary line and
 * the cleanup button's state. A separate automatic-cleanup day count is loaded from and saved to
 * `TemizlemeAyarlari`. The `_yukleniyor` flag keeps event handlers quiet until the constructor has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Oblelor.Core.Depo;

namespace Oblelor.App
{
    /// <summary>
    /// Evrak deposu: diskteki belge kopyaları — kategoriye göre ne kadar yer kapladığı ve
    /// yöneticinin <b>seçerek silebildiği</b> temizlik. İstenmeyen silinmez: ne silineceği önce sayılır,
    /// kullanıcı onaylar.
    /// </summary>
    public partial class EvrakDepoPenceresi : Window
    {
        /// <summary>
        /// One grid row per category. Only `Secili` raises a change on its own setter; the measured
        /// values are set silently and then pushed to the view together through `Yenile`.
        /// </summary>
        public sealed class Satir : INotifyPropertyChanged
        {
            public required DepoKategorisi Kategori { get; init; }
            public required string Ad { get; init; }
            public required string Aciklama { get; init; }

            public int DosyaSayisi { get; set; }
            public long Bayt { get; set; }
            public DateTime? EnEski { get; set; }

            /// <summary>
            /// Sizes under 1 MiB show as whole KB, larger ones as MB with one decimal. For example,
            /// 524288 bytes gives "512 KB" and 3145728 bytes gives "3.0 MB".
            /// </summary>
            public string BoyutMetni => Bayt < 1_048_576
                ? $"{Bayt / 1024.0:N0} KB" : $"{Bayt / 1_048_576.0:N1} MB";

            public string EnEskiMetni => EnEski?.ToString("dd.MM.yyyy") ?? "";

            private bool _secili;

            /// <summary>Seçim değişimi, temizlenecek miktarın özetini yeniden hesaplatır.</summary>
            public bool Secili
            {
                get => _secili;
                // Raises the event on every set, even when the value is unchanged, and each raise
                // re-runs the window's `DurumuGuncelle` through the subscription made in the
                // constructor.
                set { _secili = value; PropertyChanged?.Invoke(this, new(nameof(Secili))); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>Ölçüm sonucu gelince satırı tazeler.</summary>
            public void Yenile()
            {
                // `Bayt` is not announced itself because the grid shows the derived `BoyutMetni`,
                // so notifying that name is what refreshes the size column.
                foreach (var a in new[] { nameof(DosyaSayisi), nameof(BoyutMetni), nameof(EnEskiMetni) })
                    PropertyChanged?.Invoke(this, new(a));
            }
        }

        private readonly List<Satir> _satirlar;
        /// <summary>
        /// Stays true until the constructor's end. Setting `OtomatikKutusu.IsChecked` during
        /// loading can fire its change handler, and this flag makes that handler return without
        /// saving the settings back.
        /// </summary>
        private bool _yukleniyor = true;
        private TemizlemeAyarlari _ayarlar;

        public EvrakDepoPenceresi()
        {
            InitializeComponent();
            KokMetni.Text = EvrakDeposu.VarsayilanKok;
            // The `Secili = true` initializers run before any handler is attached, so they raise
            // nothing. The first two categories start selected.
            _satirlar = new()
            {
                new() { Kategori = DepoKategorisi.AnalizKlasorleri, Ad = "Dosya analizi evrakları", Secili = true,
                        Aciklama = "Dosya Analizi için indirilen dosya klasörleri; analiz yeniden yapılırsa tekrar iner." },
                new() { Kategori = DepoKategorisi.TaramaBelgeleri, Ad = "Tarama belgeleri", Secili = true,
                        Aciklama = "Maaş ve banka haczi taramalarında indirilen işveren/banka yanıtları, mazbatalar." },
                new() { Kategori = DepoKategorisi.HariciKopyalar, Ad = "Harici kopyalar",
                        Aciklama = "Dilekçe/danışma için diskinizden okutulan belgelerin kopyaları; asılları yerinde durur." },
                new() { Kategori = DepoKategorisi.TeshisKayitlari, Ad = "Teşhis kayıtları",
                        Aciklama = "Ham evrak listeleri ve ölçüm kayıtları (_liste\\*.json, *.tsv). Küçük; hata izleme için saklanması önerilir." }
            };
            KategoriGrid.ItemsSource = _satirlar;
            foreach (var s in _satirlar)
                s.PropertyChanged += (_, _) => DurumuGuncelle();

            _ayarlar = TemizlemeAyarlari.Yukle();
            OtomatikKutusu.IsChecked = _ayarlar.OtomatikGun > 0;
            // When automatic cleanup is off (0 or less), the box still offers 30 as a starting
            // value.
            OtomatikGunKutusu.Text = (_ayarlar.OtomatikGun > 0 ? _ayarlar.OtomatikGun : 30).ToString();
            OtomatikAciklamayiYaz();

            _yukleniyor = false;
            Olc();
        }

        public static void Goster(Window sahip) => new EvrakDepoPenceresi { Owner = sahip }.ShowDialog();

        /// <summary>Disk taranır — büyük klasörlerde birkaç saniye sürebilir.</summary>
        private void Olc()
        {
            foreach (var olcum in EvrakDeposu.Olc())
            {
                // `First` throws if a measurement reports a category that has no row here.
                var s = _satirlar.First(k => k.Kategori == olcum.Kategori);
                s.DosyaSayisi = olcum.DosyaSayisi;
                s.Bayt = olcum.Bayt;
                s.EnEski = olcum.EnEski;
                s.Yenile();
            }
            DurumuGuncelle();
        }

        private void DurumuGuncelle()
        {
            var secili = _satirlar.Where(s => s.Secili).ToList();
            // Byte totals are converted to MiB for display, over all rows and over the selected
            // rows.
            double toplam = _satirlar.Sum(s => s.Bayt) / 1_048_576.0;
            double secim = secili.Sum(s => s.Bayt) / 1_048_576.0;
            var enAz = YasSiniri();

            DurumMetni.Text = $"Toplam {_satirlar.Sum(s => s.DosyaSayisi)} dosya, {toplam:N1} MB. "
                + (secili.Count > 0
                    ? $"Seçili: {secili.Sum(s => s.DosyaSayisi)} dosya, {secim:N1} MB"
                      + (enAz is { } g ? $" (yalnızca {g} günden eskiler silinir)" : "") + "."
                    : "Silinecek içerik seçilmedi.");
            // Stays disabled when the selected categories held zero files at the last measurement,
            // even if something is selected.
            TemizleButonu.IsEnabled = secili.Count > 0 && secili.Sum(s => s.DosyaSayisi) > 0;
        }

        /// <summary>Yaş sınırı işaretliyse ve sayı geçerliyse gün sayısı, değilse null (sınır yok).</summary>
        private int? YasSiniri() => YasKutusu.IsChecked == true
            && int.TryParse(YasGunKutusu.Text, out var g) && g > 0 ? g : null;

        private void Secim_Changed(object sender, RoutedEventArgs e)
        {
            if (!_yukleniyor) DurumuGuncelle();
        }

        private void OlcButonu_Click(object sender, RoutedEventArgs e) => Olc();

        private void TemizleButonu_Click(object sender, RoutedEventArgs e)
        {
            var secenekler = new TemizlemeSecenekleri
            {
                AnalizKlasorleri = Secili(DepoKategorisi.AnalizKlasorleri),
                TaramaBelgeleri = Secili(DepoKategorisi.TaramaBelgeleri),
                HariciKopyalar = Secili(DepoKategorisi.HariciKopyalar),
                TeshisKayitlari = Secili(DepoKategorisi.TeshisKayitlari),
                EnAzGun = YasSiniri()
            };
            var ne = string.Join(", ", _satirlar.Where(s => s.Secili).Select(s => s.Ad));
            var teshisNotu = secenekler.TeshisKayitlari
                ? "\n\nDİKKAT: Teşhis kayıtları da silinecek; tarama hatalarının izi kaybolur." : "";
            // `MessageBoxResult.No` is the default button, so pressing Enter does not confirm the
            // deletion.
            var onay = MessageBox.Show(this,
                $"Şu içerikler silinecek: {ne}.\n"
                + (secenekler.EnAzGun is { } gun ? $"Yalnızca {gun} günden eski dosyalar." : "Yaş sınırı yok — tümü.")
                + teshisNotu + "\n\nBu işlem geri alınamaz. Devam edilsin mi?",
                "Evrak deposu", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (onay != MessageBoxResult.Yes) return;

            var sonuc = EvrakDeposu.Temizle(secenekler);
            // Re-measuring refreshes the rows and the summary. The following assignment then
            // replaces the summary text with the deletion result.
            Olc();
            DurumMetni.Text = $"{sonuc.SilinenDosya} dosya silindi ({sonuc.MB:N1} MB), "
                + $"{sonuc.SilinenKlasor} boş klasör kaldırıldı."
                + (sonuc.Hatalar.Count > 0 ? $" {sonuc.Hatalar.Count} dosya silinemedi." : "");
            if (sonuc.Hatalar.Count > 0)
                MessageBox.Show(this, "Silinemeyenler (açık ya da kilitli olabilir):\n\n"
                    + string.Join("\n", sonuc.Hatalar.Take(15)),
                    "Evrak deposu", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads the row's checkbox state. `First` assumes every category has exactly one row.
        /// </summary>
        private bool Secili(DepoKategorisi k) => _satirlar.First(s => s.Kategori == k).Secili;

        // ── Otomatik temizlik ──

        private void OtomatikKutusu_Changed(object sender, RoutedEventArgs e) => OtomatikAyariKaydet();

        private void OtomatikGunKutusu_LostFocus(object sender, RoutedEventArgs e) => OtomatikAyariKaydet();

        private void OtomatikAyariKaydet()
        {
            if (_yukleniyor) return;
            // An invalid or non-positive entry falls back to 30, and that value is written back
            // into the box.
            var gun = int.TryParse(OtomatikGunKutusu.Text, out var g) && g > 0 ? g : 30;
            OtomatikGunKutusu.Text = gun.ToString();
            // A cleared checkbox is stored as 0, which `OtomatikAciklamayiYaz` reads as off. The
            // `with` expression keeps the other settings fields, such as `SonCalisma`.
            _ayarlar = _ayarlar with { OtomatikGun = OtomatikKutusu.IsChecked == true ? gun : 0 };
            try
            {
                // A failed save only shows a warning. The in-memory settings already hold the new
                // value, so the description below still reflects it.
                _ayarlar.Kaydet();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ayar kaydedilemedi: " + ex.Message,
                    "Evrak deposu", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            OtomatikAciklamayiYaz();
        }

        private void OtomatikAciklamayiYaz()
        {
            OtomatikAciklama.Text = _ayarlar.OtomatikGun <= 0
                ? "Kapalı: program kendiliğinden hiçbir belgeyi silmez; temizlik yalnızca bu ekrandan yapılır."
                : $"Açık: her açılışta {_ayarlar.OtomatikGun} günden eski analiz ve tarama belgeleri silinir; " +
                  "teşhis kayıtları ve harici kopyalar kalır." +
                  (_ayarlar.SonCalisma is { } son ? $" Son çalışma: {son:dd.MM.yyyy HH:mm}." : "");
        }

        private void KlasoruAcButonu_Click(object sender, RoutedEventArgs e)
        {
            var kok = EvrakDeposu.VarsayilanKok;
            // Does nothing when the storage root does not exist yet.
            if (!Directory.Exists(kok)) return;
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{kok}\"") { UseShellExecute = true });
        }

        private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
    }
}
