/*
 * Tests the BPJS bridge service, starting with reading the credential row from either the live or
 * the sandbox table. It then covers the sender methods that send a request and return the reply as
 * JSON text. Bridge builds a provider on a database prepared by fixture.BpjsDatabase with a chosen
 * consumer secret, so each call gets its own service. For each endpoint the senders test does a
 * POST and then a GET, and compares the metadata code, whose expected type (string or number)
 * differs per sender. Refused or unknown requests are expected to come back as reply text, not as
 * exceptions.
 */
using CoreEntities.DTO;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class BpjsBridgeServiceTests
    {
        private readonly ServicesFixture fixture;

        public BpjsBridgeServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Each call creates a new database and provider around the given consSecret, so tests
        /// never share a credential row.
        /// </summary>
        private async Task<IBpjsBridgeService> Bridge(string consSecret = "rahasia") => fixture.Services(database: await fixture.BpjsDatabase(consSecret)).GetRequiredService<IBpjsBridgeService>();

        [Fact]
        public async Task GetBpjsId_ReadsFirstRowOfTheLiveOrSandboxTable()
        {
            // A fresh, empty database means the first call finds no BPJS_ID row and must throw.
            var database = ServicesFixture.NewDatabase();
            var bridge = fixture.Services(database: database).GetRequiredService<IBpjsBridgeService>();
            Assert.Equal("BPJS_ID Not Found", (await Assert.ThrowsAsync<Exception>(() => bridge.GetBpjsId())).Message);

            await fixture.Execute("insert into BPJS_ID (ConsID, KodePPK) values ('live', '0301R001')", database: database);
            // With a second live row present, GetBpjsId must still return the first one inserted.
            await fixture.Execute("insert into BPJS_ID (ConsID, KodePPK) values ('live-2', '0301R002')", database: database);
            await fixture.Execute("insert into BPJS_ID_Develop (ConsID, KodePPK) values ('dev', '0301D001')", database: database);
            Assert.Equal("live", (await bridge.GetBpjsId()).ConsID);
            Assert.Equal("0301R001", await bridge.GetKodePpk());

            var sandbox = fixture.Services(database: database);
            // Setting IsSandbox on a separate provider makes GetKodePpk read BPJS_ID_Develop
            // instead, and the bridge resolved above is left unchanged.
            sandbox.GetRequiredService<IOptions<BpjsBridgeSettings>>().Value.IsSandbox = true;
            Assert.Equal("0301D001", await sandbox.GetRequiredService<IBpjsBridgeService>().GetKodePpk());
        }

        [Fact]
        public async Task Senders_SignAndDecryptEachService()
        {
            var bridge = await Bridge();
            var id = ServicesFixture.Id();
            // noSep embeds the fresh id, so the later GET for that SEP finds only this record.
            var sep = new { noSep = "0301R001" + id, tglSep = "2024-03-15", peserta = new { noKartu = id, nama = "Budi Santoso", provUmum = new { nmProvider = "Klinik Sehat Sentosa" } } };

            var inserted = JObject.Parse(await bridge.SendRequest("SEP/2.0/insert", sep));
            Assert.Equal("200", (string)inserted["metaData"]["code"]);
            dynamic read = JObject.Parse(await bridge.SendRequest("SEP/" + sep.noSep, null, "GET", "application/json"));
            Assert.Equal("Budi Santoso", (string)read.response.list.peserta.nama);
            dynamic peserta = JObject.Parse(await bridge.SendRequest($"Peserta/nokartu/{id}/tglSEP/2024-03-15", null, "GET", "application/json"));
            Assert.Equal("Klinik Sehat Sentosa", (string)peserta.response.list.peserta.provUmum.nmProvider);

            // Each entry wraps a sender to a common shape, fixing the content type where the
            // method takes one, and pairs it with a path and the metadata code it should answer.
            // The code is a string for some senders and a number for others, so it is compared as
            // a JToken.
            var senders = new (Func<string, object, string, Task<string>> Send, string Path, object Code)[]
            {
                ((p, b, m) => bridge.SendICareRequest(p, b, m, "application/json"), "api/rs/validate", "200"),
                ((p, b, m) => bridge.SendFingerprintRequest(p, b, m, "application/json"), "antrean/updatewaktu", 200),
                ((p, b, m) => bridge.PostExternalAsync(p, b, m), "rest/bed/update/0301R001", 1),
                ((p, b, m) => bridge.ApiRequest(p, b, m, "application/json"), "obatnonracikan/v3/insert", "200"),
            };
            foreach (var (send, path, code) in senders)
            {
                // The POST reply is ignored, because the GET below reads back what was stored and
                // must echo the path in keterangan.
                await send(path, new { kodebooking = id, keterangan = "dikirim ke " + path }, "POST");
                var answer = JObject.Parse(await send(path, null, "GET"));
                Assert.Equal(JToken.FromObject(code), answer["metaData"]["code"]);
                Assert.Equal("dikirim ke " + path, (string)answer["response"]["list"]["keterangan"]);
            }
        }

        [Fact]
        public async Task Senders_ReturnTheRefusalOrNotFoundAsIs()
        {
            // The row's secret is not the one the stand-in knows the consumer by ("rahasia").
            var refused = JObject.Parse(await (await Bridge(consSecret: "salah")).SendRequest("SEP/0301R001X", null, "GET", "application/json"));
            Assert.Equal("401", (string)refused["metaData"]["code"]);
            // A refused call still returns parseable JSON with a 401 code and a null response.
            Assert.Equal(JTokenType.Null, refused["response"].Type);
            var refusedAntrean = JObject.Parse(await (await Bridge(consSecret: "salah")).SendFingerprintRequest("antrean/updatewaktu", null, "GET", "application/json"));
            // The fingerprint sender's reply uses a lowercase metadata key, unlike the SEP reply.
            Assert.Equal("Authentication failed", (string)refusedAntrean["metadata"]["message"]);

            var missing = JObject.Parse(await (await Bridge()).SendFingerprintRequest("antrean/tidak-ada", null, "GET", "application/json"));
            // An unknown antrean path must come back as text with code 201, not as an exception.
            Assert.Equal("201", (string)missing["metadata"]["code"]);
        }
    }
}
