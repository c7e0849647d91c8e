/*
 * Recognises text in images with the platform OCR engine for Turkish. The engine is created lazily
 * on first access to Hazir, Dil, HazirDegilNedeni or a read. The outcome, either an engine or a
 * failure reason, is cached for the life of the process. Reads throw BelgeHatasi with the cached
 * reason when no engine exists.
 */
using System.Runtime.CompilerServices;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Oblelor.Belge;

/// <summary>
/// Windows'un yerleşik OCR motoru (Windows.Media.Ocr), Türkçe dil paketiyle. Windows dışında ya da
/// Türkçe OCR dili kurulu değilse <see cref="Hazir"/> yanlıştır ve nedeni <see cref="HazirDegilNedeni"/>'dir.
/// </summary>
public static class WindowsOcr
{
    /// <summary>
    /// The engine is held as object and cast only inside NoInlining methods, so the Windows OCR
    /// types are referenced only in those method bodies.
    /// </summary>
    private static readonly Lazy<(object? Motor, string? Dil, string? Neden)> Durum = new(Kur);

    public static bool Hazir => Durum.Value.Motor is not null;
    public static string? HazirDegilNedeni => Durum.Value.Neden;
    public static string? Dil => Durum.Value.Dil;

    public static async Task<string> GoruntuOkuAsync(string yol, CancellationToken ct) =>
        await BaytlariOkuAsync(await File.ReadAllBytesAsync(yol, ct), ct);

    /// <summary>Bir görüntünün (PNG/JPEG/TIFF...) baytlarını okur; satırlar alt alta döner.</summary>
    public static Task<string> BaytlariOkuAsync(byte[] goruntu, CancellationToken ct)
    {
        if (!Hazir)
            throw new BelgeHatasi("Görüntüden metin okunamıyor: " + HazirDegilNedeni);
        return TaniAsync(Durum.Value.Motor!, goruntu, ct);
    }

    private static (object?, string?, string?) Kur()
    {
        // The version is checked before any Windows OCR type is touched. Every failure is returned
        // as a reason instead of being thrown.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
            return (null, null, "Windows OCR yalnızca Windows 10 ve sonrasında çalışır.");
        try
        {
            return MotorKur();
        }
        catch (Exception e)
        {
            return (null, null, "Windows OCR başlatılamadı: " + e.Message);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (object?, string?, string?) MotorKur()
    {
        var dil = new Language("tr-TR");
        if (!OcrEngine.IsLanguageSupported(dil))
            return (null, null, "Türkçe OCR dil paketi kurulu değil (Ayarlar › Saat ve dil › Dil › Türkçe › Optik karakter tanıma).");
        // Creation can still return null even after the language check passes, which is handled
        // below.
        var motor = OcrEngine.TryCreateFromLanguage(dil);
        return motor is null
            ? (null, null, "Türkçe OCR motoru oluşturulamadı.")
            : (motor, motor.RecognizerLanguage.DisplayName, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static async Task<string> TaniAsync(object motor, byte[] goruntu, CancellationToken ct)
    {
        // The writer is detached before it is disposed so the in-memory stream stays open. The
        // stream is then rewound to 0 so the decoder reads from the start.
        using var akis = new InMemoryRandomAccessStream();
        using (var yazici = new DataWriter(akis.GetOutputStreamAt(0)))
        {
            yazici.WriteBytes(goruntu);
            await yazici.StoreAsync();
            yazici.DetachStream();
        }
        akis.Seek(0);
        var cozucu = await BitmapDecoder.CreateAsync(akis);
        using var bitmap = await cozucu.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        // Cancellation is checked only here, between decoding and recognition.
        ct.ThrowIfCancellationRequested();
        var sonuc = await ((OcrEngine)motor).RecognizeAsync(bitmap);
        // Recognised lines are joined with '\n'; an image with no lines gives an empty string.
        return string.Join("\n", sonuc.Lines.Select(s => s.Text));
    }
}
