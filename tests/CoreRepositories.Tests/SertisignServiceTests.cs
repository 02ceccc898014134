/*
 * Tests the signing service end to end against a database file and the in-process HTTP hosts that
 * the shared fixture starts. Each test puts the module's URL and API key rows into
 * ThirdPartyConfiguration where it needs them, then resolves the service from a provider built on
 * that database. It then calls RequestTtd to post a PDF and checks either the record the service
 * keeps per case, flag and reference, or the file it downloads into the web root.
 */
using CoreEntities.DTO.Sertisign;
using CoreRepositories.Interfacases;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CoreRepositories.Tests
{
    /// <summary>
    /// The "services" collection gives every test here the same ServicesFixture instance, so rows
    /// written to its shared database stay visible to later tests; tests that need empty tables
    /// make their own database with NewDatabase.
    /// </summary>
    [Collection("services")]
    public class SertisignServiceTests
    {
        private readonly ServicesFixture fixture;

        public SertisignServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A null apiKey leaves the configuration table without the URL and key rows, which the
        /// credential test expects to yield "Error: CREDENTIAL NOT SET"; any other key is stored as
        /// given, and the hosts accept only the key set in the fixture constructor.
        /// </summary>
        private async Task<ISertisignService> Service(string database, string apiKey)
        {
            if (apiKey != null)
            {
                await fixture.Execute("INSERT INTO ThirdPartyConfiguration (Module, ConfigName, ConfigValue) VALUES ('SERTISIGN', 'SERTISIGN_URL_QR_MULTI', @url), ('SERTISIGN', 'SERTISIGN_API_KEY', @apiKey)",
                    new { url = fixture.HostsUrl + "/sertisign/upload/qr-multi", apiKey }, database);
            }
            return fixture.Services(true, database).GetRequiredService<ISertisignService>();
        }

        private static List<IFormFile> Resume(string text) => new List<IFormFile> { ServicesFixture.Pdf("resume.pdf", text) };

        /// <summary>
        /// One signer shared by all tests; the array is only read here.
        /// </summary>
        private static readonly SertisignDto[] Signers = { new SertisignDto { Identifier = "dokter@rs.example", Keyword = "#FIND", Pin = "123456", SignValue = "dr. Ani" } };

        [Fact]
        public async Task RequestTtd_PostsDocumentsAndRecordsProcess()
        {
            var database = ServicesFixture.NewDatabase();
            var service = await Service(database, "sertisign-key");

            // The answer is the JSON text the hosts return; its data.transaction_id must come back
            // as the reference of the PROCESS row stored for case 7001 under flag RESUME.
            var answer = JObject.Parse(await service.RequestTtd("RS01", Resume("Resume medis"), Signers, 7001, "Resume medis", "RESUME"));

            Assert.StartsWith("success", (string)answer["message"]);
            dynamic row = await service.GetDocumenSignByCaseId("RS01", 7001, "RESUME");
            Assert.Equal((string)answer["data"]["transaction_id"], (string)row.reference);
            Assert.Equal("PROCESS", (string)row.status);
            Assert.Equal("Resume medis", (string)row.desc);
        }

        [Fact]
        public async Task RequestTtd_MissingOrRefusedCredential_RecordsNothing()
        {
            // Both calls use one database: the first runs before any credential row exists, the
            // second after the wrong key has been inserted, and the final Null check shows that a
            // refused request leaves no row for case 7002.
            var database = ServicesFixture.NewDatabase();

            Assert.Equal("Error: CREDENTIAL NOT SET", await (await Service(database, null)).RequestTtd("RS01", Resume("x"), Signers, 7002, "Resume", "RESUME"));

            var service = await Service(database, "wrong-key");
            Assert.StartsWith("Error: Unauthorized", await service.RequestTtd("RS01", Resume("x"), Signers, 7002, "Resume", "RESUME"));
            Assert.Null(await service.GetDocumenSignByCaseId("RS01", 7002, "RESUME"));
        }

        [Fact]
        public async Task TrackDocuments_ByCaseFlagAndReference()
        {
            var service = fixture.Service<ISertisignService>();
            // A random case id and reference keep this test's rows apart from other tests writing
            // to the shared database.
            var caseId = long.Parse(ServicesFixture.Number());
            var reference = ServicesFixture.Id();
            var configName = "SERTISIGN_" + reference;
            // The same ConfigName is stored under two modules, so GetCredential answering "value"
            // shows it reads the SERTISIGN module's row rather than the OTHER one.
            await fixture.Execute("INSERT INTO ThirdPartyConfiguration (Module, ConfigName, ConfigValue) VALUES ('SERTISIGN', @configName, 'value'), ('OTHER', @configName, 'other')", new { configName });
            // Two documents for one case under different flags: the RESUME lookup must pick by
            // flag, and the last assertion shows the update changed only the row with the matching
            // reference.
            Assert.True(await service.CreateDocumentSign("RS01", caseId, "other-" + reference, "PROCESS", "Lab", "LAB"));
            Assert.True(await service.CreateDocumentSign("RS01", caseId, reference, "PROCESS", "Resume", "RESUME"));

            Assert.Equal("value", await service.GetCredential("RS01", configName));
            Assert.Equal(reference, (string)((dynamic)await service.GetDocumenSignByCaseId("RS01", caseId, "RESUME")).reference);
            var notified = new DateTime(2026, 12, 18, 9, 30, 0);
            Assert.True(await service.UpdateDocumentSign("RS01", reference, "SIGNED", "RS01/resume/a.pdf", "https://vendor.example/a.pdf", notified, "resume", "a"));

            dynamic row = await service.GetDocumenSignByReference("RS01", reference);
            Assert.Equal("SIGNED", (string)row.status);
            Assert.Equal("RS01/resume/a.pdf", (string)row.path);
            Assert.Equal("https://vendor.example/a.pdf", (string)row.vendorUrl);
            Assert.Equal(notified, (DateTime)row.notificationDate);
            Assert.Equal("PROCESS", (string)((dynamic)await service.GetDocumenSignByReference("RS01", "other-" + reference)).status);
        }

        [Fact]
        public async Task DownloadPdfAsync_WritesSignedPdfUnderSavePath()
        {
            var service = await Service(ServicesFixture.NewDatabase(), "sertisign-key");
            var text = "Resume " + ServicesFixture.Id();
            var answer = JObject.Parse(await service.RequestTtd("RS01", Resume(text), Signers, 7003, "Resume", "RESUME"));
            // The URL of the first returned document is what DownloadPdfAsync fetches; appending
            // "9" gives a URL the hosts do not know, which must make the call answer false.
            var url = (string)answer["data"]["documents"][0]["url"];
            var folder = ServicesFixture.Id();

            Assert.True(await service.DownloadPdfAsync("RS01", url, folder, "resume"));

            // The expected location is the SavePathResume setting (the web root plus "/"), then
            // "RS01\\" and the folder, with ".pdf" added to the name "resume".
            using var pdf = File.OpenRead(Path.Combine(fixture.WebRootPath + "/RS01\\" + folder, "resume.pdf"));
            Assert.Contains(text, ServicesFixture.PdfText(pdf));
            Assert.False(await service.DownloadPdfAsync("RS01", url + "9", folder, "missing.pdf"));
        }
    }
}
