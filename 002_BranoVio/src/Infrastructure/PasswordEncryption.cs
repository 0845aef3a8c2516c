/*
 * Wraps DPAPI for the current Windows user: a string becomes Base64 of its protected UTF-8 bytes
 * and back, so only the same user can decrypt it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BranoVio.Infrastructure
{
    /// <summary>
    /// Encrypts the EWS password for the current Windows user (DPAPI).
    /// </summary>
    public static class PasswordEncryption
    {
        public static string encrypt(string password)
        {
            // A null password is encrypted as the empty string.
            byte[] plain = Encoding.UTF8.GetBytes(password ?? "");
            return Convert.ToBase64String(ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }

        public static string decrypt(string encryptedPassword)
        {
            byte[] cipher = Convert.FromBase64String(encryptedPassword);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
        }
    }
}
