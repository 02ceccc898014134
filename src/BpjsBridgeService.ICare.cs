/*
 * Sends a body to the URLICare base URL, reusing the consumer id and secret and the VClaim user
 * key (UkVclaim). No X-Authorization header is sent. Signing, sending and decrypting the answer
 * are done by the shared SendRequest.
 */
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService : IBpjsBridgeService
    {
        public async Task<string> SendICareRequest(string endpoint, dynamic jsonBody, string method, string contentType)
        {
            dynamic bpjsID = await GetBpjsId();
            string url = bpjsID.URLICare?.ToString().TrimEnd('/') + "/" + endpoint;
            string consumerSecret = bpjsID.ConsSecret?.ToString();
            string consumerID = bpjsID.ConsID?.ToString();
            string userKey = bpjsID.UkVclaim?.ToString();
            string authorization = string.Empty;
            return await SendRequest(JsonConvert.SerializeObject(jsonBody) ?? "", consumerID, consumerSecret, url, userKey, authorization, method, contentType);
        }
    }
}
