/*
 * Read-only lookups against the ahis_* tables through Dapper on the injected IDbConnection. Each
 * single-row method returns the first matching row as a dynamic object, or null when nothing
 * matches. GetCaseDetailByCaseId returns every matching row, which is empty when none match. All
 * values are passed as Dapper parameters taken from anonymous objects.
 */
using System.Data;
using Dapper;

namespace CoreRepositories.Services
{
    /// <summary>Look-ups in the tables of AHIS, the hospital information system whose anamnesis service renders the medical resumes.</summary>
    public class AHISService
    {
        private readonly IDbConnection connection;

        public AHISService(IDbConnection connection)
        {
            this.connection = connection;
        }

        public dynamic GetCasedById(int id) => connection.QueryFirstOrDefault("select * from ahis_case where id = @id", new { id });

        public dynamic GetPatientById(int id) => connection.QueryFirstOrDefault("select * from ahis_patient where id = @id", new { id });

        public IEnumerable<dynamic> GetCaseDetailByCaseId(string caseId) => connection.Query("select * from ahis_case_detail where case_id = @caseId", new { caseId });

        /// <summary>
        /// The column name user is bracketed because it is a reserved word in SQL Server.
        /// </summary>
        public dynamic GetDoctorByUserId(int userId) => connection.QueryFirstOrDefault("select * from ahis_doctor where [user] = @userId", new { userId });

        public dynamic GetDoctorById(int id) => connection.QueryFirstOrDefault("select * from ahis_doctor where id = @id", new { id });

        public dynamic GetUserById(int id) => connection.QueryFirstOrDefault("select * from ahis_user where id = @id", new { id });
    }
}
