using Hangfire;
using Hangfire.States;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using CoreRepositories.Interfacases;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService : IBpjsBridgeService
    {
        private async Task<string> SendBpjsRequest(string endpoint, dynamic jsonBody, string method, string contentType)
        {
            var id = await GetBpjsId();
            string url = id.LinkWS?.ToString().TrimEnd('/') + "/" + endpoint;
            string secretKey = id.ConsSecret?.ToString();
            string consId = id.ConsID?.ToString();
            string additional = string.Empty;
            string authorization = GetAuthorization(id.Username?.ToString(), id.Password?.ToString(), id.KodeAplikasi?.ToString());
            return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consId, secretKey, url, additional, authorization, method, contentType);
        }
    }
}
