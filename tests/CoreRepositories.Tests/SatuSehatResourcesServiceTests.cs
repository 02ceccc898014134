/*
 * Tests ISatuSehatResourcesService against the SatuSehat server the fixture's services call,
 * creating and reading resources there through the Person, Post and Read helpers of
 * ServicesFixture. Each test gets its own database from SatuSehatDatabase or from a prepared visit
 * (SatuSehatVisit), so stored ids and logs do not mix between tests. The tests cover lookups that
 * throw ArgumentException when nothing is found, and sends that post a resource once and store its
 * id on the room, the visit or a SatuSehat log. They also cover the pharmacy chain, which links
 * drug, request, statement and dispense through these stored ids.
 */
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

using static CoreRepositories.Tests.ServicesFixture;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class SatuSehatResourcesServiceTests
    {
        private readonly ServicesFixture fixture;

        public SatuSehatResourcesServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task LookUps_FindPatientPractitionerAndLocations()
        {
            // Builds services on a fresh SatuSehat database, so the lookups see only what this
            // test creates.
            var services = fixture.Services(database: await fixture.SatuSehatDatabase());
            var resources = services.GetRequiredService<ISatuSehatResourcesService>();
            // The patient and the practitioner share one NIK; each lookup searches its own
            // resource type, so the shared value does not mix them up.
            var nik = ServicesFixture.Id();
            var patient = await Person(services, "Patient", nik, "Ani");
            await Person(services, "Practitioner", nik, "dr. Budi");
            // The location is managed by "org-" plus the NIK, so the lookup by that organization
            // finds exactly this one (total 1).
            var location = await Post(services, new JObject { ["resourceType"] = "Location", ["name"] = "Ruang Poli", ["managingOrganization"] = new JObject { ["reference"] = "Organization/org-" + nik } });

            // The NIK and organization lookups return a search bundle (entry[0].resource), while
            // GetLocationById returns the resource itself.
            Assert.Equal((string)patient["id"], (string)(await resources.GetPatientByNik(nik)).entry[0].resource.id);
            Assert.Equal("dr. Budi", (string)(await resources.GetPractitionerByNik(nik)).entry[0].resource.name[0].text);
            Assert.Equal(1, (int)(await resources.GetLocationByOrgId("org-" + nik)).total);
            Assert.Equal("Ruang Poli", (string)(await resources.GetLocationById((string)location["id"])).name);
        }

        [Fact]
        public async Task LookUps_ThrowWhenNotFound()
        {
            var resources = fixture.Services(database: await fixture.SatuSehatDatabase()).GetRequiredService<ISatuSehatResourcesService>();

            // Each not-found lookup throws ArgumentException rather than returning an empty
            // result.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => resources.GetPatientByNik("0000"));
            Assert.Equal("Data NIK Pasien Tidak Ditemukan pada server Satusehat", error.Message);
            await Assert.ThrowsAsync<ArgumentException>(() => resources.GetPractitionerByNik("0000"));
            await Assert.ThrowsAsync<ArgumentException>(() => resources.GetLocationByOrgId("org-none"));
            // A missing id is reported as a failed request, with a different message from the
            // search lookups.
            error = await Assert.ThrowsAsync<ArgumentException>(() => resources.GetLocationById("unknown"));
            Assert.Equal("Failed to get response", error.Message);
        }

        [Fact]
        public async Task SendRoomLocation_PostsTheRoomOnceAndStoresItsId()
        {
            // By default the prepared visit's room is already registered, so its stored location
            // id can be read back from the server.
            var visit = await fixture.SatuSehatVisit();
            var core = visit.Services.GetRequiredService<ICoreService>();

            var locationId = (await core.GetRuanganByActivityClass(visit.Room)).SatuSehatLocationId;
            var location = await Read(visit.Services, "Location/" + locationId);

            Assert.Equal("Ruang " + visit.Room, (string)location["name"]);
            // The name, coordinates and organization come from the room and settings that the
            // fixture prepares.
            Assert.Equal(107.6m, (decimal)location["position"]["longitude"]);
            Assert.Equal("Organization/org-1", (string)location["managingOrganization"]["reference"]);
            // A room that already has a location id is refused instead of being posted a second
            // time.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => visit.Services.GetRequiredService<ISatuSehatResourcesService>().SendRoomLocation(visit.Room, "tester"));
            Assert.Equal("Ruangan sudah terdaftar satu sehat", error.Message);
        }

        [Fact]
        public async Task SendEncounterToSatuSehat_PostsTheVisitOnceAndStoresItsId()
        {
            var visit = await fixture.SatuSehatVisit();
            var resources = visit.Services.GetRequiredService<ISatuSehatResourcesService>();
            var core = visit.Services.GetRequiredService<ICoreService>();

            // Posts the encounter and stores its id on the visit, where GetKunjunganByCaseId reads
            // it back.
            Assert.True(await resources.SendEncounterToSatuSehat(visit.CaseId, visit.Nik, visit.NakesNik, visit.Room, "tester"));

            var encounterId = (await core.GetKunjunganByCaseId(visit.CaseId)).EncounterSatusSehatId;
            var encounter = await Read(visit.Services, "Encounter/" + encounterId);
            // "AMB" is the ambulatory code of the encounter class.
            Assert.Equal("AMB", (string)encounter["class"]["code"]);
            Assert.Equal("Location/" + (await core.GetRuanganByActivityClass(visit.Room)).SatuSehatLocationId, (string)encounter["location"][0]["location"]["reference"]);
            // The start is the visit's admission time, 2024-03-15 08:30, in the format
            // Helper.ConvertToUtcDateFormat gives.
            Assert.Equal(Helper.ConvertToUtcDateFormat(new DateTime(2024, 3, 15, 8, 30, 0)), (string)encounter["period"]["start"]);
            Assert.Equal("dr. Budi", (string)encounter["participant"][0]["individual"]["display"]);
            Assert.Null(encounter["location"][0]["location"]["period"]);

            // A second send for the same case still returns true, but the stored encounter id
            // stays the same.
            Assert.True(await resources.PostEncounterAsync(visit.Nik, visit.CaseId, "tester", visit.NakesNik, visit.Room));
            Assert.Equal(encounterId, (await core.GetKunjunganByCaseId(visit.CaseId)).EncounterSatusSehatId);
        }

        [Fact]
        public async Task SendEncounterToSatuSehat_ThrowsForARoomNotRegistered()
        {
            // With room: false the visit's room has no location id.
            var visit = await fixture.SatuSehatVisit(room: false);

            var error = await Assert.ThrowsAsync<ArgumentException>(() => visit.Services.GetRequiredService<ISatuSehatResourcesService>().SendEncounterToSatuSehat(visit.CaseId, visit.Nik, visit.NakesNik, visit.Room, "tester"));

            Assert.Equal($"Lokasi Ruangan / Category {visit.Room} belum didaftarkan", error.Message);
        }

        [Fact]
        public async Task Pharmacy_PostsDrugRequestStatementAndDispense()
        {
            var visit = await fixture.SatuSehatVisit();
            var resources = visit.Services.GetRequiredService<ISatuSehatResourcesService>();
            var core = visit.Services.GetRequiredService<ICoreService>();

            // The dispense of a visit not yet sent registers the drug, the request and with it the encounter.
            Assert.True(await resources.SendPharmacyDrugDispense(visit.CaseId, "tester", visit.Nik, visit.NakesNik, visit.Room));
            // The statement is sent after the dispense, once the request and encounter it depends
            // on exist.
            Assert.True(await resources.SendPharmacyDrugStatement(visit.CaseId, "tester", visit.Nik, visit.NakesNik));

            // Each step logs its server id under its own module name: drug, drugrequest,
            // drugstatement and drugdispense.
            var encounterId = (await core.GetKunjunganByCaseId(visit.CaseId)).EncounterSatusSehatId;
            var drug = (await core.GetSatuSehatLogByCaseIdModule(visit.CaseId, "drug")).SatuSehatId;
            var request = (await core.GetSatuSehatLogByCaseIdModule(visit.CaseId, "drugrequest")).SatuSehatId;
            var statement = await Read(visit.Services, "MedicationStatement/" + (await core.GetSatuSehatLogByCaseIdModule(visit.CaseId, "drugstatement")).SatuSehatId);
            var dispense = await Read(visit.Services, "MedicationDispense/" + (await core.GetSatuSehatLogByCaseIdModule(visit.CaseId, "drugdispense")).SatuSehatId);
            // The medication's code comes from the drug the prepared visit holds.
            Assert.Equal("93001019", (string)(await Read(visit.Services, "Medication/" + drug))["code"]["coding"][0]["code"]);
            var medicationRequest = await Read(visit.Services, "MedicationRequest/" + request);
            // The request points at the visit's encounter and carries the case id as its
            // identifier.
            Assert.Equal("Encounter/" + encounterId, (string)medicationRequest["encounter"]["reference"]);
            Assert.Equal(visit.CaseId, (string)medicationRequest["identifier"][0]["value"]);
            Assert.Equal(Helper.ConvertToUtcDateFormat(new DateTime(2024, 3, 15, 8, 30, 0)), (string)statement["effectiveDateTime"]);
            // The dispense links back to the request's id and to the same encounter.
            Assert.Equal("MedicationRequest/" + request, (string)dispense["authorizingPrescription"][0]["reference"]);
            Assert.Equal("Encounter/" + encounterId, (string)dispense["context"]["reference"]);
            Assert.Equal(visit.CaseId, (string)dispense["identifier"][0]["value"]);
        }

        [Fact]
        public async Task GetMedication_ReadsTheDrugsAndThePrescriptionOfTheVisit()
        {
            var visit = await fixture.SatuSehatVisit(room: false);
            var resources = visit.Services.GetRequiredService<ISatuSehatResourcesService>();
            // The visit object supplies @CaseId, so this drug row belongs to the case; Single
            // below requires it to be the case's only drug.
            await fixture.Execute("insert into Pharmacy (PharmacyCode, Description, BZACode) values ('PCT500', 'Paracetamol 500 mg', '93002313'); insert into [Activity Drugs] ([Case ID], DrugsID) values (@CaseId, 'PCT500')", visit, visit.Database);

            dynamic drug = (await resources.GetMedication(visit.CaseId)).Single();
            dynamic prescription = await resources.GetMedicationRequest(visit.CaseId);

            // kfaCode is taken from the drug's BZACode.
            Assert.Equal("93002313", (string)drug.kfaCode);
            Assert.Equal(visit.Nik, (string)prescription.patientNik);
            // One drug row gives a drug count of 1.
            Assert.Equal(1, (int)prescription.drugCount);
        }

        [Fact]
        public async Task SendRequestOrganization_Asyc_PostsByResourceType()
        {
            var services = fixture.Services(database: await fixture.SatuSehatDatabase());
            var resources = services.GetRequiredService<ISatuSehatResourcesService>();
            var condition = new JObject { ["resourceType"] = "Condition", ["code"] = new JObject { ["coding"] = new JArray { new JObject { ["code"] = "A15.0", ["display"] = "Tuberculosis of lung" } } } };

            // The body's resourceType decides what is posted and which answer fields are filled:
            // the Condition answer carries its id and the code and display of its first coding.
            var conditionAnswer = await resources.SendRequestOrganization_Asyc(condition.ToString());
            var observationAnswer = await resources.SendRequestOrganization_Asyc("{\"resourceType\":\"Observation\",\"status\":\"final\"}");

            Assert.Equal("A15.0", (string)(await Read(services, "Condition/" + conditionAnswer.ConditionId))["code"]["coding"][0]["code"]);
            Assert.Equal("Tuberculosis of lung", conditionAnswer.KfaDisplay);
            Assert.Equal("A15.0", conditionAnswer.KfaIdentificationCode);
            // For an Observation the answer carries the status, and the response message contains
            // the created id, which is returned in ConditionId.
            Assert.Equal("final", observationAnswer.StatusCode);
            Assert.Contains(observationAnswer.ConditionId, observationAnswer.ResponseMessage);
            // A body without resourceType is rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => resources.SendRequestOrganization_Asyc("{\"status\":\"final\"}"));
        }
    }
}
