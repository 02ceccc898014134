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
            dynamic tmp = await GetBpjsId();
            string url = tmp.URLVclaim?.ToString().TrimEnd('/') + "/" + endpoint;
            string secretKey = tmp.ConsSecret?.ToString();
            string consId = tmp.ConsID?.ToString();
            string userKey = tmp.UkVclaim?.ToString();
            string pcareCons = string.Empty;

            var response = await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consId, secretKey, url, userKey, pcareCons, method, contentType);
            string tmpSend = response;
            return tmpSend;
        }
    }
}
