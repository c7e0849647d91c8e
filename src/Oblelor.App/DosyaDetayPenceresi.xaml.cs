/*
 * Opens a non-modal window for one file and loads its details in the background. First it checks
 * whether the query is paid and asks for confirmation. Then it fills the safahat grid, the
 * tahsilat and reddiyat grids, and finally the request-type grid. A single HTTP client, built from
 * the shared session cookies, serves both services and is disposed when loading ends. An error in
 * the main sequence stops the load and shows a message. An error in a single request group is
 * ignored, so the other groups are still listed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Oblelor.Core.Dosyalar;
using Oblelor.Uyap;
using System.Windows;
using System.Windows.Controls;

namespace Oblelor.App;

/// <summary>
/// Dosya Detay merkezi: safahat, tahsilat, karşıdan tahsilat (reddiyat) ve
/// gönderilebilir talep türleri.
/// Bazı sorgular ücretli olabildiği için açılışta onay istenir.
/// </summary>
public partial class DosyaDetayPenceresi : Window
{
  private readonly string _dosyaId;
  private readonly string _dosyaTurKod;

  /// <param name="dosyaId">UYAP dosya kimliği</param>
  /// <param name="dosyaTurKod">UYAP dosya türü kodu</param>
  public DosyaDetayPenceresi(string dosyaId, string dosyaTurKod, string baslik, string altBaslik)
  {
    InitializeComponent();
    _dosyaId = dosyaId;
    _dosyaTurKod = dosyaTurKod;
    BaslikMetni.Text = baslik;
    AltBaslikMetni.Text = altBaslik;
    DurumMetni.Text = "Hazırlanıyor...";
  }

  /// <summary>Pencereyi açar ve bekletmeden yüklemeyi başlatır.</summary>
  public static void Goster(Window sahip, string dosyaId, string dosyaTurKod,
    string baslik, string altBaslik)
  {
    // A blank or whitespace-only id stops here, before any window is created.
    if (dosyaId.Trim().Length == 0)
    {
      MessageBox.Show(sahip, "Bu kayıtta dosya kimliği yok; detay açılamıyor.",
        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }
    var pencere = new DosyaDetayPenceresi(dosyaId, dosyaTurKod, baslik, altBaslik)
    {
      Owner = sahip
    };
    pencere.Show();
    // Loading starts only after Show, so the window appears first. The task is not awaited, and
    // YukleAsync handles its own exceptions.
    _ = pencere.YukleAsync();
  }

  private async Task YukleAsync()
  {
    IlerlemeCubugu.Visibility = Visibility.Visible;
    try
    {
      var cerezler = UyapOturumu.Ornek.CerezSaglayici;
      // The client is disposed whenever YukleAsync leaves, including the early return after a
      // declined confirmation and the error path.
      using var istemci = await UyapHttpIstemcisi.OlusturAsync(cerezler);
      var servis = new UyapDosyaDetayServisi(istemci);
      DurumMetni.Text = "Sorgu ücreti kontrol ediliyor...";
      var ucretliSayi = await servis.UcretliMiAsync(_dosyaId);
      // If the user declines, none of the grids are filled.
      if (!await OnayAlAsync(ucretliSayi))
      {
        DurumMetni.Text = "Sorgu yapılmadı.";
        return;
      }
      DurumMetni.Text = "Safahat alınıyor...";
      var safahat = await servis.SafahatGetirAsync(_dosyaId);
      SafahatGrid.ItemsSource = safahat;

      DurumMetni.Text = "Tahsilat dökümü alınıyor...";
      // One call returns both lists. It also needs the file type code.
      var (tahsilat, reddiyat) = await servis.TahsilatGetirAsync(_dosyaId, _dosyaTurKod);
      TahsilatGrid.ItemsSource = tahsilat;
      ReddiyatGrid.ItemsSource = reddiyat;

      DurumMetni.Text = "Gönderilebilir talepler alınıyor...";
      var talepServisi = new UyapTalepServisi(istemci);
      var talepler = await TalepleriGetirAsync(talepServisi);
      TalepGrid.ItemsSource = talepler;
      // The empty notice also appears when every group failed, because failed groups add no rows.
      TalepBosDurumu.Visibility = talepler.Count == 0
        ? Visibility.Visible : Visibility.Collapsed;

      DurumMetni.Text = $"{safahat.Count} safahat · {tahsilat.Count} tahsilat · " +
        $"{reddiyat.Count} reddiyat · {talepler.Count} talep türü.";
    }
    catch (Exception ex)
    {
      // Grids filled before the failing step keep their data; the later ones stay empty.
      DurumMetni.Text = "Dosya detayı alınamadı.";
      MessageBox.Show(this, "Dosya detayı alınamadı: " + ex.Message +
        "\n\nOturum düşmüş olabilir; 'UYAP'a Bağlan' ile yeniden giriş yapmayı deneyin.",
        "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
    }
    finally
    {
      IlerlemeCubugu.Visibility = Visibility.Collapsed;
    }
  }

  private async Task<List<TalepSatiri>> TalepleriGetirAsync(UyapTalepServisi servis)
  {
    var satirlar = new List<TalepSatiri>();
    var gruplar = new[]
    {
      (TalepGrubu.Haciz, "Haciz"),
      (TalepGrubu.Tebligat, "Tebligat"),
      (TalepGrubu.Genel, "Genel")
    };
    // Groups are queried one after another in this fixed order, so rows appear grouped as Haciz,
    // Tebligat, Genel.
    foreach (var (grup, ad) in gruplar)
    {
      try
      {
        var turler = await servis.TalepTurleriGetirAsync(_dosyaId, grup);
        foreach (var tur in turler)
        {
          satirlar.Add(new TalepSatiri(ad, tur));
        }
      }
      catch (Exception)
      {
        // Bir grup açılamazsa diğerleri yine de gösterilsin.
      }
    }
    return satirlar;
  }

  /// <summary>
  /// Ücretli sorgu sayısı bilinmiyorsa (null) ya da sıfırdan büyük değilse sormadan geçer;
  /// aksi halde evet/hayır onayı.
  /// </summary>
  private async Task<bool> OnayAlAsync(int? ucretAlinacakDosyaSayisi)
  {
    if (ucretAlinacakDosyaSayisi is not > 0)
    {
      return true;
    }
    // For example, a count of 3 puts "(3 dosya için ücret alınacak)" in the prompt.
    var cevap = MessageBox.Show(this,
      $"Bu sorgu ÜCRETE TABİ ({ucretAlinacakDosyaSayisi} dosya için ücret alınacak).\n\n" +
      "Devam edilsin mi?",
      "Ücretli sorgu", MessageBoxButton.YesNo, MessageBoxImage.Warning);
    // MessageBox.Show blocks until the user answers, so this method actually completes
    // synchronously.
    return await Task.FromResult(cevap == MessageBoxResult.Yes);
  }

  /// <summary>Talep türü grid'indeki bir satır.</summary>
  public sealed record TalepSatiri(string Grup, TalepTipi Tip)
  {
    /// <summary>
    /// A null or zero Masraf shows nothing. Otherwise the amount is formatted with two decimals in
    /// the current culture, for example 12.5 as ₺12.50.
    /// </summary>
    public string MasrafMetni =>
      Tip.Masraf is > 0 ? $"₺{Tip.Masraf:N2}" : "";
  }

  private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
