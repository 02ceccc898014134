/*
 * Tests ICurlService on three paths: getting and caching a SatuSehat access token, sending
 * FHIR-style requests that return JSON or null, and posting TTE signing requests to endpoints
 * under fixture.HostsUrl. The first two tests build their services over a SatuSehat database from
 * the fixture. The TTE tests read the static Hosts.SatuSehat.TteClientKey, which is shared by the
 * whole process, so each test sets it before its calls.
 */
using System.Text;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CoreRepositories.Tests
{
    /// <summary>
    /// The xUnit "services" collection shares one ServicesFixture across these classes and runs
    /// them one at a time, so the static key and the shared rows are not changed by a parallel
    /// test.
    /// </summary>
    [Collection("services")]
    public class CurlServiceTests
    {
        private readonly ServicesFixture fixture;

        public CurlServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task GetAccessToken_FetchesStoresAndReusesTheToken()
        {
            // The database is requested with token: false, and the checks below expect
            // GetAccessToken to write what it gets into the ACCESS_TOKEN_SATU_SEHAT configuration
            // row.
            var services = fixture.Services(database: await fixture.SatuSehatDatabase(token: false));
            var curl = services.GetRequiredService<ICurlService>();
            var core = services.GetRequiredService<ICoreService>();
            var credential = await core.GetCredentialSatuSehat();

            var token = await curl.GetAccessToken(credential);

            Assert.False(string.IsNullOrEmpty(token));
            var row = await core.GetSystemConfigurationByKey("ACCESS_TOKEN_SATU_SEHAT");
            Assert.Equal(token, (string)row.sysvalue);
            // The stored expiry must be exactly 14399, as written by GetAccessToken.
            Assert.Equal(14399, (int)row.expiredTime);
            // A second call with the same credential must return the same string, which shows the
            // stored row is reused while it is valid.
            Assert.Equal(token, await curl.GetAccessToken(credential));
            // An empty body with "GET" still goes out with the stored token, and a reply that is
            // not an error comes back non-null.
            Assert.NotNull(await curl.SendRequest(string.Empty, "Patient?identifier=x", "test", "GET"));
        }

        [Fact]
        public async Task SendRequest_PostsAndGetsWithTheToken_NullOnOperationOutcome()
        {
            var curl = fixture.Services(database: await fixture.SatuSehatDatabase()).GetRequiredService<ICurlService>();

            // With the method left out, this call creates the Patient, and the JSON it returns
            // holds the new id that the read below uses.
            var created = await curl.SendRequest("{\"resourceType\":\"Patient\",\"name\":[{\"text\":\"Ani\"}]}", "Patient", "test");
            var read = await curl.SendRequest(string.Empty, "Patient/" + JObject.Parse(created)["id"], "test", "GET");

            Assert.Equal("Ani", (string)JObject.Parse(read)["name"][0]["text"]);
            // A body without resourceType and a read of an unknown id both give null rather than
            // an exception, so callers must check for null.
            Assert.Null(await curl.SendRequest("{\"name\":[{\"text\":\"Ani\"}]}", "Patient", "test"));
            Assert.Null(await curl.SendRequest(string.Empty, "Patient/unknown", "test", "GET"));
        }

        [Fact]
        public async Task TteRequests_SignCheckAndReportTheDocument()
        {
            // This key is static, so it is set here before the calls that depend on it rather than
            // left from another test.
            Hosts.SatuSehat.TteClientKey = "YOUR_TTE_CLIENT_KEY";
            var curl = fixture.Service<ICurlService>();
            var id = ServicesFixture.Id();
            var document = Encoding.ASCII.GetBytes("%PDF-1.4 surat " + id);
            var body = JsonConvert.SerializeObject(new { id, document = Convert.ToBase64String(document) });

            Assert.True(await curl.SendTteRequest(fixture.HostsUrl + "/tte/sign", body));
            Assert.True(await curl.SendTteRequest(fixture.HostsUrl + "/tte/details", body));
            // The report call returns the same PDF bytes that were sent in the sign body.
            Assert.Equal(document, await curl.SendTteReportRequest(fixture.HostsUrl + "/tte/report", body));
        }

        [Fact]
        public async Task TteRequests_FailOnUnknownDocumentOrWrongSignature()
        {
            var curl = fixture.Service<ICurlService>();
            var body = JsonConvert.SerializeObject(new { id = ServicesFixture.Id() });

            Hosts.SatuSehat.TteClientKey = "YOUR_TTE_CLIENT_KEY";
            // An id that was never signed makes the details check return false, and the report
            // call throws ArgumentException instead of returning empty bytes.
            Assert.False(await curl.SendTteRequest(fixture.HostsUrl + "/tte/details", body));
            await Assert.ThrowsAsync<ArgumentException>(() => curl.SendTteReportRequest(fixture.HostsUrl + "/tte/report", body));

            // With a different client key the sign request is refused and returns false.
            Hosts.SatuSehat.TteClientKey = "another-key";
            Assert.False(await curl.SendTteRequest(fixture.HostsUrl + "/tte/sign", body));
        }
    }
}
