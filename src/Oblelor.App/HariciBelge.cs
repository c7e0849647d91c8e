/*
 * Reads each path in order and reports a "[i/n] name" progress line for each. When tasima is set,
 * the file is first copied into the _harici folder under the evrak store root with a name that is
 * unique within this call, and the copy is read. Documents without text become error entries; the
 * others become sources labelled "Harici belge: " plus the file name. Read, I/O and access errors
 * are recorded per file and the loop goes on. Cancellation errors are not caught and end the whole
 * call.
 */
using Oblelor.Belge;
using Oblelor.Core.Depo;
using Oblelor.Ictihat;

namespace Oblelor.App;

/// <summary>Diskten okunan belgeler: eklenebilenler kaynak olarak, okunamayanlar nedenleriyle.</summary>
public sealed record HariciBelgeSonucu(List<Kaynak> Eklenenler, List<string> Hatalar);

/// <summary>
/// Kullanıcının diskinden seçtiği belgeleri <see cref="BelgeOkuyucu"/> ile okuyup kaynağa çevirir.
/// <c>tasima</c> istenirse her belgenin bir kopyası evrak deposunun harici kopyalar klasörüne alınır;
/// asılları yerinde kalır.
/// </summary>
public static class HariciBelge
{
    /// <summary>
    /// Recomputed from the store root on every access.
    /// </summary>
    public static string KopyaKlasoru => Path.Combine(EvrakDeposu.VarsayilanKok, "_harici");

    public static async Task<HariciBelgeSonucu> OkuAsync(IEnumerable<string> yollar, IProgress<string>? ilerleme = null,
        bool tasima = false, CancellationToken ct = default)
    {
        var sonuc = new HariciBelgeSonucu(new List<Kaynak>(), new List<string>());
        var liste = yollar.ToList();
        // Case-insensitive, and kept only for one call, so a copy with the same name from an
        // earlier call is overwritten.
        var kopyalar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < liste.Count; i++)
        {
            var ad = Path.GetFileName(liste[i]);
            ilerleme?.Report($"[{i + 1}/{liste.Count}] {ad} okunuyor...");
            try
            {
                var yol = liste[i];
                if (tasima)
                {
                    Directory.CreateDirectory(KopyaKlasoru);
                    yol = Path.Combine(KopyaKlasoru, ad);
                    // Aynı adlı iki belge bu seferde birbirinin kopyasını ezmesin.
                    for (var n = 2; !kopyalar.Add(yol); n++)
                        yol = Path.Combine(KopyaKlasoru, $"{Path.GetFileNameWithoutExtension(ad)} ({n}){Path.GetExtension(ad)}");
                    File.Copy(liste[i], yol, overwrite: true);
                }
                var belge = await BelgeOkuyucu.Ornek.OkuAsync(yol, ct: ct);
                // Whitespace-only text counts as empty; the scanned-image note is added when OCR
                // was skipped.
                if (belge.Metin.Trim().Length == 0)
                    sonuc.Hatalar.Add($"{ad}: belgede okunabilir metin yok" + (belge.AtlandiOcr ? " (taranmış görüntü)." : "."));
                else
                    sonuc.Eklenenler.Add(new Kaynak { Kunye = "Harici belge: " + ad, Metin = belge.Metin });
            }
            catch (Exception ex) when (ex is BelgeHatasi or IOException or UnauthorizedAccessException)
            {
                sonuc.Hatalar.Add($"{ad}: {ex.Message}");
            }
        }
        return sonuc;
    }
}
