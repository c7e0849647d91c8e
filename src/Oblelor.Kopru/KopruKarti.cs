using System.Text.Json;
using Oblelor.Core;

namespace Oblelor.Kopru;

/// <summary>Bir MCP aracının tanımı: adı, açıklaması ve girdisinin JSON şeması.</summary>
public sealed record AracTanimi(string Ad, string Aciklama, string GirdiSemasiJson);

/// <summary>
/// Çalışan köprünün kartı: port, jeton ve sürecin kimliği. Uygulama yazar; <c>--mcp</c> süreci
/// (aynı kullanıcının veri klasöründen) okuyup gömülü köprüye bağlanır.
/// </summary>
public sealed record KopruKarti(int Port, string Jeton, int Pid)
{
    /// <summary>
    /// The card sits in the per-user data folder, so only processes of the same user find this port
    /// and token.
    /// </summary>
    public static string Yol => Path.Combine(UrunKimligi.VeriKlasoru, "kopru.json");

    /// <summary>Kartı okur; yoksa ya da okunamıyorsa null (hiç hata atmaz).</summary>
    public static KopruKarti? Oku()
    {
        try
        {
            // Any failure, such as a missing file, a parse error or a file being rewritten, gives
            // null, which callers treat as "bridge not running".
            return File.Exists(Yol) ? JsonSerializer.Deserialize<KopruKarti>(File.ReadAllText(Yol)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
