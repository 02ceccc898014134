/*
 * Sends a body to the LinkWS base URL for the private PCare path. This is the only caller shown
 * that passes an authorization value and no user key. With that combination SendRequest adds an
 * X-Authorization Basic header and leaves out user_key.
 */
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
            var bpjsId = await GetBpjsId();
            string url = bpjsId.LinkWS?.ToString().TrimEnd('/') + "/" + endpoint;
            string secretKey = bpjsId.ConsSecret?.ToString();
            string consId = bpjsId.ConsID?.ToString();
            string userKey = string.Empty;
            // Username, Password and KodeAplikasi are joined with colons and Base64-encoded by
            // GetAuthorization.
            string authorization = GetAuthorization(bpjsId.Username?.ToString(), bpjsId.Password?.ToString(), bpjsId.KodeAplikasi?.ToString());
            return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consId, secretKey, url, userKey, authorization, method, contentType);
        }
    }
}
