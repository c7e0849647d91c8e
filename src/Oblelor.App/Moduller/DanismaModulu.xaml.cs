/*
 * Keeps the current conversation in memory and updates a context label whenever the shared search
 * environment changes its file or its reviewed documents. Asking a question first checks the AI
 * provider. It then converts the saved messages into chat history and builds an engine whose tools
 * use the search service. The question is sent with the file context text; on success both turns
 * are appended, the reviewed document labels are merged in, and the conversation is saved and
 * shown again. New and Open replace the conversation. The report is written as HTML or as a
 * document, depending on the chosen extension.
 */
using System.Text;
using Oblelor.Belge.Yazicilar;
using Oblelor.Core.Danisma;
using Oblelor.Core.Moduller;
using Oblelor.Yapayzeka;

namespace Oblelor.App.Moduller;

/// <summary>
/// Hukuki Danışma: soru, incelenen dosyanın bağlamıyla <see cref="DanismaMotoru"/>'na sorulur; asistan
/// gerekirse içtihat/mevzuat/web araçlarıyla araştırır. Sohbet kaydedilir, sonradan açılır ve rapor olarak yazılır.
/// </summary>
public partial class DanismaModulu : UserControl, IModul
{
    public string Ad => "Hukuki Danışma";
    public string Aciklama => "Yapay zekâya hukuki soru; içtihat ve mevzuatla desteklenen yanıt";
    public string Simge => "\uE8BD";
    public string Grup => "Yaz";
    public int Sira => 45;
    public string? LisansOzelligi => "yaz";

    /// <summary>
    /// Replaced whole by New or Open; saved to SohbetDeposu after each answered question.
    /// </summary>
    private SohbetKaydi _sohbet = new();

    public DanismaModulu()
    {
        InitializeComponent();
        // Invoke moves these updates onto the UI thread, whichever thread raises the events.
        AramaOrtami.Ornek.DosyaBaglamiDegisti += (_, _) => Dispatcher.Invoke(BaglamiGoster);
        AramaOrtami.Ornek.IncelenenBelgelerDegisti += (_, _) => Dispatcher.Invoke(BaglamiGoster);
        BaglamiGoster();
    }

    private void BaglamiGoster()
    {
        var ortam = AramaOrtami.Ornek;
        // The no-context text appears only when both are empty; three documents with no file
        // description gives "Bağlam:  · 3 belge".
        BaglamMetni.Text = ortam.DosyaTanimi.Length == 0 && ortam.IncelenenBelgeler.Count == 0
            ? "Dosya bağlamı yok; Dosya Analizi'nde bir dosya incelenirse sorular o dosyaya göre yanıtlanır."
            : $"Bağlam: {ortam.DosyaTanimi} · {ortam.IncelenenBelgeler.Count} belge";
    }

    /// <summary>Dosya analizi ve incelenen belgeler, asistana verilecek bağlam metni olarak.</summary>
    private static string? DosyaBaglami()
    {
        var ortam = AramaOrtami.Ornek;
        // Returns null when there is neither an analysis text nor a reviewed document; a
        // description alone does not produce context.
        if (ortam.DosyaAnalizi.Length == 0 && ortam.IncelenenBelgeler.Count == 0) return null;
        var sb = new StringBuilder();
        if (ortam.DosyaTanimi.Length > 0) sb.AppendLine("DOSYA: " + ortam.DosyaTanimi);
        if (ortam.DosyaAnalizi.Length > 0) sb.AppendLine(ortam.DosyaAnalizi).AppendLine();
        foreach (var belge in ortam.IncelenenBelgeler)
            sb.AppendLine($"--- {belge.Kunye} ---").AppendLine(belge.Metin.Length > 8000 ? belge.Metin[..8000] + " [...]" : belge.Metin);
        return sb.ToString();
    }

    private async void SorButonu_Click(object sender, RoutedEventArgs e)
    {
        var soru = SoruKutusu.Text.Trim();
        if (soru.Length == 0) return;
        // Created anew for every question, so provider settings changed in the meantime take
        // effect on the next one.
        var saglayici = YapayzekaSaglayicilari.Olustur();
        if (!saglayici.Kullanilabilir)
        {
            DurumMetni.Text = saglayici.KullanilamamaNedeni;
            return;
        }
        SorButonu.IsEnabled = false;
        IlerlemeCubugu.Visibility = Visibility.Visible;
        try
        {
            // Built before the new question is added, so the engine gets the earlier turns and the
            // new question separately.
            var gecmis = _sohbet.Mesajlar.Select(m => new SohbetMesaji(m.KullaniciMi ? SohbetRolu.Kullanici : SohbetRolu.Asistan, m.Metin)).ToList();
            var motor = new DanismaMotoru(saglayici, new AsistanAraclari(await AramaOrtami.Ornek.ServisAsync()));
            var yanit = await motor.SorAsync(gecmis, soru, DosyaBaglami(), new Progress<string>(m => DurumMetni.Text = m));
            // Messages are appended only after an answer arrives; on failure the conversation is
            // unchanged and the question stays in the box.
            _sohbet.Mesajlar.Add(new SohbetMesajKaydi { Rol = "kullanici", Metin = soru });
            _sohbet.Mesajlar.Add(new SohbetMesajKaydi
            {
                Rol = "asistan", Metin = yanit.Metin,
                Kaynaklar = string.Join("\n", yanit.Izler.Select(i => $"{i.Ad}: {i.Girdi}")),
            });
            // Union puts the current document labels first, then earlier ones not already present,
            // with duplicates removed.
            _sohbet.Belgeler = AramaOrtami.Ornek.IncelenenBelgeler.Select(b => b.Kunye).Union(_sohbet.Belgeler).ToList();
            SohbetDeposu.Kaydet(_sohbet);
            SoruKutusu.Clear();
            SohbetiGoster();
            DurumMetni.Text = yanit.Izler.Count > 0 ? $"{yanit.Izler.Count} araştırma yapıldı." : "";
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Yanıt alınamadı: " + ex.Message;
        }
        finally
        {
            SorButonu.IsEnabled = true;
            IlerlemeCubugu.Visibility = Visibility.Collapsed;
        }
    }

    private void SohbetiGoster()
    {
        BaslikMetni.Text = _sohbet.BosMu ? "Yeni sohbet" : _sohbet.Baslik;
        SohbetMetni.Text = _sohbet.BosMu ? "" : _sohbet.DuzMetin();
        SohbetMetni.ScrollToEnd();
        // A report cannot be written for an empty conversation.
        RaporButonu.IsEnabled = !_sohbet.BosMu;
    }

    private void YeniButonu_Click(object sender, RoutedEventArgs e)
    {
        _sohbet = new SohbetKaydi();
        SohbetiGoster();
    }

    private void AcButonu_Click(object sender, RoutedEventArgs e)
    {
        if (SohbetSecimPenceresi.Sec(Window.GetWindow(this)) is not { } secilen) return;
        _sohbet = secilen;
        SohbetiGoster();
    }

    private void RaporButonu_Click(object sender, RoutedEventArgs e)
    {
        // Slashes in the title are replaced with dashes before it is used as the suggested file
        // name.
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = DanismaRaporu.DosyaSuzgeci, FileName = _sohbet.Baslik.Replace('/', '-') };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var avukat = UyapBaglantiYoneticisi.Ornek.KullaniciAdi;
            // A .html extension writes the HTML report; any other extension goes through
            // BelgeYazici with the draft.
            if (Path.GetExtension(dialog.FileName).Equals(".html", StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(dialog.FileName, DanismaRaporu.Html(_sohbet, avukat));
            else
                BelgeYazici.Yaz(DanismaRaporu.Taslak(_sohbet, avukat), dialog.FileName);
            DurumMetni.Text = "Rapor kaydedildi: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Rapor yazılamadı: " + ex.Message;
        }
    }
}
