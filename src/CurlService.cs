/*
 * Sends JSON requests to an external health-data API under a bearer token, and sends signed
 * requests to a separate endpoint for the TTE calls. SendRequest gets credentials from the core
 * service and asks GetAccessToken for a token. That token is reused from the SystemConfiguration
 * table until five minutes before it expires, after which a new one is fetched and stored. The TTE
 * methods sign each request with a timestamped hash in headers instead of a token. Every call
 * clears and rewrites the shared HttpClient's default headers, so each request's headers replace
 * those of the previous one.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.DTO.Sertisign;
using CoreEntities.DTO.Token;
using CoreEntities.Model;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using static CoreEntities.Tool.Helper;
using CoreRepositories.Interfacases;

namespace CoreRepositories.Services
{
    public class CurlService : ICurlService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        /// <summary>
        /// Created from the context once in the constructor and reused by the token query for the
        /// life of this instance.
        /// </summary>
        private IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly IOptions<SatuSehatSettings> satuSehatSetting;
        private readonly ILogger<CurlService> logger;
        private readonly ICoreService coreService;
        private readonly IOptions<SatuSehatSettingUISettings> setting;

        public CurlService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, IOptions<SatuSehatSettings> satuSehatSetting, ILogger<CurlService> logger, ICoreService coreService, IOptions<SatuSehatSettingUISettings> setting)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.satuSehatSetting = satuSehatSetting;
            this.logger = logger;
            this.coreService = coreService;
            this.setting = setting;
        }

        /// <summary>
        /// Returns the raw response JSON on success and null (default) on any failure: a token
        /// error, a transport error, an unparsable body or a response carrying an issue. Callers
        /// must check for null. method only matters when it equals "GET" exactly; any other value,
        /// including "get", posts bodyJson.
        /// </summary>
        public async Task<string> SendRequest(string bodyJson, string endpoint, string currentMethodName, string method = "POST")
        {
            try
            {
                var credential = await coreService.GetCredentialSatuSehat(false);
                var accessToken = await GetAccessToken(credential);

                var url = credential.BaseUrl.TrimEnd().TrimEnd('/') + $"/{endpoint}";

                // Clearing first drops any X-Signature or X-Timestamp header left on the same
                // client by the TTE methods before the bearer token is set.
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                var requestContent = new StringContent(bodyJson, Encoding.UTF8, "application/json");

                logger.LogInformation($"[Satu Sehat] {setting.Value.LoginAppName} Current Method Name [{currentMethodName}] URL Send Request {bodyJson} Url : {url} Method : {method}");

                var httpResponse = new HttpResponseMessage();

                // For GET the prepared request content is not sent.
                if (method == "GET") {

                    httpResponse = await httpClient.GetAsync(url);
                }
                else
                {
                    httpResponse = await httpClient.PostAsync(url, requestContent);
                }

                var responseJson = await httpResponse.Content.ReadAsStringAsync();

                logger.LogInformation($"[Satu Sehat] {setting.Value.LoginAppName}  Current Method Name [{currentMethodName}] URL Response {responseJson} Method : {method}");

                var response = JsonConvert
                                .DeserializeObject<GeneralResponse>(responseJson);

                // An empty body or a JSON literal null deserializes to null and is treated like an
                // error response.
                if (response == null)
                {
                    throw new ArgumentException(
                        $" {setting.Value.LoginAppName} Current Method Name [{currentMethodName}] External Server Error, Failed Response.. {responseJson}"
                        );
                }

                // A non-null issue field marks an error payload even when the HTTP status is
                // success. The status code is never checked here, so only the body decides.
                if (response.issue != null)
                {
                    throw new ArgumentException(
                        $" {setting.Value.LoginAppName}  Current Method Name [{currentMethodName}] External Server Error, Failed Response.. {responseJson}"
                        );
                }

                return responseJson;
            }
            catch (ArgumentException ex) {
                logger.LogWarning(ex, $"[Satu Sehat] {setting.Value.LoginAppName}  Current Method Name [{currentMethodName}] Send Request Get Argument Exception {bodyJson} Url : {endpoint}");

                return default;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"[Satu Sehat] {setting.Value.LoginAppName}  Current Method Name [{currentMethodName}] Send Request Get Exception {bodyJson} Url : {endpoint}");

                return default;
            }

        }

        /// <summary>
        /// Returns the cached token while it has more than five minutes of life left; otherwise it
        /// requests a new one with client credentials and writes it back. Unlike SendRequest,
        /// failures here throw ArgumentException (non-200 status, null body) rather than returning
        /// null.
        /// </summary>
        public async Task<string?> GetAccessToken(SatuSehatCredential? credential)
        {
            // Records whether the row exists so the write below chooses UPDATE over INSERT; it
            // stays true even when the stored token is stale.
            var isTokenExist = false;

            var tokenResult = await coreService
                                   .GetSystemConfigurationByKey("ACCESS_TOKEN_SATU_SEHAT");

            // With updatedDate 10:00 and expiredTime 3600 the token expires at 11:00. At 10:50 the
            // check compares 10:55 with 11:00 and reuses the token, while at 10:56 it compares
            // 11:01 and falls through to refresh. Both times come from DateTime.Now, matching how
            // updatedDate is written below.
            if (tokenResult != null)
            {
                isTokenExist = true;

                DateTime latestDate = tokenResult.updatedDate;
                var expiredInSeconds = (int)tokenResult.expiredTime;

                var addResult = DateTime.Now.AddMinutes(5);
                var futureDate = latestDate.AddSeconds(expiredInSeconds);

                var compareResult = DateTime.Compare(addResult, futureDate);

                if (compareResult < 0)
                {
                    return tokenResult.sysvalue;
                }
            }

            // Every refresh, including the very first fetch, waits 65 seconds before the token
            // request. A caller of SendRequest can therefore block for over a minute when the
            // cached token is missing or near expiry.
            Console.WriteLine("⏳ Tunggu 65 detik sebelum ambil token...");
            await Task.Delay(TimeSpan.FromSeconds(65));

            var requestContent = new FormUrlEncodedContent(
                new[]
                {
                    new KeyValuePair<string, string>("client_id", credential?.ClientKey),
                    new KeyValuePair<string, string>("client_secret", credential?.ClientSecret),
                });

            logger.LogInformation("[Satu Sehat] Request Get Token client_id " + credential?.ClientKey);

            var tokenPath = "accesstoken?grant_type=client_credentials";
            // The token URL comes from settings (AuthUrl), not from the credential's BaseUrl used
            // by SendRequest; the same trimming applies.
            var url = satuSehatSetting.Value.AuthUrl?.TrimEnd().TrimEnd('/') + "/" + tokenPath;

            logger.LogInformation("[Satu Sehat] URL Request Get Token " + url);

            var httpResponse = await httpClient.PostAsync(url, requestContent);

            var resultContent = await httpResponse.Content.ReadAsStringAsync();

            logger.LogInformation("[Satu Sehat] Response Get Token " + httpResponse.StatusCode);

            if (httpResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new ArgumentException("Invalid to get token..");
            }

            // Parsed with the naming from SnakeCaseSetting, so the JSON names behind AccessToken
            // and ExpiresIn are matched in snake case.
            var responseData = JsonConvert
                                .DeserializeObject<TokenResponse>(resultContent, SnakeCaseSetting());

            if (responseData == null)
            {
                throw new ArgumentException(
                    "External Server Error, Failed Response.."
                    );
            }

            // The row is keyed by the same "ACCESS_TOKEN_SATU_SEHAT" key read above. Its
            // updatedDate is the local time of this write, which anchors the next expiry check.
            var query = "UPDATE [SystemConfiguration] set [sysvalue] = @accessToken,  expiredTime = @expiredTime, updatedDate = @updatedDate  where [key] = @key";

            if (!isTokenExist)
            {
                query = "INSERT into [SystemConfiguration] (sysvalue, [key], expiredTime, updatedDate) values (@accessToken, @key, @expiredTime, @updatedDate)";
            }

            var dynamicParams = new DynamicParameters();

            dynamicParams.Add("key", "ACCESS_TOKEN_SATU_SEHAT", DbType.String);
            dynamicParams.Add("accessToken", responseData.AccessToken, DbType.String);
            dynamicParams.Add("expiredTime", responseData.ExpiresIn, DbType.Int16);
            dynamicParams.Add("updatedDate", DateTime.Now, DbType.DateTime);

            // Runs on the instance's shared connection; if the write throws, the exception
            // propagates and no token is returned.
            await connection.ExecuteAsync(query, dynamicParams);

            return responseData.AccessToken;
        }


        /// <summary>
        /// Posts bodyJson to url with signature headers and reports the outcome as a bool. Every
        /// failure, whether a non-200 status or a thrown exception, yields false rather than an
        /// exception.
        /// </summary>
        public async Task<bool> SendTteRequest(string url, string bodyJson)
        {
            try
            {
                // UTC with milliseconds and a literal Z. The same string is sent as X-Timestamp
                // and hashed into the signature, so the two must match exactly.
                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                var clientKey = "YOUR_TTE_CLIENT_KEY";
                // The signed text wraps url, timestamp and client key in asterisks, separated by
                // colons. Any change to the url string, even a trailing slash, changes the
                // signature.
                var signature = GenerateHashSHA256($"*{url}:{timestamp}:{clientKey}*");

                httpClient.DefaultRequestHeaders.Clear();

                httpClient.DefaultRequestHeaders.Add("X-Signature", signature);
                httpClient.DefaultRequestHeaders.Add("X-Timestamp", timestamp);

                var request = new StringContent(bodyJson, Encoding.UTF8, "application/json");

                var httpResponse = await httpClient.PostAsync(url, request);

                logger.LogInformation("[TTE.API] Request Send TTE " + bodyJson + " Url " + url);

                var resultContent = await httpResponse.Content.ReadAsStringAsync();

                logger.LogInformation("[TTE.API] Response Send TTE " + resultContent);

                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new ArgumentException("Invalid to send TTE..");
                }

                // For detail lookups a 200 is not enough: an empty Data list means nothing was
                // found and returns false. A missing Data field throws and also ends as false
                // through the general catch.
                if (url.Contains("details"))
                {
                    var sertisignModel = JsonConvert.DeserializeObject<SertisignApiResponse>(resultContent);

                    if (sertisignModel.Data.Count() == 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (ArgumentException ex)
            {
                logger.LogError(ex, "[TTE.API] Error ArgumentException Send TTE caseId " + bodyJson);

                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[TTE.API] Error Exception Send TTE caseId " + bodyJson);

                return false;
            }
        }

        /// <summary>
        /// Uses the same signing as SendTteRequest but returns the response body as bytes. Unlike
        /// that method, it rethrows every exception after logging, so callers must handle failures
        /// themselves.
        /// </summary>
        public async Task<byte[]> SendTteReportRequest(string url, string bodyJson)
        {
            try
            {
                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                var clientKey = "YOUR_TTE_CLIENT_KEY";
                var signature = GenerateHashSHA256($"*{url}:{timestamp}:{clientKey}*");

                httpClient.DefaultRequestHeaders.Clear();

                httpClient.DefaultRequestHeaders.Add("X-Signature", signature);
                httpClient.DefaultRequestHeaders.Add("X-Timestamp", timestamp);

                logger.LogInformation("[TTE.API] Request TTE Body " + bodyJson + " Url " + url);

                var request = new StringContent(bodyJson, Encoding.UTF8, "application/json");

                var httpResponse = await httpClient.PostAsync(url, request);
                var resultContent = await httpResponse.Content.ReadAsStringAsync();

                // Bodies of 500 characters or more, such as binary documents read as text, are
                // kept out of the log.
                if (resultContent.Length < 500)
                {
                    logger.LogInformation("[TTE.API] Response TTE " + resultContent);
                }

                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new ArgumentException("Invalid Send / Report TTE / NOT FOUND..");
                }

                // The body was already read as a string above; it can be read again as bytes
                // because PostAsync buffers the whole response content by default.
                return await httpResponse.Content.ReadAsByteArrayAsync();
            }
            catch (ArgumentException ex)
            {
                logger.LogError(ex, "[TTE.API] Error ArgumentException Report TTE caseId " + bodyJson);

                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[TTE.API] Error Exception Report TTE caseId " + bodyJson);

                throw;
            }
        }
    }
}
