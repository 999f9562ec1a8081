/*
 * Encrypts strings with Windows DPAPI under the current user's scope and marks each result with a
 * "DPAPI:" prefix followed by Base64. Unprotect strips that prefix and decrypts. Text without the
 * prefix comes back unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TORLANIX.Infrastructure.Security
{
    public static class DataProtectionHelper
    {
        /// <summary>
        /// Extra entropy mixed into every Protect and Unprotect call; data protected with one value
        /// of these bytes will not unprotect with another.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        public static string Protect(string plaintext)
        {
            // Null and empty input both return an empty string, with no prefix added.
            if (string.IsNullOrEmpty(plaintext))
                return string.Empty;

            try
            {
                byte[] encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(plaintext),
                    Entropy,
                    DataProtectionScope.CurrentUser
                );
                return "DPAPI:" + Convert.ToBase64String(encrypted);
            }
            catch (Exception)
            {
                // Fallback to plaintext if DPAPI fails
                return plaintext;
            }
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText))
                return string.Empty;

            // The prefix check is case-sensitive, and only prefixed text is decrypted.
            if (!protectedText.StartsWith("DPAPI:"))
                return protectedText;

            try
            {
                string base64 = protectedText.Substring("DPAPI:".Length);
                byte[] encryptedBytes = Convert.FromBase64String(base64);
                
                byte[] decryptedBytes = ProtectedData.Unprotect(
                    encryptedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser
                );
                
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (Exception)
            {
                // Invalid Base64 or a failed decrypt, for example data protected by another
                // Windows user, returns the input unchanged with its prefix.
                return protectedText;
            }
        }
    }
}
