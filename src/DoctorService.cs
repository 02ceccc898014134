/*
 * Reads and updates rows of the Doctor table through Dapper, on a connection created once per
 * service instance in the constructor. Both methods turn every exception into a plain failure
 * value (null or false) without logging, so callers learn only that something went wrong.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using static CoreEntities.Tool.Helper;
using static System.Net.WebRequestMethods;
using System.Net.Mail;
using Microsoft.AspNetCore.WebUtilities;
using static CoreEntities.Image.SignImage;
using Microsoft.AspNetCore.Hosting.Server;
using System.Reflection.Metadata;
using System.Net.Http.Headers;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.AspNetCore.Hosting;

namespace CoreRepositories.Services
{
    public class DoctorService : IDoctorService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        private IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly ILogger<DoctorService> logger;
        private readonly IOptions<ProjectSettings> setting;
        private readonly IOptions<EklaimSetting> eklaimSetting;
        private readonly IWebHostEnvironment _env;

        public DoctorService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, ILogger<DoctorService> logger, 
            IOptions<ProjectSettings> setting,IOptions<EklaimSetting> eklaimSetting, IWebHostEnvironment env)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
            this.setting = setting;
            this.eklaimSetting = eklaimSetting;
            _env = env;
        }

        /// <summary>
        /// Returns a list of dynamic rows, one per doctor, holding every column of the table. A
        /// null or empty doctorId returns all doctors; any other value filters to that DoctorID.
        /// </summary>
        public async Task<object> GetAllDoctor(string doctorId)
        {
            try
            {
                var query = @"
                    select * from Doctor ";

                var parameters = new DynamicParameters();
                if (!string.IsNullOrEmpty(doctorId))
                {
                    query += " where DoctorID = @doctorId ";

                    // doctorId is sent as Int32, so a non-numeric string such as "abc" fails
                    // during the query and is caught below, returning null just as a database
                    // error would. An unknown numeric id returns an empty list, not null.
                    parameters.Add("@doctorId", doctorId, DbType.Int32);
                }

                var result = (await connection.QueryAsync<dynamic>(query, parameters)).ToList();
                return result;
            }
            catch (SqlException ex)
            {
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites all three sign fields together, and a null argument writes NULL to its
        /// column. Returns true whenever the statement runs, even if no row has that DoctorID,
        /// because the affected-row count is ignored. It returns false only on an exception,
        /// including a non-numeric doctorId.
        /// </summary>
        public async Task<bool> UpdateDoctor(string doctorId, string emailSign, string keywordSign, string pinSign)
        {
            try
            {
                //query to update
                var query = @"
                    update doctor
                    set
                    EmailSign = @emailSign,
                    KeywordSign = @keywordSign,
                    PinSign = @pinSign
                    where DoctorID = @doctorId";

                //parameterized query
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@doctorId", doctorId, DbType.Int32);
                dynamicParams.Add("@emailSign", emailSign, DbType.String);
                dynamicParams.Add("@keywordSign", keywordSign, DbType.String);
                dynamicParams.Add("@pinSign", pinSign, DbType.String);

                await connection.ExecuteAsync(query, dynamicParams);
                return true;
            }
            catch (SqlException ex)
            {
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
