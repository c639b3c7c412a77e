/*
 * Converts strings to and from Base64 text using AES in CBC mode with one built-in key, so any
 * machine running this code reads the same ciphertext. EncryptString and DecryptString set up the
 * key and IV the same way, and neither throws. Encryption falls back to plain Base64, and
 * decryption falls back to Base64 decoding and then to the input itself. DecryptStringSafe first
 * tries machine-scoped DPAPI and passes anything it cannot unprotect to DecryptString.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenlaVex
{
    public static class CrossMachineCryptoHelper
    {
        // Fixed key so that every computer can decrypt the same ciphertext
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("<CONFIG_ENCRYPTION_KEY>");

        /// <summary>
        /// Encrypt with AES-CBC, output Base64
        /// </summary>
        public static string EncryptString(string plainText)
        {
            // Null and empty input both give an empty string, as DecryptString does, so the pair
            // round-trips.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    byte[] iv = new byte[16];
                    // The IV is the first 16 bytes of the key, one AES block. DecryptString
                    // repeats this exact copy, and a change here must be mirrored there, or
                    // decryption produces wrong bytes and falls back.
                    Array.Copy(Key, 0, iv, 0, 16);
                    aes.IV = iv;

                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                            cs.Write(plainBytes, 0, plainBytes.Length);
                            // Emits the final PKCS7-padded block before the buffer is read. For
                            // example, 5 bytes of text pad out to one 16-byte block.
                            cs.FlushFinalBlock();
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch
            {
                // On any failure the result is unencrypted Base64 of the UTF-8 text, which the
                // second stage of DecryptString decodes back.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
            }
        }

        /// <summary>
        /// AES-CBC decryption, input Base64, return plain text
        /// </summary>
        public static string DecryptString(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    byte[] iv = new byte[16];
                    Array.Copy(Key, 0, iv, 0, 16);
                    aes.IV = iv;

                    byte[] cipherBytes = Convert.FromBase64String(cipherText);

                    using (var ms = new MemoryStream(cipherBytes))
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (var sr = new StreamReader(cs))
                            {
                                // StreamReader decodes the bytes as UTF-8 by default, matching the
                                // encoding EncryptString used.
                                return sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch
            {
                try
                {
                    return Encoding.UTF8.GetString(Convert.FromBase64String(cipherText));
                }
                catch
                {
                    // Input that is not valid Base64 is returned unchanged.
                    return cipherText;
                }
            }
        }

        /// <summary>
        /// Compatibility with old plaintext/DPAPI data: DPAPI is tried first, as DecryptString never fails
        /// (it falls back to Base64 and then to the text itself).
        /// </summary>
        public static string DecryptStringSafe(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            try
            {
                byte[] cipherBytes = Convert.FromBase64String(text);
                // Uses LocalMachine scope, so data protected on another computer fails here and
                // continues to the AES path.
                byte[] plainBytes = ProtectedData.Unprotect(cipherBytes, null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return DecryptString(text);
            }
        }
    }
}
