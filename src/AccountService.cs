/*
 * Checks login credentials and changes passwords with parameterised Dapper queries against two
 * user tables, userV2 and userheader. The constructor opens one connection from the database
 * context, and every method reuses it. Both login methods throw ArgumentException when no row
 * matches, while the password change reports its outcome as a bool and logs instead of throwing.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace CoreRepositories.Services
{
    public class AccountService : IAccountService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        private System.Data.IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly ILogger<AccountService> logger;
        private readonly IOptions<SatuSehatSettingUISettings> setting;
        public AccountService(
            DBTaltenexContext dbTaltenexContext,
            HttpClient httpClient,
            IOptions<SatuSehatSettings> satuSehatSetting,
            ILogger<AccountService> logger,
            IOptions<SatuSehatSettingUISettings> setting)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            // The connection is created once per service instance and shared by all three methods,
            // so it lives as long as the service does.
            this.connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;

            this.logger = logger;
            this.setting = setting;
        }
        /// <summary>
        /// Picks one of two login queries by the IsRumahSakit setting. With it set, the name is
        /// matched on [UserName], the password on Pass, and NIK is aliased to Nik; otherwise the
        /// username and password columns are matched. Only the first matching row is returned.
        /// </summary>
        public async Task<UserV2> LoginUserV2(string username, string password, bool isMandatoryNik = true)
        {
            string querySql = "SELECT *, NIK as Nik FROM userV2 where [UserName] = @username and Pass = @password";

            if (!setting.Value.IsRumahSakit)
            {
                querySql = "SELECT * FROM userV2 where [username] = @username and password = @password";
            }

            DynamicParameters paramDynamic = new DynamicParameters();
            paramDynamic.Add("username", username, DbType.String);
            paramDynamic.Add("password", password, DbType.String);
            var data = await connection.QueryFirstOrDefaultAsync<UserV2>(querySql, paramDynamic);
            if (data == null)
            {
                throw new System.ArgumentException("Account Not Found / Password Salah");
            }
            // With isMandatoryNik at its default of true, an account that is found but whose Nik
            // is null or empty is refused too; passing false lets such accounts through.
            if(isMandatoryNik && String.IsNullOrEmpty(data.Nik))
            {
                throw new System.ArgumentException("Silahkan isi NIK di account login anda untuk melanjutkan..");
            }
            return data;
        }

        public async Task<UserHeader> LoginUserHeader(string username, string password)
        {
            string querySql = "SELECT *  FROM userheader where UserName = @username and password = @password";


            DynamicParameters paramDynamic = new DynamicParameters();
            paramDynamic.Add("username", username, DbType.String);
            paramDynamic.Add("password", password, DbType.String);
            var data = await connection.QueryFirstOrDefaultAsync<UserHeader>(querySql, paramDynamic);
            if (data == null)
            {
                throw new System.ArgumentException("Account Not Found / Password Salah");
            }
            return data;
        }

        /// <summary>
        /// Sets the password on every userheader row with that UserName. Returns true when at least
        /// one row changed, and false both when no name matched and when the update threw, after
        /// logging the error.
        /// </summary>
        public async Task<bool> ChangePasswordUserHeader(string username, string password)
        {
            try
            {
                string querySql = "UPDATE userheader set password = @password where UserName = @username";


                DynamicParameters paramDynamic = new DynamicParameters();
                paramDynamic.Add("username", username, DbType.String);
                paramDynamic.Add("password", password, DbType.String);
                var updated = await connection.ExecuteAsync(querySql, paramDynamic);

                return updated > 0;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error write log");
                return false;
            }
        }
    }
}
