/*
 * Sends a WhatsApp message with a document attachment to the Piwapi endpoint set in PiwapiSetting.
 * The fields go as multipart form data, with the account and secret taken from configuration.
 * Before sending, the form fields are logged with the secret masked. After the post, the raw
 * response is logged and parsed as JSON, and success is judged only by its status field. Errors
 * inside the request block are logged and returned as false.
 */
using Microsoft.Extensions.Options;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;

namespace CoreRepositories.Services
{
    public class PiwapiService : IPiwapiService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        private readonly HttpClient _httpClient;
        private readonly ILogger<PiwapiService> _logger;
        private readonly IOptions<PiwapiSetting> piwapiSetting;
        public PiwapiService(HttpClient httpClient,
        ILogger<PiwapiService> logger,
        DBTaltenexContext dbTaltenexContext,
        IOptions<PiwapiSetting> piwapiSettings)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            _httpClient = httpClient;
            _logger = logger;
            this.piwapiSetting = piwapiSettings;
        }
        public async Task<bool> SendMessage(string sendTo, string mediaUrl, string type, string mediaName, string message)
        {
            var endpoint = piwapiSetting.Value.Url;
            // document_type is the extension of mediaName without its dot, so "report.pdf" gives
            // "pdf". The recipient is "+62" followed by sendTo, so sendTo must not already carry a
            // country code. Priority is always "1".
            var content = new MultipartFormDataContent
            {
                { new StringContent(mediaName), "document_name" },
                { new StringContent(Path.GetExtension(mediaName).TrimStart('.')), "document_type" },
                { new StringContent(mediaUrl), "document_url" },
                { new StringContent("1"), "priority" },
                { new StringContent(message), "message" },
                { new StringContent(type), "type" },
                { new StringContent("+62"+sendTo), "recipient" },
                { new StringContent(piwapiSetting.Value.AccountId), "account" },
                { new StringContent(piwapiSetting.Value.ApiSecret), "secret" }
            };
            // Each part is logged as its Content-Disposition name and its value, read
            // synchronously through .Result. Names are compared after trimming quotes, so the
            // secret shows as "***" whether or not its name is quoted. This line runs before the
            // try, so an exception here reaches the caller instead of becoming false.
            string logstr = string.Join("\n", content.Select(item => $"{item.Headers.ContentDisposition.Name}: {(item.Headers.ContentDisposition.Name?.Trim('"') == "secret" ? "***" : item.ReadAsStringAsync().Result)}"));
            try
            {
                _logger.LogInformation("[PiwapiService] Request Send Whatsapp " + logstr);
                // The HTTP status code is not checked here; a non-success reply still goes through
                // body parsing below.
                var response = await _httpClient.PostAsync(endpoint, content);
                var responseBody = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("[PiwapiService] Response Send Whatsapp " + responseBody);
                // The body must be a JSON object; any other text throws, which the catch turns
                // into false.
                var responseObject = JObject.Parse(responseBody);
                // Only a numeric status of exactly 200 counts as success. If the field is missing,
                // the cast throws and the catch returns false.
                if ((int)responseObject["status"] != 200)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged at information level with the message only, not the
                // exception object.
                _logger.LogInformation("[PiwapiService] Error Send Whatsapp " + e.Message);
                return false;
            }
        }
    }
}
