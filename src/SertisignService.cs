/*
 * Sends uploaded documents to an external signing service and records each request in a
 * DocumentSign table, reading the service URL and API key from a ThirdPartyConfiguration table.
 * RequestTtd builds a multipart form, fetches the credentials through GetCredential and posts the
 * form. When the reply's message contains "success", it calls CreateDocumentSign to store the
 * returned transaction id with status PROCESS. The lookup methods find that row by case or by
 * reference, and UpdateDocumentSign sets its status, path, vendor URL and notification date.
 * DownloadPdfAsync saves a file under a configured folder, and every database call opens its own
 * connection from the connection name passed in.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using CoreEntities.DTO;
using CoreEntities.DBContext;
using Dapper;

namespace CoreRepositories.Services
{
    public class SertisignService : ISertisignService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        
        /// <summary>
        /// Shared by the post and the download; RequestTtd resets its default headers to the apikey
        /// header, which then stays on every later request this instance sends.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<SertisignService> _logger;
        /// <summary>
        /// Supplies SavePathResume, the root folder DownloadPdfAsync writes under.
        /// </summary>
        private readonly IOptions<SertisignSettings> _sertiSettings;

        public SertisignService(HttpClient httpClient, ILogger<SertisignService> logger,DBTaltenexContext dbTaltenexContext, IOptions<SertisignSettings> sertiSettings)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            _httpClient = httpClient;
            _logger = logger;
            _sertiSettings = sertiSettings;
        }
    public async Task<string> RequestTtd(string dbconnection,
    List<IFormFile> dokumenList,
    object signerArray,
    long caseId,
    string description,string flag)
{
    // The signer object is serialized as given, so its JSON shape is whatever the caller passes,
    // and it is sent as a single form field.
    string signer = JsonConvert.SerializeObject(signerArray);
    // The flagging field is a one-element array carrying the connection name, e.g. "dbA" becomes
    // [{"flag1":"dbA"}].
    string flagging = JsonConvert.SerializeObject(new JArray
    {
        new JObject { ["flag1"] = dbconnection }
    });

    using var form = new MultipartFormDataContent();

    form.Add(new StringContent(signer), "signer");
    _logger.LogInformation("[SertiSignService] Add Form Param signer: {signer}", signer);

    // Width and height are fixed at 50 for every request.
    form.Add(new StringContent("50"), "w");
    _logger.LogInformation("[SertiSignService] Add Form Param w: 50");

    form.Add(new StringContent("50"), "h");
    _logger.LogInformation("[SertiSignService] Add Form Param h: 50");

    form.Add(new StringContent(flagging), "flagging");
    _logger.LogInformation("[SertiSignService] Add Form Param flagging: {flagging}", flagging);

    foreach (var doc in dokumenList)
    {
        // Each file is copied fully into memory and rewound to position 0, because StreamContent
        // reads from the current position and would otherwise send an empty part.
        var memoryStream = new MemoryStream();
        await doc.OpenReadStream().CopyToAsync(memoryStream);
        memoryStream.Position = 0;

        var content = new StreamContent(memoryStream)
        {
            Headers =
            {
                ContentType = new MediaTypeHeaderValue(doc.ContentType ?? "application/octet-stream")
            }
        };

        // All files share the field name "document" and are told apart only by file name.
        form.Add(content, "document", doc.FileName);
        _logger.LogInformation("[SertiSignService] Add Form Document: {fileName} ({contentType})", doc.FileName, doc.ContentType);
    }

    // A missing config row yields null, so either value being absent returns an error before
    // anything is sent.
    string url = await GetCredential (dbconnection,"SERTISIGN_URL_QR_MULTI");
    string apiKey = await GetCredential(dbconnection,"SERTISIGN_API_KEY");

    if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey))
    {
        _logger.LogError("[SertiSignService] CREDENTIAL NOT SET");
        return "Error: CREDENTIAL NOT SET";
    }

    // Clearing first keeps exactly one apikey header even after repeated calls.
    _httpClient.DefaultRequestHeaders.Clear();
    _httpClient.DefaultRequestHeaders.Add("apikey", apiKey);
    _logger.LogInformation("[SertiSignService] Sending Request to URL: {url}", url);

    try
    {
        var response = await _httpClient.PostAsync(url, form);
        var responseBody = await response.Content.ReadAsStringAsync();

        _logger.LogInformation("[SertiSignService] Response: {response}", responseBody);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("[SertiSignService] Failed with StatusCode: {statusCode}", response.StatusCode);
            return $"Error: {response.StatusCode} - {responseBody}";
        }

        // An HTTP success is not enough: the JSON body must also have a message field containing
        // "success". The check is case-sensitive, so "Success" counts as failure.
        dynamic result = JsonConvert.DeserializeObject<dynamic>(responseBody);
        string message = result?.message.ToString();

        if (!message.Contains("success"))
        {
            _logger.LogError("[SertiSignService] Failed with StatusCode: {statusCode}", response.StatusCode);
            return $"Error: {response.StatusCode} - {responseBody}";
        }
        else
        {
            // The transaction_id under data becomes the reference that GetDocumenSignByReference
            // and UpdateDocumentSign match on. If this insert fails, the caller gets an error
            // string even though the service already accepted the documents.
            if (!await CreateDocumentSign(dbconnection,caseId, result?.data?.transaction_id.ToString(), "PROCESS", description,flag))
            {
                _logger.LogError("[SertiSignService] Failed insert table DocumentSign");
                return $"Error: {response.StatusCode} - {responseBody}";
            }
        }

        return responseBody;
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "[SertiSignService] Exception: {message}", ex.Message);
        return $"Exception: {ex.Message}";
    }
}

/// <summary>
/// Returns true once the insert runs and false, after logging, on any exception.
/// </summary>
public async Task<bool> CreateDocumentSign(string dbconnection,long caseId, string reference, string status, string desc,
        string flag)
    {
        try
        {
            
                using (var connection = dbTaltenexContext.CreateConnection(dbconnection))
                {
                    var sql = @"
                INSERT INTO DocumentSign 
                (caseId, reference, status, [desc], flag) 
                VALUES 
                (@caseId, @reference, @status, @desc, @flag)";

                    var parameters = new DynamicParameters();
                    parameters.Add("@caseId", caseId, System.Data.DbType.String);
                    parameters.Add("@reference", reference, System.Data.DbType.String);
                    parameters.Add("@status", status, System.Data.DbType.String);
                    parameters.Add("@desc", desc, System.Data.DbType.String);
                    parameters.Add("@flag", flag, System.Data.DbType.String);

                    await connection.ExecuteAsync(sql, parameters);
                    return true;
                }
            
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error CreateDocumentSign");
            return false;
        }
    }

    /// <summary>
    /// Returns the first matching row as a dynamic object, or null if there is none; unlike the
    /// insert and update methods, database errors propagate to the caller.
    /// </summary>
    public async Task<object> GetDocumenSignByCaseId(string dbconnection,long caseId,string flag)
    {
        using (var connection = dbTaltenexContext.CreateConnection(dbconnection))
            {
                var sql = @"
            SELECT 
                * From DocumentSign where caseId = @caseId and flag = @flag";

                var parameters = new DynamicParameters();
                parameters.Add("@caseId", caseId, System.Data.DbType.Int64);
                parameters.Add("@flag", flag, System.Data.DbType.String);

                return await connection.QueryFirstOrDefaultAsync<object>(sql, parameters);
            }
    }

    /// <summary>
    /// Module is fixed to SERTISIGN, so only that module's settings are searched. The method
    /// returns the first value if names repeat and null if none match.
    /// </summary>
    public async Task<string> GetCredential(string dbconnection, string configName)
{
    using (var connection = dbTaltenexContext.CreateConnection(dbconnection))
    {
        var sql = @"
            SELECT ConfigValue 
            FROM ThirdPartyConfiguration 
            WHERE Module = @module AND ConfigName = @configName";

        var parameters = new DynamicParameters();
        parameters.Add("@module", "SERTISIGN", System.Data.DbType.String);
        parameters.Add("@configName", configName, System.Data.DbType.String);

        var configValue = await connection.QueryFirstOrDefaultAsync<string>(sql, parameters);

        return configValue;
    }
}

/// <summary>
/// Looks up the row stored from a transaction id; returns null when no row has that reference.
/// </summary>
public async Task<object> GetDocumenSignByReference(string dbconnection,string reference)
    {
        using (var connection = dbTaltenexContext.CreateConnection(dbconnection))
            {
                var sql = @"
            SELECT 
                * From DocumentSign where reference = @refe";

                var parameters = new DynamicParameters();
                parameters.Add("@refe", reference, System.Data.DbType.String);

                return await connection.QueryFirstOrDefaultAsync<object>(sql, parameters);
            }
    }

    /// <summary>
    /// Updates every row with the given reference and returns true even when none match, since the
    /// affected-row count is not read.
    /// </summary>
    public async Task<bool> UpdateDocumentSign(string dbconnection, string reference, string status, string path, string vendorUrl,DateTime notificationDate, string folderName, string fileName)
    {
        try
        {
            using (var connection = dbTaltenexContext.CreateConnection(dbconnection))
        {
            var sql = @"Update DocumentSign
                set
                status =  @status,
                path =  @path,
                vendorUrl =  @vendorUrl,
                notificationDate =  @notificationDate
                Where reference = @reference ";

            var parameters = new DynamicParameters();
            parameters.Add("@status", status);
            parameters.Add("@path", path);
            parameters.Add("@vendorUrl", vendorUrl);
            parameters.Add("@reference", reference);
            parameters.Add("@notificationDate", notificationDate);

            await connection.ExecuteAsync(sql, parameters);
            
        }
        return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error UpdateDocumentSign");
            return false;
        }
    }

    public async Task<bool> DownloadPdfAsync(string rskode, string fileUrl, string folderName, string fileName)
    {
        try
        {
            // A name such as "report" becomes "report.pdf", while "A.PDF" is left unchanged
            // because the check ignores case.
            if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".pdf";
            }
            string  uploadDir = _sertiSettings.Value.SavePathResume;
            // The root is joined by plain concatenation, so it needs its own trailing separator.
            // For example, root "D:\files\", rskode "RS1" and folder "signed" give
            // "D:\files\RS1\signed".
            var basePath = uploadDir + rskode + "\\" + folderName;
            var savePath = Path.Combine(basePath, fileName);

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(basePath);

            // The whole file is held in memory, and a non-success HTTP status throws, which ends
            // in the false branch.
            var pdfBytes = await _httpClient.GetByteArrayAsync(fileUrl);

            // Overwrites any existing file with the same name.
            await File.WriteAllBytesAsync(savePath, pdfBytes);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,$"Error save file {ex.Message} {folderName} {fileName}");
            return false;
        }
    }
    }
    
}
