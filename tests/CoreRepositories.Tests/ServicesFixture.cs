using CoreRepositories;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using Hosts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
            hosts.Configuration["Signing:Token"] = "signing-token";
            hosts.Configuration["Sppa:Database"] = Database;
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
                ["EklaimSetting:CompanyHeader"] = "RS Sehat Sentosa",
                ["EklaimSetting:PathLogoHeader"] = "logo",
                ["EklaimSetting:LogoHeader"] = "logo.png",
                ["EklaimSetting:PathDoctorSign"] = "ttd",
                ["EklaimSetting:PathPetugasSign"] = "petugas",
                ["EklaimSetting:QrValueDigitalSign"] = "Ditandatangani secara elektronik",
                ["EklaimSetting:SignCity"] = "Jakarta",
                ["EklaimSetting:NoTelpKonfirmasi"] = "021-5550102",
                ["EklaimSetting:IdDokterLab"] = "900001",
                ["EklaimSetting:IdDokterAnatomi"] = "900002",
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
                ["SatuSehatSettings:AuthUrl"] = HostsUrl + "/satusehat/oauth2/v1",
                ["SatuSehatSettings:BaseUrlFhir"] = HostsUrl + "/satusehat/fhir-r4/v1",
                ["ConnectionStrings:VVIP"] = database,
                ["UrlSetting:Anamnesis"] = HostsUrl + "/anamnesis",
                ["UrlSetting:VCLAB"] = HostsUrl + "/vclab/",
                ["UrlSetting:EklaimLocalUrl"] = HostsUrl + "/eklaim-local/",
                ["UrlSetting:LaboratoriumTemplate"] = "LAB-RESULT",
                ["KemenkesSetting:folderKemenkes:assets"] = AppContext.BaseDirectory + "assets/",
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

        /// <summary>Posts a resource to the SatuSehat stand-in and answers what it stored.</summary>
        public static async Task<JObject> Post(IServiceProvider services, JObject resource)
        {
            return JObject.Parse(await services.GetRequiredService<ICurlService>().SendRequest(resource.ToString(), (string)resource["resourceType"], "test"));
        }

        public static async Task<JObject> Read(IServiceProvider services, string reference)
        {
            return JsonConvert.DeserializeObject<JObject>(await services.GetRequiredService<ICurlService>().SendRequest(string.Empty, reference, "test", "GET"), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        public static Task<JObject> Person(IServiceProvider services, string type, string nik, string name) => Post(services, new JObject
        {
            ["resourceType"] = type,
            ["identifier"] = new JArray { new JObject { ["system"] = "https://fhir.kemkes.go.id/id/nik", ["value"] = nik } },
            ["name"] = new JArray { new JObject { ["text"] = name } },
        });

        /// <summary>A fresh database whose SatuSehat credential is a client of the stand-in (organization org-1), with a
        /// valid access token fetched from the stand-in unless <paramref name="token"/> is false.</summary>
        public async Task<string> SatuSehatDatabase(bool token = true)
        {
            var database = NewDatabase();
            var client = new { clientKey = Id(), clientSecret = Id(), baseUrl = HostsUrl + "/satusehat/fhir-r4/v1" };
            Hosts.SatuSehat.Clients[client.clientKey] = client.clientSecret;
            await Execute("insert into SatuSehatCredential (organizationId, clientKey, clientSecret, baseUrl, latitude, longitude, postalCode, addressLine, city, provincyCode, cityCode, districtCode, villageCode, country) values ('org-1', @clientKey, @clientSecret, @baseUrl, '-6.9', '107.6', '40111', 'Jl. Merdeka 1', 'Bandung', '32', '3273', '327301', '3273011001', 'ID')", client, database);
            if (token)
            {
                using var http = new HttpClient();
                var answer = await http.PostAsync(HostsUrl + "/satusehat/oauth2/v1/accesstoken?grant_type=client_credentials", new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = client.clientKey, ["client_secret"] = client.clientSecret }));
                var accessToken = (string)JObject.Parse(await answer.Content.ReadAsStringAsync())["access_token"];
                await Execute("insert into SystemConfiguration ([key], sysvalue, expiredTime, updatedDate) values ('ACCESS_TOKEN_SATU_SEHAT', @accessToken, 14399, @now)", new { accessToken, now = DateTime.Now }, database);
            }
            return database;
        }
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
