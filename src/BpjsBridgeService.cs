/*
 * Loads the first row of a BPJS identification table from the database and returns it or its
 * KodePPK column as a string. The sandbox setting picks the table. A missing row raises an
 * exception.
 */
using System.Net.Http;
using System.Text.Json;
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data;

namespace CoreRepositories.Services;

public partial class BpjsBridgeService : IBpjsBridgeService
{
    private readonly DBTaltenexContext dbTaltenexContext;
    private IDbConnection connection;
    private readonly HttpClient _httpClient;
    private readonly ILogger<BpjsBridgeService> _logger;
    private readonly IOptions<CoreEntities.DTO.BpjsBridgeSettings> bpjsBridgeSetting;

    public BpjsBridgeService(HttpClient httpClient,
                            ILogger<BpjsBridgeService> logger,
                            DBTaltenexContext dbTaltenexContext,
                            IOptions<CoreEntities.DTO.BpjsBridgeSettings> bpjsBridgeSetting)
    {
        this.dbTaltenexContext = dbTaltenexContext;
        // The connection is created once in the constructor and reused by every query this
        // instance runs.
        connection = this.dbTaltenexContext.CreateConnection();
        _httpClient = httpClient;
        _logger = logger;
        this.bpjsBridgeSetting = bpjsBridgeSetting;
    }


    public async Task<string> GetKodePpk()
    {
        // If the table is empty, GetBpjsId throws, so this never sees a missing row. A null
        // KodePPK yields null.
        var result = await GetBpjsId();
        return result.KodePPK?.ToString();
    }

    public async Task<dynamic> GetBpjsId()
    {
        string query = "select * from BPJS_ID";

        // Only a true setting switches to the development table; any other value keeps BPJS_ID.
        if (bpjsBridgeSetting.Value.IsSandbox == true)
            query = "select * from BPJS_ID_Develop";

        // Dapper returns the first row as a dynamic object, or null when the query finds none.
        dynamic results = await connection.QueryFirstOrDefaultAsync(query);
        if (results == null)
        {
            throw new Exception("BPJS_ID Not Found");
        }

        return results;
    }
}
