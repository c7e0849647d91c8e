/*
 * Contract for reading a file's text into a BelgeMetni, with OCR enabled by default and
 * cancellation supported.
 */
using Oblelor.Core.Belgeler;

namespace Oblelor.Belge;

public interface IBelgeOkuyucu
{
    Task<BelgeMetni> OkuAsync(string dosyaYolu, bool ocr = true, CancellationToken ct = default);
}
