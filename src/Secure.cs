using System;
using System.Security.Cryptography;
using System.Text;

namespace KeyReverse
{
    // DPAPI (CurrentUser): the data can be decrypted only by the current Windows user.
    internal static class Secure
    {
        /// <summary>
        /// Output is Base64 of the protected bytes; Unprotect expects the same format and throws if
        /// another Windows user or corrupted text is given.
        /// </summary>
        public static string Protect(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string b64)
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }

    internal sealed class ClipItem
    {
        public string Text { get; set; }
        public DateTime Time { get; set; }
    }
}
