using System.Globalization;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>
/// Bir dosyanın evraklarını tür klasörlerine ayırarak diske arşivler.
/// </summary>
public sealed class EvrakArsivleyici
{
    private UyapEvrakServisi _evrakServisi;

    public EvrakArsivleyici(UyapEvrakServisi evrakServisi) => _evrakServisi = evrakServisi;

    public const string ZatenVar = "zaten vardı";
    public const string Indirildi = "indirildi";
    public const string Hata = "hata";

    /// <summary>
    /// Tüm evrakları <paramref name="hedefKok"/> altındaki dosya klasörüne indirir ve hiçbir evrağı
    /// sessizce geçmez. Yeniden çağırmak güvenlidir: diskte dosyası olan evrak yeniden indirilmez.
    /// </summary>
    public async Task<ArsivSonucu> ArsivleAsync(
        string hedefKok,
        string dosyaTanimi,
        IReadOnlyList<Evrak> evraklar,
        IProgress<(int Tamam, int Toplam, string Etiket)>? ilerleme = null,
        CancellationToken ct = default)
    {
        var dosyaKlasoru = Path.Combine(hedefKok, KlasorAdi(dosyaTanimi));
        Directory.CreateDirectory(dosyaKlasoru);

        // File names carry the position in this order, so a repeated call matches existing files
        // only if the list and its dates sort the same way.
        var siraliEvraklar = Sirala(evraklar);
        var kayitlar = new List<ArsivKaydi>(siraliEvraklar.Count);
        var toplam = siraliEvraklar.Count;
        var sira = 0;

        foreach (var evrak in siraliEvraklar)
        {
            ct.ThrowIfCancellationRequested();
            sira++;
            var turKlasoru = KlasorAdi(TurKlasoru(evrak));
            // E.g. item 7 named "Tebligat/Mazbata" becomes "007 - Tebligat-Mazbata"; above 999 the
            // prefix grows to four digits.
            var govde = $"{sira:000} - {DosyaAdi(evrak.Ad)}";
            // Reports sira - 1 as done, because this item has not been processed yet.
            ilerleme?.Report((sira - 1, toplam, $"{sira}/{toplam} — {evrak.Ad}"));

            // Devam etme: uzantı önceden bilinmediği için aynı gövdeyle başlayan herhangi bir dosya yeterlidir.
            var klasor = Path.Combine(dosyaKlasoru, turKlasoru);
            // Temporary files start with '~', so they never match this pattern; if several files
            // match, the first one listed is taken.
            var diskte = Directory.Exists(klasor)
                ? Directory.EnumerateFiles(klasor, govde + ".*").FirstOrDefault()
                : null;
            if (diskte is not null)
            {
                kayitlar.Add(new ArsivKaydi(sira, evrak, Path.Combine(turKlasoru, Path.GetFileName(diskte)), ZatenVar, null));
                continue;
            }

            try
            {
                var (belge, uzanti) = await _evrakServisi.EvrakBaytlariniIndirAsync(evrak, ct);
                if (uzanti == ".html")
                    // UYAP oturum düşünce belge yerine HTML sayfası döndürür; bu başarı sayılmaz.
                    throw new InvalidOperationException(
                        "UYAP belge yerine HTML sayfası döndürdü; oturum düşmüş olabilir.");

                Directory.CreateDirectory(klasor);
                // Yarım kalan yazım devamda "zaten vardı" sayılmasın: önce gövdeyle başlamayan geçici adla yazılır.
                var gecici = Path.Combine(klasor, "~" + govde + uzanti);
                await File.WriteAllBytesAsync(gecici, belge, ct);
                // The move happens only after a full write, so the final name never points to a
                // partial file; an existing file of that name is replaced.
                File.Move(gecici, Path.Combine(klasor, govde + uzanti), overwrite: true);
                kayitlar.Add(new ArsivKaydi(
                    sira,
                    evrak,
                    Path.Combine(turKlasoru, govde + uzanti),
                    Indirildi,
                    null));
            }
            catch (OperationCanceledException)
            {
                throw; // iptal akmalı — hatayla karışmasın
            }
            catch (Exception ex)
            {
                // The recorded path has no extension because the download never gave one.
                kayitlar.Add(new ArsivKaydi(sira, evrak, Path.Combine(turKlasoru, govde), Hata, ex.Message));
            }
        }

        // The final report always shows toplam/toplam, even when some records are errors.
        ilerleme?.Report((toplam, toplam, "Tamamlandı."));
        return new ArsivSonucu(dosyaKlasoru, kayitlar);
    }

    /// <summary>
    /// Evrakları tarih eskiden yeniye sıralar.
    /// <list type="bullet">
    /// <item>Çözülemeyen tarihler sona atılır.</item>
    /// <item><c>BirimEvrakNo</c> sayısal karşılaştırılır; sayı değilse sona atılır.</item>
    /// <item>Ek olmayan evraklar eklerden önce gelir, ardından <c>Sira</c>'ya göre dizilir.</item>
    /// </list>
    /// </summary>
    internal static List<Evrak> Sirala(IReadOnlyList<Evrak> evraklar) =>
        evraklar.Select((evrak, i) => (evrak, i, MaasHacziDurumServisi.TarihCoz(evrak.Tarih)))
                .OrderBy(x => x.Item3 ?? DateTime.MaxValue)
                .ThenBy(x => EvrakNoSayisi(x.evrak.BirimEvrakNo))
                .ThenBy(x => x.evrak.EkMi ? 1 : 0)
                .ThenBy(x => x.evrak.Sira ?? 0)
                .ThenBy(x => x.i) // eşitlikte UYAP'ın doğal sırasını koru
                .Select(x => x.evrak)
                .ToList();

    /// <summary>"9" → 9; "10" → 10 — metin değil sayı olarak. Sayı değilse
    /// <see cref="long.MaxValue"/> döner ve evrak sona atılır.</summary>
    private static long EvrakNoSayisi(string? no)
        => long.TryParse(no, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sayi)
            ? sayi
            : long.MaxValue;

    /// <summary>Ek evraklar üst türlerinin (yoksa kendi türlerinin), diğerleri kendi türlerinin
    /// klasörüne konur; tür boşsa "Diğer" kullanılır.</summary>
    internal static string TurKlasoru(Evrak evrak)
    {
        // An empty-string UstTur is not replaced by Tur, because ?? only skips null; the result
        // then becomes "Diğer".
        var tur = evrak.EkMi ? (evrak.UstTur ?? evrak.Tur) : evrak.Tur;
        return string.IsNullOrWhiteSpace(tur) ? "Diğer" : tur.Trim();
    }

    /// <summary>Geçersiz dosya adı karakterlerini değiştirir ('/' → '-', diğerleri '_'), sondaki
    /// noktaları atar, boşsa "Diğer" döner ve adı 60 karakterle sınırlar.</summary>
    internal static string KlasorAdi(string ad)
    {
        var temiz = new System.Text.StringBuilder(ad.Length);
        foreach (var ch in ad.Trim())
            temiz.Append(Path.GetInvalidFileNameChars().Contains(ch) ? (ch == '/' ? '-' : '_') : ch);

        // Trailing dots are removed after replacement, so a name made only of dots falls back to
        // "Diğer".
        var sonuc = temiz.ToString().Trim().TrimEnd('.');
        if (sonuc.Length == 0) sonuc = "Diğer";
        // Two types whose first 60 characters are the same share one folder.
        return sonuc.Length <= 60 ? sonuc : sonuc[..60].TrimEnd();
    }

    // Dosya adı klasör adından daha uzun olabilir: evrak adının ayırt edici kısmı çoğu zaman sondadır.
    internal static string DosyaAdi(string ad)
    {
        // Uses the same replacement as KlasorAdi but has no "Diğer" fallback: an empty name yields
        // "007 - ".
        var temiz = new System.Text.StringBuilder(ad.Length);
        foreach (var ch in ad.Trim())
            temiz.Append(Path.GetInvalidFileNameChars().Contains(ch) ? (ch == '/' ? '-' : '_') : ch);
        var sonuc = temiz.ToString().Trim().TrimEnd('.');
        // Yol uzunluğu sınırı içinde kalsın diye üstten sınırla.
        return sonuc.Length <= 100 ? sonuc : sonuc[..100].TrimEnd();
    }
}
