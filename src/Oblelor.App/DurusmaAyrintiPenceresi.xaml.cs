/*
 * Builds label and value rows from a hearing: the fixed fields first, then its raw fields in their
 * own order. Rows with empty values are dropped before they are bound to the grid. The file button
 * is enabled only when the hearing carries a file id, and it opens that file's detail window.
 * Goster opens the window non-modally with the caller as owner.
 */
using Oblelor.Core.Dosyalar;

namespace Oblelor.App;

/// <summary>Bir duruşmanın bütün alanları; buradan duruşmanın dosyası Dosya Detay penceresinde açılır.</summary>
public partial class DurusmaAyrintiPenceresi : Window
{
    private readonly Durusma _durusma;

    private DurusmaAyrintiPenceresi(Durusma durusma)
    {
        InitializeComponent();
        _durusma = durusma;
        BaslikMetni.Text = $"{durusma.TarihSaatMetni} — {durusma.Birim} {durusma.DosyaNo}";
        var alanlar = new List<KeyValuePair<string, string>>
        {
            new("Tarih / saat", durusma.TarihSaatMetni),
            new("Birim", durusma.Birim),
            new("Dosya no", durusma.DosyaNo),
            new("Dosya türü", durusma.DosyaTuru),
            new("İşlem", durusma.Islem),
            new("Sonuç", durusma.Sonuc),
            new("Taraflar", string.Join("\n", durusma.TarafListesi)),
            new("İzinli hâkim", durusma.IzinliHakim),
        };
        // Appended to a list, not a dictionary, so a raw key equal to a fixed label gives a second
        // row with that label.
        alanlar.AddRange(durusma.HamAlanlar.Select(a => new KeyValuePair<string, string>(a.Key, a.Value)));
        // Empty values are removed, so a hearing with no result shows no Sonuç row.
        AlanGrid.ItemsSource = alanlar.Where(a => a.Value.Length > 0).ToList();
        DosyaButonu.IsEnabled = durusma.DosyaId.Length > 0;
    }

    /// <summary>
    /// Show rather than ShowDialog: the caller continues, and several detail windows can be open at
    /// once.
    /// </summary>
    public static void Goster(Window sahip, Durusma durusma) =>
        new DurusmaAyrintiPenceresi(durusma) { Owner = sahip }.Show();

    private void DosyaButonu_Click(object sender, RoutedEventArgs e) =>
        DosyaDetayPenceresi.Goster(this, _durusma.DosyaId, _durusma.DosyaTurKod,
            $"{_durusma.Birim} {_durusma.DosyaNo}".Trim(), _durusma.DosyaTuru);

    private void KapatButonu_Click(object sender, RoutedEventArgs e) => Close();
}
