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
			dynamic id = await this.GetBpjsId();
			string x = id.URLApotek?.ToString().TrimEnd('/') + "/" + endpoint;
			string y = id.ConsSecret?.ToString();
			string i = id.ConsID?.ToString();
			string @as = id.UkApotek?.ToString();
			string by = string.Empty;
			string arg = await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", i, y, x, @as, by, method, contentType);
			return arg;
		}
	}
}
