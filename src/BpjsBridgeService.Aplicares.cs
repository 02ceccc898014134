/*
 * Posts to the Aplicares base URL (URLAplicares), using the VClaim user key (UkVclaim) rather than
 * a key of its own. By default the method is POST and the body is JSON. Signing and sending are
 * done by the shared SendRequest.
 */
using Newtonsoft.Json;
using CoreRepositories.Interfacases;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService : IBpjsBridgeService
    {
        public async Task<string> PostExternalAsync(string endpoint, dynamic jsonBody, string method = "POST", string contentType = "application/json")
        {
            dynamic bpjsId = await GetBpjsId();
            // TrimEnd plus the added "/" leaves exactly one slash between base and endpoint: a
            // base "x/" or "x//" with endpoint "y" gives "x/y".
            string url = bpjsId.URLAplicares?.ToString().TrimEnd('/') + "/" + endpoint;
            string consSecret = bpjsId.ConsSecret?.ToString();
            string consId = bpjsId.ConsID?.ToString();
            string userKey = bpjsId.UkVclaim?.ToString();
            var authorization = string.Empty;
            return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consId, consSecret, url, userKey, authorization, method, contentType);
        }
    }
}
