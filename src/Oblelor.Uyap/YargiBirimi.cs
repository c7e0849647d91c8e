using Oblelor.Core.Dosyalar;

namespace Oblelor.Uyap;

/// <summary>Bir yargı türündeki birim türü (ör. tablo 1101, İcra Dairesi).</summary>
public sealed record YargiBirimi(string Tablo, string Ad);

/// <summary>Bir yargı birimindeki mahkeme ya da daire.</summary>
public sealed record Mahkeme(string BirimId, string BirimAdi);

/// <summary>Dosyanın borçlusu: kişide ad soyad ve TC kimlik no, kurumda unvan ve vergi no.</summary>
public sealed record BorcluKaydi(string AdSoyad, long KisiKurumId, string? TcKimlikNo);

/// <summary>EGM sorgusunda bulunan araç; haciz talebinde plaka jetonu kullanılır.</summary>
public sealed record EgmArac(string PlakaJetonu, string MaskeliPlaka, string Aciklama);

/// <summary>UYAP'ta kayıtlı kurum (işveren, banka...).</summary>
public sealed record KurumKaydi(long KisiKurumId, string KurumAdi);

/// <summary>Bir evrakın arşivdeki yeri ve indirme durumu.</summary>
public sealed record ArsivKaydi(int Sira, Evrak Evrak, string GoreliYol, string Durum, string? Hata);

/// <summary>
/// Klasor is the archive folder. Kayitlar holds one ArsivKaydi per evrak, with its Durum and, when
/// set, its Hata text.
/// </summary>
public sealed record ArsivSonucu(string Klasor, IReadOnlyList<ArsivKaydi> Kayitlar);
