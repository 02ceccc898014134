/*
 * Sends requests to an external bridge service configured by AdmedikaBridgeSettings. Each call is
 * wrapped in a JSON envelope under an input key, carrying a per-request token, the service and
 * customer IDs, a fresh request ID, a timestamp and the transaction data. HelloWorld and
 * GeneralRequest build that envelope and both hand it to SendRequest, which posts it and returns
 * the raw response text.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.VisualBasic;
using StackExchange.Redis;
using System.Net.Http.Headers;
using System.Text.Json;
using static Dapper.SqlMapper;

namespace CoreRepositories.Services
{
    public class AdmedikaBridgeService : IAdmedikaBridgeService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        private System.Data.IDbConnection connection;
        private readonly HttpClient _httpClient;
        private readonly ILogger<AdmedikaBridgeService> _logger;
        private readonly IOptions<AdmedikaBridgeSettings> admedikaBridgeSetting;
        public AdmedikaBridgeService(
            HttpClient httpClient,
            ILogger<AdmedikaBridgeService> logger,
            DBTaltenexContext dbTaltenexContext,
            IOptions<AdmedikaBridgeSettings> admedikaBridgeSetting)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            this.connection = this.dbTaltenexContext.CreateConnection();
            _httpClient = httpClient;
            // HttpClient accepts a Timeout change only before it sends its first request, so it is
            // set here before any method runs; calls that take longer than 60 seconds are
            // cancelled.
            _httpClient.Timeout = TimeSpan.FromSeconds(60);
            _logger = logger;
            this.admedikaBridgeSetting = admedikaBridgeSetting;
        }
        public async Task<string> HelloWorld(string customerId,string serviceId)
        {
            // Local time in yyyyMMddHHmmss form, used both inside the token and as
            // txnRequestDateTime, so both must come from this one value.
            var requestDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            var requestId =  Guid.NewGuid().ToString();
            // The token is Helper.GenerateHashSHA256 applied to a colon-joined string of
            // customerId, the security word (already passed through the same helper), requestDate,
            // requestId and serviceId. requestDate and requestId are therefore computed once, so
            // the token matches the values sent in the body.
            var tokenAuth = Helper.GenerateHashSHA256($"{customerId}:{Helper.GenerateHashSHA256(admedikaBridgeSetting.Value.SecurityWord)}:{requestDate}:{requestId}:{serviceId}");
            var bodyRequest = JsonConvert.SerializeObject(new JObject
            {
                ["input"] = new JObject
                {
                    ["tokenAuth"] = tokenAuth,
                    ["serviceID"] = serviceId,
                    ["customerID"] = customerId,
                    ["requestID"] = requestId,
                    ["txnData"] = new JObject
                    {
                        ["helloRequest"] = new JObject
                        {
                            ["customerID"] = customerId,
                        }
                    },
                    ["txnRequestDateTime"] = requestDate,
                }
            });
            var Url = admedikaBridgeSetting.Value.Url;
            return await SendRequest(Url, bodyRequest);

        }
        /// <summary>
        /// Builds the same envelope as HelloWorld, but txnData is copied from the caller's
        /// bodyParam JSON and every other key in it is dropped. IsCustomerHost switches the target
        /// to UrlWithCustomerHost.
        /// </summary>
        public async Task<string> GeneralRequest(string customerId, string serviceId,bool IsCustomerHost = false, string bodyParam = "")
        {
            var requestDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            var requestId = Guid.NewGuid().ToString();
            var tokenAuth = Helper.GenerateHashSHA256($"{customerId}:{Helper.GenerateHashSHA256(admedikaBridgeSetting.Value.SecurityWord)}:{requestDate}:{requestId}:{serviceId}");
            
            JObject jsonBody;
            try
            {
               jsonBody = JsonConvert.DeserializeObject<JObject>(bodyParam);
            }
            catch
            {
                // Any parse failure is replaced by this generic exception, so the JSON parser's
                // own message does not reach the caller.
                throw new Exception("bodyParam must be a valid JSON string.");
            }
            var bodyRequest = JsonConvert.SerializeObject(new JObject
            {
                ["input"] = new JObject
                {
                    ["tokenAuth"] = tokenAuth,
                    ["serviceID"] = serviceId,
                    ["customerID"] = customerId,
                    ["requestID"] = requestId,
                    ["txnData"] = jsonBody?["txnData"] ?? throw new Exception("bodyParam Txn Data Invalid"),
                    ["txnRequestDateTime"] = requestDate,
                }
            });
            var Url = admedikaBridgeSetting.Value.Url;
            if(IsCustomerHost)
            {
                Url = admedikaBridgeSetting.Value.UrlWithCustomerHost;
            }
            return await SendRequest(Url, bodyRequest);
        }
        /// <summary>
        /// Posts the body as UTF-8 application/json and returns the response text whatever the HTTP
        /// status code, so an error response that has a body comes back like a success. Only a null
        /// or whitespace body throws; exceptions from PostAsync itself, such as a timeout,
        /// propagate before the try block.
        /// </summary>
        private async Task<string> SendRequest(string fullUrl, string bodyRequest = "")
        {
            var content = new StringContent(bodyRequest ?? string.Empty, System.Text.Encoding.UTF8, "application/json");
            _logger.LogInformation($"[AdmedikaService] Request Admedika URL :{fullUrl} Body : {bodyRequest ?? string.Empty}");
            var httpResponse = await _httpClient.PostAsync(fullUrl, content);
            try
            {
                string responseBody = await httpResponse.Content.ReadAsStringAsync();

                _logger.LogInformation($"[AdmedikaService] Response Admedika {responseBody}");
                if (string.IsNullOrWhiteSpace(responseBody))
                {
                    throw new Exception("Response Null / Empty From Admedika");
                }
                return responseBody;
            }
            finally
            {
                // Disposes the response on both the return path and the throw path.
                httpResponse?.Dispose();
            }
        }
    }
}
