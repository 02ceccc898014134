/*
 * Shared HTTP core for every BPJS call of this service. It takes the current Unix time and signs
 * it with the consumer id and secret. It writes the headers onto
 * _httpClient.DefaultRequestHeaders, sends the body, and reads the answer. An HTML page, a failing
 * metaData code, or a body with no response member comes back as it is. Any other body goes
 * through DecompresBodyBpjs with the key built from consId + consSecret + timestamp. Because the
 * headers sit on the client and not on the message, each call clears them first.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService :IBpjsBridgeService
    {
        
        private async Task<string> SendRequest(string bodyRequest, string consId, string consSecret, string url, string userKey, string authorization, string method, string contentType)
        {

            // Whole seconds since the Unix epoch; the long cast truncates, so 1000.9 seconds gives
            // 1000. That one value goes into X-Timestamp, the signature and the decrypt key, so
            // all three agree.
            TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var timestamp = (long)timeSpan.TotalSeconds;

            string postedUrl = url;
            
            //Make Key for decrypt
            string decryptKey = consId + consSecret + timestamp.ToString();
            string signature = this.GenerateSignature(consId, consSecret, timestamp.ToString());

            // Without Clear, the previous call's headers would still be present, and Add would
            // throw on a duplicate X-Cons-ID.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("X-Cons-ID", consId);
            _logger.LogInformation("[BpjsService] Request Header BPJS X-Cons-ID :" + consId);
            _httpClient.DefaultRequestHeaders.Add("X-Timestamp",timestamp.ToString());
            _logger.LogInformation($"[BpjsService] Request Header BPJS X-Timestamp :{timestamp}");
            _httpClient.DefaultRequestHeaders.Add("X-Signature", signature);
            _logger.LogInformation("[BpjsService] Request Header BPJS X-Signature :" + signature);

            // Each optional header is added only when its value is non-empty: X-Authorization on
            // the PCare path, and user_key on the others.
            if (!string.IsNullOrEmpty(authorization))
            {
                _httpClient.DefaultRequestHeaders.Add("X-Authorization", $"Basic {authorization}");
                _logger.LogInformation("[BpjsService] Request Header BPJS X-Authorization :Basic ***");
            }
            if (!string.IsNullOrEmpty(userKey))
            {
                _httpClient.DefaultRequestHeaders.Add("user_key", userKey);
                _logger.LogInformation("[BpjsService] Request Header BPJS user_key :***");
            }

            var content = new StringContent(bodyRequest ?? string.Empty, Encoding.UTF8, contentType);
           
          
            _logger.LogInformation("[BpjsService] Request BPJS URL :" + postedUrl + " Body : " + (bodyRequest ?? string.Empty));

            // The method name is upper-cased, so "post" is sent as POST.
            var httpRequestMessage = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), postedUrl)
            {
                Content = content
            };

            // The send is outside the try, so if SendAsync throws there is no response for the
            // finally to dispose.
            var httpResponse = await _httpClient.SendAsync(httpRequestMessage);

            try
            {
                var responseContent = await httpResponse.Content.ReadAsStringAsync();
                _logger.LogInformation($"[BpjsService] Response BPJS {responseContent}");
                // An empty or whitespace body raises an exception; the finally still disposes the
                // response.
                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    throw new Exception("Response Null / Empty From BPJS");
                }
                // A body containing "<html" is returned before the JSON parse, which would
                // otherwise throw on it.
                if (responseContent.Contains("<html"))
                {
                    return responseContent;
                }
                dynamic result = JsonConvert.DeserializeObject(responseContent);
                
                // A non-OK status skips the metaData check and goes straight to the decryption
                // attempt.
                if (httpResponse.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    return DecompresBodyBpjs(responseContent, result.response?.ToString(), decryptKey, result);
                }
                else
                {
                    try
                    {
                        // Only a code of 200 or 1 carries on. If metaData is absent, reading .code
                        // on null throws, and the catch retries with the lowercase metadata
                        // spelling.
                        if (result?.metaData.code != 200 && result?.metaData.code != 1)
                        {
                            return responseContent;
                        }
                    }
                    catch (Exception)
                    {
                        if (result?.metadata.code != 200 && result?.metadata.code != 1)
                        {
                            return responseContent;
                        }
                    }
                }
                // With no response member there is nothing to decrypt, so the body is returned
                // unchanged.
                if (result.response == null)
                {
                    return responseContent;
                }
                return DecompresBodyBpjs(responseContent, result.response.ToString(), decryptKey, result);
            }
            finally
            {
                httpResponse?.Dispose();
            }
        }

    }
}
