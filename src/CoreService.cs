/*
 * Reads and writes a SQL database through Dapper for visits (Cases), patients, examination notes,
 * ICD9 codes, drugs, a credential row and a log of send attempts in SatuSehatLog. All queries
 * share the one connection built in the constructor. The IsRumahSakit setting switches several
 * queries between two schemas: erm_pemeriksaan joined through erm_header to Cases, or the flat
 * erm_pemeriksaan_fisik and CaseDetail tables keyed by case_id. The list queries take a "start -
 * end" dd/mm/yyyy range, cap output at 2000 rows and put the newest Case ID first. Key lookups
 * throw ArgumentException when nothing matches, while log and configuration lookups return null.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Dapper;
using System.Data;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Hangfire;
using static Hangfire.Storage.JobStorageFeatures;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CoreRepositories.Services
{
    public class CoreService : ICoreService
    {

        private readonly DBTaltenexContext dbTaltenexContext;
        /// <summary>
        /// Created once per instance from the context and reused by every method below, so all
        /// calls on one instance go through this same connection object.
        /// </summary>
        private IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly IOptions<SatuSehatSettings> satuSehatSetting;
        private readonly ILogger<CoreService> logger;
        private readonly IOptions<SatuSehatSettingUISettings> setting;
        private readonly IBackgroundJobClient backgroundJobClient;
        private readonly IHttpContextAccessor httpContextAccessor;

        public CoreService(DBTaltenexContext dbTaltenexContext
            , HttpClient httpClient, IOptions<SatuSehatSettings> satuSehatSetting, ILogger<CoreService> logger, IOptions<SatuSehatSettingUISettings> setting, IBackgroundJobClient backgroundJobClient, IHttpContextAccessor httpContextAccessor)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            // The connection is built here rather than per call, which is why no method opens or
            // disposes its own connection.
            this.connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.satuSehatSetting = satuSehatSetting;
            this.logger = logger;
            this.setting = setting;
            this.backgroundJobClient = backgroundJobClient;
            this.httpContextAccessor = httpContextAccessor;
        }


        /// <summary>
        /// QuerySingleOrDefaultAsync expects at most one credential row; Dapper throws if the table
        /// holds more than one. Passing isSetting as true returns null for an empty table instead
        /// of throwing "Credential Not Set".
        /// </summary>
        public async Task<SatuSehatCredential> GetCredentialSatuSehat(bool isSetting = false)
        {
            string query = "SELECT * FROM [SatuSehatCredential]";
            var result = await connection.QuerySingleOrDefaultAsync<SatuSehatCredential>(query);

            if (!isSetting && result == null)
            {
                throw new ArgumentException("Credential Not Set");
            }

            return result;
        }

        public async Task<bool> SaveCredentialSatuSehat(SatuSehatCredential model, bool isEdit)
        {
            try
            {
                // Both the insert and the update write the country column as the literal 'ID',
                // whatever the model holds.
                string query = "insert into SatuSehatCredential(organizationId, clientKey, clientSecret, baseUrl, authUrl, environment, latitude, longitude, postalCode, addressLine, city, provincyCode, cityCode, districtCode, villageCode, country )" +
                 "values(@OrganizationId, @ClientKey, @ClientSecret, @BaseUrl, @AuthUrl, @Environment, @Latitude, @Longitude, @PostalCode, @AddressLine, @City, @ProvincyCode, @CityCode, @DistrictCode, @VillageCode , 'ID' )";

                if (isEdit == true)
                {
                    // The update matches on @Id. A model whose Id matches no row updates nothing,
                    // yet the method still returns true.
                    query = "Update SatuSehatCredential set organizationId = @OrganizationId, clientKey = @ClientKey, clientSecret = @ClientSecret, baseUrl = @BaseUrl, authUrl = @AuthUrl, environment = @Environment, latitude = @Latitude, longitude = @Longitude, postalCode = @PostalCode, addressLine = @AddressLine, city = @City, provincyCode = @ProvincyCode, cityCode = @CityCode, districtCode = @DistrictCode, villageCode = @VillageCode, country = 'ID' where id = @Id ";
                }

                await connection.ExecuteAsync(query, model);

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[Satu Sehat] Error Save Credential");
                return false;
            }

        }

        /// <summary>
        /// Returns the first Category row whose ActivityClass equals the argument. The query has no
        /// ORDER BY, so if several rows share a class, any one of them may come back.
        /// </summary>
        public async Task<Category> GetRuanganByActivityClass(string activityClass)
        {
            string query = "SELECT * FROM [Category] where [ActivityClass] = @activityClass";

            var parameters = new DynamicParameters();
            parameters.Add("activityClass", activityClass, System.Data.DbType.String);

            var result = await connection.QueryFirstOrDefaultAsync<Category>(query, parameters);

            if (result == null)
            {
                throw new ArgumentException("Ruangan Not Found");
            }

            return result;
        }

        /// <summary>
        /// Lists visits of one category and status whose intake date falls in the range, joined to
        /// Patient for the NIK.
        /// </summary>
        public async Task<List<object>> GetListKunjungan(string dateRange, string status, string kategori)
        {
            // dateRange must contain " - ". Without it, Split yields one element and the [1] index
            // below throws IndexOutOfRangeException before any query runs.
            var startDate = dateRange.Split(" - ")[0];
            var endDate = dateRange.Split(" - ")[1];

            // Intake Date is cut to a date, so its time of day is ignored. Style 103 reads both
            // bounds as dd/mm/yyyy, and BETWEEN includes both end days.
            string condition = "where c.[Category] = @category and c.[Case Status] = @status and CONVERT(date, c.[Intake Date]) between CONVERT(date, @startDate, 103) AND CONVERT(date, @endDate, 103)";
            // Style 103 with varchar(10) renders the dates as dd/mm/yyyy. An inner join drops
            // visits whose PatientCode has no Patient row.
            string query = @$"SELECT top 2000 c.[Case Id] as caseId, c.Room as room, c.Category as category, c.description, CONVERT(varchar(10), c.[Intake Date], 103) as intakeDate, CONVERT(varchar(10), c.[Closed Date], 103) as closedDate, c.[Case Status] as caseStatus, c.isSatuSehat,p.[NIK] as nik, p.[PatientCode] FROM [Cases] c join Patient p on c.[PatientCode] = p.[PatientCode] {condition} order by c.[Case ID] desc";

            var parameters = new DynamicParameters();
            parameters.Add("category", kategori, System.Data.DbType.String);
            parameters.Add("status", status, System.Data.DbType.String);
            parameters.Add("startDate", startDate, System.Data.DbType.String);
            parameters.Add("endDate", endDate, System.Data.DbType.String);

            var result = await connection.QueryAsync<object>(query, parameters);

            if (result == null)
            {
                throw new ArgumentException("Kunjungan Not Found");
            }

            // No matching rows give an empty list, not an exception.
            return result.ToList();
        }

        public async Task<Case> GetKunjunganByCaseId(string caseId)
        {
            // [Intake Date] has a space and cannot match a property name, so the extra intakeDate
            // alias gives Dapper a column it can map onto Case.
            string query = "Select *, [Intake Date] as intakeDate from [cases] where [Case ID] = @caseId";

            var parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, System.Data.DbType.String);

            var result = await connection.QueryFirstOrDefaultAsync<Case>(query, parameters);

            if (result == null)
            {
                throw new ArgumentException("Kunjungan Not Found");
            }

            return result;
        }

        public async Task<Icd9> GetIcdByCode(string code)
        {
            // The ICD_CODE column is also returned as icdCode so that Icd9 can bind it by that
            // name.
            string query = "select *, i.ICD_CODE as icdCode from ICD9 i where i.ICD_CODE  = @code";

            var parameters = new DynamicParameters();
            parameters.Add("code", code, System.Data.DbType.String);

            var result = await connection.QueryFirstOrDefaultAsync<Icd9>(query, parameters);

            if (result == null)
            {
                throw new ArgumentException("ICD / Diagnosa Primer Not Found");
            }

            return result;
        }

        /// <summary>
        /// Returns the primary diagnosis, main complaint and physical-exam text for a visit as a
        /// dynamic row. In hospital mode the diagnosis comes from the visit's Presenting Problem,
        /// reached through erm_header to Cases. Otherwise all three fields come from
        /// erm_pemeriksaan_fisik.
        /// </summary>
        public async Task<dynamic> GetPemeriksaanFisikByCaseId(string caseId)
        {
            string query = @$"select [Presenting Problem] as diagnosaPrimer, p.keluhan as keluhanUtama, p.pemeriksaan_fisik as pemeriksaanFisik from erm_pemeriksaan p join erm_header er on er.id_header = p.id_erm join [Cases] cs on cs.[Case ID] = er.case_id  where er.case_id = @caseId";
            if (setting.Value.IsRumahSakit == false)
            {
                query = @$"select diagnosa_primer as diagnosaPrimer, keluhan_utama as keluhanUtama, pemeriksaan_fisik as pemeriksaanFisik from erm_pemeriksaan_fisik where case_id = @caseId";
            }

            var parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, System.Data.DbType.String);

            // Only the first matching row is used. A visit with several exam rows yields whichever
            // row the database returns first.
            var result = await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameters);

            if (result == null)
            {
                throw new ArgumentException("Data Not Found");
            }

            return result;
        }


        /// <summary>
        /// Returns only the temperature (suhu) for a visit: from erm_anamnesis in hospital mode,
        /// otherwise from CaseDetail. No row throws "Data Not Found".
        /// </summary>
        public async Task<dynamic> GetPemeriksaanAnamnesisByCaseId(string caseId)
        {
            string query = @$"select Suhu as suhu from erm_anamnesis where case_id = @caseId";
            if (setting.Value.IsRumahSakit == false)
            {
                query = @$"select Suhu as suhu from CaseDetail where [Case ID] = @caseId";
            }

            var parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, System.Data.DbType.String);

            var result = await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameters);

            if (result == null)
            {
                throw new ArgumentException("Data Not Found");
            }

            return result;
        }

        /// <summary>
        /// Lists visits that have an examination row, with the main complaint. satuSehatStatus
        /// shows whether a successful log exists for the given module.
        /// </summary>
        public async Task<List<object>> GetListRiwayatPenyakit(string dateRange, string status, string kategori, string module)
        {
            var startDate = dateRange.Split(" - ")[0];
            var endDate = dateRange.Split(" - ")[1];

            string condition = "where c.[Category] = @category and c.[Case Status] = @status and CONVERT(date, c.[Intake Date]) between CONVERT(date, @startDate, 103) AND CONVERT(date, @endDate, 103) ";

            // The left join only matches logs with this module and status SUCCESS, so
            // satuSehatStatus is "SUCCESS" or null. Several successful logs for one case repeat
            // that visit once per log. condition ends in a space, which keeps "order by" apart
            // from it in the joined text.
            string query = @$"select top 2000 c.[PatientCode] as patientCode, c.encounterSatusSehatId, p.[NIK] as patientNik, c.[Case ID] as caseId, c.Category as category, c.Description as description, c.[Case Status] as caseStatus, CONVERT(varchar(10), c.[Intake Date], 103) as intakeDate, CONVERT(varchar(10),c.[Closed Date], 103) as closedDate, cd.keluhan  as keluhanUtama, lsl.[status] as satuSehatStatus from erm_pemeriksaan cd join erm_header er on er.id_header = cd.id_erm join Cases c on c.[Case ID] = er.case_id join Patient p on c.[PatientCode] = p.[PatientCode] left join SatuSehatLog lsl on lsl.[caseId] = er.case_id AND lsl.module = @module AND lsl.[status] = @statusLog {condition}order by c.[Case ID] desc";

            if (setting.Value.IsRumahSakit == false)
            {
                // Same columns from the flat schema: keluhan_utama replaces keluhan, and
                // erm_pemeriksaan_fisik joins Cases directly by case_id.
                query = @$"select top 2000 c.[PatientCode] as patientCode, c.encounterSatusSehatId, p.[NIK] as patientNik, c.[Case ID] as caseId, c.Category as category, c.Description as description, c.[Case Status] as caseStatus, CONVERT(varchar(10), c.[Intake Date], 103) as intakeDate, CONVERT(varchar(10),c.[Closed Date], 103) as closedDate, cd.keluhan_utama  as keluhanUtama, lsl.[status] as satuSehatStatus from erm_pemeriksaan_fisik cd join Cases c on c.[Case ID] = cd.case_id join Patient p on c.[PatientCode] = p.[PatientCode] left join SatuSehatLog lsl on lsl.[caseId] = cd.case_id AND lsl.module = @module AND lsl.[status] = @statusLog {condition}order by c.[Case ID] desc";
            }

            var parameters = new DynamicParameters();
            parameters.Add("category", kategori, System.Data.DbType.String);
            parameters.Add("status", status, System.Data.DbType.String);
            parameters.Add("startDate", startDate, System.Data.DbType.String);
            parameters.Add("endDate", endDate, System.Data.DbType.String);
            parameters.Add("module", module, System.Data.DbType.String);
            // Fixed to SUCCESS, so failed attempts never fill satuSehatStatus in this list.
            parameters.Add("statusLog", "SUCCESS", System.Data.DbType.String);

            var result = await connection.QueryAsync<object>(query, parameters);

            if (result == null)
            {
                throw new ArgumentException("Riwayat Penyakit Not Found");
            }

            return result.ToList();
        }

        /// <summary>
        /// Returns the first SystemConfiguration row for the key as a dynamic row, or null when the
        /// key is absent.
        /// </summary>
        public async Task<dynamic> GetSystemConfigurationByKey(string key)
        {
            string query = "SELECT * FROM [SystemConfiguration] where [key] = @key ";

            var parameters = new DynamicParameters();
            parameters.Add("key", key, System.Data.DbType.String);

            var result = await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameters);

            if (result == null)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Finds a successful log for one case, description and module, or returns null. Rows with
        /// any other status are ignored, and without ORDER BY the database chooses among
        /// duplicates.
        /// </summary>
        public async Task<SatuSehatLog> GetSatuSehatLogByCaseIdDescModule(string caseId, string description, string module)
        {
            string query = "SELECT * FROM [SatuSehatLog] where [caseId] = @caseId and [description] = @description and [module] = @module and status = @status";

            var parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, System.Data.DbType.String);
            parameters.Add("description", description, System.Data.DbType.String);
            parameters.Add("module", module, System.Data.DbType.String);
            parameters.Add("status", "SUCCESS", System.Data.DbType.String);

            var result = await connection.QueryFirstOrDefaultAsync<SatuSehatLog>(query, parameters);

            if (result == null)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Like the lookup above but without the description filter, so any successful log of that
        /// module for the case matches.
        /// </summary>
        public async Task<SatuSehatLog> GetSatuSehatLogByCaseIdModule(string caseId, string module)
        {
            string query = "SELECT * FROM [SatuSehatLog] where [caseId] = @caseId and [module] = @module and status = @status";

            var parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, System.Data.DbType.String);
            parameters.Add("module", module, System.Data.DbType.String);
            parameters.Add("status", "SUCCESS", System.Data.DbType.String);

            var result = await connection.QueryFirstOrDefaultAsync<SatuSehatLog>(query, parameters);

            if (result == null)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Inserts one log row and returns true. There is no try/catch here, so a database error
        /// reaches the caller as an exception rather than as false.
        /// </summary>
        public async Task<bool> CreateSatuSehatLog(string status, string api, string description, string ipAddress, string request, string response, string module, string caseId, string satuSehatId, string createBy)
        {
            string query = "Insert into SatuSehatLog ([status], [api], [description], [ipAddress], [request], [response], [module], [caseId], [satuSehatId], [createdBy]) values (@status, @api, @description, @ipAddress, @request, @response, @module, @caseId, @satuSehatId, @createdBy)";

            var parameters = new DynamicParameters();
            // Dapper accepts parameter names with or without the @ prefix, so these bind to the
            // @-named placeholders in the insert.
            parameters.Add("@status", status);
            parameters.Add("@api", api);
            parameters.Add("@description", description);
            parameters.Add("@ipAddress", ipAddress);
            parameters.Add("@request", request);
            parameters.Add("@response", response);
            parameters.Add("@module", module);
            parameters.Add("@caseId", caseId);
            parameters.Add("@satuSehatId", satuSehatId);
            parameters.Add("@createdBy", createBy);

            await connection.ExecuteAsync(query, parameters);

            return true;
        }

        /// <summary>Logs a Condition sent for a keluhan row, on the keluhan's visit.</summary>
        public Task UpdateCondition(string conditionId, string kfaIdentificationCode, string kfaDisplay, int keluhanId, string statusCode, string satuSehatId, string status, string api, string request, string response, string createBy)
            => CreateKeluhanLog("condition", keluhanId, satuSehatId, status, api, request, response, createBy);

        /// <summary>Logs an Observation sent for a keluhan row, on the keluhan's visit.</summary>
        public Task UpdateObservation(string conditionId, string kfaIdentificationCode, string kfaDisplay, int keluhanId, string statusCode, string satuSehatId, string status, string api, string request, string response, string createBy)
            => CreateKeluhanLog("observation", keluhanId, satuSehatId, status, api, request, response, createBy);

        /// <summary>
        /// Finds the visit of the keluhan row and logs against it. The description becomes "Keluhan
        /// ID:" plus the id, for example "Keluhan ID:42", and the IP address is left empty.
        /// </summary>
        private async Task CreateKeluhanLog(string module, int keluhanId, string satuSehatId, string status, string api, string request, string response, string createBy)
        {
            // If no keluhan row has this id, caseId is null and the log row is still written with
            // a null caseId.
            var caseId = await connection.QueryFirstOrDefaultAsync<string>("select [caseid] from keluhan where [id] = @keluhanId", new { keluhanId });
            await CreateSatuSehatLog(status, api, "Keluhan ID:" + keluhanId, string.Empty, request, response, module, caseId, satuSehatId, createBy);
        }

        /// <summary>
        /// Lists the drugs recorded for a visit with their pharmacy details. The inner join on
        /// DrugsID drops any drug entry that has no matching Pharmacy row.
        /// </summary>
        public async Task<dynamic> GetListActivityDrugByCaseId(string caseId)
        {
            string query = "select ad.TransactionID as transactionId, p.PharmacyCode as pharmacyCode  , p.Description as description , ad.[Case ID] as caseId , p.PharmacyType as pharmacyType  , p.PharmacyUnit as pharmacyUnit, p.BZACode as bzaCode from [Activity Drugs] ad join Pharmacy p on p.PharmacyCode = ad.DrugsID where ad.[Case ID] = @caseId";

            var parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, System.Data.DbType.String);

            var result = await connection.QueryAsync<dynamic>(query, parameters);

            if (result == null)
            {
                return new List<object>();
            }

            return result.ToList();
        }

        /// <summary>
        /// Lists examinations for sending, with all filters optional and patients without an NIK
        /// excluded. The default query reads erm_pemeriksaan_fisik. Hospital mode reads
        /// erm_pemeriksaan through erm_header instead, and takes allergies from erm_anamnesis.
        /// </summary>
        public async Task<dynamic> GetListErmPemeriksaan(string module, string dateRange = "", string status = "", string kategori = "")
        {
            var startDate = "";
            var endDate = "";

            // An empty dateRange leaves both bounds as empty strings, which the SQL condition
            // treats as "no date filter". A non-empty range still needs the " - " separator.
            if (!string.IsNullOrEmpty(dateRange))
            {
                startDate = dateRange.Split(" - ")[0];
                endDate = dateRange.Split(" - ")[1];
            }

            // Each filter is skipped when its parameter is an empty string. For example, kategori
            // "" makes (@category = '' or ...) true for every row, and startDate "" does the same
            // for the whole date clause.
            string condition = "where (@category = '' or c.[Category] = @category) and (@status = '' or c.[Case Status] = @status) and (@startDate = '' or CONVERT(date, c.[Intake Date]) between CONVERT(date, @startDate, 103) AND CONVERT(date, @endDate, 103)) ";

            // createdDate uses style 126 (yyyy-mm-ddThh:mi:ss.mmm) cut to varchar(10), which
            // leaves only yyyy-mm-dd. The log join filters by module but not by status, so
            // satuSehatStatus can be any logged status, and each log row for a case repeats that
            // case.
            string query = @$"select top 2000 epf.diagnosa_primer as diagnosaPrimer, epf.keluhan_utama as keluhanUtama, epf.alergi, epf.alergiUdara, epf.alergiMakan, epf.instansi_tujuan as instansiTujuan, CONVERT(varchar(10),epf.createdDate, 126) as createdDate, epf.tindak_lanjut as tindakLanjut, c.[Case Status] as status, c.Category as category, c.encounterSatusSehatId, ssl.status as satuSehatStatus, p.NIK as nik, p.PatientCode as patientCode , c.[Case ID] as caseId, CONVERT(varchar(10),c.[Intake Date], 103) as intakeDate, CONVERT(varchar(10),c.[Closed Date], 103) as closedDate, epf.alergiObat from erm_pemeriksaan_fisik epf join cases c on c.[Case ID] = epf.case_id join Patient p on p.PatientCode = c.PatientCode and p.NIK is not null left join SatuSehatLog ssl on ssl.caseId = c.[Case ID] and ssl.module = @module {condition} order by c.[Case ID] desc ";

            if (setting.Value.IsRumahSakit == true)
            {
                // Hospital rows fill alergiUdara and alergiMakan with the literal 'tidak ada'. The
                // left join to erm_anamnesis keeps exams that have no anamnesis, leaving alergi
                // and alergiObat null, but several anamnesis rows for a case repeat it.
                query = @$"select top 2000 cd.diagnosa_primer as diagnosaPrimer, cd.keluhan as keluhanUtama, ea.alergi as alergi, ea.alergi_obat as alergiObat, 'tidak ada' as alergiUdara, 'tidak ada' as alergiMakan, cd.dirujuk_ke as instansiTujuan, CONVERT(varchar(10),cd.tanggal_post, 126) as createdDate, cd.tindak_lanjut as tindakLanjut, c.[Case Status] as status, c.Category as category , c.encounterSatusSehatId as encounterSatusSehatId, lsl.status as satuSehatStatus, p.NIK as nik, p.PatientCode as patientCode, c.[Case ID] as caseId, CONVERT(varchar(10),c.[Intake Date], 103) as intakeDate, CONVERT(varchar(10),c.[Closed Date], 103) as closedDate from erm_pemeriksaan cd join erm_header er on er.id_header = cd.id_erm join Cases c on c.[Case ID] = er.case_id join Patient p on c.[PatientCode] = p.[PatientCode] and p.NIK is not null left join erm_anamnesis ea on ea.case_id = c.[Case ID] left join SatuSehatLog lsl on lsl.[caseId] = er.case_id and lsl.module = @module {condition} order by c.[Case ID] desc ";
            }

            var parameters = new DynamicParameters();
            parameters.Add("module", module, System.Data.DbType.String);
            parameters.Add("category", kategori, System.Data.DbType.String);
            parameters.Add("status", status, System.Data.DbType.String);
            parameters.Add("startDate", startDate, System.Data.DbType.String);
            parameters.Add("endDate", endDate, System.Data.DbType.String);

            var result = await connection.QueryAsync<dynamic>(query, parameters);

            if (result == null)
            {
                return new List<object>();
            }

            // Like the other list methods, no rows give an empty list. The result is typed
            // dynamic, so callers get no compile-time column names.
            return result.ToList();
        }
    }
}
