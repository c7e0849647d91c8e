namespace Oblelor.Uyap;

/// <summary>Kart erişimi ya da kartla imzalama sırasında kullanıcıya gösterilecek hata.</summary>
public sealed class KartHatasi : Exception
{
    /// <summary>
    /// The message becomes Exception.Message unchanged, so word it for the user.
    /// </summary>
    public KartHatasi(string mesaj) : base(mesaj)
    {
    }
}
