using System;
using System.Security.Cryptography;
using System.Text;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// AES encryption of the attribute texts written to NFC tags, with a key made from the client's GUID.
    /// The encrypted data is AES-GCM: the 12-byte nonce, the 16-byte tag, then the cipher text (as long as the UTF-8 text),
    /// so that data encrypted with another key is refused instead of read as garbage.
    /// </summary>
    public static class EncryptUtility
    {
        private const int NonceLength = 12;
        private const int TagLength = 16;

        public static byte[] EncryptString(string text, string key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
            // Layout nonce, tag, cipher text: "abc" gives 12 + 16 + 3 = 31 bytes.
            byte[] data = new byte[NonceLength + TagLength + plain.Length];
            var nonce = new Span<byte>(data, 0, NonceLength);
            // A new random nonce on each call, so the same text never gives the same bytes twice
            // under one key.
            RandomNumberGenerator.Fill(nonce);

            using (var aes = new AesGcm(GetKeyBytes(key), TagLength))
            {
                // The cipher text goes after the tag and the tag into bytes 12 to 27, matching the
                // layout that DecryptByteArray reads.
                aes.Encrypt(nonce, plain, new Span<byte>(data, NonceLength + TagLength, plain.Length), new Span<byte>(data, NonceLength, TagLength));
            }
            return data;
        }

        /// <returns>The decrypted text, or null when the data was not encrypted with this key</returns>
        public static string DecryptByteArray(byte[] data, string key)
        {
            // Fewer than 28 bytes cannot hold the nonce and tag. Exactly 28 bytes decrypt to an
            // empty text.
            if (data == null || data.Length < NonceLength + TagLength)
            {
                return null;
            }

            byte[] plain = new byte[data.Length - NonceLength - TagLength];
            try
            {
                using (var aes = new AesGcm(GetKeyBytes(key), TagLength))
                {
                    aes.Decrypt(new ReadOnlySpan<byte>(data, 0, NonceLength), new ReadOnlySpan<byte>(data, NonceLength + TagLength, plain.Length), new ReadOnlySpan<byte>(data, NonceLength, TagLength), plain);
                }
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        // 256-bit key: SHA-256 of the key text
        private static byte[] GetKeyBytes(string key)
        {
            // Any key text gives 32 bytes, the size of an AES-256 key.
            return SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));
        }
    }
}
