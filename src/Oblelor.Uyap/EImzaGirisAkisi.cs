/*
 * Logs in to the portal with a card signature. The card signs with the given certificate id and
 * PIN, then a fresh HttpClient visits the root and submits the signature and transaction id for
 * verification. It then posts to the login and user-info endpoints and returns the identity fields
 * together with the session cookies. All requests share one CookieContainer, so cookies set by any
 * response are sent on later requests. Every failure is reported as UyapGirisHatasi: BasariliMi
 * judges the verification body, and HataKoduDenetle judges the two POST bodies.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Oblelor.Uyap;

/// <summary>
/// E-imza ile UYAP avukat portalı girişi: kart girilen PIN ile imzalar, imza
/// <c>web1.uyap?signature=…&amp;txId=…</c> adresinde doğrulanır, <c>login.uyap</c> ile oturum açılır
/// ve avukatın kimlik bilgileri <c>kullanici_bilgileri.uyap</c> üzerinden okunur.
/// </summary>
public sealed class EImzaGirisAkisi
{
    /// <summary>Sunucunun "kullanım sözleşmesi onayı gerekli" diye dönebildiği sabit.</summary>
    public const string SozlesmeOnayKodu = "PRTL_GNL_100032";

    public async Task<EImzaGirisSonucu> GirisYapAsync(
        string sertifikaId,
        string pin,
        IProgress<string>? ilerleme = null,
        CancellationToken ct = default)
    {
        ilerleme?.Report("Kart imzalıyor...");
        (string imza, string txId) imzaSonucu;
        using (var eimza = new EImzaIstemcisi(null))
            imzaSonucu = await eimza.GirisImzasiAsync(sertifikaId, pin, ct);

        var container = new CookieContainer();
        var taban = new Uri(UyapEndpoints.TabanAdres);
        using var handler = new HttpClientHandler { CookieContainer = container, AllowAutoRedirect = true };
        using var http = new HttpClient(handler) { BaseAddress = taban, Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
        http.DefaultRequestHeaders.Add("Pragma", "no-cache");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/plain, */*");

        ilerleme?.Report("Portala bağlanılıyor...");
        try
        {
            // The response is discarded without a status check; only transport failures are turned
            // into UyapGirisHatasi here.
            using var _ = await http.GetAsync("/", ct);
        }
        catch (HttpRequestException ex)
        {
            throw new UyapGirisHatasi($"Portala ulaşılamadı: {ex.Message}");
        }

        ilerleme?.Report("İmza portalda doğrulanıyor...");
        // Both values are percent-encoded so characters such as '+', '/', '=' or '&' stay data
        // instead of being read as query syntax.
        var dogrulamaUrl = "web1.uyap?signature=" + Uri.EscapeDataString(imzaSonucu.imza)
            + "&txId=" + Uri.EscapeDataString(imzaSonucu.txId);
        using (var dogrulama = await http.GetAsync(dogrulamaUrl, ct))
        {
            var govde = await dogrulama.Content.ReadAsStringAsync(ct);
            // The body is read before the status check, but a non-success status throws with just
            // the code and ignores the body.
            if (!dogrulama.IsSuccessStatusCode)
                throw new UyapGirisHatasi($"İmza doğrulaması reddedildi (HTTP {(int)dogrulama.StatusCode}).");
            if (!BasariliMi(govde, out var neden))
                throw new UyapGirisHatasi(neden is { Length: > 0 } ? neden : "Portal imzayı kabul etmedi.");
        }

        ilerleme?.Report("Oturum açılıyor...");
        // An empty JSON object is posted, and the result is judged only by HataKoduDenetle, not by
        // the status code.
        using (var oturum = await http.PostAsync("login.uyap", Json("{}"), ct))
        {
            HataKoduDenetle(await oturum.Content.ReadAsStringAsync(ct));
        }

        ilerleme?.Report("Kullanıcı bilgisi alınıyor...");
        using (var kullanici = await http.PostAsync("kullanici_bilgileri.uyap", Json("{}"), ct))
        {
            var govde = await kullanici.Content.ReadAsStringAsync(ct);
            HataKoduDenetle(govde);
            // HataKoduDenetle runs first, so a portal error code wins; otherwise an empty body,
            // the literal null or an HTML page (leading '<') means no session.
            if (string.IsNullOrWhiteSpace(govde) || govde.Trim() == "null" || govde.TrimStart().StartsWith('<'))
                throw new UyapGirisHatasi("Oturum açılamadı: portal kullanıcı bilgisi döndürmedi.");

            using var belge = JsonDocument.Parse(govde);
            var kok = belge.RootElement;
            var tc = JsonOku.Metin(kok, "tcKimlikNo");
            var adi = JsonOku.Metin(kok, "adi");
            var soyadi = JsonOku.Metin(kok, "soyadi");
            // GetCookies returns only cookies that apply to the base address, and an empty list is
            // treated as a failed login.
            var cerezler = container.GetCookies(taban).Cast<Cookie>().ToList();
            if (cerezler.Count == 0)
                throw new UyapGirisHatasi("Oturum çerezi alınamadı.");

            return new EImzaGirisSonucu(tc, adi, soyadi, cerezler);
        }
    }

    private static StringContent Json(string metin) =>
        new(metin, Encoding.UTF8, "application/json");

    /// <summary>
    /// İmza doğrulama cevabının başarılı olup olmadığını denetler; değilse portalın mesajını verir.
    /// </summary>
    private static bool BasariliMi(string govde, out string mesaj)
    {
        // Success is a root object whose success field is true, or a bare true. For
        // {"success":false,"message":"X"} it returns false with X. A number or string root gives
        // false with an empty message, so the caller falls back to its generic text.
        mesaj = "";
        try
        {
            using var belge = JsonDocument.Parse(govde);
            var kok = belge.RootElement;
            if (kok.ValueKind == JsonValueKind.Object)
            {
                if (kok.TryGetProperty("success", out var basari) && basari.ValueKind == JsonValueKind.True)
                    return true;
                mesaj = JsonOku.Metin(kok, "message");
                if (mesaj.Length == 0)
                    mesaj = JsonOku.Metin(kok, "error");
            }
            else if (kok.ValueKind == JsonValueKind.True)
                return true;
        }
        catch (JsonException)
        {
            mesaj = govde.TrimStart().StartsWith('<') ? "Portal beklenmedik bir sayfa döndürdü." : govde.Trim();
        }
        return false;
    }

    /// <summary>
    /// JSON gövdesi bir <c>errorCode</c> taşıyorsa <see cref="UyapGirisHatasi"/> fırlatır.
    /// </summary>
    private static void HataKoduDenetle(string govde)
    {
        // Only bodies that start with '{' are inspected; arrays, HTML, empty bodies and bodies
        // that fail to parse all pass silently.
        if (string.IsNullOrWhiteSpace(govde) || !govde.TrimStart().StartsWith('{'))
            return;
        try
        {
            using var belge = JsonDocument.Parse(govde);
            var kok = belge.RootElement;
            var kod = JsonOku.Metin(kok, "errorCode");
            if (kod.Length == 0)
                return;
            var aciklama = JsonOku.Metin(kok, "error");
            if (aciklama.Length == 0)
                aciklama = JsonOku.Metin(kok, "message");
            // This exception is not a JsonException, so it escapes the catch below. For error "X"
            // and errorCode "Y" the message is "X (Y)", while the agreement code gets its own
            // message.
            throw new UyapGirisHatasi(
                kod == SozlesmeOnayKodu
                    ? "Portal kullanım sözleşmesi onayı bekliyor; bir kez portal sayfasından giriş yapıp onaylayın."
                    : $"{aciklama} ({kod})", kod);
        }
        catch (JsonException)
        {
        }
    }
}

public sealed class UyapGirisHatasi(string mesaj, string kod = "") : Exception(mesaj)
{
    /// <summary>Portalın kendi hata kodu; yoksa boş.</summary>
    public string Kod { get; } = kod;
}

public sealed class EImzaHatasi(string mesaj) : Exception(mesaj);
