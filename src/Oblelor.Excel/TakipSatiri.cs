namespace Oblelor.Excel;

/// <summary>Takip tablosundaki bir dosya satırı; sonuçlar aynı satır numarasına geri yazılır.</summary>
public sealed class TakipSatiri
{
    /// <summary>
    /// One-based worksheet row number. Results are written back to this row.
    /// </summary>
    public int SatirNo { get; init; }
    public string IcraDairesi { get; init; } = "";
    public string DosyaNo { get; init; } = "";
    public string? Borclu { get; init; }
    /// <summary>Önceki SGK sonucundan çıkarılan işveren adı.</summary>
    public string? Isveren { get; init; }
    public string? BirimId { get; init; }
}
