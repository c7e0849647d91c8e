/*
 * Single query result shared by all sources, with init-only properties: the four required ones
 * must be set when the object is created, and the rest stay null unless given.
 */
namespace Oblelor.Core.Sorgular;

/// <summary>
/// Tüm kaynaklardan gelen sorgu sonuçlarının ortak modeli.
/// </summary>
public sealed class SorguSonucu
{
    public required string DosyaNo { get; init; }
    public required SorguTuru SorguTuru { get; init; }
    public required DateTimeOffset SorguTarihi { get; init; }
    public required bool Basarili { get; init; }
    public string? OzetSonuc { get; init; }
    public string? HamVeri { get; init; }
    public string? HataMesaji { get; init; }

    /// <summary>
    /// These optional fields hold debtor and file identifiers, so the same type serves every
    /// SorguTuru.
    /// </summary>
    public string? Borclu { get; init; }
    public string? BorcluTcVn { get; init; }
    public string? KisiKurumId { get; init; }
    public string? DosyaId { get; init; }
    public string? BirimId { get; init; }
    public string? IcraDairesi { get; init; }
}
