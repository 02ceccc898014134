/*
 * Tests the SatuSehat send methods of a prepared visit, each against its own database and the
 * SatuSehat server the fixture's services call. Helpers seed unsent complaint rows and the SNOMED
 * mapping tables, and Logged reads back the resource that a SatuSehatLog row points to. The tests
 * show that each resource is posted once per case, since a second call returns true without adding
 * a log, and that a FAILED log does not count as sent. Prerequisites such as the encounter,
 * specimen and service request are sent first when missing; when they cannot be sent the method
 * returns false and logs FAILED. Complaint rows are marked through statusmeresume, and one test
 * runs a Hangfire server so that scheduled jobs do the sending.
 */
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Hangfire;
using Hangfire.AspNetCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

using static CoreRepositories.Tests.ServicesFixture;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class SatuSehatServiceTests
    {
        private readonly ServicesFixture fixture;

        public SatuSehatServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>A complaint row of the visit, still to be sent (statusmeresume 0), with its anamnesa and the anamnesa's composer.</summary>
        private Task Keluhan(SatuSehatVisit visit, int id, string subyektipe, object subject) => fixture.Execute(
            "insert into keluhan (id, caseid, tanggal, waktu, keluhan, subyektipe, statusmeresume, ekstensi, updatedate) values (@id, @CaseId, @day, @time, @subject, @subyektipe, 0, '', @day);" +
            "insert into anamnesas (id, tanggal, waktu, subject, objective, compositorprintname) values (@id, @day, @time, 'Batuk dua minggu', 'Ronki basah', 'nik-' || @id);" +
            "insert into practitioner (nik, ihsnumber) values ('nik-' || @id, 'ihs-' || @id)",
            new { id, visit.CaseId, subyektipe, subject = JsonConvert.SerializeObject(subject), day = new DateTime(2024, 3, 15), time = new DateTime(2024, 3, 15, 14, 5, 0) }, visit.Database);

        /// <summary>
        /// selected_diagnosis holds code and display joined by "-#-"; the code A15.0 matches the
        /// SnomedIcd10 row that Mappings inserts.
        /// </summary>
        private static readonly object Diagnosa = new { patologiAnatomi = new { selected_diagnosis = "A15.0-#-Tuberkulosis paru" } };
        /// <summary>
        /// 150/95 and "Tinggi" match the SnomedObservation row of Mappings, which maps them to the
        /// SNOMED code 38341003.
        /// </summary>
        private static readonly object Hipertensi = new { assessmentHipertensi = new { skin_8 = "150/95", appendix15_1 = "Tinggi" } };

        /// <summary>
        /// Mapping rows for the ICD-10 code A15.0 and the hypertension reading; without them the
        /// codes asserted below could not be resolved.
        /// </summary>
        private async Task Mappings(SatuSehatVisit visit) => await fixture.Execute(
            "insert into SnomedIcd10 (icd10, snomedCode, snomedDisplay) values ('A15.0', '154283005', 'Pulmonary tuberculosis');" +
            "insert into SnomedObservation (status, interpretation, hasilukur, snomedCode, snomedDisplay) values ('hipertensi', 'Tinggi', '150/95', '38341003', 'Hypertensive disorder')", null, visit.Database);

        /// <summary>
        /// Fails unless the case has a log for the module, then reads the logged id from the server
        /// and checks the resource type, so the caller gets what was actually posted.
        /// </summary>
        private async Task<JObject> Logged(SatuSehatVisit visit, string module, string type)
        {
            var log = await visit.Core.GetSatuSehatLogByCaseIdModule(visit.CaseId, module);
            Assert.NotNull(log);
            var resource = await Read(visit.Services, type + "/" + log.SatuSehatId);
            Assert.Equal(type, (string)resource["resourceType"]);
            return resource;
        }

        [Fact]
        public async Task SendRiwayatPenyakit_SendsConditionAndObservationOfUnsentComplaintsAndMarksThem()
        {
            // encounter: true gives a visit whose encounter is already stored and available as
            // visit.EncounterId.
            var visit = await fixture.SatuSehatVisit(encounter: true);
            await Mappings(visit);
            await Keluhan(visit, 1, "diagnosa", Diagnosa);
            await Keluhan(visit, 2, "diagnosatambahan", Hipertensi);
            await Keluhan(visit, 3, "alergi", Hipertensi);
            // Links complaints 1 and 2 to objects 1 and 2, each still unsent.
            await fixture.Execute("insert into keluhanobjekrelasi (keluhanid, objekid, statusmeresume) values (1, 1, 0), (1, 2, 0), (2, 1, 0), (2, 2, 0)", null, visit.Database);

            // One call with module "condition", then one with "observation", both for the
            // "Diagnosis" category.
            Assert.True(await visit.SatuSehat.SendRiwayatPenyakitToSatuSehat(visit.CaseId, visit.Nik, visit.NakesNik, visit.EncounterId, "Diagnosis", "condition", "tester", 0));
            Assert.True(await visit.SatuSehat.SendRiwayatPenyakitToSatuSehat(visit.CaseId, visit.Nik, visit.NakesNik, visit.EncounterId, "Diagnosis", "observation", "tester", 0));

            // All rows start at 0. Afterwards the diagnosa row holds 10 and the other two rows 8,
            // so the expected values depend on the row's type.
            Assert.Equal(10, await fixture.Query<int>("select statusmeresume from keluhan where id = 1", null, visit.Database));
            Assert.Equal(8, await fixture.Query<int>("select statusmeresume from keluhan where id = 2", null, visit.Database));
            Assert.Equal(8, await fixture.Query<int>("select statusmeresume from keluhan where id = 3", null, visit.Database));
            var condition = await Logged(visit, "condition", "Condition");
            Assert.Equal("154283005", (string)condition["code"]["coding"][0]["code"]);
            // The condition text is the ICD code in lower case, while the coding carries the
            // mapped SNOMED code.
            Assert.Equal("a15.0", (string)condition["code"]["text"]);
            // The onset is the complaint time, 14:05, turned to UTC by the machine's time zone and
            // written with a literal +00:00.
            Assert.Equal(new DateTime(2024, 3, 15, 14, 5, 0).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'"), (string)condition["onsetDateTime"]);
            // EndsWith is used because this reference may carry a prefix before "/Encounter/".
            Assert.EndsWith("/Encounter/" + visit.EncounterId, (string)condition["encounter"]["reference"]);
            // The log description "Keluhan ID:2" ties this observation to complaint 2.
            var hipertensi = await Read(visit.Services, "Observation/" + await fixture.Query<string>("select satuSehatId from SatuSehatLog where description = 'Keluhan ID:2'", null, visit.Database));
            Assert.Equal("38341003", (string)hipertensi["valueCodeableConcept"]["coding"][0]["code"]);
            var observations = await fixture.Query<int>("select count(*) from SatuSehatLog where caseId = @CaseId and module = 'observation' and status = 'SUCCESS'", visit, visit.Database);
            // Three observations are logged as SUCCESS for the case, but only one condition.
            Assert.Equal(3, observations);
            Assert.Equal(1, await fixture.Query<int>("select count(*) from SatuSehatLog where caseId = @CaseId and module = 'condition'", visit, visit.Database));
        }

        [Fact]
        public async Task SendRiwayatPenyakit_OtherModuleSchedulesBothJobsOnHangfire()
        {
            var visit = await fixture.SatuSehatVisit(encounter: true);
            await Mappings(visit);
            // A "keluhan" row whose diagnosis sits under "generic" rather than "patologiAnatomi".
            await Keluhan(visit, 1, "keluhan", new { generic = new { selected_diagnosis = "A15.0-#-Tuberkulosis paru" } });
            await Keluhan(visit, 2, "diagnosa", Hipertensi);
            // The server polls scheduled jobs every 200 ms and builds them from this visit's scope
            // factory, so they run against this visit's services.
            var options = new BackgroundJobServerOptions { SchedulePollingInterval = TimeSpan.FromMilliseconds(200), Activator = new AspNetCoreJobActivator(visit.Services.GetRequiredService<IServiceScopeFactory>()) };

            // Disposing stops the server before the assertions read the results.
            using (new BackgroundJobServer(options, visit.Services.GetRequiredService<JobStorage>()))
            {
                // With module "all" the call schedules the work on Hangfire, and the rows change
                // only once the server runs the jobs.
                Assert.True(await visit.SatuSehat.SendRiwayatPenyakitToSatuSehat(visit.CaseId, visit.Nik, visit.NakesNik, visit.EncounterId, "Anamnesis", "all", "tester", 0));
                // Waits at most 150 × 200 ms = 30 s for every row to leave status 0; the
                // assertions run even if the wait ends first.
                for (var wait = 0; wait < 150 && await fixture.Query<int>("select count(*) from keluhan where statusmeresume = 0", null, visit.Database) > 0; wait++)
                {
                    await Task.Delay(200);
                }
            }

            // The "keluhan" row ends at 9 and the "diagnosa" row at 8.
            Assert.Equal(9, await fixture.Query<int>("select statusmeresume from keluhan where id = 1", null, visit.Database));
            Assert.Equal(8, await fixture.Query<int>("select statusmeresume from keluhan where id = 2", null, visit.Database));
            // A condition sent from a "keluhan" row has the category "complaint".
            Assert.Equal("complaint", (string)(await Logged(visit, "condition", "Condition"))["category"][0]["coding"][0]["code"]);
        }

        [Fact]
        public async Task VisitResources_AreSentOnceEachAndRegisterTheEncounter()
        {
            // The default visit has no stored encounter yet, so these sends must register it
            // themselves.
            var visit = await fixture.SatuSehatVisit();
            var s = visit.SatuSehat;
            var (c, p, n, d) = (visit.CaseId, visit.Nik, visit.NakesNik, "2024-03-15 09:00");
            // An earlier failed send does not count as sent; a specimen whose service request cannot go (no encounter stored yet) is not sent.
            Assert.False(await s.SendSpecimenSatuSehat(c, p, n, "E-1", d, "tester", visit.Room));
            // A FAILED careplan log is present, yet the careplan below is still sent and logged.
            await fixture.Execute("insert into SatuSehatLog (status, description, module, caseId) values ('FAILED', @description, 'careplan', @c)", new { description = "CarePlan, Case ID:" + c, c }, visit.Database);
            // Every send passes "" as the encounter id and relies on the encounter the visit
            // stores.
            Func<Task<bool>>[] jobs =
            {
                () => s.SendQuestionareSatuSehat(c, p, n, "", true, "tester", visit.Room),
                () => s.SendCareplanSatuSehat(c, p, n, "", "Kontrol satu minggu", d, "tester", visit.Room),
                () => s.SendAlergyIntoleranceSatuSehat(c, p, n, "", "Udang", d, "tester", visit.Room, "", "tidak ada", "Amoxicillin"),
                () => s.SendClinicalImpressionSatuSehat(c, p, n, "", "A15.0", d, "tester", visit.Room, "Batuk"),
                () => s.SendResumeDietSatuSehat(c, p, n, "", d, "tester", visit.Room),
                () => s.SendProcedureDietSatuSehat(c, p, n, "", d, "tester", visit.Room),
                () => s.SendSpecimenSatuSehat(c, p, n, "", d, "tester", visit.Room),
                () => s.SendServiceRequestSatuSehat(c, p, n, "", d, "tester", visit.Room),
            };
            foreach (var job in jobs)
            {
                Assert.True(await job());
            }
            // The log count after the first round becomes the baseline.
            var logs = await fixture.Query<int>("select count(*) from SatuSehatLog", null, visit.Database);
            // A second round also returns true, and the unchanged count below shows that nothing
            // was posted again.
            foreach (var job in jobs)
            {
                Assert.True(await job());
            }

            Assert.Equal(logs, await fixture.Query<int>("select count(*) from SatuSehatLog", null, visit.Database));
            var encounter = "Encounter/" + (await visit.Core.GetKunjunganByCaseId(c)).EncounterSatusSehatId;
            // The careplan points at the encounter registered during the first round.
            Assert.Equal(encounter, (string)(await Logged(visit, "careplan", "CarePlan"))["encounter"]["reference"]);
            Assert.Equal("Kontrol satu minggu", (string)(await Logged(visit, "careplan", "CarePlan"))["description"]);
            var allergy = await Logged(visit, "alergyintolerance", "AllergyIntolerance");
            Assert.Equal("active", (string)allergy["clinicalStatus"]["coding"][0]["code"]);
            // The text joins "Udang" and "Amoxicillin" with ", "; the "" and "tidak ada" arguments
            // do not appear, and no coding is sent.
            Assert.Equal("Udang, Amoxicillin", (string)allergy["code"]["text"]);
            Assert.Null(allergy["code"]["coding"]);
            await Logged(visit, "questionnaire", "QuestionnaireResponse");
            await Logged(visit, "clinicalimpression", "ClinicalImpression");
            await Logged(visit, "resumediet", "Composition");
            await Logged(visit, "procedure", "Procedure");
            var serviceRequest = await Logged(visit, "servicerequest", "ServiceRequest");
            // The specimen references the service request sent in the same round.
            Assert.Equal("ServiceRequest/" + serviceRequest["id"], (string)(await Logged(visit, "specimen", "Specimen"))["request"][0]["reference"]);
        }

        [Fact]
        public async Task LabReports_SendObservationSpecimenAndServiceRequestFirstOnce()
        {
            var visit = await fixture.SatuSehatVisit();
            await Mappings(visit);
            // A complaint carrying the hypertension reading that the observation is built from.
            await Keluhan(visit, 1, "diagnosa", Hipertensi);
            var s = visit.SatuSehat;
            var (c, p, n, e, d) = (visit.CaseId, visit.Nik, visit.NakesNik, visit.EncounterId, "2024-03-15 09:00");

            // Four reports in a row, each needing the same observation, specimen and service
            // request.
            Assert.True(await s.SendDiagnosticReportSatuSehat(c, p, n, e, d, "tester", visit.Room));
            Assert.True(await s.SendEpisodeOfCaresReportSatuSehat(c, p, n, e, d, "tester", visit.Room));
            Assert.True(await s.SendImagingStudyReportSatuSehat(c, p, n, e, d, "tester", visit.Room));
            Assert.True(await s.SendImmunizationReportSatuSehat(c, p, n, e, d, "tester", visit.Room));

            var report = await Logged(visit, "diagnosticreport", "DiagnosticReport");
            Assert.Equal(c, (string)report["identifier"][0]["value"]);
            var observation = await Logged(visit, "observation", "Observation");
            // The report links to the observation, specimen and service request, which are sent
            // first when missing.
            Assert.Equal("Observation/" + observation["id"], (string)report["result"][0]["reference"]);
            var encounter = "Encounter/" + (await visit.Core.GetKunjunganByCaseId(c)).EncounterSatusSehatId;
            Assert.Equal(encounter, (string)observation["encounter"]["reference"]);
            Assert.Equal(encounter, (string)report["encounter"]["reference"]);
            Assert.Equal("Specimen/" + (await Logged(visit, "specimen", "Specimen"))["id"], (string)report["specimen"][0]["reference"]);
            var serviceRequest = "ServiceRequest/" + (await Logged(visit, "servicerequest", "ServiceRequest"))["id"];
            Assert.Equal(serviceRequest, (string)report["basedOn"][0]["reference"]);
            var imaging = await Logged(visit, "imagingstudy", "ImagingStudy");
            Assert.Equal(serviceRequest, (string)imaging["basedOn"][0]["reference"]);
            Assert.Equal(c, (string)imaging["identifier"][0]["value"]);
            // The second identifier is "urn:oid:" plus the series uid without its last two
            // characters ([..^2] drops them).
            Assert.Equal((string)imaging["identifier"][1]["value"], "urn:oid:" + ((string)imaging["series"][0]["uid"])[..^2]);
            var episode = await Logged(visit, "episodeofcares", "EpisodeOfCare");
            Assert.Equal(c, (string)episode["identifier"][0]["value"]);
            Assert.Equal("Ani", (string)episode["patient"]["display"]);
            Assert.Equal("Ani", (string)(await Logged(visit, "immunization", "Immunization"))["patient"]["display"]);
            // The largest per-module count among the three prerequisites is 1, so each was posted
            // once even though several reports use it.
            Assert.Equal(1, await fixture.Query<int>("select count(*) from SatuSehatLog where module in ('observation', 'specimen', 'servicerequest') group by module order by count(*) desc limit 1", null, visit.Database));
            // The encounter was registered only once across all four reports.
            Assert.Equal(1, await fixture.Query<int>("select count(*) from SatuSehatLog where module = 'encounter'", null, visit.Database));
        }

        [Fact]
        public async Task LabReports_ReturnFalseWhenAPrerequisiteIsNotSent()
        {
            var visit = await fixture.SatuSehatVisit();
            // The encounter counts as sent yet the visit holds no id, so the service request names no
            // encounter and is refused; with no complaint row no observation is sent.
            await fixture.Execute("insert into SatuSehatLog (status, description, module, caseId) values ('SUCCESS', 'NIK : ' || @Nik, 'encounter', @CaseId);" +
                "insert into SatuSehatLog (status, module, caseId, satuSehatId) values ('SUCCESS', 'specimen', @CaseId, 'S-1')", new { visit.CaseId, visit.Nik }, visit.Database);
            var (c, p, n, d) = (visit.CaseId, visit.Nik, visit.NakesNik, "2024-03-15 09:00");

            // A null encounter id cannot be filled from the visit, so both reports return false.
            Assert.False(await visit.SatuSehat.SendDiagnosticReportSatuSehat(c, p, n, null, d, "tester", visit.Room));
            Assert.False(await visit.SatuSehat.SendImagingStudyReportSatuSehat(c, p, n, null, d, "tester", visit.Room));
            // Each refused report leaves its own FAILED log.
            Assert.Equal(2, await fixture.Query<int>("select count(*) from SatuSehatLog where module in ('diagnosticreport', 'imagingstudy') and status = 'FAILED'", null, visit.Database));
        }

        [Fact]
        public async Task PrimaryDiagnosisAndTemperature_AreSentOnce()
        {
            var visit = await fixture.SatuSehatVisit();
            // Seeds the ICD9 description, an erm header with its examination, and an anamnesis
            // temperature written with a decimal comma.
            await fixture.Execute("insert into ICD9 (ICD_CODE, Alias, Descrption) values ('A15.0', 'A15', 'Tuberkulosis paru');" +
                "insert into erm_header (case_id) values (@CaseId); insert into erm_pemeriksaan (id_erm) select id_header from erm_header where case_id = @CaseId;" +
                "insert into erm_anamnesis (case_id, Suhu) values (@CaseId, '37,8')", visit, visit.Database);
            // A separate practitioner is created to be the performer of the temperature
            // observation.
            var nakesNik = "33" + Id();
            await Person(visit.Services, "Practitioner", nakesNik, "dr. Ma'ruf");

            // Each send runs twice; the second call returns true, and the count below stays at 2.
            Assert.True(await visit.SatuSehat.KirimKonsultasiMedisRanapSatuSehatAsync(visit.CaseId, visit.Nik, visit.NakesNik, visit.EncounterId, Kategori.Diagnosis, "tester"));
            Assert.True(await visit.SatuSehat.SendObservationSuhu(visit.CaseId, visit.Nik, visit.EncounterId, nakesNik, visit.Room, "tester"));
            Assert.True(await visit.SatuSehat.KirimKonsultasiMedisRanapSatuSehatAsync(visit.CaseId, visit.Nik, visit.NakesNik, visit.EncounterId, Kategori.Diagnosis, "tester"));
            Assert.True(await visit.SatuSehat.SendObservationSuhu(visit.CaseId, visit.Nik, visit.EncounterId, nakesNik, visit.Room, "tester"));

            var condition = await Logged(visit, "condition", "Condition");
            Assert.Equal("A15.0", (string)condition["code"]["coding"][0]["code"]);
            Assert.Equal("Tuberkulosis paru", (string)condition["code"]["coding"][0]["display"]);
            Assert.Equal("Encounter/" + (await visit.Core.GetKunjunganByCaseId(visit.CaseId)).EncounterSatusSehatId, (string)condition["encounter"]["reference"]);
            var temperature = await Logged(visit, "observation", "Observation");
            // The stored "37,8" arrives as 37.8.
            Assert.Equal(37.8m, (decimal)temperature["valueQuantity"]["value"]);
            Assert.Equal("dr. Ma'ruf", (string)temperature["performer"][0]["display"]);
            Assert.Equal(2, await fixture.Query<int>("select count(*) from SatuSehatLog where caseId = @CaseId and module in ('condition', 'observation')", visit, visit.Database));
        }

        [Fact]
        public async Task StoreCaseSatuSehatData_StoresIdsLogsAndClearsTheFlag()
        {
            var visit = await fixture.SatuSehatVisit();
            // The visit gets a CaseRajal row, a JwtId and an update flag of 1, which the store
            // call is expected to clear.
            await fixture.Execute("insert into CaseRajal (CaseId, IsDeleted) values (@CaseId, 0); update Cases set JwtId = 'jwt-1', UpdateStatusCode = 1 where [Case ID] = @CaseId", visit, visit.Database);

            Assert.True(await visit.SatuSehat.StoreCaseSatuSehatDataAsync(visit.CaseId, "P-1", "E-1", "N-1", visit.Room, "tester"));
            // An unknown case returns false rather than throwing.
            Assert.False(await visit.SatuSehat.StoreCaseSatuSehatDataAsync("none", "P-1", "E-1", "N-1", visit.Room, "tester"));

            Assert.Equal("E-1", await fixture.Query<string>("select IdSsEncounter from CaseRajal where CaseId = @CaseId", visit, visit.Database));
            // The "Proceeding" log combines the case's JwtId, the doctor id argument and the user.
            Assert.Equal("jwt-1|N-1|tester", await fixture.Query<string>("select JwtId || '|' || IdSsNikDokter || '|' || createdBy from SatuSehatLog where status = 'Proceeding' and caseId = @CaseId", visit, visit.Database));
            // Storing the data sets UpdateStatusCode back to false.
            Assert.False(await fixture.Query<bool>("select UpdateStatusCode from Cases where [Case ID] = @CaseId", visit, visit.Database));
        }

        [Fact]
        public async Task MonitoringLists_ReadLogsRoomsDrugsAndMedication()
        {
            var visit = await fixture.SatuSehatVisit(encounter: true);
            // A drug with quantity 2 for the case.
            await fixture.Execute("insert into Pharmacy (PharmacyCode, Description, BZACode) values ('OBT1', 'Rifampisin', '93001'); insert into [Activity Drugs] ([Case ID], DrugsID, Qty) values (@CaseId, 'OBT1', 2)", visit, visit.Database);
            // Sending the drug creates the log that GetListSatuSehatLog returns.
            Assert.True(await visit.Services.GetRequiredService<ISatuSehatResourcesService>().SendPharmacyDrug(visit.CaseId, "tester"));
            var s = visit.SatuSehat;

            Assert.Equal(visit.CaseId, (await s.GetListSatuSehatLog())[0].CaseId);
            // A category with no location id, to show that unregistered rooms are listed with a
            // null id.
            await fixture.Execute("insert into Category (ActivityClass) values ('GUDANG')", null, visit.Database);
            var rooms = await s.GetListRuangan();
            Assert.Contains(rooms, r => r.ActivityClass == visit.Room && r.SatuSehatLocationId != null);
            Assert.Contains(rooms, r => r.ActivityClass == "GUDANG" && r.SatuSehatLocationId == null);
            Assert.Equal("Rifampisin", (string)((dynamic)await s.GetListPharmacy())[0].Description);
            // The period is given as "dd/MM/yyyy - dd/MM/yyyy"; statusSatuSehat 1 marks the case
            // whose drug was sent.
            dynamic cases = await s.GetListCasesModuleDrug("15/03/2024 - 15/03/2024", "Closed", visit.Room, "drug");
            Assert.Equal(1, (int)cases[0].statusSatuSehat);
            Assert.Equal("15/03/2024", (string)cases[0].intakeDate);
            // A wider range that still covers 15 March finds the same single case.
            Assert.Single((IEnumerable<object>)await s.GetListCasesModuleDrug("01/03/2024 - 01/04/2024", "Closed", visit.Room, "drug"));
            Assert.Equal("93001", (string)((dynamic)await s.GetMedication(visit.CaseId)).kfaCode);
            // The count is 1 for one drug row, even though its quantity is 2.
            Assert.Equal(1, (int)((dynamic)await s.GetMedicationRequest(visit.CaseId)).drugCount);
            // An unknown case yields null rather than an exception.
            Assert.Null(await s.GetMedication("none"));
        }
    }
}
