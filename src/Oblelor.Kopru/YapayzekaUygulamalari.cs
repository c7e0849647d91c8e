/*
 * Detects locally installed AI client apps by probing known folders and files, and writes or
 * removes a single MCP server entry that launches the running executable with --mcp in each app's
 * config file. Bul builds one record per app. The JSON and TOML helpers read that app's config
 * once at build time to set Bagli and EskiYol, and they capture closures that later write or
 * remove the entry at that path. The public Bagla and Kaldir run those closures with Komut and
 * then update the record's flags. Before each bind the existing file is copied to a backup beside
 * it; removal rewrites the file without a backup.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Oblelor.Core;

namespace Oblelor.Kopru;

/// <summary>Bağlanabilir bir yapay zekâ uygulaması (ör. Claude Desktop, Codex).</summary>
public sealed class YapayzekaUygulamasi
{
    /// <summary>Uygulamanın kısa kimliği.</summary>
    public required string Anahtar { get; init; }
    /// <summary>Görünen ad.</summary>
    public required string Ad { get; init; }
    /// <summary>Bağlamayla ilgili açıklama; tek tıkla bağlanamazsa nasıl yapıldığı yazar.</summary>
    public required string Aciklama { get; init; }
    /// <summary>Yapılandırma dosyasının yolu (göstermek için; boşsa dosya yok).</summary>
    public required string YapilandirmaYolu { get; init; }
    /// <summary>Bu uygulama bilgisayarda kurulu mu/var mı?</summary>
    public bool Bulundu { get; init; }
    /// <summary>AHG Asistanı zaten bağlı mı (kayıt bu programın yolunu gösteriyor mu)?</summary>
    public bool Bagli { get; internal set; }
    /// <summary>Kayıt var ama başka bir komut yolunu gösteriyor; yeniden bağlamak onu günceller.</summary>
    public bool EskiYol { get; internal set; }
    /// <summary>Tek tıkla bağlama yapılabiliyor mu (false ise <see cref="ElleNotu"/> okunmalı)?</summary>
    public bool TekTikla => ElleNotu.Length == 0;
    /// <summary>Bağlanamayan uygulamalarda kopyalanabilir elle ayar örneği/yönergesi.</summary>
    public string ElleNotu { get; init; } = "";

    /// <summary>
    /// Takes the command path to register and returns the config path written; it is null for
    /// records that cannot be bound with one click.
    /// </summary>
    internal Func<string, string>? Bagla { get; init; }
    /// <summary>
    /// Returns the config path it touched; null means the record has nothing to remove.
    /// </summary>
    internal Func<string>? Kaldir { get; init; }
}

/// <summary>
/// Yerel olarak yüklü yapay zekâ uygulamalarını bulur, "AHG Asistanı" MCP kaydını
/// yapılandırma dosyalarına yazar / geri alır. Tek bir sunucu kaydı her istemciye yetiyor.
/// </summary>
public static class YapayzekaUygulamalari
{
    private const string KayitAdi = UrunKimligi.McpKayitAdi;
    /// <summary>
    /// Any entry under this name is dropped whenever a JSON config is bound; on the TOML side,
    /// EskiTomlBolum strips the matching table.
    /// </summary>
    private const string EskiKayitAdi = "savunma";      // eski kayıt adı; bağlarken temizlenir
    /// <summary>
    /// The path of the running executable. It is written as the server command and compared
    /// case-insensitively against stored entries; the fixed file name is used only when the process
    /// path is unavailable.
    /// </summary>
    public static string Komut => Environment.ProcessPath ?? "AHGAsistan.exe";

    /// <summary>
    /// Builds a fresh list on each call. Bulundu comes from existence checks, and Bagli and EskiYol
    /// come from reading each config now, so they go stale after outside edits until Bul runs
    /// again.
    /// </summary>
    public static IReadOnlyList<YapayzekaUygulamasi> Bul()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var uygulamalar = new List<YapayzekaUygulamasi>();

        // Either the roaming or the local install folder counts as found; the config file itself
        // need not exist yet, because binding creates its folder and file.
        uygulamalar.Add(JsonUygulama("claude-desktop", "Claude Desktop",
            "Claude masaüstü uygulaması. Bağladıktan sonra Claude'u kapatıp açın; sohbette 'ahg-asistan' araçları görünür.",
            Path.Combine(appData, "Claude", "claude_desktop_config.json"),
            Directory.Exists(Path.Combine(appData, "Claude")) || Directory.Exists(Path.Combine(local, "AnthropicClaude")),
            kok: "mcpServers"));

        // turAlani adds a type field set to stdio to the written entry; only this entry and the
        // one using the servers root pass it.
        uygulamalar.Add(JsonUygulama("claude-code", "Claude Code",
            "Claude Code (komut satırı / masaüstü Code sekmesi). Açık oturumda /mcp yazın ya da yeniden başlatın.",
            Path.Combine(home, ".claude.json"),
            File.Exists(Path.Combine(home, ".claude.json")) || Directory.Exists(Path.Combine(home, ".claude")) || Directory.Exists(Path.Combine(appData, "Claude", "claude-code")),
            kok: "mcpServers", turAlani: "stdio"));

        uygulamalar.Add(TomlUygulama("codex", "ChatGPT · Codex",
            "ChatGPT hesabınızla çalışan Codex (uygulama ve komut satırı). Bağladıktan sonra Codex'i yeniden başlatın.",
            Path.Combine(home, ".codex", "config.toml"),
            Directory.Exists(Path.Combine(home, ".codex"))));

        uygulamalar.Add(JsonUygulama("gemini-cli", "Google · Gemini CLI",
            "Google Gemini CLI. Bağladıktan sonra Gemini'yi yeniden başlatın.",
            Path.Combine(home, ".gemini", "settings.json"),
            Directory.Exists(Path.Combine(home, ".gemini")), kok: "mcpServers"));

        uygulamalar.Add(JsonUygulama("cursor", "Cursor",
            "Cursor düzenleyicisi (~/.cursor/mcp.json). Ayarlar › MCP'den sunucuyu açık tutun.",
            Path.Combine(home, ".cursor", "mcp.json"),
            Directory.Exists(Path.Combine(home, ".cursor")) || Directory.Exists(Path.Combine(local, "Programs", "cursor")), kok: "mcpServers"));

        uygulamalar.Add(JsonUygulama("windsurf", "Windsurf",
            "Codeium Windsurf (~/.codeium/windsurf/mcp_config.json).",
            Path.Combine(home, ".codeium", "windsurf", "mcp_config.json"),
            Directory.Exists(Path.Combine(home, ".codeium", "windsurf")), kok: "mcpServers"));

        uygulamalar.Add(JsonUygulama("vscode", "VS Code · Copilot",
            "Visual Studio Code'un kullanıcı düzeyi MCP dosyası (Copilot ajan modu).",
            Path.Combine(appData, "Code", "User", "mcp.json"),
            Directory.Exists(Path.Combine(appData, "Code", "User")), kok: "servers", turAlani: "stdio"));

        uygulamalar.Add(JsonUygulama("cline", "Cline",
            "VS Code içindeki Cline eklentisi.",
            Path.Combine(appData, "Code", "User", "globalStorage", "saoudrizwan.claude-dev", "settings", "cline_mcp_settings.json"),
            Directory.Exists(Path.Combine(appData, "Code", "User", "globalStorage", "saoudrizwan.claude-dev")), kok: "mcpServers"));

        // Built directly, with no bind or remove closures and a non-empty ElleNotu. As a result
        // TekTikla is false, Bagla throws with that note, and Kaldir returns an empty string. The
        // Packages existence check runs first, so GetDirectories is never called on a missing
        // folder.
        uygulamalar.Add(new YapayzekaUygulamasi
        {
            Anahtar = "chatgpt", Ad = "ChatGPT Masaüstü",
            Aciklama = "ChatGPT'nin masaüstü uygulaması yerel (stdio) MCP sunucusu kabul etmiyor; yalnızca internet üzerinden erişilen bağlayıcılar ekleniyor.",
            YapilandirmaYolu = "",
            Bulundu = Directory.Exists(Path.Combine(local, "Programs", "ChatGPT")) || (Directory.Exists(Path.Combine(local, "Packages")) && Directory.GetDirectories(Path.Combine(local, "Packages"), "OpenAI.ChatGPT*").Length > 0),
            ElleNotu = "Bu bilgisayardaki UYAP oturumuna ChatGPT web/masaüstü uygulaması ulaşamaz; ChatGPT hesabınızla Codex'i kullanın (üstte).",
        });
        return uygulamalar;
    }

    // ------------------------------------------------------------------ JSON (Claude, Gemini, Cursor, Windsurf, VS Code, Cline)

    private static YapayzekaUygulamasi JsonUygulama(string anahtar, string ad, string aciklama, string yol, bool bulundu,
        string kok, string? turAlani = null)
    {
        // The closures capture yol, kok and turAlani, so the public Bagla and Kaldir need only the
        // record.
        var uygulama = new YapayzekaUygulamasi
        {
            Anahtar = anahtar, Ad = ad, Aciklama = aciklama, YapilandirmaYolu = yol, Bulundu = bulundu,
            Bagla = komut => JsonYaz(yol, kok, turAlani, komut),
            Kaldir = () => JsonSil(yol, kok),
        };
        var durum = JsonDurum(yol, kok);
        uygulama.Bagli = durum.bagli;
        uygulama.EskiYol = durum.eski;
        return uygulama;
    }

    /// <summary>
    /// Returns (true,false) when the stored command equals Komut ignoring case. It returns
    /// (false,true) when the entry exists with any other or missing command, and (false,false) when
    /// the file, root or entry is absent. Malformed JSON or a non-string command is swallowed as
    /// (false,false).
    /// </summary>
    private static (bool bagli, bool eski) JsonDurum(string yol, string kok)
    {
        try
        {
            if (!File.Exists(yol)) return (false, false);
            var belge = JsonNode.Parse(File.ReadAllText(yol)) as JsonObject;
            var kayit = belge?[kok]?[KayitAdi] as JsonObject;
            if (kayit is null) return (false, false);
            var bagli = string.Equals(kayit["command"]?.GetValue<string>() ?? "", Komut, StringComparison.OrdinalIgnoreCase);
            return (bagli, !bagli);
        }
        catch { return (false, false); }
    }

    /// <summary>Dosyayı okuyup yalnızca bizim kaydımızı ekler/yeniler; geçersiz JSON ise dosyaya dokunmadan hata verir.</summary>
    private static string JsonYaz(string yol, string kok, string? turAlani, string komut)
    {
        JsonObject belge;
        // A missing or whitespace-only file starts from an empty object. Only JSON parse errors
        // become InvalidOperationException, raised before anything is written; IO errors propagate
        // as they are.
        try { belge = File.Exists(yol) && File.ReadAllText(yol).Trim().Length > 0
                ? JsonNode.Parse(File.ReadAllText(yol)) as JsonObject ?? new JsonObject() : new JsonObject(); }
        catch (JsonException ex)
        { throw new InvalidOperationException($"Yapılandırma dosyası okunamadı ({yol}): {ex.Message}. Dosyayı düzeltip yeniden deneyin."); }
        // A missing root key, or one holding a non-object, is replaced by a fresh object; other
        // top-level keys are kept.
        if (belge[kok] is not JsonObject sunucular)
        {
            sunucular = new JsonObject();
            belge[kok] = sunucular;
        }
        // The entry is rebuilt from scratch, so extra fields previously stored in it are dropped;
        // other servers under the root stay as they were.
        var sunucu = new JsonObject();
        if (turAlani is not null) sunucu["type"] = turAlani;
        sunucu["command"] = komut;
        sunucu["args"] = new JsonArray("--mcp");
        sunucular.Remove(EskiKayitAdi);       // eski kayıt adı temizlenir
        sunucular[KayitAdi] = sunucu;
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        // The backup is taken just before writing and overwrites any earlier one, so it holds only
        // the state before the latest bind.
        if (File.Exists(yol)) File.Copy(yol, yol + ".savunma-yedek", overwrite: true);
        File.WriteAllText(yol, belge.ToJsonString(Girintili), new UTF8Encoding(false));
        return yol;
    }

    /// <summary>
    /// Removes only the current entry name and rewrites the file only when that entry existed. No
    /// backup is made, and malformed JSON surfaces as the parser's own exception instead of
    /// JsonYaz's wrapped message.
    /// </summary>
    private static string JsonSil(string yol, string kok)
    {
        if (!File.Exists(yol)) return yol;
        var belge = JsonNode.Parse(File.ReadAllText(yol)) as JsonObject;
        if (belge?[kok] is JsonObject sunucular && sunucular.ContainsKey(KayitAdi))
        { sunucular.Remove(KayitAdi); File.WriteAllText(yol, belge.ToJsonString(Girintili), new UTF8Encoding(false)); }
        return yol;
    }

    // ------------------------------------------------------------------ TOML (Codex) — tek bölüm

    private static readonly Regex TomlBolum = new(@"(?m)^\[mcp_servers\.ahg-asistan\][ \t]*\r?$(?:\r?\n(?!\[).*)*", RegexOptions.CultureInvariant);
    /// <summary>
    /// This and the pattern above match a table header line plus every following line up to, but
    /// not including, the next line that starts with '['. Trailing spaces, tabs or a CR after the
    /// header are allowed.
    /// </summary>
    private static readonly Regex EskiTomlBolum = new(@"(?m)^\[mcp_servers\.savunma\][ \t]*\r?$(?:\r?\n(?!\[).*)*", RegexOptions.CultureInvariant);
    /// <summary>
    /// A line starting with '[' ends a section match, so the patterns above would leave a stray
    /// ["--mcp"] line behind. This pattern removes such a line together with an optional
    /// startup_timeout_sec = 30 line right after it.
    /// </summary>
    private static readonly Regex TomlArtik = new(@"(?m)^\[""--mcp""\][ \t]*\r?$\r?\n?(?:startup_timeout_sec\s*=\s*30[ \t]*\r?$\r?\n?)?", RegexOptions.CultureInvariant);

    private static YapayzekaUygulamasi TomlUygulama(string anahtar, string ad, string aciklama, string yol, bool bulundu)
    {
        var uygulama = new YapayzekaUygulamasi
        {
            Anahtar = anahtar, Ad = ad, Aciklama = aciklama, YapilandirmaYolu = yol, Bulundu = bulundu,
            Bagla = komut =>
            {
                var metin = File.Exists(yol) ? File.ReadAllText(yol) : "";
                // Sections under both names are stripped first, so a rebind leaves exactly one
                // table, which is then appended after a blank line.
                metin = TomlTemizle(metin);
                var bolum = $"\n\n[mcp_servers.{KayitAdi}]\ncommand = {TomlDize(komut)}\nargs = [\"--mcp\"]\nstartup_timeout_sec = 30\n";
                Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
                if (File.Exists(yol)) File.Copy(yol, yol + ".savunma-yedek", overwrite: true);
                // For an empty or missing file, TrimStart drops the two leading newlines so the
                // file starts with the header. Because TomlTemizle trims the end, repeated binds
                // do not pile up blank lines.
                File.WriteAllText(yol, (metin + bolum).TrimStart('\n'), new UTF8Encoding(false));
                return yol;
            },
            Kaldir = () =>
            {
                if (!File.Exists(yol)) return yol;
                // Rewrites the file even when no section was present, ends it with a single
                // newline, and makes no backup.
                File.WriteAllText(yol, TomlTemizle(File.ReadAllText(yol)) + "\n", new UTF8Encoding(false));
                return yol;
            },
        };
        // Any read or regex failure leaves both flags false.
        try
        {
            if (File.Exists(yol))
            {
                var bolum = TomlBolum.Match(File.ReadAllText(yol));
                if (bolum.Success)
                {
                    // Only the first command line with a double-quoted value inside the section is
                    // read. Doubled backslashes are then collapsed, reversing TomlDize, so a
                    // stored C:\\Apps\\a.exe compares as C:\Apps\a.exe.
                    var komutSatiri = Regex.Match(bolum.Value, @"(?m)^command\s*=\s*""(?<k>[^""]*)""");
                    var kayitliKomut = komutSatiri.Success ? komutSatiri.Groups["k"].Value.Replace("\\\\", "\\") : "";
                    uygulama.Bagli = string.Equals(kayitliKomut, Komut, StringComparison.OrdinalIgnoreCase);
                    uygulama.EskiYol = !uygulama.Bagli;
                }
            }
        }
        catch { }
        return uygulama;
    }

    /// <summary>
    /// Strips the current section, then the old section, then the stray remnant, and finally trims
    /// trailing whitespace. The result never ends in a newline, so both callers add their own.
    /// </summary>
    private static string TomlTemizle(string metin)
    {
        metin = TomlBolum.Replace(metin, "");
        metin = EskiTomlBolum.Replace(metin, "");
        metin = TomlArtik.Replace(metin, "");
        return metin.TrimEnd();
    }

    /// <summary>
    /// Builds a TOML basic string. Backslashes are escaped before quotes; the other order would
    /// double the backslash added in front of each quote.
    /// </summary>
    private static string TomlDize(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    // ------------------------------------------------------------------

    public static string Bagla(YapayzekaUygulamasi u)
    {
        // Records without a bind closure fail here, using ElleNotu as the message, or a generic
        // one when the note is empty.
        if (u.Bagla is null) throw new InvalidOperationException(u.ElleNotu.Length > 0 ? u.ElleNotu : "Bu uygulama tek tıkla bağlanamıyor.");
        var yol = u.Bagla(Komut);
        // Flags change only after the closure returns; if it throws, the record keeps its earlier
        // state.
        u.Bagli = true; u.EskiYol = false;
        return yol;
    }

    public static string Kaldir(YapayzekaUygulamasi u)
    {
        // Records without a remove closure return an empty string instead of a path and keep their
        // flags.
        if (u.Kaldir is null) return "";
        var yol = u.Kaldir();
        u.Bagli = false; u.EskiYol = false;
        return yol;
    }

    /// <summary>"Başka bir şey" için panoya kopyalanacak, aynı bağlantıyı yapan JSON dilimi.</summary>
    public static string ElleJson() => new JsonObject
    {
        ["mcpServers"] = new JsonObject { [KayitAdi] = new JsonObject { ["command"] = Komut, ["args"] = new JsonArray("--mcp") } },
    }.ToJsonString(Girintili);

    /// <summary>
    /// Indented output is used for every JSON config write and for ElleJson.
    /// </summary>
    private static readonly JsonSerializerOptions Girintili = new() { WriteIndented = true };
}
