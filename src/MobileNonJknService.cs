/*
 * Runs the queue operations for the non-JKN mobile flow through stored procedures, using Dapper
 * over one database connection. The connection is opened from the context when the service is
 * built and shared by every method. Each method copies its request fields into named parameters
 * and calls one procedure. The read methods turn "no result" into an empty object or list, so
 * callers never get null. Cancelling a queue entry is the only operation that catches its own
 * exceptions: it logs them and reports failure as false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CoreEntities.DBContext;
using CoreEntities.DTO.MobielJkn;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CoreRepositories.Services;

public class MobileNonJknService : IMobileNonJknService
{
    private readonly DBTaltenexContext dbTaltenexContext;
    /// <summary>
    /// Not readonly, but it is set only in the constructor, so every call on one instance goes
    /// through this same connection.
    /// </summary>
    private IDbConnection connection;
    private readonly HttpClient httpClient;
    private readonly ILogger<MobileNonJknService> logger;
    public MobileNonJknService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, ILogger<MobileNonJknService> logger)
    {
        this.dbTaltenexContext = dbTaltenexContext;
        this.connection = this.dbTaltenexContext.CreateConnection();
        this.httpClient = httpClient;
        this.logger = logger;
    }
    public async Task<JknResponse> CreateTakeAntrean(NonJknRequest request)
    {
        
		var parameters = new DynamicParameters();
		parameters.Add("@kodepoli", request.kodepoli);
		parameters.Add("@tanggalperiksa", request.tanggalperiksa);
		parameters.Add("@keluhan", request.keluhan);
		parameters.Add("@kodedokter", request.kodedokter);
		parameters.Add("@norm", request.norm);
		parameters.Add("@useridmobile", request.useridmobile);
        // Only the first row from WsNonJkn_Antrean is mapped; any further rows are dropped, and no
        // rows gives null.
        var data = await connection.QueryFirstOrDefaultAsync<JknResponse>("WsNonJkn_Antrean", parameters, commandType: CommandType.StoredProcedure);
        // A null result becomes a new JknResponse with default field values, so callers can read
        // fields without a null check.
        if (data == null)
        {
            return new JknResponse();
        }
        return data;
    }

    public async Task<List<NonJknResponse>> GetStatusAntrean(string kodePoli, string tanggalPeriksa, string norm, string idUserMobile)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@kodePoli", kodePoli);
        parameters.Add("@tanggalPeriksa", tanggalPeriksa);
        parameters.Add("@norm", norm);
        parameters.Add("@useridmobile", idUserMobile);
        // Dapper returns an empty sequence when no rows come back. The null branch is only a
        // guard, and ToList copies the rows into the list type the interface needs.
        var data = await connection.QueryAsync<NonJknResponse>("WsNonJkn_StatusAntrean", parameters, commandType: CommandType.StoredProcedure);
        if (data == null)
        {
            return new List<NonJknResponse>();
        }
        return data.ToList();
    }

    public async Task<List<NonJknResponse>> GetListAntrean(string norm, string idUserMobile)
    {
        var parameters = new DynamicParameters();
        parameters.Add("@norm", norm);
        parameters.Add("@useridmobile", idUserMobile);
        // Same pattern as GetStatusAntrean, but filtered only by medical record number and mobile
        // user id, with no clinic or date.
        var data = await connection.QueryAsync<NonJknResponse>("WsNonJkn_ListAntrean", parameters, commandType: CommandType.StoredProcedure);
        if (data == null)
        {
            return new List<NonJknResponse>();
        }
        return data.ToList();
    }

    public async Task<bool> BatalAntrean(NonJknRequest request)
    {
       try
       {
            var parameters = new DynamicParameters();
            parameters.Add("@kodepoli", request.kodepoli);
            parameters.Add("@tanggalperiksa", request.tanggalperiksa);
            parameters.Add("@keterangan", request.keterangan);
            parameters.Add("@norm", request.norm);
            parameters.Add("@useridmobile", request.useridmobile);
            // The affected-row count is ignored, so true means only that the procedure did not
            // throw, not that any entry was actually cancelled.
            await connection.ExecuteAsync("WsNonJkn_BatalAntrean", parameters, commandType: CommandType.StoredProcedure);

            return true;
       }
       catch (Exception e)
       {
            // The exception is logged with its message appended, and the caller sees only false.
            logger.LogError(e,"[Mobile Non Jkn] Error Batal Antrean " + e.Message);
            return false;
       }
    }
}
