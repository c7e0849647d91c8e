/*
 * Holds a reply text and its trace entries, empty unless set.
 */
namespace Oblelor.Yapayzeka;

public sealed class DanismaYaniti
{
	public required string Metin { get; init; }
	public IReadOnlyList<AracIzi> Izler { get; init; } = [];
}
