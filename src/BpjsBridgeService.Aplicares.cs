using Newtonsoft.Json;
using CoreRepositories.Interfacases;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService : IBpjsBridgeService
    {
        public async Task<string> PostExternalAsync(string endpoint, dynamic jsonBody, string method = "POST", string contentType = "application/json")
        {
            dynamic res = await GetBpjsId();
            string url = res.URLAplicares?.ToString().TrimEnd('/') + "/" + endpoint;
            string Secret = res.ConsSecret?.ToString();
            string Key = res.ConsID?.ToString();
            string urlEncrypt = res.UkVclaim?.ToString();
            var contentTypes = string.Empty;
            return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", Key, Secret, url, urlEncrypt, contentTypes, method, contentType);
        }
    }
}
