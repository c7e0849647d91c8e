/*
 * Contract for module metadata; LisansOzelligi defaults to null, so implementers may leave it out.
 */
namespace Oblelor.Core.Moduller;

public interface IModul
{
    string Ad { get; }
    string Aciklama { get; }
    string Simge { get; }
    string Grup { get; }
    int Sira { get; }

    string? LisansOzelligi => null;
}
