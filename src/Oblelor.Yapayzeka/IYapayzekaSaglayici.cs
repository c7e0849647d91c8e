namespace Oblelor.Yapayzeka;

/// <summary>Metin üreten yapay zekâ sağlayıcısı (Claude Code CLI, Anthropic, OpenAI, Google ya da OpenAI uyumlu bir sunucu).</summary>
public interface IYapayzekaSaglayici
{
    bool Kullanilabilir { get; }

    /// <summary>Kullanılamıyorsa kullanıcıya gösterilecek neden.</summary>
    string? KullanilamamaNedeni { get; }

    Task<string> UretAsync(string istem, CancellationToken ct = default);
}

/// <summary>Üretilecek belgenin türü.</summary>
public enum BelgeTuru { Dilekce, HukukiMutalaa }

/// <summary>Danışma sırasında çalıştırılan bir aracın adı ve girdisinin özeti.</summary>
public sealed record AracIzi(string Ad, string Girdi);

public enum SohbetRolu { Kullanici, Asistan }

/// <summary>Danışma motoruna verilen geçmişteki tek mesaj.</summary>
public sealed record SohbetMesaji(SohbetRolu Rol, string Metin);
