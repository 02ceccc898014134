/*
 * Helper functions used across the services: SHA-256 hashing, decrypting and decompressing BPJS
 * responses, writing amounts as Indonesian words, Newtonsoft JSON settings, FHIR UTC timestamps,
 * QR code images, finding text in PDFs, stripping HTML and reading the current user id. Each
 * method works only on its arguments and keeps no state, so calls have no required order.
 * LzStringDecrypt is the one multi-stage path: AES decryption comes first, then a 6-bit reader and
 * an LZW dictionary rebuild the text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CoreEntities.Tool
{
    public static class Helper
    {
        /// <summary>SHA-256 of the UTF-8 text, as lower-case hex.</summary>
        public static string GenerateHashSHA256(string text)
        {
            // Convert.ToHexString writes upper case, so ToLowerInvariant is needed for lower hex;
            // the result is always 64 characters, and a null text throws in GetBytes.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>
        /// Decrypts a BPJS response: Base64 -> AES-256-CBC (key SHA-256 of <paramref name="key"/>, IV its
        /// first 16 bytes) -> LZ-string decompressFromEncodedURIComponent.
        /// </summary>
        public static string LzStringDecrypt(string key, string text)
        {
            // SHA-256 of the key gives exactly 32 bytes, the AES-256 key size, and its first 16
            // bytes also serve as the IV, so one key string always yields the same key and IV
            // pair.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            using var aes = Aes.Create();
            aes.Key = hash;
            // FromBase64String throws FormatException on bad Base64, and DecryptCbc (PKCS7 padding
            // by default) throws CryptographicException when the key or data is wrong.
            var plain = Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(text), hash[..16]));
            // Each character stands for its index in this alphabet, read as a 6-bit value.
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+-$";
            // A '+' that URL or form decoding turned into a space is put back before lookup.
            var input = plain.Replace(' ', '+');
            // val is the current character's 6-bit value, position is the mask of the next bit (32
            // is the top of six bits), and index is the next character to load; on empty input val
            // starts at 0.
            int val = input.Length > 0 ? alphabet.IndexOf(input[0]) : 0, position = 32, index = 1;
            // Reads numBits bits, least significant first; for example, bits 1 then 0 with Read(2)
            // give 1*1 + 0*2 = 1.
            int Read(int numBits)
            {
                int bits = 0;
                // power doubles from 1 up to 1 << numBits, so the loop runs exactly numBits times.
                for (int power = 1; power != 1 << numBits; power <<= 1)
                {
                    int resb = val & position;
                    position >>= 1;
                    // After six bits the mask runs out and the next character is loaded; past the
                    // end it loads 0, but index keeps growing, which the main loop uses to detect
                    // the end.
                    if (position == 0)
                    {
                        position = 32;
                        val = index < input.Length ? alphabet.IndexOf(input[index]) : 0;
                        index++;
                    }
                    bits |= (resb > 0 ? 1 : 0) * power;
                }
                return bits;
            }
            // Codes 0, 1 and 2 are reserved (8-bit literal, 16-bit literal, end of stream), so
            // three null placeholders push real entries to index 3 onward.
            var dictionary = new List<string> { null, null, null };
            // enlargeIn counts the entries left before codes widen by one bit; the widths start as
            // in LZ-string, with 3 bits and 4 entries to go.
            int enlargeIn = 4, numBits = 3;
            var first = Read(2);
            // The first 2-bit code picks the width of the first literal; code 2 means an empty
            // stream and gives "".
            if (first == 2) return "";
            // The first character becomes dictionary entry 3 and the start of the output.
            string w = ((char)Read(first == 0 ? 8 : 16)).ToString();
            dictionary.Add(w);
            var result = new StringBuilder(w);
            while (true)
            {
                // The data ran out without an end marker, so the result is "".
                if (index > input.Length) return "";
                int c = Read(numBits);
                if (c == 2) return result.ToString();
                // Codes 0 and 1 bring in a new literal character: it is added to the dictionary, c
                // points to it, and it uses up one enlargeIn step.
                if (c < 2)
                {
                    dictionary.Add(((char)Read(c == 0 ? 8 : 16)).ToString());
                    c = dictionary.Count - 1;
                    // The new enlargeIn is 2 to the old width, then the width grows; for example,
                    // at width 3 this gives enlargeIn 8 and width 4.
                    if (--enlargeIn == 0) enlargeIn = 1 << numBits++;
                }
                // A code equal to the dictionary size is the LZW case of a code defined in this
                // very step, so the entry is w plus its first character (w "ab" gives "aba"); a
                // larger code gives null for corrupt input.
                string entry = c < dictionary.Count ? dictionary[c] : c == dictionary.Count ? w + w[0] : null;
                if (entry == null) return null;
                result.Append(entry);
                // As in LZW, each step adds the previous word plus the first character of the
                // current entry.
                dictionary.Add(w + entry[0]);
                w = entry;
                if (--enlargeIn == 0) enlargeIn = 1 << numBits++;
            }
        }

        /// <summary>The amount in Indonesian words ("terbilang"), e.g. 1500 gives "seribu lima ratus".</summary>
        public static string ToIndonesianWords(long number)
        {
            // A negative number gets "minus" before the words for its absolute value; for example,
            // -5 gives "minus lima".
            if (number < 0) return "minus " + ToIndonesianWords(-number);
            // The table runs to 11 because sepuluh and sebelas are single words, not "... belas"
            // forms.
            string[] units = { "nol", "satu", "dua", "tiga", "empat", "lima", "enam", "tujuh", "delapan", "sembilan", "sepuluh", "sebelas" };
            // Splits the number by unit: the quotient's words, then the name (or the one-word form
            // such as seribu when the quotient is exactly 1), then the remainder only if it is
            // nonzero. For example, 1500 gives "seribu" plus the words for 500, "lima ratus"; and
            // 1000 gives "seribu", not "seribu nol".
            string Part(long unit, string name, string one) =>
                (number / unit == 1 && one != null ? one : ToIndonesianWords(number / unit) + " " + name)
                + (number % unit > 0 ? " " + ToIndonesianWords(number % unit) : "");
            if (number < 12) return units[number];
            // 12 to 19; for example, 15 gives units[5] + " belas" = "lima belas".
            if (number < 20) return units[number - 10] + " belas";
            // For example, 42 gives "empat puluh" + " dua"; 20 gives "dua puluh".
            if (number < 100) return Part(10, "puluh", null);
            // 100 gives "seratus"; 250 gives "dua ratus lima puluh".
            if (number < 1000) return Part(100, "ratus", "seratus");
            if (number < 1_000_000) return Part(1000, "ribu", "seribu");
            // There is no one-word form from here up, so 1_000_000 gives "satu juta".
            if (number < 1_000_000_000) return Part(1_000_000, "juta", null);
            if (number < 1_000_000_000_000) return Part(1_000_000_000, "miliar", null);
            if (number < 1_000_000_000_000_000) return Part(1_000_000_000_000, "triliun", null);
            // A quotient of 1000 or more is itself put into words, for example "seribu
            // kuadriliun".
            return Part(1_000_000_000_000_000, "kuadriliun", null);
        }

        /// <summary>JSON with camelCase names, leaving out null members (FHIR allows no nulls).</summary>
        public static JsonSerializerSettings CamelCaseSetting()
        {
            // Builds a new settings object on each call, so a caller can change it without
            // affecting others.
            return new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), NullValueHandling = NullValueHandling.Ignore };
        }

        /// <summary>JSON with snake_case names (access_token, expires_in).</summary>
        public static JsonSerializerSettings SnakeCaseSetting()
        {
            // Null members are kept here, unlike CamelCaseSetting; a property such as ExpiresIn
            // maps to expires_in.
            return new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() } };
        }

        /// <summary>A FHIR dateTime in UTC, e.g. 2024-03-15T01:30:00+00:00.</summary>
        public static string ConvertToUtcDateFormat(DateTime date)
        {
            // ToUniversalTime treats Kind Unspecified as local time and leaves Utc values as they
            // are, so the offset can be fixed text; at UTC+7, 08:30 local becomes 01:30:00+00:00.
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture);
        }

        public static DateTime ConvertStringToDatetime(string date)
        {
            // Parsing uses the invariant culture whatever the server locale; unparseable text
            // throws FormatException, and null throws ArgumentNullException.
            return DateTime.Parse(date, CultureInfo.InvariantCulture);
        }

        /// <summary>A QR code of the text, as PNG bytes.</summary>
        public static byte[] GenerateQrCode(string text)
        {
            using var generator = new QRCoder.QRCodeGenerator();
            // Null text becomes an empty code; ECC level Q can recover about a quarter of damaged
            // modules, and each module is drawn 10 pixels wide.
            return new QRCoder.PngByteQRCode(generator.CreateQrCode(text ?? "", QRCoder.QRCodeGenerator.ECCLevel.Q)).GetGraphic(10);
        }

        /// <summary>Where the words holding the text stand in the PDF: page, and the lower left corner in PDF points.</summary>
        public static List<(int PageNumber, float X, float Y)> FindTextPositionInPdf(MemoryStream ms, string text)
        {
            // ToArray copies the whole stream whatever its Position, so the caller need not rewind
            // it first.
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(ms.ToArray());
            // Matches are case-sensitive substrings within a single word, so a text that spans
            // words is not found; pages are numbered from 1, and no match gives an empty list.
            return pdf.GetPages().SelectMany(page => page.GetWords().Where(w => w.Text.Contains(text))
                .Select(w => (page.Number, (float)w.BoundingBox.Left, (float)w.BoundingBox.Bottom))).ToList();
        }

        /// <summary>The text of an HTML fragment: line breaks and paragraph ends become new lines, tags go, entities are decoded.</summary>
        public static string CleanHtml(string html)
        {
            // Line breaks and closing p, div and li tags (any case) become newlines before the
            // other tags go, so the block structure survives as lines; null input is treated as
            // "".
            var text = System.Text.RegularExpressions.Regex.Replace(html ?? "", @"<br\s*/?>|</p>|</div>|</li>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Entities are decoded after the tags are removed, so an encoded tag such as &lt;b&gt;
            // stays as the text "<b>"; Trim drops newlines at the ends.
            return System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "")).Trim();
        }

        /// <summary>The id of the user of the current request (claim NameIdentifier).</summary>
        public static int GetCurrentUserId(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            // Throws when there is no HttpContext or no NameIdentifier claim, and FormatException
            // when the claim is not an integer.
            return int.Parse(httpContextAccessor.HttpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier).Value);
        }
    }
}
