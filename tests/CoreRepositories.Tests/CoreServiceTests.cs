/*
 * Tests the core service behind the SatuSehat data. It covers saving and reading the credential
 * row; lookups of a visit's room, ICD code, examinations, configuration and drugs; date-filtered
 * monitoring lists; and the send log. Visit seeds one full visit under a fresh id, with hospital
 * rows (erm_pemeriksaan, erm_anamnesis) and clinic rows (erm_pemeriksaan_fisik, CaseDetail)
 * holding different values. Resolving the service with isRumahSakit true or false therefore shows
 * which tables each mode reads. A missing row is expected to throw ArgumentException from the
 * source lookups but to yield null from the log lookups.
 */
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class CoreServiceTests
    {
        private readonly ServicesFixture fixture;

        public CoreServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>A visit of 15/03/2024 (or of the 15th of the given month) with its patient, hospital and clinic examination rows.</summary>
        private async Task<string> Visit(string category = null, int month = 3)
        {
            var caseId = ServicesFixture.Id();
            // Each visit gets its own category by default, so monitoring queries filtered on it
            // see only this test's rows.
            category ??= "POLI-" + caseId;
            await fixture.Execute("insert into Patient (PatientCode, NIK) values (@caseId, '3201010101010009')", new { caseId });
            // Intake and closed dates are both 08:30 on the 15th, and the Presenting Problem A01
            // matches the diagnosis in erm_pemeriksaan.
            await fixture.Execute("insert into Cases ([Case ID], PatientCode, Category, Room, Description, [Intake Date], [Closed Date], [Case Status], [Presenting Problem], encounterSatusSehatId) values (@caseId, @caseId, @category, 'Poli Umum', 'Demam', @intake, @intake, 'Closed', 'A01', 'enc-1')",
                new { caseId, category, intake = new DateTime(2024, month, 15, 8, 30, 0) });
            await fixture.Execute("insert into erm_header (case_id) values (@caseId)", new { caseId });
            // The insert-select takes id_header from the erm_header row inserted just above, so it
            // must run after that insert.
            await fixture.Execute("insert into erm_pemeriksaan (id_erm, keluhan, pemeriksaan_fisik, diagnosa_primer, tanggal_post) select id_header, 'Demam tinggi', 'Suhu naik', 'A01', @date from erm_header where case_id = @caseId", new { caseId, date = new DateTime(2024, month, 15) });
            // The clinic values (A09 and the complaint text) differ from the hospital ones, so
            // clinic-mode tests can tell which table was read.
            await fixture.Execute("insert into erm_pemeriksaan_fisik (case_id, diagnosa_primer, keluhan_utama, pemeriksaan_fisik, createdDate) values (@caseId, 'A09', 'Diare', 'Lemas', @date)", new { caseId, date = new DateTime(2024, month, 15) });
            await fixture.Execute("insert into erm_anamnesis (case_id, Suhu) values (@caseId, '38.5')", new { caseId });
            await fixture.Execute("insert into CaseDetail ([Case ID], Suhu) values (@caseId, '37.2')", new { caseId });
            return caseId;
        }

        [Fact]
        public async Task SaveCredentialSatuSehat_InsertsEditsAndReads()
        {
            // A fresh database has no credential row, which the first checks need.
            var database = ServicesFixture.NewDatabase();
            var core = fixture.Services(database: database).GetRequiredService<ICoreService>();
            var error = await Assert.ThrowsAsync<ArgumentException>(() => core.GetCredentialSatuSehat());
            Assert.Equal("Credential Not Set", error.Message);
            // With isSetting true, a missing credential yields null instead of the
            // ArgumentException above.
            Assert.Null(await core.GetCredentialSatuSehat(isSetting: true));

            Assert.True(await core.SaveCredentialSatuSehat(new SatuSehatCredential { OrganizationId = "org-1", ClientKey = "key", BaseUrl = "http://127.0.0.1/fhir", Latitude = "-6.2" }, isEdit: false));
            var saved = await core.GetCredentialSatuSehat();
            // Only OrganizationId and Environment change, and Latitude keeps the -6.2 read back,
            // so the edit must keep fields it was given.
            saved.OrganizationId = "org-2";
            saved.Environment = "production";
            Assert.True(await core.SaveCredentialSatuSehat(saved, isEdit: true));

            var edited = await core.GetCredentialSatuSehat();
            Assert.Equal("org-2", edited.OrganizationId);
            Assert.Equal("-6.2", edited.Latitude);
            Assert.Equal("production", edited.Environment);
        }

        [Fact]
        public async Task SourceLookups_ReadTheVisit()
        {
            var caseId = await Visit();
            // Prefixing the fresh id gives one code that serves the Category, ICD9,
            // SystemConfiguration and Pharmacy rows without clashing with other tests.
            var code = "Z" + caseId;
            await fixture.Execute("insert into Category (ActivityClass, SatuSehatLocationId) values (@code, 'loc-1')", new { code });
            await fixture.Execute("insert into ICD9 (ICD_CODE, Alias, Descrption) values (@code, 'A', 'Typhoid')", new { code });
            await fixture.Execute("insert into SystemConfiguration ([key], sysvalue) values (@code, 'nilai')", new { code });
            await fixture.Execute("insert into Pharmacy (PharmacyCode, Description, PharmacyType, BZACode) values (@code, 'Paracetamol', 'Obat', '93000')", new { code });
            // The drug row links the case to the pharmacy row, whose BZACode 93000 the drug lookup
            // must return.
            await fixture.Execute("insert into [Activity Drugs] ([Case ID], DrugsID) values (@caseId, @code)", new { caseId, code });
            var core = fixture.Service<ICoreService>();

            Assert.Equal("loc-1", (await core.GetRuanganByActivityClass(code)).SatuSehatLocationId);
            var visit = await core.GetKunjunganByCaseId(caseId);
            Assert.Equal(new DateTime(2024, 3, 15, 8, 30, 0), visit.IntakeDate);
            Assert.Equal("enc-1", visit.EncounterSatusSehatId);
            Assert.Equal("Typhoid", (await core.GetIcdByCode(code)).Descrption);
            // In hospital mode, A01 and 38.5 come from erm_pemeriksaan and erm_anamnesis, not from
            // the clinic tables.
            Assert.Equal("A01", (await core.GetPemeriksaanFisikByCaseId(caseId)).diagnosaPrimer);
            Assert.Equal("38.5", (await core.GetPemeriksaanAnamnesisByCaseId(caseId)).suhu);
            Assert.Equal("nilai", (await core.GetSystemConfigurationByKey(code)).sysvalue);
            var drug = Assert.Single((IEnumerable<dynamic>)await core.GetListActivityDrugByCaseId(caseId));
            Assert.Equal("93000", drug.bzaCode);
            await Assert.ThrowsAsync<ArgumentException>(() => core.GetKunjunganByCaseId("tidak-ada"));
            await Assert.ThrowsAsync<ArgumentException>(() => core.GetRuanganByActivityClass("tidak-ada"));
        }

        [Fact]
        public async Task SourceLookups_ClinicModeReadsClinicTables()
        {
            var caseId = await Visit();
            var core = fixture.Service<ICoreService>(isRumahSakit: false);

            // In clinic mode, the same visit yields A09 and 37.2, the erm_pemeriksaan_fisik and
            // CaseDetail values.
            Assert.Equal("A09", (await core.GetPemeriksaanFisikByCaseId(caseId)).diagnosaPrimer);
            Assert.Equal("37.2", (await core.GetPemeriksaanAnamnesisByCaseId(caseId)).suhu);
            await Assert.ThrowsAsync<ArgumentException>(() => core.GetPemeriksaanAnamnesisByCaseId("tidak-ada"));
        }

        [Fact]
        public async Task MonitoringLists_FilterByDateRangeStatusAndCategory()
        {
            var caseId = await Visit();
            // Both visits share this category, so only the date range can drop the April one.
            var category = "POLI-" + caseId;
            await Visit(category, month: 4); // "15/04/2024" lies, as text, between "01/03/2024" and "31/03/2024"
            var core = fixture.Service<ICoreService>();
            // A SUCCESS log for module condition is what the history row's satuSehatStatus must
            // read below.
            await core.CreateSatuSehatLog("SUCCESS", "Condition", "keluhan", "", "", "", "condition", caseId, "cond-1", "tester");

            // The range is one string holding two dd/MM/yyyy dates separated by " - ", and intake
            // dates come back in the same format.
            dynamic visit = Assert.Single(await core.GetListKunjungan("01/03/2024 - 31/03/2024", "Closed", category));
            Assert.Equal("15/03/2024", visit.intakeDate);
            Assert.Equal("3201010101010009", visit.nik);
            // A range starting on 16/03/2024 must exclude the visit of 15/03/2024.
            Assert.Empty(await core.GetListKunjungan("16/03/2024 - 31/03/2024", "Closed", category));
            dynamic history = Assert.Single(await core.GetListRiwayatPenyakit("01/03/2024 - 31/03/2024", "Closed", category, "condition"));
            Assert.Equal("Demam tinggi", history.keluhanUtama);
            Assert.Equal("SUCCESS", history.satuSehatStatus);
            dynamic exam = Assert.Single((IEnumerable<dynamic>)await core.GetListErmPemeriksaan("condition", "01/03/2024 - 31/03/2024", "Closed", category));
            // Examination dates come back as yyyy-MM-dd here, unlike the dd/MM/yyyy of the visit
            // list.
            Assert.Equal("2024-03-15", exam.createdDate);
            // Without a date range, both visits of the category are listed, the March one and the
            // April one.
            Assert.Equal(2, ((IEnumerable<dynamic>)await core.GetListErmPemeriksaan("condition")).Count(e => e.category == category));

            var clinic = fixture.Service<ICoreService>(isRumahSakit: false);
            // Clinic mode must read the complaint from erm_pemeriksaan_fisik rather than
            // erm_pemeriksaan.
            dynamic clinicExam = Assert.Single((IEnumerable<dynamic>)await clinic.GetListErmPemeriksaan("condition", "01/03/2024 - 31/03/2024", "Closed", category));
            Assert.Equal("Diare", clinicExam.keluhanUtama);
        }

        [Fact]
        public async Task SatuSehatLog_LookupsFindOnlySuccess()
        {
            var caseId = ServicesFixture.Id();
            var core = fixture.Service<ICoreService>();
            // The FAILED log is written and returns true, but it must not satisfy the lookup.
            Assert.True(await core.CreateSatuSehatLog("FAILED", "Encounter", "kunjungan", "", "", "", "encounter", caseId, "", "tester"));
            Assert.Null(await core.GetSatuSehatLogByCaseIdModule(caseId, "encounter"));

            await core.CreateSatuSehatLog("SUCCESS", "Encounter", "kunjungan", "", "", "", "encounter", caseId, "enc-9", "tester");

            Assert.Equal("enc-9", (await core.GetSatuSehatLogByCaseIdModule(caseId, "encounter")).SatuSehatId);
            Assert.Equal("enc-9", (await core.GetSatuSehatLogByCaseIdDescModule(caseId, "kunjungan", "encounter")).SatuSehatId);
            // A description other than the logged one finds nothing, even though the case and
            // module match.
            Assert.Null(await core.GetSatuSehatLogByCaseIdDescModule(caseId, "lain", "encounter"));
        }
    }
}
