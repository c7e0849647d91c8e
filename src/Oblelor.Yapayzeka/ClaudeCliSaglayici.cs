using System.Diagnostics;
using System.Text;

namespace Oblelor.Yapayzeka;

/// <summary>
/// Claude Code CLI'ı çağıran sağlayıcı.
///
/// CLI bulunamazsa <see cref="Kullanilabilir"/> false döner ve
/// <see cref="KullanilamamaNedeni"/> kurulum yönergesini verir.
/// </summary>
public sealed class ClaudeCliSaglayici : IYapayzekaSaglayici
{
	readonly string? _cliYolu;

	public ClaudeCliSaglayici(string? cliYolu = null)
	{
		// The lookup runs once, at construction. An explicit path is kept as given without
		// checking that it exists, and a CLI installed later needs a new instance.
		_cliYolu = cliYolu ?? CliyiBul();
	}

	public bool Kullanilabilir => _cliYolu is not null;

	public string? KullanilamamaNedeni => _cliYolu is null
		? "Claude Code CLI bulunamadı. Claude Code kurulu değilse kurun; kuruluysa %APPDATA%\\Claude\\claude-code\\<sürüm>\\claude.exe yolunun var olduğunu doğrulayın."
		: null;

	/// <summary>
	/// Önce PATH'te arar, bulamazsa claude-code'un <i>bilinen</i> kurulum yerlerine bakar.
	/// </summary>
	public static string? CliyiBul()
	{
		char ayirac = Path.PathSeparator;
		string? yollar = Environment.GetEnvironmentVariable("PATH");
		if (!string.IsNullOrEmpty(yollar))
		{
			foreach (string dizin in yollar.Split(ayirac, StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
					// Only "claude.exe" is looked for, so this search finds nothing on hosts that
					// name the binary differently.
					string aday = Path.Combine(dizin.Trim(), "claude.exe");
					if (File.Exists(aday))
						return aday;
				}
				catch (ArgumentException)
				{
					// Geçersiz karakter içeren PATH öğeleri atlanır.
				}
			}
		}

		// MSIX/AppX paketlerinde gerçek yer
		// %LOCALAPPDATA%\Packages\Claude_<imza>\LocalCache\Roaming\Claude olabilir.
		foreach (string kok in AdayKokler())
		{
			string? aday = EnYuksekSurumdekiCli(kok);
			if (aday is not null)
				return aday;
		}

		return null;
	}

	/// <summary>Claude.exe arama köklerinin sırası: önce kararlı konum, sonra paketler.</summary>
	static IEnumerable<string> AdayKokler()
	{
		string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		string yerelUygulama = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

		// This root is yielded even if it is missing; EnYuksekSurumdekiCli returns null for absent
		// roots.
		yield return Path.Combine(appData, "Claude", "claude-code");

		string paketKlasoru = Path.Combine(yerelUygulama, "Packages");
		if (!Directory.Exists(paketKlasoru))
			yield break;

		IEnumerable<string> paketler;
		try
		{
			paketler = Directory.EnumerateDirectories(paketKlasoru, "Claude_*");
		}
		catch (IOException)
		{
			yield break; // Paket klasörüne erişilemedi.
		}
		catch (UnauthorizedAccessException)
		{
			yield break;
		}

		foreach (string paket in paketler)
			yield return Path.Combine(paket, "LocalCache", "Roaming", "Claude", "claude-code");
	}

	/// <summary>Bir kökün altındaki sürüm klasörlerinden en yükseğinin claude.exe'si.</summary>
	static string? EnYuksekSurumdekiCli(string kok)
	{
		if (!Directory.Exists(kok))
			return null;

		try
		{
			// Version compares numerically, so "1.10.0" sorts above "1.9.0". Folders whose names
			// don't parse are skipped, and if the newest folder has no claude.exe the next lower
			// one is tried.
			return Directory.EnumerateDirectories(kok)
				.Select(d => (Dizin: d, Surum: SurumCoz(Path.GetFileName(d))))
				.Where(x => x.Surum is not null)
				.OrderByDescending(x => x.Surum)
				.Select(x => Path.Combine(x.Dizin, "claude.exe"))
				.FirstOrDefault(File.Exists);
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// Klasör adını sürüm olarak çözer; çözülemezse null döner.
	/// </summary>
	static Version? SurumCoz(string ad)
	{
		return Version.TryParse(ad, out Version? surum) ? surum : null;
	}

	public async Task<string> UretAsync(string istem, CancellationToken ct = default)
	{
		if (_cliYolu is null)
			throw new InvalidOperationException(KullanilamamaNedeni);

		var psi = new ProcessStartInfo
		{
			FileName = _cliYolu,
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding = Encoding.UTF8,
			StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
		};

		// Çok satırlı Türkçe hukuk metni komut satırı argümanına sığmaz ve
		// noktalama kaçışları hataya yol açar. Metni stdin'den veriyoruz.
		psi.ArgumentList.Add("-p");

		using Process surec = Process.Start(psi)
			?? throw new InvalidOperationException("Claude Code CLI başlatılamadı.");

		// Both pipes start draining before stdin is written and before the wait. If the child
		// filled an unread stdout or stderr buffer, it would block and WaitForExitAsync would
		// never finish.
		Task<string> ciktiGorevi = surec.StandardOutput.ReadToEndAsync(ct);
		Task<string> hataGorevi = surec.StandardError.ReadToEndAsync(ct);

		try
		{
			// İstem yazılırken iptal edilirse de çocuk süreç öldürülsün.
			await surec.StandardInput.WriteAsync(istem.AsMemory(), ct);
			// Closing stdin ends the input. A reader waiting for the rest of the prompt would
			// otherwise never return.
			surec.StandardInput.Close();
			await surec.WaitForExitAsync(ct);
		}
		catch (OperationCanceledException)
		{
			// İstek iptal edildiyse çocuk süreci öldür.
			try { surec.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
			// Cancellation still reaches the caller. Kill throwing InvalidOperationException
			// because the process has already gone is ignored.
			throw;
		}

		string cikti = await ciktiGorevi;
		string hata = await hataGorevi;

		if (surec.ExitCode != 0)
		{
			// Claude Code bazı hataları stdout'a yazıyor (ör. oturum süresi dolmuş:
			// "Failed to authenticate. API Error: 401 ... OAuth token has expired").
			// Önce stderr, yoksa stdout.
			string ayrinti = !string.IsNullOrWhiteSpace(hata)
				? hata.Trim()
				: (!string.IsNullOrWhiteSpace(cikti) ? cikti.Trim() : "(ayrıntı yok)");

			// Süresi dolmuş oturum terminalden elle yenilenmelidir; kullanıcıya bu açıkça söylenir.
			if (ayrinti.Contains("authenticate", StringComparison.OrdinalIgnoreCase)
				|| ayrinti.Contains("OAuth", StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("Claude Code oturumu düşmüş. Bir terminal açıp 'claude' komutunu çalıştırarak yeniden giriş yapın, sonra tekrar deneyin.\n\n" + ayrinti);
			}

			throw new InvalidOperationException(
				$"Claude Code CLI hata verdi (çıkış kodu {surec.ExitCode}): {ayrinti}");
		}

		return cikti.Trim();
	}
}
