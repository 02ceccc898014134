/*
 * EF Core context over three tables whose names and columns differ from the property names. It
 * also gives Dapper code new connections. CreateConnection builds a fresh instance of EF's own
 * connection type and gives it either the context's connection string or a named one from
 * configuration. EF's connection is therefore never shared with Dapper, and each caller owns and
 * disposes what it gets.
 */
using System.Data;
using System.Data.Common;
using CoreEntities.Model;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CoreEntities.DBContext
{
    /// <summary>
    /// The hospital database. EF Core serves the entity sets; Dapper code takes a new connection
    /// of the same provider from <see cref="CreateConnection()"/>.
    /// </summary>
    public class DBTaltenexContext : DbContext
    {
        private readonly IConfiguration configuration;

        public DBTaltenexContext(DbContextOptions<DBTaltenexContext> options, IConfiguration configuration) : base(options)
        {
            this.configuration = configuration;
        }

        public DbSet<CaseRajal> CaseRajals { get; set; }
        public DbSet<Case> Cases { get; set; }
        public DbSet<SatuSehatLog> SatuSehatLogs { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // CaseId is neither Id nor CaseRajalId, so EF's key convention would not find it, and
            // HasKey names it.
            modelBuilder.Entity<CaseRajal>().ToTable("CaseRajal").HasKey(x => x.CaseId);
            modelBuilder.Entity<Case>(e =>
            {
                e.ToTable("Cases").HasKey(x => x.CaseId);
                // These columns contain spaces, so they are mapped by explicit name.
                e.Property(x => x.CaseId).HasColumnName("Case ID");
                e.Property(x => x.IntakeDate).HasColumnName("Intake Date");
            });
            modelBuilder.Entity<SatuSehatLog>(e =>
            {
                e.ToTable("SatuSehatLog");
                // The property CreateBy is stored in the column createdBy.
                e.Property(x => x.CreateBy).HasColumnName("createdBy");
            });
        }

        public IDbConnection CreateConnection()
        {
            return NewConnection(Database.GetConnectionString());
        }

        /// <summary>A connection for the connection string of the given name.</summary>
        public IDbConnection CreateConnection(string name)
        {
            // An unknown name returns null from GetConnectionString, so the connection gets no
            // usable string.
            return NewConnection(configuration.GetConnectionString(name));
        }

        private DbConnection NewConnection(string connectionString)
        {
            // The provider's connection type needs a public parameterless constructor; the
            // connection is returned unopened.
            var connection = (DbConnection)Activator.CreateInstance(Database.GetDbConnection().GetType());
            connection.ConnectionString = connectionString;
            return connection;
        }

        public async Task<T> QueryFirstOrDefaultAsync<T>(string sql, object param = null)
        {
            // Dapper opens the closed connection for the query, and using disposes it once the
            // await finishes.
            using var connection = CreateConnection();
            return await connection.QueryFirstOrDefaultAsync<T>(sql, param);
        }
    }
}
