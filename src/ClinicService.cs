/*
 * Reads clinic cases, payments and medical procedure categories from a SQL database through
 * Dapper, and returns each result as untyped rows. The constructor gets one connection from the
 * database context, and every query method reuses that same connection. Each method either builds
 * its SQL text or names a stored procedure, binds its argument through DynamicParameters, and then
 * returns a single row or a materialized list. Column names that contain spaces are aliased to
 * camelCase keys, so the returned rows carry those keys as well as the raw columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;
using CoreEntities.DBContext;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using System.Linq;

namespace CoreRepositories.Services
{
    public class ClinicService : IClinicService
    {

        private readonly DBTaltenexContext dbTaltenexContext;
        /// <summary>
        /// Shared by all query methods and assigned once, in the constructor.
        /// </summary>
        private IDbConnection connection = null!;
        private readonly HttpClient httpClient;
        private readonly ILogger<ClinicService> logger;

        public ClinicService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, ILogger<ClinicService> logger)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
        }

         public async Task<object> GetTransactionDetail(string caseId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@CaseID", caseId);
            // Runs the stored procedure with the case ID bound to @CaseID, rather than running
            // inline SQL.
            var data = await connection.QueryAsync<object>("Sp_TransactionDetail", parameters, commandType: CommandType.StoredProcedure);
            if(data == null)
                return null!;

            // ToList reads every row into memory, so the caller gets a finished list instead of a
            // lazy sequence.
            return  data.ToList();
        }


        public async Task<object> GetCaseId(string caseId)
        {
             // Because the query selects * and adds aliases, each row has both the bracketed
             // original columns and their camelCase copies.
             string sql = @"
            SELECT 
                *, 
                [Intake Date] AS intakeDate, 
                [Closed Date] AS closedDate,
                [Intake Time] AS intakeTime,
                [Closed Time] AS closedTime,
                c.[Case ID] AS caseId
            FROM Cases c 
            WHERE c.[Case ID] = @caseId";

            
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, DbType.String);

            // Yields null when no case has the given ID.
            var data = await connection.QueryFirstOrDefaultAsync<object>(sql, parameters);
            return  data;
        }

        public async Task<object> GetPaymentByInvoiceId(string invoiceId)
        {
            // QueryFirstOrDefault takes only the first row of this descending sort, so the newest
            // payment wins. For example, if an invoice has payments with IDs 5 and 9, the row with
            // ID 9 is returned.
            string sql = @"
                    select *, [Invoice ID] as invoiceId, [Case ID] as caseId from Payment p where [Invoice ID]  = @invoiceId order by ID desc";


            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("invoiceId", invoiceId, DbType.String);

            var data = await connection.QueryFirstOrDefaultAsync<object>(sql, parameters);
            return  data;
        }



        public async Task<object> GetMedicalProcedure(string caseId)
        {
            // Returns each distinct category once, sorted alphabetically.
            string sql = @"select DISTINCT category from MedicalProcedure mp order by category asc";

            var data = (await connection.QueryAsync<object>(sql)).ToList();
            
            return data;
        }



        public async Task<object> GetListCases(string caseId = "")
        {
            string sql = @"
            SELECT TOP 1000
                c.*,
                c.[Case ID] as caseId,
                c.[Case Status] as caseStatus,
                [Intake Date] AS intakeDate, 
                [Closed Date] AS closedDate,
                [Intake Time] AS intakeTime,
                [Closed Time] AS closedTime,
                p.CellPhone as phoneNumber
            FROM Cases c join Patient p on p.PatientCode = c.PatientCode ";

            // A null or empty caseId skips the filter, so the method returns up to the 1000
            // highest case IDs. The inner join leaves out cases that have no matching patient.
            if (!string.IsNullOrEmpty(caseId))
            {
                sql += "WHERE c.[Case ID] = @caseId";
            }

             // The leading space keeps ORDER BY apart from the preceding text whether or not the
             // WHERE clause was added.
             sql += " order by c.[Case ID] desc";

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, DbType.String);

            // Eksekusi query
            var cases = (await connection.QueryAsync<object>(sql, parameters)).ToList();

            return  cases;
        }

        public async Task<List<object>> GetListPayment(string invoiceId = "")
        {
            // The inner joins drop payments whose case or patient row is missing. TOP 1000
            // together with ORDER BY p.ID DESC keeps the 1000 newest payments.
            string sql = @"
        SELECT TOP 1000 
            p.*,
            c.[Case ID] as caseId,
            pt.PatientCode as patientCode,
            p.PatientName as patientName,
            p.DateCreated as createdDate,
            p.PaidBy as paidBy,
            p.[Invoice ID] AS invoiceId, 
            pt.CellPhone AS phoneNumber 
        FROM Payment p 
        JOIN Cases c ON c.[Case ID] = p.[Case ID] 
        JOIN Patient pt ON pt.PatientCode = c.PatientCode ";

            // Without an invoiceId the full newest-first list is returned; with one, only that
            // invoice's payments are returned.
            if (!string.IsNullOrEmpty(invoiceId))
            {
                sql += " WHERE p.[Invoice ID] = @invoiceId";
            }

            sql += " ORDER BY p.ID DESC";

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("invoiceId", invoiceId, DbType.String);

            // Eksekusi query
            var payments = (await connection.QueryAsync<object>(sql, parameters)).ToList();

            return payments;
        }


    }
}
