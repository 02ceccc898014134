/*
 * Sends a body to the Antrean base URL (URLAntrean) with the consumer id and secret and the
 * UKAntrean user key from GetBpjsId. No X-Authorization header is sent. The request is signed and
 * sent by the shared SendRequest.
 */
namespace CoreRepositories.Services;

using System;
using System.Threading.Tasks;
using CoreRepositories.Interfacases;
using Newtonsoft.Json;

public partial class BpjsBridgeService : IBpjsBridgeService
{
    public async Task<string> SendFingerprintRequest(string endpoint, dynamic jsonBody, string method, string contentType)
    {
        var resBpjsId = await GetBpjsId();
        // A null URLAntrean short-circuits the whole ?. chain, so the URL becomes "/" + endpoint.
        string url = resBpjsId.URLAntrean?.ToString().TrimEnd('/') + "/" + endpoint;
        string consSecret = resBpjsId.ConsSecret?.ToString();
        string consId = resBpjsId.ConsID?.ToString();
        string userKey = resBpjsId.UKAntrean?.ToString();
        string authorization = string.Empty;

        return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consId, consSecret, url, userKey, authorization, method, contentType);
    }
}
