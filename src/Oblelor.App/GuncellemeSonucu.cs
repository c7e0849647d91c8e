namespace Oblelor.App;

/// <summary>Güncelleme denetiminin sonucu; <see cref="Bilgi"/> indirilecek sürümdür.</summary>
public sealed record GuncellemeSonucu(bool KurulumDisi, bool GuncellemeVar, string Mesaj, Velopack.UpdateInfo? Bilgi);
