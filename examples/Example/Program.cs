// Builds the services through the library's registration against the stand-in database,
// puts one account in, and logs in with it.
using CoreRepositories;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;

// Each run gets its own temp file named with a GUID, and the same string is used for the direct
// connection and for the configuration.
var database = "Data Source=" + Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N") + ".db");
// The database is created before anything connects to it.
SqlServerStandInConnection.CreateDatabase(database);
using (var connection = new SqlServerStandInConnection(database))
{
    // Seeds the account used by the login at the end; the anonymous object's members fill @user,
    // @pass and @nik.
    connection.Execute("insert into userV2 (UserName, Pass, NIK) values (@user, @pass, @nik)", new { user = "dokter", pass = "rahasia", nik = "3201010101010001" });
}

// The database is stored under ConnectionStrings, where GetConnectionString("DBTaltenex") finds
// it.
var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
{
    ["ConnectionStrings:DBTaltenex"] = database,
    ["SatuSehatSettingUISettings:IsRumahSakit"] = "true",
}).Build();
// AddCoreRepositories receives the configuration and a callback that points EF Core at the same
// file through UseSqlite.
var services = new ServiceCollection()
    .AddLogging()
    .AddSingleton<IConfiguration>(configuration)
    .AddHangfire(hangfire => hangfire.UseInMemoryStorage())
    .AddCoreRepositories(configuration, options => options.UseSqlite(new SqlServerStandInConnection(database)))
    .BuildServiceProvider();

// GetRequiredService throws if IAccountService was not registered.
var user = await services.GetRequiredService<IAccountService>().LoginUserV2("dokter", "rahasia");
Console.WriteLine($"Logged in: {user.UserName} (NIK {user.Nik})");
