using Oblelor.Core.Ayarlar;
using Oblelor.Yapayzeka;

namespace Oblelor.App;

/// <summary>
/// Ayarlardaki seçime göre yapay zekâ sağlayıcısını kurar: Claude Code (bu bilgisayardaki CLI) ya da
/// HTTP sağlayıcıları (Anthropic, OpenAI, Google, OpenAI uyumlu). Anahtarlar korumalı saklanır, burada çözülür.
/// </summary>
public static class YapayzekaSaglayicilari
{
    /// <summary>
    /// The order in which Otomatik tries the HTTP providers; the first usable one wins.
    /// </summary>
    private static readonly YapayzekaKaynagi[] OtomatikSira =
        [YapayzekaKaynagi.Anthropic, YapayzekaKaynagi.OpenAi, YapayzekaKaynagi.Google, YapayzekaKaynagi.Ozel];

    /// <summary>Ayarlar kaydedilince tetiklenir; sağlayıcı tutan ekranlar yenisini kurar.</summary>
    public static event EventHandler? Degisti;

    public static void DegisiklikBildir() => Degisti?.Invoke(null, EventArgs.Empty);

    /// <summary>Seçilen sağlayıcı; Otomatik'te ayarı tamam olan ilk HTTP sağlayıcısı, hiçbiri yoksa Claude Code.</summary>
    public static IYapayzekaSaglayici Olustur(UygulamaAyarlari? ayarlar = null)
    {
        ayarlar ??= UygulamaAyarlari.Yukle();
        var kaynak = ayarlar.Yapayzeka;
        if (kaynak == YapayzekaKaynagi.Otomatik)
            kaynak = OtomatikSira.FirstOrDefault(k => Http(ayarlar, k).Kullanilabilir, YapayzekaKaynagi.ClaudeCode);
        return kaynak == YapayzekaKaynagi.ClaudeCode ? new ClaudeCliSaglayici() : Http(ayarlar, kaynak);
    }

    private static HttpYapayzekaSaglayici Http(UygulamaAyarlari ayarlar, YapayzekaKaynagi kaynak)
    {
        var s = ayarlar.Saglayici(kaynak);
        // The stored key is decrypted here, on every construction.
        return new HttpYapayzekaSaglayici(kaynak, GizliDeger.Coz(s.AnahtarKorumali), s.Model, s.TabanAdres);
    }

    /// <summary>
    /// Any value without its own arm, ClaudeCode included, gets the last label.
    /// </summary>
    public static string Etiket(YapayzekaKaynagi kaynak) => kaynak switch
    {
        YapayzekaKaynagi.Otomatik => "Otomatik",
        YapayzekaKaynagi.Anthropic => "Anthropic (Claude API)",
        YapayzekaKaynagi.OpenAi => "OpenAI (GPT)",
        YapayzekaKaynagi.Google => "Google (Gemini)",
        YapayzekaKaynagi.Ozel => "OpenAI uyumlu sunucu (Ollama, OpenRouter…)",
        _ => "Claude Code (bu bilgisayar)",
    };
}
