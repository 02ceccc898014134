/*
 * Reads from the shared Dapper connection field of this partial class: the newest sync log rows,
 * the category and pharmacy tables, a filtered case list carrying each case's sync status for one
 * module, and single medication rows from two stored procedures keyed by case id. The list methods
 * turn a null Dapper result into an empty list and otherwise copy the rows into a list. The
 * medication methods pass on the first row, or null when there is none.
 */
using CoreRepositories.Interfacases;
using Dapper;
using CoreEntities.Model;
using static System.Net.Mime.MediaTypeNames;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Data;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        public async Task<List<SatuSehatLog>> GetListSatuSehatLog()
        {
            // Sorting by satuSehatLogId descending before top 1000 keeps only the 1000 largest
            // ids.
            string sql = "SELECT top 1000 * FROM [SatuSehatLog] order by satuSehatLogId desc";
            var result = await connection.QueryAsync<SatuSehatLog>(sql);

            if (result == null)
            {
                return new List<SatuSehatLog>();
            }

            return result.ToList();
        }
        public async Task<List<Category>> GetListRuangan()
        {
            string sql = "SELECT * FROM [Category]";
            var result = await connection.QueryAsync<Category>(sql);

            if (result == null)
            {
                return new List<Category>();
            }

            return result.ToList();
        }
        public async Task<object> GetListPharmacy()
        {
            string sql = "SELECT * FROM [Pharmacy]";
            // Typed as object, the rows come back as Dapper dynamic rows, so callers receive the
            // Pharmacy columns without a mapped model.
            var result = await connection.QueryAsync<object>(sql);

            if (result == null)
            {
                return new List<Category>();
            }

            return result.ToList();
        }
        public async Task<object> GetListCasesModuleDrug(string dateRange = "", string status = "", string kategori = "", string module = "")
        {
            var startDate = "";
            var endDate = "";
            // The range is expected as "dd/mm/yyyy - dd/mm/yyyy" and is split on " - ". A
            // non-empty value without that separator throws IndexOutOfRangeException at index 1.
            // An empty value leaves both bounds as empty strings.
            if (!string.IsNullOrEmpty(dateRange))
            {
                startDate = dateRange.Split(" - ")[0];
                endDate = dateRange.Split(" - ")[1];
            }
            // Every filter is always applied, so an empty category or status matches only rows
            // holding an empty value. Both bounds are dd/mm/yyyy text (style 103), read as dates and
            // compared with the intake date.
            var statement = "where c.[Category] = @category and c.[Case Status] = @status and CONVERT(date, c.[Intake Date]) between CONVERT(date, @startDate, 103) AND CONVERT(date, @endDate, 103) ";
            // The left join keeps cases with no log row for the module, giving statusSatuSehat 0.
            // It is 1 only where a joined row has status SUCCESS. Several log rows for one case
            // and module repeat that case. Only the 2000 highest case ids are returned.
            string sql = "select top 2000 c.Category as category, p.FirstName, p.[NIK] as patientNik, c.[Case ID] as caseId," +
                "p.PatientCode as patientCode, CONVERT(varchar(10), c.[Intake Date], 103) as intakeDate," +
                "CONVERT(varchar(10), c.[Closed Date], 103) as closedDate,CASE WHEN ssl.status = 'SUCCESS' THEN 1 ELSE 0 END AS statusSatuSehat " +
                "from Cases c join Patient p on p.PatientCode = c.PatientCode " +
                "left join SatuSehatLog ssl on ssl.caseId = c.[Case ID] and ssl.module = @module "
                + statement +
                " order by c.[Case ID] desc ";
            // All five values go in as string parameters, so the filters reach SQL as parameters
            // and never as pasted text.
            var parameter = new DynamicParameters();
            parameter.Add("category", kategori, DbType.String);
            parameter.Add("status", status, DbType.String);
            parameter.Add("startDate", startDate, DbType.String);
            parameter.Add("endDate", endDate, DbType.String);
            parameter.Add("module", module, DbType.String);
            var result = await connection.QueryAsync<object>(sql, parameter);


            if (result == null)
            {
                return new List<object>();
            }

            return result.ToList();
        }
        public async Task<object> GetMedication(string kodeKunjungan)
        {
            var parameter = new DynamicParameters();
            // The visit code is bound as the procedure's @caseId. QueryFirstOrDefaultAsync keeps
            // the first row of the first result set, or null when there are no rows.
            parameter.Add("@caseId", kodeKunjungan);
            var result = await connection.QueryFirstOrDefaultAsync<object>("SP_SATU_SEHAT_MEDICATION", parameter, commandType: CommandType.StoredProcedure);

            if (result == null)
            {
                return null;
            }

            return result;
        }
        public async Task<object> GetMedicationRequest(string kodeKunjungan)
        {
            var parameter = new DynamicParameters();
            parameter.Add("@caseId", kodeKunjungan);
            var result = await connection.QueryFirstOrDefaultAsync<object>("SP_SATU_SEHAT_MEDICATION_REQUEST", parameter, commandType: CommandType.StoredProcedure);

            if (result == null)
            {
                return null;
            }

            return result;
        }
    }
}
