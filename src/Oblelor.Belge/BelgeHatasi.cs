namespace Oblelor.Belge;

/// <summary>Belge okunamadığında kullanıcıya gösterilecek nedenle atılır.</summary>
public sealed class BelgeHatasi : Exception
{
    public BelgeHatasi(string mesaj) : base(mesaj) { }

    /// <summary>
    /// Keeps the underlying failure as the inner exception.
    /// </summary>
    public BelgeHatasi(string mesaj, Exception ic) : base(mesaj, ic) { }
}
