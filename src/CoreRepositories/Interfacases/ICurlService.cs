/*
 * HTTP access for SatuSehat and signing: a request sender tagged with the calling method name,
 * token fetch from a credential, and TTE calls that return success or report bytes.
 */
using CoreEntities.Model;

namespace CoreRepositories.Interfacases;

public interface ICurlService
{
    Task<string> SendRequest(string bodyJson, string endpoint, string currentMethodName, string method = "POST");
    Task<string> GetAccessToken(SatuSehatCredential credential);
    Task<bool> SendTteRequest(string url, string bodyJson);
    Task<byte[]> SendTteReportRequest(string url, string bodyJson);
}
