/*
 * Stores passwords as base64 PBKDF2-SHA256 hashes with a random 16-byte salt and 100000
 * iterations, and makes short recovery codes. A stored hash is checked only by recomputing it, so
 * CreateHash and Verify must share the same Compute settings.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TelmeTor.Services
{
    public static class PasswordHelper
    {
        private const int Iterations = 100000;

        public static void CreateHash(string password, out string hash, out string salt)
        {
            byte[] saltBytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(saltBytes);
            salt = Convert.ToBase64String(saltBytes);
            hash = Compute(password, saltBytes);
        }

        public static bool Verify(string password, string hash, string salt)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
            // A salt that is not valid base64 throws and counts as a failed match.
            try { return SlowEquals(Compute(password, Convert.FromBase64String(salt)), hash); }
            catch { return false; }
        }

        public static string CreateRecoveryCode()
        {
            // 32 characters without I, O, 0 and 1; since 256 is a multiple of 32, byte % 32 picks
            // each character evenly.
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var c = new char[8];
            for (int i = 0; i < 8; i++) c[i] = chars[bytes[i] % chars.Length];
            // Codes look like ABCD-EFGH; NormalizeRecoveryCode strips the dash and casing so typed
            // input can be compared.
            return new string(c, 0, 4) + "-" + new string(c, 4, 4);
        }

        public static string NormalizeRecoveryCode(string code)
        {
            var sb = new StringBuilder();
            string u = (code ?? "").ToUpperInvariant();
            for (int i = 0; i < u.Length; i++) if (char.IsLetterOrDigit(u[i])) sb.Append(u[i]);
            return sb.ToString();
        }

        private static string Compute(string password, byte[] salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        private static bool SlowEquals(string a, string b)
        {
            // Compute always yields 44 base64 characters for 32 bytes, so a length mismatch only
            // comes from a malformed stored hash.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // Every character difference is combined instead of stopping at the first mismatch, so
            // the time taken does not depend on where the strings differ.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
