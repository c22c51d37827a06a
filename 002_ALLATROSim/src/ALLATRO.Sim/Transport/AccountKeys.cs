using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ALLATRO.Sim.Transport
{
    /// <summary>
    /// Account keys: 32 cryptographically random bytes written as 64 hex
    /// characters. The stored form is the SHA-256 of the key's bytes. Entry
    /// tolerates surrounding spaces and upper case.
    /// </summary>
    public static class AccountKeys
    {
        /// <summary>Key length in bytes, and in hex characters.</summary>
        public const int Bytes = 32;
        public const int TextLength = 64;

        public const int MaxPerAccount = 16;

        /// <summary>Cryptographic random source for new keys.</summary>
        private static readonly RandomNumberGenerator Source = RandomNumberGenerator.Create();

        /// <summary>A brand-new key: 32 CSPRNG bytes as 64 lowercase hex
        /// characters.</summary>
        public static string NewKey()
        {
            byte[] bytes = new byte[Bytes];
            lock (Source)
            {
                Source.GetBytes(bytes);
            }
            return ToHex(bytes);
        }

        /// <summary>The key trimmed and lower-cased when it is exactly 64 hex
        /// characters; null otherwise.</summary>
        public static string Normalize(string text)
        {
            if (text == null) return null;
            string t = text.Trim();
            if (t.Length != TextLength) return null;
            for (int i = 0; i < t.Length; i++)
            {
                if (HexValue(t[i]) < 0) return null;
            }
            return t.ToLowerInvariant();
        }

        public static bool IsWellFormed(string text) => Normalize(text) != null;

        /// <summary>
        /// The stored form: SHA-256 over the key's 32 bytes, lowercase hex — 64
        /// characters. Null for input that fails <see cref="Normalize"/>.
        /// </summary>
        public static string HashOf(string key)
        {
            string norm = Normalize(key);
            if (norm == null) return null;
            byte[] bytes = new byte[Bytes];
            for (int i = 0; i < Bytes; i++)
            {
                bytes[i] = (byte)((HexValue(norm[2 * i]) << 4) | HexValue(norm[2 * i + 1]));
            }
            using (SHA256 digest = SHA256.Create())
            {
                return ToHex(digest.ComputeHash(bytes));
            }
        }

        /// <summary>Whether <paramref name="text"/> is a well-formed stored hash:
        /// 64 lowercase hex characters.</summary>
        public static bool IsHash(string text)
        {
            if (text == null || text.Length != TextLength) return false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>Display form of a stored hash: its first eight characters.</summary>
        public static string Short(string hash) =>
            string.IsNullOrEmpty(hash) ? "-" : hash.Substring(0, Math.Min(8, hash.Length));

        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }

    /// <summary>An account key handed out for a name.</summary>
    public sealed class AccountKeyGrant
    {
        public string Name;
        public string Key;
    }
}
