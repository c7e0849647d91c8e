/*
 * Defines the saved form of a chat and stores each chat as an indented JSON file named after its
 * Id, in a sohbetler folder under UrunKimligi.VeriKlasoru. Listele reads the files back, newest
 * first. Kaydet stamps the update time, fills a missing title from the first question and writes
 * through a temporary file. EskileriTemizle uses Listele and Sil to remove chats older than a
 * retention period. Kaydet never writes a chat without messages, and Listele skips such chats.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblelor.Core.Danisma;

/// <summary>Sohbetteki tek bir mesaj: kullanıcının sorusu ya da verilen yanıt.</summary>
public sealed class SohbetMesajKaydi
{
    /// <summary>
    /// Derived from Rol and not serialized. Any role other than exactly "kullanici" counts as a
    /// reply.
    /// </summary>
    [JsonIgnore]
    public bool KullaniciMi => Rol == "kullanici";
    public string Rol { get; set; } = "kullanici";
    public string Metin { get; set; } = "";
    /// <summary>Yanıt için bakılan kaynaklar, satır satır.</summary>
    public string Kaynaklar { get; set; } = "";
    /// <summary>
    /// Defaults to the construction time. A value present in the JSON replaces it on load.
    /// </summary>
    public DateTime Zaman { get; set; } = DateTime.Now;
}

/// <summary>Bir konuyu sürdürmek için kapatılıp yeniden açılabilen, tek dosyada tutulan sohbet kaydı.</summary>
public sealed class SohbetKaydi
{
    public static string BaslikUret(string ilkSoru)
    {
        // Collapses runs of spaces, tabs and line breaks into single spaces, then caps the title
        // at 60 characters. A longer text keeps its first 57 characters, with trailing spaces
        // trimmed, followed by "…".
        var tek = string.Join(' ', ilkSoru.Split(new[] { '\r', '\n', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        return tek.Length <= 60 ? tek : tek[..57].TrimEnd() + "…";
    }
    /// <summary>
    /// Takes the first 12 of the 32 hex digits of a new GUID. This value also serves as the file
    /// name.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Baslik { get; set; } = "";
    public DateTime Olusturma { get; set; } = DateTime.Now;
    public DateTime SonGuncelleme { get; set; } = DateTime.Now;
    /// <summary>Konuşmaya dahil belgelerin başlıkları — raporda listelenir.</summary>
    public List<string> Belgeler { get; set; } = new();
    public List<SohbetMesajKaydi> Mesajlar { get; set; } = new();

    [JsonIgnore]
    public bool BosMu => Mesajlar.Count == 0;

    [JsonIgnore]
    public string AltSatir =>
        SonGuncelleme.ToString("dd.MM.yyyy HH:mm") + " · " + Mesajlar.Count(m => m.KullaniciMi) + " soru";

    /// <summary>
    /// Builds a plain-text export with SORU/YANIT labels. Sources and message times are left out.
    /// </summary>
    public string DuzMetin()
    {
        var s = new StringBuilder();
        s.AppendLine($"DANIŞMA SOHBETİ: {Baslik} ({Olusturma:dd.MM.yyyy})");
        foreach (var m in Mesajlar)
        {
            s.AppendLine();
            s.AppendLine(m.KullaniciMi ? "SORU:" : "YANIT:");
            s.AppendLine(m.Metin.Trim());
        }
        return s.ToString();
    }
}

public static class SohbetDeposu
{
    private static readonly JsonSerializerOptions Secenekler = new() { WriteIndented = true };

    public static string Klasor => Path.Combine(UrunKimligi.VeriKlasoru, "sohbetler");

    private static string Yol(string id) => Path.Combine(Klasor, id + ".json");

    public static IReadOnlyList<SohbetKaydi> Listele()
    {
        if (!Directory.Exists(Klasor))
            return Array.Empty<SohbetKaydi>();
        var kayitlar = new List<SohbetKaydi>();
        foreach (var dosya in Directory.EnumerateFiles(Klasor, "*.json"))
        {
            // A file that fails to read or parse is skipped, so one bad file does not hide the
            // others. A JSON null and a chat with no messages are also dropped.
            try
            {
                var k = JsonSerializer.Deserialize<SohbetKaydi>(File.ReadAllText(dosya));
                if (k is not null && !k.BosMu)
                    kayitlar.Add(k);
            }
            catch (Exception)
            {
                // Bozuk bir dosya listeyi engellemesin; o sohbet açılmaz ama diğerleri görünür.
            }
        }
        return kayitlar.OrderByDescending(k => k.SonGuncelleme).ToList();
    }

    public static void Kaydet(SohbetKaydi kayit)
    {
        // An empty chat is not written, so opening and closing a chat without asking anything
        // leaves no file.
        if (kayit.BosMu)
            return;
        Directory.CreateDirectory(Klasor);
        // Every save moves SonGuncelleme to now, and this value drives both the list order and the
        // retention check.
        kayit.SonGuncelleme = DateTime.Now;
        if (kayit.Baslik.Length == 0)
            kayit.Baslik = BaslikUret(kayit);
        // Yarım yazılmış bir dosya bozuk (yarım JSON) kayda yol açmasın diye önce geçici dosyaya yaz,
        // sonra hedefin yerine taşı.
        var hedef = Yol(kayit.Id);
        var gecici = hedef + ".tmp";
        File.WriteAllText(gecici, JsonSerializer.Serialize(kayit, Secenekler));
        // The move replaces the previous file only after the full JSON has been written to the
        // temporary file.
        File.Move(gecici, hedef, overwrite: true);
    }

    /// <summary>Saklama süresi seçilmişse, süresi geçmiş sohbetleri siler ve silinen sayısını döndürür.</summary>
    public static int EskileriTemizle(int saklamaGunu)
    {
        // Zero or negative days keeps everything. For example, 30 deletes chats whose last update
        // is more than 30 days before now.
        if (saklamaGunu <= 0 || !Directory.Exists(Klasor))
            return 0;
        var esik = DateTime.Now.AddDays(-saklamaGunu);
        var silinen = 0;
        // This goes through Listele, so unreadable or empty files are neither counted nor deleted.
        foreach (var k in Listele().Where(k => k.SonGuncelleme < esik))
        {
            Sil(k.Id);
            silinen++;
        }
        return silinen;
    }

    public static void Sil(string id)
    {
        var yol = Yol(id);
        if (File.Exists(yol))
            File.Delete(yol);
    }

    private static string BaslikUret(SohbetKaydi k)
    {
        // Falls back to "Sohbet" when there is no user message.
        var ilk = k.Mesajlar.FirstOrDefault(m => m.KullaniciMi)?.Metin ?? "Sohbet";
        return SohbetKaydi.BaslikUret(ilk);
    }
}
