using CoreRepositories;
using Dapper;
using Hangfire;
using Hosts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using SqlServerStandIn;
using Xunit;

namespace CoreRepositories.Tests
{
    /// <summary>
    /// A fresh stand-in database, and the services built through the library's registration
    /// as a caller builds them.
    /// </summary>
    public class ServicesFixture : IDisposable
    {
        private readonly WebApplication hosts;

        public string Database { get; } = NewDatabase();

        /// <summary>Base URL of the outside servers' stand-ins (stubs/Hosts), started in-process.</summary>
        public string HostsUrl { get; }

        public ServicesFixture()
        {
            HostsUrl = StandInHosts.Start(out hosts);
            hosts.Configuration["Sertisign:ApiKey"] = "sertisign-key";
            hosts.Configuration["Piwapi:Account"] = "piwapi-account";
            hosts.Configuration["Piwapi:Secret"] = "piwapi-secret";
            hosts.Configuration["Admedika:SecurityWord"] = "admedika-word";
        }

        public void Dispose()
        {
            hosts.StopAsync().Wait();
        }

        public static string NewDatabase()
        {
            var connectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".db");
            SqlServerStandInConnection.CreateDatabase(connectionString);
            return connectionString;
        }

        /// <summary>The web root the services read and write files under (a fresh folder).</summary>
        public string WebRootPath { get; } = Directory.CreateTempSubdirectory("wwwroot-").FullName;

        public IServiceProvider Services(bool isRumahSakit = true, string database = null)
        {
            database ??= Database;
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DBTaltenex"] = database,
                ["ConnectionStrings:Redis"] = "127.0.0.1:6379",
                ["SatuSehatSettingUISettings:IsRumahSakit"] = isRumahSakit.ToString(),
                ["EklaimSetting:EklaimUrl"] = HostsUrl + "/eklaim/ws.php",
                ["EklaimSetting:EklaimKey"] = Eklaim.DefaultKey,
                ["EklaimSetting:CompanyAnsurance:0"] = "BPJS",
                ["ConnectionStrings:RS01"] = database,
                ["SertisignSettings:SavePathResume"] = WebRootPath + "/",
                ["PiwapiSetting:Url"] = HostsUrl + "/piwapi/send/whatsapp",
                ["PiwapiSetting:AccountId"] = "piwapi-account",
                ["PiwapiSetting:ApiSecret"] = "piwapi-secret",
                ["AdmedikaBridgeSettings:Url"] = HostsUrl + "/admedika/bridge",
                ["AdmedikaBridgeSettings:UrlWithCustomerHost"] = HostsUrl + "/admedika/customer-host",
                ["AdmedikaBridgeSettings:SecurityWord"] = "admedika-word",
                ["ProjectSettings:LogoName"] = "logo.png",
                ["ProjectSettings:LoginAppName"] = "Klinik Sehat Sentosa",
                ["ProjectSettings:Address"] = "Jl. Merdeka No. 1, Jakarta",
                ["ProjectSettings:Telp"] = "021-5550101",
                ["ProjectSettings:BerkasUploadPath"] = "berkas",
            }).Build();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddSingleton<IWebHostEnvironment>(new WebHost { WebRootPath = WebRootPath, ContentRootPath = WebRootPath });
            services.AddHangfire(hangfire => hangfire.UseInMemoryStorage());
            services.AddCoreRepositories(configuration, options => options.UseSqlite(new SqlServerStandInConnection(database)));
            return services.BuildServiceProvider().CreateScope().ServiceProvider;
        }

        public T Service<T>(bool isRumahSakit = true) => Services(isRumahSakit).GetRequiredService<T>();

        /// <summary>Runs SQL on the stand-in database, to put in the data a test needs.</summary>
        public async Task Execute(string sql, object param = null, string database = null)
        {
            using var connection = new SqlServerStandInConnection(database ?? Database);
            await connection.ExecuteAsync(sql, param);
        }

        public static string Id() => Guid.NewGuid().ToString("N").Substring(0, 12);
    }

    /// <summary>The host's environment, which the web API hands in.</summary>
    public class WebHost : IWebHostEnvironment
    {
        public string WebRootPath { get; set; }
        public IFileProvider WebRootFileProvider { get; set; }
        public string ApplicationName { get; set; } = "CoreRepositories.Tests";
        public IFileProvider ContentRootFileProvider { get; set; }
        public string ContentRootPath { get; set; }
        public string EnvironmentName { get; set; } = "Development";
    }

    [CollectionDefinition("services")]
    public class ServicesCollection : ICollectionFixture<ServicesFixture>
    {
    }
}
