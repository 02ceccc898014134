/*
 * Runs the queue and patient operations of a mobile hospital-queue service against one SQL
 * database, using Dapper. A single connection is created through the context in the constructor
 * and is shared by every method. Each method builds a DynamicParameters set and then runs either
 * parameterized SQL text or a named stored procedure. Lookups map the first row or all rows to
 * DTOs, and when nothing comes back they return an empty object, an empty list, null, zero or an
 * exception, depending on the method. Most writes report success as a boolean and log failures,
 * while CreateLog lets exceptions reach the caller.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO.MobielJkn;
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Newtonsoft.Json;
using Dapper;
using System.Data.Common;
using System.Data;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CoreRepositories.Services
{
    public class MobileJknServiceHospital : IMobileJknServiceHospital
    {


        /// <summary>
        /// Used only in the constructor, to create the shared connection.
        /// </summary>
        private readonly DBTaltenexContext dbTaltenexContext;

        /// <summary>
        /// Every method sends its commands over this one connection, so all calls made through one
        /// service instance share it for the instance's lifetime.
        /// </summary>
        private IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly ILogger<MobileJknServiceHospital> logger;
        public MobileJknServiceHospital(
            DBTaltenexContext dbTaltenexContext,
            HttpClient httpClient,
            ILogger<MobileJknServiceHospital> logger)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            // The connection is created once here, not once per call. Dapper opens a closed
            // connection for the duration of each command and closes it again afterwards.
            this.connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
        }

        /// <summary>
        /// Looks up the stored credential row. A miss throws ArgumentException instead of returning
        /// null, so callers must catch the exception rather than test the result.
        /// </summary>
        public async Task<BpjsId> GetCredentialMobileJkn(string username, string password)
        {
            // Both values are bound as parameters. A match therefore depends on the column values
            // compared under the database's collation.
            var sql = $"SELECT * FROM [BPJS_ID] where [XUsername] = @username and [XPassword] = @password";

            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("username", username, DbType.String);
            queryParams.Add("password", password, DbType.String);

            // If several rows match, only the first one returned is used.
            var result = await this.connection.QueryFirstOrDefaultAsync<BpjsId>(sql,queryParams);
            if(result == null){
                throw new ArgumentException("Incorrect Credential");
            }

            return result;
        }

        public async Task<JknResponse> GetStatusAntrean(string kodePoli, string tanggalPeriksa, int kodeDokter, string jamPraktek)
        {
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("@kodePoli", kodePoli);
            queryParams.Add("@tanggalPeriksa", tanggalPeriksa);
            // The doctor code is sent as text, so the procedure receives 1234 as "1234".
            queryParams.Add("@kodeDokter", kodeDokter.ToString());
            queryParams.Add("@jamPraktek", jamPraktek);

            // When the procedure yields no row, the method returns a JknResponse with default
            // field values rather than null. A null check in the caller cannot detect that case.
            var result = await connection.QueryFirstOrDefaultAsync<JknResponse>("WsBpjs_StatusAntrean", queryParams, commandType: CommandType.StoredProcedure);
            if (result== null){
                return new JknResponse();
            }

            return result;
        }

        /// <summary>
        /// Matches the card number against the EmployeeID column and returns null when no patient
        /// row has that value.
        /// </summary>
        public async Task<CoreEntities.Model.Patient> GetPatientByNoKartu(string noKartu){
              var sql = $"SELECT * FROM [Patient] where [EmployeeID] = @noKartu ";
            
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("noKartu", noKartu, DbType.String);

            var result = await this.connection.QueryFirstOrDefaultAsync<CoreEntities.Model.Patient>(sql, queryParams);
            if(result == null){
                return null;
            }

            return result;
        }
        
        /// <summary>
        /// Passes the request fields to the procedure unchanged. This method does not check that
        /// the required fields are filled in.
        /// </summary>
        public async Task<JknResponse> CreateTakeAntrean(JknRequest request)
        {
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("@kodePoli", request.kodepoli);
            queryParams.Add("@kodedokter", request.kodedokter);
            queryParams.Add("@tanggalPeriksa", request.tanggalperiksa);
            queryParams.Add("@jamPraktek", request.jampraktek);
            queryParams.Add("@noKartu", request.nomorkartu) ;          // wajib
            queryParams.Add("@nik", request.nik);
            queryParams.Add("@noHp", request.nohp);                    // wajib
            queryParams.Add("@noRm", request.norm);                      // wajib
            queryParams.Add("@jenisKunjungan", request.jeniskunjungan);  // wajib
            queryParams.Add("@nomorReferensi", request.nomorreferensi);    // wajib

            // Only the first row of the procedure's result is mapped; an empty result becomes a
            // default JknResponse.
            var result = await connection.QueryFirstOrDefaultAsync<JknResponse>("WsBpjs_AmbilAntrean", queryParams, commandType: CommandType.StoredProcedure);
            if (result== null){
                return new JknResponse();
            }

            return result;   
        }

        public async Task<JknResponse> GetSisaAntrean(string kodebooking)
        {
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("@kodeBooking", kodebooking);

            var result = await connection.QueryFirstOrDefaultAsync<JknResponse>("WsBpjs_SisaAntrean", queryParams, commandType: CommandType.StoredProcedure);
            if (result== null){
                return new JknResponse();
            }

            return result; 
        }
        
        /// <summary>
        /// Returns the raw first row as dynamic, or null. Callers read its columns by name, and
        /// those names are resolved only at runtime.
        /// </summary>
        public async Task<dynamic> GetBpjsAntrianByKodeBooking(string kodebooking){
             var sql = $"SELECT * FROM [BPJS_Antrian] where kodebooking = @kodebooking";
            
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("kodebooking", kodebooking, DbType.String);

            var result = await this.connection.QueryFirstOrDefaultAsync<dynamic>(sql, queryParams);
            if(result == null){
                return null;
            }

            return result;
        }

        /// <summary>
        /// True means only that the procedure ran without throwing, not that a booking was found or
        /// changed. Any exception is logged with its message and turned into false, so the caller
        /// never sees it.
        /// </summary>
        public async Task<bool> BatalAntrean(JknRequest request)
        {
            try
            {
                DynamicParameters queryParams = new DynamicParameters();
                queryParams.Add("@kodeBooking", request.kodebooking);
                queryParams.Add("@keterangan", request.keterangan);

                await connection.ExecuteAsync("WsBpjs_BatalAntrean", queryParams, commandType: CommandType.StoredProcedure);
                return true;    
            }
            catch(Exception ex)
            {
                this.logger.LogError(ex, $"[Mobile Jkn Hospital] Error Batal Antrean {ex.Message}");
                return false;
            }

        }

        /// <summary>
        /// Follows the same pattern as BatalAntrean: the procedure is run, true is returned if it
        /// completes, and any exception is logged and returned as false.
        /// </summary>
        public async Task<bool> CheckIn(JknRequest request)
        {
            try
            {
                DynamicParameters queryParams = new DynamicParameters();
                queryParams.Add("@kodeBooking", request.kodebooking);
                queryParams.Add("@waktu", request.waktu);

                await connection.ExecuteAsync("WsBpjs_CheckInAntrean", queryParams, commandType: CommandType.StoredProcedure);
                return true;    
            }
            catch(Exception ex)
            {
                this.logger.LogError(ex, $"[Mobile Jkn Hospital] Error CheckIn {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends all eighteen patient fields to the procedure exactly as received. Success or
        /// failure is reported only through the returned boolean and the error log.
        /// </summary>
        public async Task<bool> CreateNewPatient(JknPatienRequest request)
        {
            try
            {
                DynamicParameters queryParams = new DynamicParameters();
                queryParams.Add("@nomorKartu", request.nomorkartu);
                queryParams.Add("@nik", request.nik);
                queryParams.Add("@nomorKk", request.nomorkk);
                queryParams.Add("@nama", request.nama);
                queryParams.Add("@jenisKelamin", request.jeniskelamin);
                queryParams.Add("@tanggalLahir", request.tanggallahir);             // wajib
                queryParams.Add("@noHp", request.nohp);
                queryParams.Add("@alamat", request.alamat);
                queryParams.Add("@kodeProp", request.kodeprop);
                queryParams.Add("@namaProp", request.namaprop);
                queryParams.Add("@kodeDati2", request.kodedati2);
                queryParams.Add("@namaDati2", request.namadati2);
                queryParams.Add("@kodeKec", request.kodekec);
                queryParams.Add("@namaKec", request.namakec);
                queryParams.Add("@kodeKel", request.kodekel);
                queryParams.Add("@namaKel", request.namakel);
                queryParams.Add("@rw", request.rw);
                queryParams.Add("@rt", request.rt);

                // ExecuteAsync discards any result set, so the caller gets no patient identifier
                // back from this call.
                await connection.ExecuteAsync("WsBpjs_InfoPasienBaru", queryParams, commandType: CommandType.StoredProcedure);
                return true;    
            }
            catch(Exception ex)
            {
                this.logger.LogError(ex, $"[Mobile Jkn] Error Create Pasien Baru {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Returns every row the procedure yields for the date range, in the order the procedure
        /// produces them.
        /// </summary>
        public async Task<List<JknResponse>> GetJadwalOperasiRs(JknRequest request){
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("@tanggalAwal", request.tanggalawal);
            queryParams.Add("@tanggalAkhir", request.tanggalakhir);

            var result = await this.connection.QueryAsync<JknResponse>("WsBpjs_JadwalOperasiRs", queryParams, commandType: CommandType.StoredProcedure);
            if(result == null){
                return new List<JknResponse>();
            }
            return  result.ToList();
        }
        
        /// <summary>
        /// Returns every row the procedure yields for one participant number.
        /// </summary>
        public async Task<List<JknResponse>> GetJadwalOperasiPasien(JknRequest request){
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("@noPeserta", request.nopeserta);

            var result = await this.connection.QueryAsync<JknResponse>("WsBpjs_JadwalOperasiPasien", queryParams, commandType: CommandType.StoredProcedure);
            if(result == null){
                return new List<JknResponse>();
            }
            return  result.ToList();
        }
        
        /// <summary>
        /// Inserts one audit row per call. No exception is caught here, so a failed insert
        /// propagates to whoever is logging the exchange.
        /// </summary>
        public async Task CreateLog(string request, string response, string method, string module, string url, string header){
            var query = "insert into BPJS_log (request, response, createdDate, module, url, headerRequest, methodType) values (@request, @response, @createdDate, @module, @url, @headerRequest, @methodType)";
            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("@request", request, DbType.String);
            queryParams.Add("@response", response, DbType.String);
            // The timestamp is the server's local time at the moment of the insert, not the time
            // of the logged request.
            queryParams.Add("@createdDate", DateTime.Now, DbType.DateTime);
            queryParams.Add("@module", module, DbType.String);
            queryParams.Add("@methodType", method, DbType.String);
            queryParams.Add("@headerRequest", header, DbType.String);
            queryParams.Add("@url", url, DbType.String);
            await this.connection.ExecuteAsync(query, queryParams);
        }

        public async Task<List<BpjsAntrian>> GetBpjsAntrianByKodePoliTanggalPeriksa(string kodePoli, string tglPeriksa){
             // Only rows whose isBatal is NULL are returned. A row holding any value there,
             // including 0, is excluded.
             var sql = $"SELECT * FROM [BPJS_Antrian] where TanggalPeriksa = @tglPeriksa and KodePoli = @kodePoli and isBatal is null";
            
            DynamicParameters queryParams = new DynamicParameters();
            // The date is bound as a string and compared with TanggalPeriksa, so its format must
            // match the stored values for rows to be found.
            queryParams.Add("tglPeriksa", tglPeriksa, DbType.String);
            queryParams.Add("kodepoli", kodePoli, DbType.String);

            var result = await this.connection.QueryAsync<BpjsAntrian>(sql, queryParams);
            if(result == null){
                return null;
            }

            return result.ToList();
        }
        
        /// <summary>
        /// Returns the Kuota of the first Antrian row for the given poli code, or 0 when there is
        /// none. A caller cannot tell a missing poli from a quota of zero.
        /// </summary>
        public async Task<int> GetKuotaAntrian(string kodepoli){
              var sql = $"Select * from Antrian where KodePoli = @kodePoli ";

            DynamicParameters queryParams = new DynamicParameters();
            queryParams.Add("kodePoli", kodepoli, DbType.String);

            var result = await this.connection.QueryFirstOrDefaultAsync<dynamic>(sql, queryParams);
            if(result == null){
                return 0;
            }
            
            // Because result is dynamic, Kuota is looked up and converted to int only at runtime.
            // A missing column, or a value that cannot convert to int, throws a runtime binder
            // exception here.
            return result!.Kuota;
        }
    }
}
