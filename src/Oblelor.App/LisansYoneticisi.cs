using System.IO;
using Oblelor.Core.Lisans;

namespace Oblelor.App;

/// <summary>Uygulamanın geçerli lisansını tutar; lisans değişince olay atar.</summary>
public static class LisansYoneticisi
{
    public static event EventHandler? Degisti;

    public static LisansDurumu Durum { get; private set; } = LisansDurumu.Yok;

    /// <summary>Uygulama açılışında dosyadan yükler.</summary>
    public static void Yukle()
    {
        Durum = LisansDeposu.Yukle();
        try
        {
            string satir =
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Lisans yükleme: yol={LisansDeposu.VarsayilanYol} " +
                $"var={File.Exists(LisansDeposu.VarsayilanYol)} gecerli={Durum.Gecerli} " +
                $"lisans={(Durum.Lisans is null ? "yok" : Durum.Lisans.Seri)} hata={Durum.Hata ?? "-"}" + Environment.NewLine;
            // Any failure here, even a path without a directory, is swallowed below.
            string gunlukYol = Path.Combine(Path.GetDirectoryName(LisansDeposu.VarsayilanYol)!, "lisans.log");
            File.AppendAllText(gunlukYol, satir);
        }
        catch (Exception) { /* teşhis kaydı asla akışı bozmaz */ }
        // Raised last, after Durum is replaced and logging is attempted, so handlers read the new
        // state; sender is always null.
        Degisti?.Invoke(null, EventArgs.Empty);
    }

    public static bool Acik(string? ozellik)
    {
        // Yalnız bilinçli olarak ödenmeye bağlı tutulan özelliklerde kapıdır; özellik adı
        // null ise her zaman açıktır.
        return ozellik is null || (Durum.Gecerli && Durum.Lisans!.OzellikAcik(ozellik));
    }

    public static LisansDurumu Kur(string dosyaYolu)
    {
        LisansDurumu durum = LisansDeposu.Kur(dosyaYolu);
        // Reloads so Durum and Degisti follow the installed file; the caller still gets Kur's own
        // result.
        Yukle();
        return durum;
    }

    public static void Kaldir()
    {
        LisansDeposu.Kaldir();
        Yukle();
    }
}
