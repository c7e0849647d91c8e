using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblelor.App
{
    /// <summary>
    /// API anahtarı gibi gizli ayarların diske <b>korumalı</b> (DPAPI) yazım/okuma yardımcısı:
    /// değerler Windows kullanıcı hesabına bağlı şifrelenerek saklanır; başka bir hesapta çözülemez.
    /// </summary>
    public static class GizliDeger
    {
        /// <summary>
        /// This is the DPAPI entropy. Changing it makes every previously stored value fail to
        /// decrypt, so Coz returns null.
        /// </summary>
        private static readonly byte[] Tuz = Encoding.UTF8.GetBytes("Savunma.ApiAnahtari.v1");

        /// <summary>Düz metni korumalı (Base64) biçime çevirir; boşsa null.</summary>
        public static string? Koru(string? duzMetin)
        {
            if (string.IsNullOrWhiteSpace(duzMetin)) return null;
            // The text is trimmed first, so Coz returns the trimmed value, not the original input.
            var veri = ProtectedData.Protect(Encoding.UTF8.GetBytes(duzMetin.Trim()), Tuz,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(veri);
        }

        /// <summary>Korumalı Base64'ü çözer; bozuk ya da başka kullanıcıya ait veri null sayılır.</summary>
        public static string? Coz(string? korumali)
        {
            if (string.IsNullOrWhiteSpace(korumali)) return null;
            try
            {
                // Bad Base64 raises FormatException. Data from another account or other entropy
                // raises CryptographicException. Both yield null.
                var veri = ProtectedData.Unprotect(Convert.FromBase64String(korumali), Tuz,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(veri);
            }
            catch (Exception x) when (x is CryptographicException or FormatException) { return null; }
        }
    }
}
