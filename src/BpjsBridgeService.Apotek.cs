/*
 * Sends a body to the Apotek base URL with the UkApotek user key. The method is virtual, so a
 * subclass can replace how pharmacy requests are sent. The actual sending is done by SendRequest.
 */
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace CoreRepositories.Services
{
	public partial class BpjsBridgeService: IBpjsBridgeService
	{
		public virtual async Task<string> ApiRequest(string endpoint, dynamic jsonBody, string method, string contentType)
		{
			dynamic bpjsId = await this.GetBpjsId();
			string url = bpjsId.URLApotek?.ToString().TrimEnd('/') + "/" + endpoint;
			string consSecret = bpjsId.ConsSecret?.ToString();
			string consId = bpjsId.ConsID?.ToString();
			string userKey = bpjsId.UkApotek?.ToString();
			string authorization = string.Empty;
			return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consId, consSecret, url, userKey, authorization, method, contentType);
		}
	}
}
