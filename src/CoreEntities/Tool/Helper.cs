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
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>JSON with camelCase names, leaving out null members (FHIR allows no nulls).</summary>
        public static JsonSerializerSettings CamelCaseSetting()
        {
            return new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), NullValueHandling = NullValueHandling.Ignore };
        }

        /// <summary>JSON with snake_case names (access_token, expires_in).</summary>
        public static JsonSerializerSettings SnakeCaseSetting()
        {
            return new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() } };
        }

        /// <summary>A FHIR dateTime in UTC, e.g. 2024-03-15T01:30:00+00:00.</summary>
        public static string ConvertToUtcDateFormat(DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture);
        }

        public static DateTime ConvertStringToDatetime(string date)
        {
            return DateTime.Parse(date, CultureInfo.InvariantCulture);
        }
    }
}
