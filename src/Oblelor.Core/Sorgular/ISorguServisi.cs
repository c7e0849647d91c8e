using Oblelor.Core.Dosyalar;

namespace Oblelor.Core.Sorgular;

/// <summary>Bir dosya listesi için borçlu sorgularını çalıştıran servis.</summary>
public interface ISorguServisi
{
    /// <summary>
    /// Runs the given query types for each file. Progress reports completed versus total files and
    /// the file number currently being processed.
    /// </summary>
    Task<IReadOnlyList<SorguSonucu>> TopluSorguCalistirAsync(IReadOnlyCollection<DosyaKaydi> dosyalar,
        IReadOnlyCollection<SorguTuru> sorguTurleri, IProgress<SorguIlerleme>? ilerleme = null, CancellationToken ct = default);
}

/// <summary>Toplu sorgunun ilerlemesi.</summary>
public sealed record SorguIlerleme(int TamamlananDosyaSayisi, int ToplamDosyaSayisi, string GuncelDosyaNo);
