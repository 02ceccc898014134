/*
 * Runs a service's reads and writes for a queue and patient registration flow against a SQL
 * database through Dapper, using one connection created in the constructor and shared by every
 * method. Credential checks, patient and case lookups and queue lookups run inline parameterised
 * SQL, while taking, cancelling and status queries run named stored procedures. Lookups return
 * null, an empty object, an empty list or zero when no row matches, and credential checks throw
 * instead. Cancelling and patient registration catch every exception, log it and report false,
 * while the other methods let database errors reach the caller. No call order is needed between
 * methods.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO.MobielJkn;
using System;
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Dynamic;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CoreRepositories.Services
{
    public class MobileJknService : IMobileJknService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        /// <summary>
        /// Opened once in the constructor and reused by all calls, so every query of one service
        /// instance runs on the same connection object.
        /// </summary>
        private IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly ILogger<MobileJknService> logger;
        public MobileJknService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, ILogger<MobileJknService> logger)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            // Dapper opens a closed connection for the length of a call and closes it again, so
            // the connection does not need to be open here.
            connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
        }

        #region Credentials
        /// <summary>
        /// Looks up the first row whose username and password columns both equal the given strings
        /// exactly as passed in.
        /// </summary>
        public async Task<BpjsId> GetCredentialMobileJkn(string username, string password)
        {
            var query = "SELECT * FROM [BPJS_ID] where [XUsername] = @username and [XPassword] = @password";
            var parameters = new DynamicParameters();
            parameters.Add("username", username, DbType.String);
            parameters.Add("password", password, DbType.String);
            var result = await connection.QueryFirstOrDefaultAsync<BpjsId>(query, parameters);
            // A missing row becomes an ArgumentException rather than null, so callers must catch
            // it to tell a failed login apart from a success.
            if (result == null)
            {
                throw new ArgumentException("Incorrect Credential");
            }
            return result;
        }
        #endregion

        #region Database Antrian
        /// <summary>
        /// Hands both strings to the status stored procedure unchanged and maps each returned row
        /// onto a response object by column name.
        /// </summary>
        public async Task<List<JknResponse>> GetStatusAntrean(string kodePoli, string tanggalPeriksa)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@kodePoli", kodePoli);
            parameters.Add("@tanggalPeriksa", tanggalPeriksa);
            var result = await connection.QueryAsync<JknResponse>("WsBpjs_StatusAntrean", parameters, commandType: CommandType.StoredProcedure);
            // Falls back to an empty list so callers can enumerate without a null check.
            if (result == null)
            {
                return new List<JknResponse>();
            }
            return result.ToList();
        }

        /// <summary>
        /// Only the first row of the procedure's result is used, and any further rows are dropped.
        /// </summary>
        public async Task<JknResponse> GetSisaAntrean(string nomorKartuJkn, string kodePoli, string tanggalPeriksa)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@nomorkartu", nomorKartuJkn);
            parameters.Add("@kodePoli", kodePoli);
            parameters.Add("@tanggalPeriksa", tanggalPeriksa);
            var result = await connection.QueryFirstOrDefaultAsync<JknResponse>("WsBpjs_SisaAntrean", parameters, commandType: CommandType.StoredProcedure);
            // An empty response object stands in for no row, so callers see default field values
            // rather than null.
            if (result == null)
            {
                return new JknResponse();
            }
            return result;
        }

        /// <summary>
        /// Passes nine request fields to the taking stored procedure, which does the insert and
        /// decides the reply, and returns its first row.
        /// </summary>
        public async Task<JknResponse> CreateTakeAntrean(JknRequest request)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@nomorkartu", request.nomorkartu);
            parameters.Add("@nik", request.nik);
            parameters.Add("@kodepoli", request.kodepoli);
            parameters.Add("@tanggalperiksa", request.tanggalperiksa);
            parameters.Add("@keluhan", request.keluhan);
            parameters.Add("@kodedokter", request.kodedokter);
            parameters.Add("@jampraktek", request.jampraktek);
            parameters.Add("@norm", request.norm);
            parameters.Add("@nohp", request.nohp);

            var result = await connection.QueryFirstOrDefaultAsync<JknResponse>("WsBpjs_Antrean", parameters, commandType: CommandType.StoredProcedure);

            if (result == null)
            {
                return new JknResponse();
            }

            return result;
        }

        /// <summary>
        /// Runs the cancel procedure and ignores the affected row count, so true only means no
        /// exception was raised, not that a matching queue entry existed.
        /// </summary>
        public async Task<bool> BatalAntrean(JknRequest request)
        {
            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("@nomorkartu", request.nomorkartu);
                parameters.Add("@kodepoli", request.kodepoli);
                parameters.Add("@tanggalperiksa", request.tanggalperiksa);
                parameters.Add("@keterangan", request.keterangan);
                await connection.ExecuteAsync("WsBpjs_BatalAntrean", parameters, commandType: CommandType.StoredProcedure);
                return true;
            }
            catch (Exception ex)
            {
                // The exception goes to the logger and is not rethrown, so the caller only sees
                // false.
                logger.LogError(ex, "[Mobile Jkn] Error Batal Antrean " + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Forwards all seventeen identity and address fields to the new patient procedure, with
        /// the same catch, log and return false handling as cancelling.
        /// </summary>
        public async Task<bool> CreateNewPatient(JknPatienRequest request)
        {
            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("@nomorkartu", request.nomorkartu);
                parameters.Add("@nik", request.nik);
                parameters.Add("@nomorkk", request.nomorkk);
                parameters.Add("@nama", request.nama);
                parameters.Add("@jeniskelamin", request.jeniskelamin);
                parameters.Add("@tanggallahir", request.tanggallahir);
                parameters.Add("@alamat", request.alamat);
                parameters.Add("@kodeprop", request.kodeprop);
                parameters.Add("@namaprop", request.namaprop);
                parameters.Add("@kodedati2", request.kodedati2);
                parameters.Add("@namadati2", request.namadati2);
                parameters.Add("@kodekec", request.kodekec);
                parameters.Add("@namakec", request.namakec);
                parameters.Add("@kodekel", request.kodekel);
                parameters.Add("@namakel", request.namakel);
                parameters.Add("@rw", request.rw);
                parameters.Add("@rt", request.rt);
                await connection.ExecuteAsync("WsBpjs_PasienBaru", parameters, commandType: CommandType.StoredProcedure);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[Mobile Jkn] Error Create Pasien Baru " + ex.Message);
                return false;
            }

        }
        #endregion

        #region Patient

        /// <summary>
        /// The card number is matched against the EmployeeID column, and only the first match is
        /// returned, or null when none exists.
        /// </summary>
        public async Task<Patient> GetPatientByNoKartu(string noKartu)
        {
            var query = "SELECT * FROM [Patient] where [EmployeeID] = @noKartu ";
            var parameters = new DynamicParameters();
            parameters.Add("noKartu", noKartu, DbType.String);
            var result = await connection.QueryFirstOrDefaultAsync<Patient>(query, parameters);
            if (result == null)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Matches on PatientCode and returns the first row, or null when there is no match.
        /// </summary>
        public async Task<Patient> GetPatientByNoRm(string noRm)
        {
            var query = "SELECT * FROM [Patient] where [PatientCode] = @noRm ";
            var parameters = new DynamicParameters();
            parameters.Add("noRm", noRm, DbType.String);
            var result = await connection.QueryFirstOrDefaultAsync<Patient>(query, parameters);
            if (result == null)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// The row comes back as a Dapper dynamic object, so a column such as Case ID, whose name
        /// holds a space, can only be read by casting the row to IDictionary&lt;string, object&gt;.
        /// </summary>
        public async Task<dynamic> GetCasesByCaseId(string caseId)
        {
            var query = "SELECT * FROM [Cases] where [Case ID] = @caseId ";
            var parameters = new DynamicParameters();
            parameters.Add("caseId", caseId, DbType.String);
            var result = await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameters);

            if (result == null)
            {
                return null;
            }
            return result;
        }
        #endregion

        public async Task<BpjsAntrian> GetBpjsAntrianByNoKartuKodePoliTanggalPeriksa(string noKartu, string kodePoli, string tglPeriksa)
        {
            // SQL Server style 23 turns TanggalPeriksa into a yyyy-mm-dd string, so any time of
            // day is ignored and tglPeriksa must use that same format to match.
            var query = "SELECT * FROM [BPJS_Antrian] where convert(varchar, TanggalPeriksa, 23) = @tglPeriksa and NomorKartu = @noKartu and KodePoli = @kodePoli ";
            var parameters = new DynamicParameters();
            parameters.Add("noKartu", noKartu, DbType.String);
            parameters.Add("tglPeriksa", tglPeriksa, DbType.String);
            parameters.Add("kodepoli", kodePoli, DbType.String);
            var result = await connection.QueryFirstOrDefaultAsync<BpjsAntrian>(query, parameters);
            if (result == null)
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Unlike the method above, TanggalPeriksa is compared directly with the string parameter,
        /// which SQL Server converts to the column's type, and the first row comes back as a
        /// dynamic object.
        /// </summary>
        public async Task<dynamic> GetBpjsAntrianByNoKartuKodePoliTanggalPeriksaDynamic(string noKartu, string kodePoli, string tglPeriksa)
        {
            var query = "SELECT * FROM [BPJS_Antrian] where TanggalPeriksa = @tglPeriksa and NomorKartu = @noKartu and KodePoli = @kodePoli ";
            var parameters = new DynamicParameters();
            parameters.Add("noKartu", noKartu, DbType.String);
            parameters.Add("tglPeriksa", tglPeriksa, DbType.String);
            parameters.Add("kodepoli", kodePoli, DbType.String);
            var result = await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameters);
            if (result == null)
            {
                return null;
            }
            return result;
        }
        public async Task<List<BpjsAntrian?>> GetBpjsAntrianByKodePoliTanggalPeriksa(string kodePoli, string tglPeriksa)
        {
            // Rows whose isBatal is set are left out, so only entries with a null isBatal are
            // listed.
            var query = "SELECT * FROM [BPJS_Antrian] where TanggalPeriksa = @tglPeriksa and KodePoli = @kodePoli and isBatal is null";
            var parameters = new DynamicParameters();
            parameters.Add("tglPeriksa", tglPeriksa, DbType.String);
            parameters.Add("kodepoli", kodePoli, DbType.String);

            var result = await connection.QueryAsync<BpjsAntrian>(query, parameters);
            if (result == null)
            {
                return null;
            }
            return result.ToList();
        }

        /// <summary>
        /// Reads the first Antrian row for the given code and returns its Kuota, or 0 when no row
        /// exists, so a poli with no row looks like one with no quota.
        /// </summary>
        public async Task<int> GetKuotaAntrian(string kodepoli)
        {
            var query = "Select * from Antrian where KodePoli = @kodePoli ";
            var parameters = new DynamicParameters();
            parameters.Add("kodePoli", kodepoli, DbType.String);
            var result = await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameters);
            if (result == null)
            {
                return 0;
            }
            // Kuota is read from a dynamic row and converted to int at runtime. For example, a
            // stored 30 returns 30, while a value that cannot convert raises a binder exception
            // here.
            return result.Kuota;
        }

    }
}
