/*
 * The public four-argument SendRequest targets the VClaim base URL (URLVclaim) with the UkVclaim
 * user key, defaulting to POST and JSON. It passes eight arguments, so the call resolves to the
 * private SendRequest overload and not back to itself.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CoreRepositories.Interfacases;
using Newtonsoft.Json;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService : IBpjsBridgeService
    {
        public async Task<string> SendRequest(string endpoint, dynamic jsonBody, string method = "POST", string contentType = "application/json")
        {
            dynamic bpjsId = await GetBpjsId();
            string url = bpjsId.URLVclaim?.ToString().TrimEnd('/') + "/" + endpoint;
            string secretKey = bpjsId.ConsSecret?.ToString();
            string consId = bpjsId.ConsID?.ToString();
            string userKey = bpjsId.UkVclaim?.ToString();
            string authorization = string.Empty;

            return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consId, secretKey, url, userKey, authorization, method, contentType);
        }
    }
}
