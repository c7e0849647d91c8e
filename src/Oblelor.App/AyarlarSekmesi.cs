namespace Oblelor.App;

/// <summary>Ayarlar penceresinin sekmeleri, penceredeki sırayla.</summary>
public enum AyarlarSekmesi { Yapayzeka, Lisans, Guncelleme, Diger }
