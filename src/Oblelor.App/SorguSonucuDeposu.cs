using System.IO;
using System.Text.Json;
using Oblelor.Core;
using Oblelor.Core.Sorgular;

namespace Oblelor.App;

/// <summary>
/// Son sorgu sonuçlarını kalıcı olarak saklar.
///
/// Sonuçlar JSON olarak belge klasöründeki <c>Sonuclar\son_sorgu.json</c> dosyasına yazılır.
/// </summary>
public static class SorguSonucuDeposu
{
    /// <summary>
    /// The same options are used for both writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions Ayarlar = new() { WriteIndented = false };

    private static string Yol =>
        Path.Combine(UrunKimligi.BelgeKlasoru, "Sonuclar", "son_sorgu.json");

    /// <summary>Sonuçları yazar. Yazılamazsa sessizce geçer.</summary>
    public static void Kaydet(IReadOnlyList<SorguSonucu> sonuclar)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Yol)!);
            // The whole file is replaced, so only the most recently saved list is kept.
            File.WriteAllText(Yol, JsonSerializer.Serialize(sonuclar, Ayarlar));
        }
        catch (Exception) { /* yazılamazsa sonuç yalnızca kalıcı olmaz */ }
    }

    /// <summary>
    /// Son sorgu sonuçlarını okur. Dosya yoksa ya da okunamazsa boş liste döner.
    /// </summary>
    public static IReadOnlyList<SorguSonucu> Yukle()
    {
        try
        {
            if (!File.Exists(Yol)) return [];
            // A JSON null literal yields an empty list. Malformed JSON falls to the catch below
            // and also yields an empty list.
            return JsonSerializer.Deserialize<List<SorguSonucu>>(File.ReadAllText(Yol), Ayarlar) ?? [];
        }
        catch (Exception) { return []; }
    }

    /// <summary>Kayıtlı son sorgu sonuçlarını siler.</summary>
    public static void Temizle()
    {
        // A missing file is a no-op. Only IO and access errors are swallowed.
        try { if (File.Exists(Yol)) File.Delete(Yol); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
