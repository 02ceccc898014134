/*
 * Reads and writes a hospital SQL database through Dapper for claim work: it lists cases for
 * grouping or signing, writes and reads audit log rows, and looks up diagnosis and procedure
 * codes. Every query runs on one connection that the constructor creates and all methods then
 * share. The two list methods build SQL by appending "and" clauses to a fixed base query, add a
 * matching Dapper parameter for each clause, and default to today's intake date when no filter is
 * given. The log writer and log reader share the 'E-KLAIM' key, so entries written by one show up
 * in the other.
 */
using Hangfire;
using System;
using Dapper;
using System.Linq;
using System.Data;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using CoreEntities.DTO;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Security.Policy;
using System.Linq.Expressions;
using static CoreEntities.DTO.EklaimSetting;
using CoreEntities.DBContext;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using CoreRepositories.Interfacases;
using Microsoft.AspNetCore.Hosting;
using CoreEntities;
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Transactions;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        private IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly ILogger<EklaimService> logger;
        private readonly IOptions<EklaimSetting> eklaimSetting;
        private readonly IOptions<ProjectSettings> projectSetting;
        private readonly IWebHostEnvironment _env;
        private readonly IBackgroundJobClient backgroundJobClient;
        private readonly IBpjsBridgeService bpjsBridgeService;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _iconfiguration;
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
        private readonly IOptions<KemenkesSetting> kemenkesSetting;

        /// <summary>
        /// Receives its dependencies by injection. The connection is created once here and reused
        /// by every query in the class; Dapper opens a closed connection for each call and closes
        /// it again afterwards.
        /// </summary>
        public EklaimService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, ILogger<EklaimService> logger, 
            IOptions<EklaimSetting> eklaimSettings, IOptions<ProjectSettings> projectSetting,
            IWebHostEnvironment _env, IBackgroundJobClient backgroundJobClient, IBpjsBridgeService bpjsBridgeService,
            Microsoft.Extensions.Configuration.IConfiguration _iconfiguration, Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor, IOptions<KemenkesSetting> kemenkesSetting)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            this.connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
            this.eklaimSetting = eklaimSettings;
            this.projectSetting = projectSetting;
            this._env = _env;
            this.backgroundJobClient = backgroundJobClient;
            this.bpjsBridgeService = bpjsBridgeService;
            this._iconfiguration = _iconfiguration;
            this._httpContextAccessor = _httpContextAccessor;
            this.kemenkesSetting = kemenkesSetting;
        }

        /// <summary>
        /// Returns claim-grouping rows for cases of the configured insurance companies, filtered by
        /// whichever arguments are non-empty. When isList is true the result is a List of dynamic
        /// rows; otherwise it is the first row, or null when nothing matches.
        /// </summary>
        public async Task<dynamic> GetListInacbg(bool resume, bool isList, string caseId = "", string noPasien = "", string kategori = "", string tanggalAwal = "", string tanggalAkhir = "", string statusGrouper = "")
        {
            bool waktuKasusnyaHariIni = false;
            // With all six filters empty the search is limited to cases admitted today, so an
            // unfiltered call never scans the whole table.
            if (string.IsNullOrEmpty(caseId) && string.IsNullOrEmpty(noPasien) && string.IsNullOrEmpty(kategori) 
                && string.IsNullOrEmpty(tanggalAwal) && string.IsNullOrEmpty(tanggalAkhir) && string.IsNullOrEmpty(statusGrouper))
            {
                waktuKasusnyaHariIni = true;
            }


            // The WHERE clause ends without a trailing condition so later code can append "and
            // ..." clauses. SUM(v.total) adds up the charges per case, which is why the GROUP BY
            // added at the end must list every non-aggregated column selected here; adding a
            // column to this SELECT means adding it there too.
            string query = @"
            Select top 500 C.[Case ID] as noKunjungan, ri.status as statusGrouper, ri.StatusInacbg as statusInacbg, ri.StatusIdrg as statusIdrg,   C.[Category] as kategoriRawat, C.[PatientCode] as noMr,C.[Description] as namaPasien,convert(varchar, C.NoSEP) as NoSEP ,(a.umur/360) as Umur, 
				K.CompanyName as jaminan,
				D.[FirstName] as [Dokter],  C.[Intake Date] as tanggalMasuk,
				C.[Intake Time] as jamMasuk,C.[Presenting Problem] as [Diagnosis], 
				g.harirawat as [Estimasi Hari Rawat], c.Class,
				G.BiayaINA as [Estimasi Biaya INACBGs], sum(v.total) as [Billing Update], g.keterangan as Ket, RO.Category   
			from Cases C (Nolock) Left Join Patient P (Nolock) on C.PatientCode=P.PatientCode 
				left Join Company k (Nolock) on C.CompanyCode=k.CompanyCode 
				left Join Perusahaan R (Nolock) on C.KODE=R.KODE
				Left Join Doctor D on C.DoctIncharge=D.DoctorID 
				left join bpjs_charge G (nolock) on g.caseid=c.[case id]
				left Join VTotalChargePerCase V on v.[case id]=c.[case id] 
				left Join ResumeINACBG ri on ri.[case id]=c.[case id] 
				inner join v_age A on p.patientcode = a.patientcode
				Left join Room RO on C.[Case ID] =  ro.CaseID 
			Where ( c.CompanyCode IN @CompanyCodes
			) 
			";

            // resume restricts the list to CLOSED cases.
            if (resume)
            {
                query += " and c.[Case Status]= 'CLOSED' ";
            }

            DynamicParameters dynamicParameters = new DynamicParameters();

            // Both bounds are today's date as a yyyy-MM-dd string. For example, a call on 5 March
            // gives "between '…-03-05' and '…-03-05'", which matches only that day's intake dates.
            if (waktuKasusnyaHariIni)
            {
                query += " and C.[Intake Date] between  @tanggalAwal  and  @tanggalAkhir ";
                dynamicParameters.Add("tanggalAwal", DateTime.Now.ToString("yyyy-MM-dd"), DbType.String);
                dynamicParameters.Add("tanggalAkhir", DateTime.Now.ToString("yyyy-MM-dd"), DbType.String);
            }
            // Dapper expands an enumerable value into the IN list, for example two codes become IN
            // (@CompanyCodes1, @CompanyCodes2).
            dynamicParameters.Add("@CompanyCodes", eklaimSetting.Value.CompanyAnsurance);

            if (!string.IsNullOrEmpty(caseId))
            {
                query += " and C.[Case ID] = @caseId ";
                // The value is sent as Int32, so caseId must be a numeric string for the command
                // to run.
                dynamicParameters.Add("caseId", caseId, DbType.Int32);
            }
            if (!string.IsNullOrEmpty(noPasien))
            {
                query += " and P.PatientCode = @noPasien ";
                dynamicParameters.Add("noPasien", noPasien);
            }
            if (!string.IsNullOrEmpty(kategori))
            {
                query += " and C.[Category]  = @kategori ";
                dynamicParameters.Add("kategori", kategori);
            }
            // With only tanggalAwal given, the filter is an exact intake date. With only
            // tanggalAkhir given, neither date branch runs and no date filter applies.
            if (!string.IsNullOrEmpty(tanggalAwal) && string.IsNullOrEmpty(tanggalAkhir))
            {
                query += " and C.[Intake Date] =  @tanggalAwal ";
                dynamicParameters.Add("tanggalAwal", tanggalAwal);
            }
            if (!string.IsNullOrEmpty(tanggalAwal) && !string.IsNullOrEmpty(tanggalAkhir))
            {
                query += " and C.[Intake Date] between  @tanggalAwal  and  @tanggalAkhir ";
                dynamicParameters.Add("tanggalAwal", tanggalAwal);
                dynamicParameters.Add("tanggalAkhir", tanggalAkhir);
            }
            // One status value matches against any of the three status columns of ResumeINACBG.
            // Cases with no ResumeINACBG row are then dropped, because their null columns never
            // equal the value.
            if (!string.IsNullOrEmpty(statusGrouper))
            {
                query += " and ( ri.status  = @statusGrouper or ri.StatusInacbg  = @statusGrouper or ri.StatusIdrg  = @statusGrouper) ";
                dynamicParameters.Add("statusGrouper", statusGrouper);
            }
            // This clause has to come last, after every WHERE condition, and it sorts the newest
            // case IDs first.
            query += "group by c.[case id],C.[PatientCode],a.umur, C.[Description],convert(varchar, C.NoSEP), C.[Category], C.[Case Status], C.[Class], C.[Room], D.[FirstName],  C.[Intake Date], C.[Intake Time] ,C.[Presenting Problem], K.CompanyName ,g.harirawat, G.BiayaINA, g.keterangan,RO.Category, ri.status, ri.StatusInacbg, ri.StatusIdrg Order by c.[Case ID] desc";
            var data = await connection.QueryAsync<dynamic>(query, dynamicParameters);


            if (isList)
            {
                return data.ToList();
            }
            else
            {
                return data.FirstOrDefault();
            }
        }

        /// <summary>
        /// Lists cases with their latest signing status, using the same filter rules as
        /// GetListInacbg. The row cap is 5000 when any filter is set and 1000 for the default list
        /// of today's cases.
        /// </summary>
        public async Task<dynamic> GetListCases(bool isList, string caseId = "", string noPasien = "", string kategori = "", string tanggalAwal = "", string tanggalAkhir = "", string doctorId = "")
        {
            string query = @"
            	select top 5000 ";

            bool waktuKasusnyaHariIni = false;
            if (string.IsNullOrEmpty(caseId) && string.IsNullOrEmpty(noPasien) && string.IsNullOrEmpty(kategori)
                && string.IsNullOrEmpty(tanggalAwal) && string.IsNullOrEmpty(tanggalAkhir) && string.IsNullOrEmpty(doctorId))
            {
                query = @"
            	select top 1000 ";
                waktuKasusnyaHariIni = true;
            }

            // OUTER APPLY takes the single DocumentSign row with the highest id for each case, so
            // every case appears once. statusSign is null when the case has no signing row.
            query += @"
                ds.status AS statusSign,
                    C.NoSEP AS noSep,
                    C.[Case ID] AS noKunjungan,
                    C.[Case Status] AS status,
                    C.[PatientCode] AS noMr,
                    C.[Description] AS namaPasien,
                    D.[FirstName],
                    C.[Intake Date] AS tanggalMasuk,
                    C.[Intake Time] AS jamMasuk,
                    K.CompanyName AS jaminan,
                    C.Class AS classs
                FROM Cases C WITH (NOLOCK)
                LEFT JOIN Patient P WITH (NOLOCK) ON C.PatientCode = P.PatientCode
                LEFT JOIN Company K WITH (NOLOCK) ON C.CompanyCode = K.CompanyCode
                LEFT JOIN Doctor D ON C.DoctIncharge = D.DoctorID
                OUTER APPLY (
                    SELECT TOP 1 *
                    FROM DocumentSign DS WITH (NOLOCK)
                    WHERE DS.CaseId = C.[Case ID]
                    ORDER BY DS.id DESC
                ) DS where C.[Case ID] != '' ";

            DynamicParameters dynamicParameters = new DynamicParameters();

            if (waktuKasusnyaHariIni)
            {
                query += " and C.[Intake Date] between  @tanggalAwal  and  @tanggalAkhir ";
                dynamicParameters.Add("tanggalAwal", DateTime.Now.ToString("yyyy-MM-dd"), DbType.String);
                dynamicParameters.Add("tanggalAkhir", DateTime.Now.ToString("yyyy-MM-dd"), DbType.String);
            }
            dynamicParameters.Add("@CompanyCodes", eklaimSetting.Value.CompanyAnsurance);

            if (!string.IsNullOrEmpty(caseId))
            {
                query += " and C.[Case ID] = @caseId ";
                dynamicParameters.Add("caseId", caseId, DbType.Int32);
            }
            if (!string.IsNullOrEmpty(noPasien))
            {
                query += " and P.PatientCode = @noPasien ";
                dynamicParameters.Add("noPasien", noPasien);
            }
            if (!string.IsNullOrEmpty(kategori))
            {
                query += " and C.[Category]  = @kategori ";
                dynamicParameters.Add("kategori", kategori);
            }
            if (!string.IsNullOrEmpty(tanggalAwal) && string.IsNullOrEmpty(tanggalAkhir))
            {
                query += " and C.[Intake Date] =  @tanggalAwal ";
                dynamicParameters.Add("tanggalAwal", tanggalAwal);
            }
            if (!string.IsNullOrEmpty(tanggalAwal) && !string.IsNullOrEmpty(tanggalAkhir))
            {
                query += " and C.[Intake Date] between  @tanggalAwal  and  @tanggalAkhir ";
                dynamicParameters.Add("tanggalAwal", tanggalAwal);
                dynamicParameters.Add("tanggalAkhir", tanggalAkhir);
            }
            // The SQL parameter is named dokterId, not doctorId; the name in the clause and the
            // name added to the parameters have to stay the same.
            if (!string.IsNullOrEmpty(doctorId))
            {
                query += " and D.DoctorID  = @dokterId ";
                dynamicParameters.Add("dokterId", doctorId);
            }
            // Sorts by intake date with the newest first, so the TOP cap keeps the most recent
            // cases.
            query += " order by  C.[Intake Date] desc ";
            var data = await connection.QueryAsync<dynamic>(query, dynamicParameters);


            if (isList)
            {
                return data.ToList();
            }
            else
            {
                return data.FirstOrDefault();
            }
        }

        /// <summary>
        /// Inserts one audit row under the 'E-KLAIM' key. It returns true on success; any failure
        /// is logged and turned into false, so callers never receive the exception.
        /// </summary>
        public async Task<bool> CreateLog(string action, string user, string ipAddress, string table, string activity)
        {
            try
            {
                // dDate and sTime both take the server's CURRENT_TIMESTAMP, so the time comes from
                // the database and not from the application host.
                var query = @"
            INSERT INTO TLOG 
            (sKey, sAction, dDate, sTime, sUser, sCompName, sTableName, sActivity) 
            VALUES 
            (@sKey, @sAction, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP, @sUser, @sCompName, @sTableName, @sActivity)";

                var parameters = new DynamicParameters();
                parameters.Add("@sKey", "E-KLAIM", DbType.String);
                parameters.Add("@sAction", action, DbType.String);
                parameters.Add("@sUser", user, DbType.String);
                parameters.Add("@sCompName", ipAddress, DbType.String);
                parameters.Add("@sTableName", table, DbType.String);
                parameters.Add("@sActivity", activity, DbType.String);

                await connection.ExecuteAsync(query, parameters);
                return true;
            }
            catch (Exception e)
            {
                logger.LogError(e, $"Error write log");
                return false;
            }
        }

        /// <summary>
        /// Returns every audit row written by CreateLog, found by its 'E-KLAIM' key, with the
        /// newest first and no row limit.
        /// </summary>
        public async Task<List<dynamic>> GetEpoLog()
        {
            var query = @"
        select * from TLOG t where sKey = 'E-KLAIM' order by dDate desc";
            var data = await connection.QueryAsync(query);
            return data.ToList();
        }

        /// <summary>
        /// Searches the ICD-9-CM procedure codes for a substring in Code, Description or Code2,
        /// returning at most 20 rows ordered by id.
        /// </summary>
        public async Task<List<dynamic>> SearchProcedure(string keyword)
        {
            string quey = @"
            select top 20 Code as code, Description as description, ValidCode as validCode from Inacbg_icd9_new Where (Code like @keyword or Description like @keyword or Code2 like @keyword) and [System] = 'ICD_9CM_2010' Order by id";

            DynamicParameters dynamicParameters = new DynamicParameters();
            // The keyword is wrapped in % wildcards, so "45" becomes "%45%" and matches any value
            // that contains 45. An empty keyword becomes "%%", which matches every row of the set,
            // so the first 20 by id come back.
            dynamicParameters.Add("@keyword", "%" + keyword + "%");
            var data = await connection.QueryAsync<dynamic>(quey, dynamicParameters);
            return data.ToList();
        }

        /// <summary>
        /// Same substring search as SearchProcedure, but over the ICD-10 diagnosis code set in the
        /// same table.
        /// </summary>
        public async Task<List<dynamic>> SearchDiagnosa(string keyword)
        {
            string quey = @"
            select top 20 Code as code, Description as description, ValidCode as validCode from Inacbg_icd9_new Where (Code like @keyword or Description like @keyword or Code2 like @keyword) and [System] = 'ICD_10_2010' Order by id";

            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@keyword", "%" + keyword + "%");
            var data = await connection.QueryAsync<dynamic>(quey, dynamicParameters);
            return data.ToList();
        }

        /// <summary>
        /// Searches the ICD-10 rows of the Idrg_im table and also returns AccPdx with each match.
        /// </summary>
        public async Task<List<dynamic>> SearchDiagnosaIdrg(string keyword)
        {
            string quey = @"
            select top 20 Code as code, Description as description, ValidCode as validCode, AccPdx as accPdx from Idrg_im Where (Code like @keyword or Description like @keyword or Code2 like @keyword) and [System] = 'ICD_10_2010_IM' Order by id";

            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@keyword", "%" + keyword + "%");
            var data = await connection.QueryAsync<dynamic>(quey, dynamicParameters);
            return data.ToList();
        }

        /// <summary>
        /// Searches the ICD-9-CM rows of Idrg_im in the same way as SearchDiagnosaIdrg, including
        /// AccPdx.
        /// </summary>
        public async Task<List<dynamic>> SearchProcedureIdrg(string keyword)
        {
            string quey = @"
            select top 20 Code as code, Description as description, ValidCode as validCode, AccPdx as accPdx from Idrg_im Where (Code like @keyword or Description like @keyword or Code2 like @keyword) and [System] = 'ICD_9CM_2010_IM' Order by id";

            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@keyword", "%" + keyword + "%");
            var data = await connection.QueryAsync<dynamic>(quey, dynamicParameters);
            return data.ToList();
        }

        /// <summary>
        /// Looks up the description of a single ICD-10 diagnosis code. It returns an empty string
        /// when no row matches and also when the query throws.
        /// </summary>
        public async Task<string> SearchDiagnosaItem(string keyword)
        {
            try
            {
                string quey = @"
                select top 20 Code as code, Description as description, ValidCode as validCode from Inacbg_icd9_new Where (Code like @keyword or Description like @keyword or Code2 like @keyword) and [System] = 'ICD_10_2010' Order by id";

                DynamicParameters dynamicParameters = new DynamicParameters();
                // No wildcards are added here, so the LIKE behaves as an equality test unless the
                // keyword contains wildcard characters itself. "A09" matches only a Code,
                // Description or Code2 equal to "A09", and of several matches the one with the
                // lowest id wins.
                dynamicParameters.Add("@keyword", keyword);
                var data = await connection.QueryFirstOrDefaultAsync<dynamic>(quey, dynamicParameters);
                if (data == null)
                {
                    return "";
                }
                return data.description.ToString();
            }
            catch (Exception)
            {
                return "";
            }   
        }
    }
}
