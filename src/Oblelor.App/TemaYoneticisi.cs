using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Oblelor.Core;

namespace Oblelor.App;

/// <summary>Tema kimliği.</summary>
public enum Tema { Acik, Koyu }

/// <summary>
/// Açık/koyu tema geçişini yönetir.
///
/// Renkler XAML içinde <c>DynamicResource</c> yoluyla bağlıdır; tema sözlüğü değişince o anahtarlar
/// otomatik olarak güncellenir, hiçbir pencere tek tek boyanmaz.
///
/// Tercih diske yazılır — uygulama her açıldığında son seçilen tema gelsin.
/// </summary>
public static class TemaYoneticisi
{
    private const string AcikYol = "Temalar/AcikTema.xaml";
    private const string KoyuYol = "Temalar/KoyuTema.xaml";

    [DllImport("dwmapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DwmSetWindowAttribute(nint pencere, int oznitelik, ref int deger, int boyut);

    private static string AyarDosyasi => Path.Combine(UrunKimligi.VeriKlasoru, "tema.txt");

    /// <summary>Geçerli tema.</summary>
    public static Tema Gecerli { get; private set; } = Tema.Acik;

    /// <summary>Tema değişince tetiklenir — elle çizilen ekran öğeleri yeniden değerlendirilebilsin.</summary>
    public static event EventHandler? Degisti;

    /// <summary>Önceki seçimi okur. Yoksa açık tema.</summary>
    public static void Baslat()
    {
        var tema = Tema.Acik;
        try
        {
            // Only "koyu", trimmed and in any case, selects dark. Any other content selects light.
            if (File.Exists(AyarDosyasi) &&
                File.ReadAllText(AyarDosyasi).Trim().Equals("koyu", StringComparison.OrdinalIgnoreCase))
                tema = Tema.Koyu;
        }
        catch (IOException) { /* okunamayınca varsayılan */ }
        catch (UnauthorizedAccessException) { }

        // The preference is not saved here, so startup never rewrites the file.
        Uygula(tema, kaydet: false);
    }

    /// <summary>Açık ↔ koyu geçişi.</summary>
    public static void Degistir() => Uygula(Gecerli == Tema.Koyu ? Tema.Acik : Tema.Koyu);

    /// <summary>Temayı uygular. <paramref name="kaydet"/> yalnızca kullanıcı kendi değiştirdiğinde doğrudur.</summary>
    public static void Uygula(Tema tema, bool kaydet = true)
    {
        var uygulama = Application.Current;
        var sozluk = uygulama?.Resources.MergedDictionaries;
        // With no Application, nothing changes: Gecerli stays the same and Degisti is not raised.
        if (uygulama is null || sozluk is null) return;

        var yeni = new ResourceDictionary
        {
            Source = new Uri(tema == Tema.Koyu ? KoyuYol : AcikYol, UriKind.Relative),
        };

        // Önceki tema sözlüğünü kaldır, yenisini ilk girdi olarak ekle; DynamicResource
        // bağlı renkler yeni sözlüğe göre güncellenir.
        for (var i = sozluk.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt does not shift entries not yet visited. Matching
            // on the file-name suffix removes either theme however its Source was written.
            var kaynak = sozluk[i].Source?.OriginalString ?? "";
            if (kaynak.EndsWith("AcikTema.xaml", StringComparison.OrdinalIgnoreCase) ||
                kaynak.EndsWith("KoyuTema.xaml", StringComparison.OrdinalIgnoreCase))
                sozluk.RemoveAt(i);
        }
        // Merged dictionaries are searched from last to first. Placing the theme at index 0 lets
        // any later dictionary override its keys.
        sozluk.Insert(0, yeni);
        // Gecerli is set before BasligiBoyat, because BasligiBoyat reads it.
        Gecerli = tema;

        if (kaydet) Kaydet(tema);

        // Açık pencerelerin Windows başlık çubuğu rengi
        foreach (var pencere in uygulama.Windows.OfType<Window>()) BasligiBoyat(pencere);

        Degisti?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Windows başlık çubuğunu açık/karanlık yapar — <c>DWMWA_USE_IMMERSIVE_DARK_MODE</c> (20),
    /// olmazsa eski sürümlerdeki 19. Pencere tutamacı henüz yoksa oluşunca yeniden denenir.
    /// Desteklemeyen sürümde sessiz geçer.
    /// </summary>
    public static void BasligiBoyat(Window pencere)
    {
        var tutamac = new WindowInteropHelper(pencere).Handle;
        if (tutamac == IntPtr.Zero)
        {
            // The handler runs once a handle exists and reads the Gecerli value current at that
            // moment.
            pencere.SourceInitialized += (s, _) => { if (s is Window w) BasligiBoyat(w); };
            return;
        }
        // 1 asks for a dark title bar and 0 for a light one.
        var deger = Gecerli == Tema.Koyu ? 1 : 0;
        // A return value of 0 is success, which stops the loop. If both attributes fail, the title
        // bar is left as it is.
        foreach (var oznitelik in new[] { 20, 19 })
            if (DwmSetWindowAttribute(tutamac, oznitelik, ref deger, sizeof(int)) == 0) return;
    }

    private static void Kaydet(Tema tema)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AyarDosyasi)!);
            File.WriteAllText(AyarDosyasi, tema == Tema.Koyu ? "koyu" : "acik");
        }
        catch (IOException) { /* yazılamasa da uygulama çalışır */ }
        catch (UnauthorizedAccessException) { }
    }
}
