/*
 * Builds the model written to Excel. Every query result becomes exactly one row in Satirlar, and
 * each registration found in an SGK result also becomes a row in Tesciller. Both lists follow the
 * order of the input results.
 */
using Oblelor.Core.Sorgular;

namespace Oblelor.Excel;

/// <summary>Sorgu sonuçlarının Excel'e yazılan hali: her sorgu bir satır, SGK tescilleri ayrı sayfada.</summary>
public sealed class SorguRaporu
{
    public List<SorguRaporSatiri> Satirlar { get; } = new();
    public List<TescilSatiri> Tesciller { get; } = new();
}

public sealed record SorguRaporSatiri(string? IcraDairesi, string DosyaNo, string? Borclu, string? BorcluTcVn,
    string SorguTuruAdi, DateTime SorguTarihi, string? Sonuc, string IsyeriSicilNo, string IseGiris,
    string Durum, string? Hata, string? BirimId);

public sealed record TescilSatiri(string? IcraDairesi, string DosyaNo, string? Borclu, string Isyeri,
    string Sicil, string Giris, string Cikis, string Durum);

public static class SorguRaporuKurucu
{
    public static SorguRaporu Kur(IReadOnlyList<SorguSonucu> sonuclar)
    {
        var rapor = new SorguRaporu();
        foreach (var s in sonuclar)
        {
            // Only SGK results are parsed; other query types get an empty list, so their
            // registration columns stay blank.
            var tesciller = s.SorguTuru == SorguTuru.Sgk ? SgkTescilCikarici.Cikar(s.HamVeri) : [];
            // The first still-employed registration, in JSON order, fills the registry number and
            // entry date columns. With none, both columns are "".
            var aktif = tesciller.FirstOrDefault(t => t.HalenCalisiyor);
            // The query time is converted to local time, and the status column is TAMAM or HATA
            // depending on Basarili.
            rapor.Satirlar.Add(new SorguRaporSatiri(s.IcraDairesi, s.DosyaNo, s.Borclu, s.BorcluTcVn,
                SorguTuruAdlari.Ad(s.SorguTuru), s.SorguTarihi.LocalDateTime, s.OzetSonuc,
                aktif?.Sicil ?? "", aktif?.GirisTarihi ?? "", s.Basarili ? "TAMAM" : "HATA", s.HataMesaji, s.BirimId));
            // Every registration is listed, including past ones, each marked ÇALIŞIYOR or AYRILDI.
            foreach (var t in tesciller)
                rapor.Tesciller.Add(new TescilSatiri(s.IcraDairesi, s.DosyaNo, s.Borclu, t.Unvan, t.Sicil,
                    t.GirisTarihi, t.CikisTarihi, t.HalenCalisiyor ? "ÇALIŞIYOR" : "AYRILDI"));
        }
        return rapor;
    }
}
