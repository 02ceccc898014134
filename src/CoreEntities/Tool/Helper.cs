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

        /// <summary>The amount in Indonesian words ("terbilang"), e.g. 1500 gives "seribu lima ratus".</summary>
        public static string ToIndonesianWords(long number)
        {
            if (number < 0) return "minus " + ToIndonesianWords(-number);
            string[] units = { "nol", "satu", "dua", "tiga", "empat", "lima", "enam", "tujuh", "delapan", "sembilan", "sepuluh", "sebelas" };
            string Part(long unit, string name, string one) =>
                (number / unit == 1 && one != null ? one : ToIndonesianWords(number / unit) + " " + name)
                + (number % unit > 0 ? " " + ToIndonesianWords(number % unit) : "");
            if (number < 12) return units[number];
            if (number < 20) return units[number - 10] + " belas";
            if (number < 100) return Part(10, "puluh", null);
            if (number < 1000) return Part(100, "ratus", "seratus");
            if (number < 1_000_000) return Part(1000, "ribu", "seribu");
            if (number < 1_000_000_000) return Part(1_000_000, "juta", null);
            if (number < 1_000_000_000_000) return Part(1_000_000_000, "miliar", null);
            if (number < 1_000_000_000_000_000) return Part(1_000_000_000_000, "triliun", null);
            return Part(1_000_000_000_000_000, "kuadriliun", null);
        }
    }
}
