using System.Security.Cryptography;
using System.Text;

namespace CoreEntities.Tool
{
    public static class Helper
    {
        /// <summary>SHA-256 of the UTF-8 text, as lower-case hex.</summary>
        public static string GenerateHashSHA256(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
