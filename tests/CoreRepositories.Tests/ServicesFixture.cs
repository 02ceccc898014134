/*
 * Builds the environment the repository tests run in: a started set of in-process HTTP hosts, a
 * database file per call of NewDatabase, a temporary web root, and a service provider registered
 * through AddCoreRepositories the way a calling application registers it. The constructor starts
 * the hosts and gives them the credentials that Services later writes into the services'
 * configuration, so the two sides agree. Tests resolve services with Services or Service, seed
 * rows with Execute, read them back with Query, and use the helpers below to create visits,
 * external-service credentials and PDF files.
 */
using CoreRepositories;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using Hosts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace CoreRepositories.Tests
{
    /// <summary>
    /// A fresh stand-in database, and the services built through the library's registration
    /// as a caller builds them.
    /// </summary>
    public class ServicesFixture : IDisposable
    {
        /// <summary>
        /// The running host application returned by StandInHosts.Start, kept so Dispose can stop
        /// it.
        /// </summary>
        private readonly WebApplication hosts;

        /// <summary>
        /// Created once per fixture; because the fixture is shared by the whole collection, this
        /// database is shared by every test that does not pass its own.
        /// </summary>
        public string Database { get; } = NewDatabase();

        /// <summary>Base URL of the outside servers' stand-ins (stubs/Hosts), started in-process.</summary>
        public string HostsUrl { get; }

        /// <summary>
        /// Start must run before the configuration lines, which set on the live host the
        /// credentials it checks requests against; each value matches what Services hands the
        /// library (for example "sertisign-key"), so a test sending anything else is refused.
        /// </summary>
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
            // Blocks until the hosts have stopped, since Dispose cannot await.
            hosts.StopAsync().Wait();
        }

        public static string NewDatabase()
        {
            // A GUID in "N" format (32 hex digits) makes each file name distinct, so every call
            // yields a database no other test has touched.
            var connectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".db");
            // Creates the file and its schema; the returned connection string is what every
            // "database" parameter in these tests carries.
            SqlServerStandInConnection.CreateDatabase(connectionString);
            return connectionString;
        }

        /// <summary>The web root the services read and write files under (a fresh folder).</summary>
        public string WebRootPath { get; } = Directory.CreateTempSubdirectory("wwwroot-").FullName;

        public IServiceProvider Services(bool isRumahSakit = true, string database = null)
        {
            // A null database falls back to the fixture's shared one.
            database ??= Database;
            // DBTaltenex, RS01 and VVIP all point at the same database string, so every named
            // connection the library opens reaches one file; outside-service URLs all start with
            // HostsUrl so calls land on the in-process hosts.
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
            // The library reads web and content roots from this environment, so both are set to
            // the temporary folder.
            services.AddSingleton<IWebHostEnvironment>(new WebHost { WebRootPath = WebRootPath, ContentRootPath = WebRootPath });
            // Hangfire gets in-memory storage, so registration needs no job database.
            services.AddHangfire(hangfire => hangfire.UseInMemoryStorage());
            // The EF Core options use SQLite over a connection built from the chosen database
            // string, the same file Execute and Query reach.
            services.AddCoreRepositories(configuration, options => options.UseSqlite(new SqlServerStandInConnection(database)));
            // Resolving through a created scope lets scoped services be taken from the returned
            // provider; each call builds a new provider.
            return services.BuildServiceProvider().CreateScope().ServiceProvider;
        }

        /// <summary>
        /// Always uses the fixture's shared database; tests that need their own database call
        /// Services with it.
        /// </summary>
        public T Service<T>(bool isRumahSakit = true) => Services(isRumahSakit).GetRequiredService<T>();

        /// <summary>Runs SQL on the stand-in database, to put in the data a test needs.</summary>
        public async Task Execute(string sql, object param = null, string database = null)
        {
            using var connection = new SqlServerStandInConnection(database ?? Database);
            // Dapper binds @names to the properties of param, so an anonymous object or a record
            // such as SatuSehatVisit can be passed.
            await connection.ExecuteAsync(sql, param);
        }

        /// <summary>Reads the one row (as dynamic) or value the SQL selects from the stand-in database.</summary>
        public async Task<T> Query<T>(string sql, object param = null, string database = null)
        {
            using var connection = new SqlServerStandInConnection(database ?? Database);
            // QuerySingleAsync throws unless the SQL yields exactly one row.
            return await connection.QuerySingleAsync<T>(sql, param);
        }

        /// <summary>
        /// The first 12 hex characters of a new GUID, short enough for code columns while still
        /// unlikely to repeat.
        /// </summary>
        public static string Id() => Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>A numeric id, as the hospital's case, doctor and user ids are.</summary>
        public static string Number() => Random.Shared.Next(100000000, int.MaxValue).ToString();

        /// <summary>The text of a PDF, its pages one a line, read from the stream as a caller reads it (from where it stands).</summary>
        public static string PdfText(Stream stream)
        {
            // The stream is copied from its current position into memory because PdfDocument.Open
            // is given a byte array here.
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            using var pdf = PdfDocument.Open(bytes.ToArray());
            return string.Join("\n", pdf.GetPages().Select(p => p.Text));
        }

        /// <summary>A one-page PDF holding the text, as an uploaded form file.</summary>
        public static IFormFile Pdf(string name, string text)
        {
            var builder = new PdfDocumentBuilder();
            // A 595 by 842 point page (A4) with the text in 12-point Helvetica near the top left;
            // PdfText reads the same text back.
            builder.AddPage(595, 842).AddText(text, 12, new PdfPoint(50, 780), builder.AddStandard14Font(Standard14Font.Helvetica));
            var bytes = builder.Build();
            // Headers is set before ContentType in the initializer because FormFile stores the
            // content type in its headers; the form field name is "files".
            return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "files", name) { Headers = new HeaderDictionary(), ContentType = "application/pdf" };
        }

        /// <summary>A closed visit of 15/03/2024 with a laboratory line, a drug of the pharmacy depot and its payment "INV-{caseId}".</summary>
        public async Task<string> ClinicVisit()
        {
            // One id serves as case id, patient code, pharmacy code and drug id, so every row
            // inserted below links to the others by the same value.
            var caseId = Id();
            var date = new DateTime(2024, 3, 15);
            await Execute("insert into Patient (PatientCode, CellPhone) values (@caseId, '081234567')", new { caseId });
            await Execute("insert into Cases ([Case ID], PatientCode, Description, [Intake Date], [Intake Time], [Closed Date], [Closed Time], [Case Status], PatientSource) values (@caseId, @caseId, 'Budi Santoso', @date, '08:30', @date, '11:00', 'Closed', 'PT Asuransi Maju')", new { caseId, date });
            await Execute("insert into MedicalProcedure ([Case ID], category, Description, Qty, Charge, Ppn, TransactionDate) values (@caseId, 'LABORATORIUM', 'Darah lengkap', 1, 150000, 16500, @date)", new { caseId, date });
            await Execute("insert into Pharmacy (PharmacyCode, Description) values (@caseId, 'Paracetamol 500 mg')", new { caseId });
            await Execute("insert into [Activity Drugs] ([Case ID], DrugsID, Qty, Charge, Ppn, TransactionDate) values (@caseId, @caseId, 10, 50000, 5500, @date)", new { caseId, date });
            await Execute("insert into Payment ([Invoice ID], [Case ID], PatientName, PaidBy, AmountTotal, UserCreated, DateCreated) values (@invoice, @caseId, 'Budi Santoso', 'Siti Aminah', 1250000, 'kasir1', @date)", new { caseId, invoice = "INV-" + caseId, date });
            return caseId;
        }

        /// <summary>A fresh database whose BPJS_ID row points at the stand-in, for a consumer the stand-in knows by the secret
        /// "rahasia"; the row holds <paramref name="consSecret"/>, so another value there is a secret the stand-in refuses.</summary>
        public async Task<string> BpjsDatabase(string consSecret = "rahasia")
        {
            var consId = Id();
            // The consumer is registered on the hosts with the secret "rahasia" before the row is
            // written, so a row holding another consSecret is refused by the hosts.
            Bpjs.AddConsumer(consId, "rahasia");
            var database = NewDatabase();
            var url = HostsUrl + "/bpjs/";
            // Each URL is built from HostsUrl + "/bpjs/"; only the vclaim URL keeps a trailing
            // "/".
            await Execute("insert into BPJS_ID (ConsID, ConsSecret, KodePPK, URLVclaim, UkVclaim, URLAntrean, UKAntrean, URLAplicares, URLApotek, UkApotek, URLICare) values (@consId, @consSecret, '0301R001', @vclaim, 'uk-v', @antrean, 'uk-a', @aplicares, @apotek, 'uk-ap', @icare)",
                new { consId, consSecret, vclaim = url + "vclaim/", antrean = url + "antrean", aplicares = url + "aplicares", apotek = url + "apotek", icare = url + "icare" }, database);
            return database;
        }

        /// <summary>Posts a resource to the SatuSehat stand-in and answers what it stored.</summary>
        public static async Task<JObject> Post(IServiceProvider services, JObject resource)
        {
            // The resource's resourceType is passed as the second argument of SendRequest, and the
            // returned text is parsed as the stored resource.
            return JObject.Parse(await services.GetRequiredService<ICurlService>().SendRequest(resource.ToString(), (string)resource["resourceType"], "test"));
        }

        public static async Task<JObject> Read(IServiceProvider services, string reference)
        {
            // DateParseHandling.None keeps date strings as written instead of turning them into
            // DateTime values, so tests compare exactly what the hosts returned.
            return JsonConvert.DeserializeObject<JObject>(await services.GetRequiredService<ICurlService>().SendRequest(string.Empty, reference, "test", "GET"), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        /// <summary>
        /// Posts a Patient or Practitioner (by type) identified by its NIK, so later lookups by
        /// that NIK find it.
        /// </summary>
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
            // Registering the client key and secret in the hosts' client table is what makes the
            // token request below succeed.
            Hosts.SatuSehat.Clients[client.clientKey] = client.clientSecret;
            await Execute("insert into SatuSehatCredential (organizationId, clientKey, clientSecret, baseUrl, latitude, longitude, postalCode, addressLine, city, provincyCode, cityCode, districtCode, villageCode, country) values ('org-1', @clientKey, @clientSecret, @baseUrl, '-6.9', '107.6', '40111', 'Jl. Merdeka 1', 'Bandung', '32', '3273', '327301', '3273011001', 'ID')", client, database);
            if (token)
            {
                using var http = new HttpClient();
                // A client_credentials token request to the hosts with the same key and secret
                // stored in the credential row.
                var answer = await http.PostAsync(HostsUrl + "/satusehat/oauth2/v1/accesstoken?grant_type=client_credentials", new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = client.clientKey, ["client_secret"] = client.clientSecret }));
                var accessToken = (string)JObject.Parse(await answer.Content.ReadAsStringAsync())["access_token"];
                // The token is written into SystemConfiguration with expiredTime 14399 and
                // updatedDate set to now; with token false no such row exists.
                await Execute("insert into SystemConfiguration ([key], sysvalue, expiredTime, updatedDate) values ('ACCESS_TOKEN_SATU_SEHAT', @accessToken, 14399, @now)", new { accessToken, now = DateTime.Now }, database);
            }
            return database;
        }

        /// <summary>A closed visit of 15/03/2024 08:30 (A15.0) in a room of its own, in a fresh SatuSehat database; patient Ani and
        /// dr. Budi are known at SatuSehat; the room is registered unless <paramref name="room"/> is false, the encounter
        /// when <paramref name="encounter"/> is true.</summary>
        public async Task<SatuSehatVisit> SatuSehatVisit(bool room = true, bool encounter = false)
        {
            var database = await SatuSehatDatabase();
            // The services use the fresh database, so this visit's rows are the only ones there.
            var services = Services(database: database);
            // Nik and NakesNik are a prefix plus Id(), so repeated calls never clash on the hosts,
            // which keep posted persons across tests.
            var visit = new SatuSehatVisit(services, database, Id(), "32" + Id(), "31" + Id(), "POLI " + Id());
            await Person(services, "Patient", visit.Nik, "Ani");
            await Person(services, "Practitioner", visit.NakesNik, "dr. Budi");
            await Execute("insert into Patient (PatientCode, NIK, FirstName) values (@CaseId, @Nik, 'Ani')", visit, database);
            // The case's Category holds the room name, the same value inserted into Category below
            // and sent as the location.
            await Execute("insert into Cases ([Case ID], PatientCode, Category, [Intake Date], [Closed Date], [Case Status], [Presenting Problem]) values (@CaseId, @CaseId, @Room, @intake, @intake, 'Closed', 'A15.0 - Tuberkulosis paru')",
                new { visit.CaseId, visit.Room, intake = new DateTime(2024, 3, 15, 8, 30, 0) }, database);
            await Execute("insert into Category (ActivityClass) values (@Room)", visit, database);
            if (room)
            {
                // The room is registered before any encounter is sent; Assert.True fails setup at
                // once if the service reports failure.
                Assert.True(await services.GetRequiredService<ISatuSehatResourcesService>().SendRoomLocation(visit.Room, "tester"));
            }
            if (encounter)
            {
                Assert.True(await services.GetRequiredService<ISatuSehatResourcesService>().SendEncounterToSatuSehat(visit.CaseId, visit.Nik, visit.NakesNik, visit.Room, "tester"));
                // Reads back the encounter id the service stored on the visit after sending, so
                // tests can refer to it.
                visit.EncounterId = (await visit.Core.GetKunjunganByCaseId(visit.CaseId)).EncounterSatusSehatId;
            }
            return visit;
        }
    }

    public record SatuSehatVisit(IServiceProvider Services, string Database, string CaseId, string Nik, string NakesNik, string Room)
    {
        /// <summary>
        /// Each access resolves from the visit's provider, so the service works on the visit's
        /// database.
        /// </summary>
        public ISatuSehatService SatuSehat => Services.GetRequiredService<ISatuSehatService>();
        public ICoreService Core => Services.GetRequiredService<ICoreService>();
        /// <summary>
        /// Settable because it is known only after the encounter is sent, which happens after the
        /// record is built.
        /// </summary>
        public string EncounterId { get; set; }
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

    /// <summary>
    /// Binds the "services" collection name to ServicesFixture, so xUnit creates one fixture before
    /// the first test of any class in that collection and disposes it after the last.
    /// </summary>
    [CollectionDefinition("services")]
    public class ServicesCollection : ICollectionFixture<ServicesFixture>
    {
    }
}
