/*
 * Shows a modal list of files in which any entry except the one whose Sira is 0 can be removed,
 * with the actual removal done by a callback supplied by the caller. The window keeps the caller's
 * list by reference, so removals and renumbering also change that list. After each successful
 * removal, the remaining rows are renumbered by their position and the list is bound again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Oblelor.App;

/// <summary>
/// Ana dosyadaki ilişkili dosyaları çıkarma listesi: seçilen dosyayı UYAP'tan çıkarır.
/// Ana dosya (0) listelenir ama çıkarılamaz.
/// </summary>
public partial class DosyaCikarPenceresi : Window
{
  private readonly Func<int, bool> _cikar;
  private readonly List<Oge> _ogeler;

  private DosyaCikarPenceresi(List<Oge> ogeler, Func<int, bool> cikar)
  {
    InitializeComponent();
    _ogeler = ogeler;
    _cikar = cikar;
    Yenile();
  }

  public static void Goster(Window sahip, List<Oge> ogeler, Func<int, bool> cikar)
  {
    var pencere = new DosyaCikarPenceresi(ogeler, cikar) { Owner = sahip };
    pencere.ShowDialog();
  }

  private void Yenile()
  {
    // Clearing ItemsSource first makes the list rebind. The ToList copy keeps the control off the
    // live list, and resetting the button matches the cleared selection.
    DosyaListesi.ItemsSource = null;
    DosyaListesi.ItemsSource = _ogeler.ToList();
    CikarButonu.IsEnabled = false;
  }

  private void DosyaListesi_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // Only a selected row with Sira above 0 can be removed, so the main file can never be sent to
    // the callback.
    CikarButonu.IsEnabled = DosyaListesi.SelectedItem is Oge oge && oge.Sira > 0;
  }

  private void CikarButonu_Click(object sender, RoutedEventArgs e)
  {
    if (DosyaListesi.SelectedItem is not Oge oge || oge.Sira == 0)
    {
      return;
    }
    // The callback gets the row's current, renumbered Sira. A false result leaves the list and
    // numbering unchanged.
    if (!_cikar(oge.Sira))
    {
      DurumMetni.Text = "Dosya çıkarılamadı.";
      return;
    }
    _ogeler.Remove(oge);
    // Listedeki Gosterim "İlişkili {Sira}" der: sıraları listedeki yere göre
    // yeniden numarala ki gösterim ekrandaki gerçekle örtüşsün.
    for (int i = 0; i < _ogeler.Count; i++)
    {
      // Example: removing Sira 1 from rows 0, 1, 2 leaves 0, 2, which this loop turns into 0, 1.
      _ogeler[i] = _ogeler[i] with { Sira = i };
    }
    DurumMetni.Text = "Çıkarıldı: " + oge.Tanim;
    Yenile();
  }

  private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();

  /// <summary>Listedeki bir satır.</summary>
  public sealed record Oge(int Sira, string Tanim, int EvrakSayisi)
  {
    public string Gosterim =>
      $"{(Sira == 0 ? "Ana dosya — " : $"İlişkili {Sira} — ")}{Tanim} ({EvrakSayisi} evrak)";
  }
}
