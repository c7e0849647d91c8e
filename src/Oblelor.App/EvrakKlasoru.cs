using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Oblelor.App
{
    /// <summary>
    /// Bir klasörü Windows Explorer'da açan ortak yardımcı. Explorer başlatılamazsa klasör yolu
    /// panoya kopyalanır; kullanıcı oraya kendisi gidebilir.
    /// </summary>
    public static class EvrakKlasoru
    {
        /// <summary>
        /// Verilen klasörü Explorer'da açar; <paramref name="seciliDosya"/> verilmiş ve mevcutsa
        /// Explorer o dosya seçili olarak açılır.
        /// </summary>
        public static void Ac(string klasor, string? seciliDosya = null)
        {
            try
            {
                // The /select form is used only when the file exists; otherwise the folder itself
                // opens. Quotes keep paths with spaces as one argument.
                var argumanlar = seciliDosya is not null && File.Exists(seciliDosya)
                    ? $"/select,\"{seciliDosya}\""
                    : $"\"{klasor}\"";

                // Any failure to start Explorer falls through to the clipboard copy below. A
                // clipboard error is swallowed too, so this method never throws.
                Process.Start(new ProcessStartInfo("explorer.exe", argumanlar)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.SystemDirectory
                });
            }
            catch (Exception)
            {
                // Explorer açılamadıysa klasör yolu panoya kopyalanır.
                try { Clipboard.SetText(klasor); }
                catch (Exception) { }
            }
        }
    }
}
