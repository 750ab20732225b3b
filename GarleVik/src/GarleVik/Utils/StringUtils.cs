using System.Security.Cryptography;
using System.Text;

namespace GarleVik.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text; null hashes as the empty string.
        /// </summary>
        public static string Sha256Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
