namespace Oblelor.Core.Belgeler;

/// <summary>Bir belgenin içindeki metin ve bilinmesinde fayda var bilgiler.</summary>
public sealed class BelgeMetni
{
    /// <summary>
    /// Only Metin must be set when the object is created; the others can be left out.
    /// </summary>
    public required string Metin { get; init; }
    public string Uzanti { get; init; }
    public int Uzunluk { get; init; }
    public bool TaranmisMi { get; init; }
    public bool AtlandiOcr { get; init; }
}
