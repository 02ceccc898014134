/*
 * Bridge to BPJS services: PPK code and credential lookup, plus several senders. Each sender takes
 * an endpoint, a dynamic body, an HTTP method and a content type and returns the raw response
 * text.
 */
namespace CoreRepositories.Interfacases;

public interface IBpjsBridgeService
{
    Task<string> GetKodePpk();
    Task<dynamic> GetBpjsId();
    /// <summary>
    /// Only SendRequest and PostExternalAsync default to POST with JSON; the other senders need the
    /// method and content type passed in.
    /// </summary>
    Task<string> SendRequest(string endpoint, dynamic jsonBody, string method = "POST", string contentType = "application/json");
    Task<string> SendICareRequest(string endpoint, dynamic jsonBody, string method, string contentType);
    Task<string> SendFingerprintRequest(string endpoint, dynamic jsonBody, string method, string contentType);
    Task<string> PostExternalAsync(string endpoint, dynamic jsonBody, string method = "POST", string contentType = "application/json");
    Task<string> ApiRequest(string endpoint, dynamic jsonBody, string method, string contentType);
}
