/*
 * Helpers for SendRequest: the HMAC signature, the PCare Basic credentials, and handling of
 * encrypted answers. DecompresBodyBpjs decrypts a response only when it is not a JSON array and
 * looks like Base64 text. The decrypted data is wrapped as { metaData: { code, message },
 * response: { list: ... } }. Anything else is passed through untouched.
 */
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService : IBpjsBridgeService
    {
        private string DecompresBodyBpjs(string responseContent, string response, string decryptKey, dynamic json)
        {
            // Code and message are copied from metaData, or from metadata when that is missing.
            // The decrypted JSON always goes under response.list, whatever its shape.
            if (!IsCheckArray(response) && IsProbablyEncryptedBySpecialChar(response))
            {
                string decryptedResponse = Helper.LzStringDecrypt(decryptKey, response);
                var decryptedBody = new JObject
                {
                    ["metaData"] = new JObject {
                    ["code"] = json?.metaData?.code ?? json?.metadata?.code,
                    ["message"] = json?.metaData?.message ?? json?.metadata?.message
                },
                    ["response"] = new JObject {
                    ["list"] = JsonConvert.DeserializeObject<dynamic>(decryptedResponse)
                }
                };
                _logger.LogInformation("[BpjsService] Response Decrypt BPJS " + JsonConvert.SerializeObject(decryptedBody));
                return JsonConvert.SerializeObject(decryptedBody);
            }

            return responseContent;
        }

        private string GenerateSignature(string consId, string consSecret, string timeStamp)
        {
            // For consId "123" and timestamp "1000", the message is "123&1000". It is signed with
            // HMAC-SHA256 keyed by consSecret, and the 32-byte hash becomes a 44-character Base64
            // string.
            string message = consId + "&" + timeStamp;
            var keyBytes = Encoding.UTF8.GetBytes(consSecret);
            var messageBytes = Encoding.UTF8.GetBytes(message);
            using (var hmacsha256 = new HMACSHA256(keyBytes))
            {
                return Convert.ToBase64String(hmacsha256.ComputeHash(messageBytes));
            }
        }

        /// <summary>
        /// Returns true only when the text parses as a JSON array; invalid text or null falls into
        /// the catch and returns false.
        /// </summary>
        public static bool IsCheckArray(string json)
        {
            try
            {
                var result = JToken.Parse(json);
                if (result.Type == JTokenType.Array)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsProbablyEncryptedBySpecialChar(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Texts shorter than 64 characters are never treated as encrypted.
            if (input.Length < 64)
                return false;

            string base64Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";
            // The share of characters from the Base64 alphabet; for example, 95 of 100 gives 0.95.
            // That passes the 0.9 bar only if the text is not also valid JSON, so a long run of
            // digits, which parses as a number, is rejected.
            double base64Ratio = (double)input.Count(c => base64Chars.Contains(c)) / input.Length;

            bool isJson;
            try
            {
                JToken.Parse(input);
                isJson = true;
            }
            catch
            {
                isJson = false;
            }

            return base64Ratio > 0.9 && !isJson;
        }


        private string GetAuthorization(string username, string password, string kodeAplikasi)
        {
            // Username "a", password "b" and code "c" become "a:b:c", which encodes to "YTpiOmM=".
            string credentials = $"{username}:{password}:{kodeAplikasi}";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
        }
    }
}
