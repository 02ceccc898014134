using CoreRepositories.Interfacases;
using Dapper;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class EklaimServiceTests
    {
        private readonly ServicesFixture fixture;

        public EklaimServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string Number() => Random.Shared.Next(100000000, int.MaxValue).ToString();

        /// <summary>A case of 15/03/2024 paid by the given company, with its patient, doctor, room and INA-CBG resume.</summary>
        private async Task<string> Case(string patient, string company, string status = "GROUPING")
        {
            var caseId = Number();
            var doctor = Number();
            await fixture.Execute("insert into Patient (PatientCode, BirthDate) select @patient, '1990-01-01' where not exists (select 1 from Patient where PatientCode = @patient)", new { patient });
            await fixture.Execute("insert into Doctor (DoctorID, FirstName) values (@doctor, 'dr. Sari')", new { doctor });
            await fixture.Execute("insert into Cases ([Case ID], PatientCode, Category, Description, [Intake Date], [Intake Time], [Case Status], NoSEP, CompanyCode, DoctIncharge, Class) values (@caseId, @patient, 'RI', 'Budi', '2024-03-15', '08:30', 'CLOSED', @sep, @company, @doctor, '3')",
                new { caseId, patient, sep = "SEP" + caseId, company, doctor });
            await fixture.Execute("insert into Room (CaseID, Category) values (@caseId, 'MAWAR')", new { caseId });
            await fixture.Execute("insert into ResumeINACBG ([case id], status) values (@caseId, @status)", new { caseId, status });
            return caseId;
        }

        private async Task<dynamic> Row(string sql, string caseId)
        {
            using var connection = new SqlServerStandInConnection(fixture.Database);
            return await connection.QuerySingleAsync(sql, new { caseId });
        }

        [Fact]
        public async Task ClaimLists_FilterByPayerCaseAndGrouperStatus()
        {
            var patient = ServicesFixture.Id();
            await fixture.Execute("insert into Company (CompanyCode, CompanyName) values ('BPJS', 'BPJS Kesehatan') on conflict do nothing");
            var caseId = await Case(patient, "BPJS");
            await Case(patient, "UMUM");
            await fixture.Execute("insert into [Transaction] ([Case ID], Charge) values (@caseId, 100000), (@caseId, 50000)", new { caseId });
            await fixture.Execute("insert into bpjs_charge (caseid, harirawat, BiayaINA) values (@caseId, 3, 2500000)", new { caseId });
            await fixture.Execute("insert into DocumentSign (caseId, status) values (@caseId, 'PENDING'), (@caseId, 'SIGNED')", new { caseId });
            var eklaim = fixture.Service<IEklaimService>();

            var row = (IDictionary<string, object>)await eklaim.GetListInacbg(true, false, caseId);
            Assert.Equal("Budi", row["namaPasien"]);
            Assert.Equal("BPJS Kesehatan", row["jaminan"]);
            Assert.Equal("dr. Sari", row["Dokter"]);
            Assert.Equal(150000L, Convert.ToInt64(row["Billing Update"]));
            Assert.Equal(2500000L, Convert.ToInt64(row["Estimasi Biaya INACBGs"]));
            Assert.True(Convert.ToInt32(row["Umur"]) >= 34);
            dynamic listed = Assert.Single((IEnumerable<dynamic>)await eklaim.GetListInacbg(false, true, noPasien: patient, tanggalAwal: "2024-03-01", tanggalAkhir: "2024-03-31", statusGrouper: "GROUPING"));
            Assert.Equal(caseId, listed.noKunjungan);
            Assert.Empty(await eklaim.GetListInacbg(false, true, noPasien: patient, statusGrouper: "FINAL"));

            dynamic visit = await eklaim.GetListCases(false, caseId);
            Assert.Equal("SIGNED", visit.statusSign);
            Assert.Equal("SEP" + caseId, visit.noSep);
            Assert.Equal(2, ((IEnumerable<dynamic>)await eklaim.GetListCases(true, noPasien: patient, tanggalAwal: "2024-03-15")).Count());
        }

        [Fact]
        public async Task CreateLog_IsListedByGetEpoLog()
        {
            var activity = ServicesFixture.Id();
            await fixture.Execute("insert into TLOG (sKey, sActivity) values ('E-PO', @activity)", new { activity });
            var eklaim = fixture.Service<IEklaimService>();

            Assert.True(await eklaim.CreateLog("GROUPING", "coder", "10.0.0.1", "bpjs_charge", activity));

            var entry = Assert.Single(await eklaim.GetEpoLog(), e => e.sActivity == activity);
            Assert.Equal("E-KLAIM", entry.sKey);
            Assert.Equal("coder", entry.sUser);
        }

        [Fact]
        public async Task CodeSearch_FindsCodesOfEachSystem()
        {
            var code = ServicesFixture.Id();
            await fixture.Execute("insert into Inacbg_icd9_new (Code, Description, ValidCode, [System]) values (@code, 'Typhoid fever', '1', 'ICD_10_2010'), (@code, 'Coronary stent', '1', 'ICD_9CM_2010')", new { code });
            await fixture.Execute("insert into Idrg_im (Code, Description, ValidCode, AccPdx, [System]) values (@code, 'Typhoid IM', '1', 'Y', 'ICD_10_2010_IM'), (@code, 'Stent IM', '1', 'N', 'ICD_9CM_2010_IM')", new { code });
            var eklaim = fixture.Service<IEklaimService>();
            var part = code.Substring(2, 8);

            Assert.Equal("Typhoid fever", Assert.Single(await eklaim.SearchDiagnosa(part)).description);
            Assert.Equal("Coronary stent", Assert.Single(await eklaim.SearchProcedure(part)).description);
            Assert.Equal("Y", Assert.Single(await eklaim.SearchDiagnosaIdrg(part)).accPdx);
            Assert.Equal("Stent IM", Assert.Single(await eklaim.SearchProcedureIdrg(part)).description);
            Assert.Equal("Typhoid fever", await eklaim.SearchDiagnosaItem(code));
            Assert.Equal("", await eklaim.SearchDiagnosaItem(part));
        }

        [Fact]
        public async Task Claim_FillGroupAndFinalStoreTheTariff()
        {
            var caseId = await Case(ServicesFixture.Id(), "BPJS");
            var sep = "SEP" + caseId;
            var eklaim = fixture.Service<IEklaimService>();

            Assert.True(await eklaim.FillClaim(sep, new JObject { ["nomor_kartu"] = "0001234567890", ["coder_nik"] = "3201" }));
            Assert.True(await eklaim.Grouping1(sep, caseId, "I21.0#E11.9", "36.06"));
            var charge = await Row("select * from bpjs_charge where caseid = @caseId", caseId);
            Assert.Equal("I-1-06-II", charge.KodeCBG);
            Assert.Equal(35000000L, charge.TarifHigh);
            Assert.Equal("YY-01-II", charge.special_prosthesis);
            Assert.Equal("", charge.special_drug);
            Assert.Equal("I21.0#E11.9", (await Row("select diagnosa from ResumeINACBG where [case id] = @caseId", caseId)).diagnosa);

            Assert.True(await eklaim.Send_Final(sep, "3201", caseId));
            Assert.Equal(35000000L, (await Row("select BiayaINA from bpjs_charge where caseid = @caseId", caseId)).BiayaINA);
            Assert.Equal("FINAL", (await Row("select status from ResumeINACBG where [case id] = @caseId", caseId)).status);
        }

        [Fact]
        public async Task Claim_RefusedCallsReturnFalse()
        {
            var caseId = await Case(ServicesFixture.Id(), "BPJS");
            var sep = "SEP" + caseId;
            var eklaim = fixture.Service<IEklaimService>();

            Assert.False(await eklaim.Grouping1(sep, caseId, "A01.0", ""));
            Assert.True(await eklaim.FillClaim(sep, new JObject()));
            Assert.False(await eklaim.Send_Final(sep, "3201", caseId));
            Assert.Equal("GROUPING", (await Row("select status from ResumeINACBG where [case id] = @caseId", caseId)).status);
            Assert.True(await eklaim.Grouping1(sep, caseId, "A01.0", ""));
            Assert.True(await eklaim.Send_Final(sep, "3201", caseId));
            Assert.False(await eklaim.FillClaim(sep, new JObject()));
        }
    }
}
