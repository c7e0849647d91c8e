namespace Oblelor.Ictihat;

/// <summary>Mevzuat metnindeki bir madde: numara, tür (EK, GEÇİCİ ya da boş), kenar başlığı ve metindeki aralığı.</summary>
public sealed record MevzuatMaddesi(string No, string Tur, string Baslik, int Bas, int Son)
{
    /// <summary>"GEÇİCİ MADDE 1 — Kenar başlığı" gibi gösterim.</summary>
    public string Etiket => $"{(Tur.Length > 0 ? Tur + " " : "")}MADDE {No}{(Baslik.Length > 0 ? " — " + Baslik : "")}";
}

/// <summary>Metin içi aramada bir eşleşme: özgün metindeki yeri, içinde bulunduğu madde ve önizlemesi.</summary>
public sealed record MevzuatEslesmesi(int Bas, int Uzunluk, MevzuatMaddesi? Madde, string Onizleme);
