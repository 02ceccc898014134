/*
 * Tests IEklaimService against the fixture's databases: claim and visit lists, the activity log,
 * code searches, the fill, group and final steps of a claim, and many PDF documents whose text
 * PdfText extracts for checks. The helpers Case, Visit, Signer and VclaimVisit seed patients,
 * doctors and cases under fresh keys from Id and Number, so rows from different tests don't clash
 * in the shared database. Tests that seed another database must resolve the service from
 * fixture.Services for that database; fixture.Service reads the shared one. Several tests first
 * post data to endpoints under fixture.HostsUrl, which the service later reads.
 */
using CoreRepositories.Interfacases;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

using static CoreRepositories.Tests.ServicesFixture;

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

        /// <summary>A case of 15/03/2024 paid by the given company, with its patient, doctor, room and INA-CBG resume.</summary>
        private async Task<string> Case(string patient, string company, string status = "GROUPING")
        {
            // Number gives a numeric string that serves as the case id here and also forms the SEP
            // number "SEP" + caseId.
            var caseId = Number();
            var doctor = Number();
            // The insert is skipped when the patient already exists, so Case can be called twice
            // for one patient, as the list test does.
            await fixture.Execute("insert into Patient (PatientCode, BirthDate) select @patient, '1990-01-01' where not exists (select 1 from Patient where PatientCode = @patient)", new { patient });
            await fixture.Execute("insert into Doctor (DoctorID, FirstName) values (@doctor, 'dr. Sari')", new { doctor });
            await fixture.Execute("insert into Cases ([Case ID], PatientCode, Category, Description, [Intake Date], [Intake Time], [Case Status], NoSEP, CompanyCode, DoctIncharge, Class) values (@caseId, @patient, 'RI', 'Budi', '2024-03-15', '08:30', 'CLOSED', @sep, @company, @doctor, '3')",
                new { caseId, patient, sep = "SEP" + caseId, company, doctor });
            await fixture.Execute("insert into Room (CaseID, Category) values (@caseId, 'MAWAR')", new { caseId });
            // The grouper status goes into ResumeINACBG, and GetListInacbg filters on that value.
            await fixture.Execute("insert into ResumeINACBG ([case id], status) values (@caseId, @status)", new { caseId, status });
            return caseId;
        }

        [Fact]
        public async Task ClaimLists_FilterByPayerCaseAndGrouperStatus()
        {
            var patient = ServicesFixture.Id();
            // Other tests insert the same company code into the shared database, so a conflict is
            // ignored rather than failing.
            await fixture.Execute("insert into Company (CompanyCode, CompanyName) values ('BPJS', 'BPJS Kesehatan') on conflict do nothing");
            var caseId = await Case(patient, "BPJS");
            // A second case for the same patient under another payer is missing from the INA-CBG
            // list but counted by GetListCases.
            await Case(patient, "UMUM");
            // The two charges add up to 100000 + 50000 = 150000, the value expected as "Billing
            // Update".
            await fixture.Execute("insert into [Transaction] ([Case ID], Charge) values (@caseId, 100000), (@caseId, 50000)", new { caseId });
            await fixture.Execute("insert into bpjs_charge (caseid, harirawat, BiayaINA) values (@caseId, 3, 2500000)", new { caseId });
            // With both a pending and a signed sign row for the case, GetListCases must report
            // SIGNED.
            await fixture.Execute("insert into DocumentSign (caseId, status) values (@caseId, 'PENDING'), (@caseId, 'SIGNED')", new { caseId });
            var eklaim = fixture.Service<IEklaimService>();

            // With these flags and a case id the call returns one row as a dictionary keyed by
            // display labels; the flags used further down return a list instead.
            var row = (IDictionary<string, object>)await eklaim.GetListInacbg(true, false, caseId);
            Assert.Equal("Budi", row["namaPasien"]);
            Assert.Equal("BPJS Kesehatan", row["jaminan"]);
            Assert.Equal("dr. Sari", row["Dokter"]);
            Assert.Equal(150000L, Convert.ToInt64(row["Billing Update"]));
            Assert.Equal(2500000L, Convert.ToInt64(row["Estimasi Biaya INACBGs"]));
            // The age is counted from the seeded birth date to the present, so it grows over time
            // and only a lower bound is checked.
            Assert.True(Convert.ToInt32(row["Umur"]) >= 34);
            // A date range plus the GROUPING status yields only the case with the BPJS payer,
            // though both cases of the patient fall in range.
            dynamic listed = Assert.Single((IEnumerable<dynamic>)await eklaim.GetListInacbg(false, true, noPasien: patient, tanggalAwal: "2024-03-01", tanggalAkhir: "2024-03-31", statusGrouper: "GROUPING"));
            Assert.Equal(caseId, listed.noKunjungan);
            // The seeded status is GROUPING, so filtering on FINAL must return nothing.
            Assert.Empty(await eklaim.GetListInacbg(false, true, noPasien: patient, statusGrouper: "FINAL"));

            dynamic visit = await eklaim.GetListCases(false, caseId);
            Assert.Equal("SIGNED", visit.statusSign);
            Assert.Equal("SEP" + caseId, visit.noSep);
            // This listing does not filter by payer, so both cases of the patient are counted.
            Assert.Equal(2, ((IEnumerable<dynamic>)await eklaim.GetListCases(true, noPasien: patient, tanggalAwal: "2024-03-15")).Count());
        }

        [Fact]
        public async Task CreateLog_IsListedByGetEpoLog()
        {
            var activity = ServicesFixture.Id();
            // This E-PO row has the same activity text, so the Single below passes only if
            // GetEpoLog leaves it out and lists just the E-KLAIM row that CreateLog writes.
            await fixture.Execute("insert into TLOG (sKey, sActivity) values ('E-PO', @activity)", new { activity });
            var eklaim = fixture.Service<IEklaimService>();

            // The arguments are the status, the user, the address, the table and the activity
            // text, and the sUser check below matches the second one.
            Assert.True(await eklaim.CreateLog("GROUPING", "coder", "10.0.0.1", "bpjs_charge", activity));

            var entry = Assert.Single(await eklaim.GetEpoLog(), e => e.sActivity == activity);
            Assert.Equal("E-KLAIM", entry.sKey);
            Assert.Equal("coder", entry.sUser);
        }

        [Fact]
        public async Task CodeSearch_FindsCodesOfEachSystem()
        {
            var code = ServicesFixture.Id();
            // The same code is stored under an ICD-10 and an ICD-9CM system; the diagnosis search
            // must return only the first and the procedure search only the second.
            await fixture.Execute("insert into Inacbg_icd9_new (Code, Description, ValidCode, [System]) values (@code, 'Typhoid fever', '1', 'ICD_10_2010'), (@code, 'Coronary stent', '1', 'ICD_9CM_2010')", new { code });
            await fixture.Execute("insert into Idrg_im (Code, Description, ValidCode, AccPdx, [System]) values (@code, 'Typhoid IM', '1', 'Y', 'ICD_10_2010_IM'), (@code, 'Stent IM', '1', 'N', 'ICD_9CM_2010_IM')", new { code });
            var eklaim = fixture.Service<IEklaimService>();
            // The middle of the unique code matches only these rows, which shows the list searches
            // match partial text.
            var part = code.Substring(2, 8);

            Assert.Equal("Typhoid fever", Assert.Single(await eklaim.SearchDiagnosa(part)).description);
            Assert.Equal("Coronary stent", Assert.Single(await eklaim.SearchProcedure(part)).description);
            // The IDRG diagnosis search also returns the AccPdx flag of the row.
            Assert.Equal("Y", Assert.Single(await eklaim.SearchDiagnosaIdrg(part)).accPdx);
            Assert.Equal("Stent IM", Assert.Single(await eklaim.SearchProcedureIdrg(part)).description);
            // SearchDiagnosaItem needs the whole code; a partial one gives an empty string, not
            // null.
            Assert.Equal("Typhoid fever", await eklaim.SearchDiagnosaItem(code));
            Assert.Equal("", await eklaim.SearchDiagnosaItem(part));
        }

        [Fact]
        public async Task Claim_FillGroupAndFinalStoreTheTariff()
        {
            var caseId = await Case(ServicesFixture.Id(), "BPJS");
            var sep = "SEP" + caseId;
            var eklaim = fixture.Service<IEklaimService>();

            // The claim follows the order fill, group, final; FillClaim takes the extra claim
            // fields as a JObject.
            Assert.True(await eklaim.FillClaim(sep, new JObject { ["nomor_kartu"] = "0001234567890", ["coder_nik"] = "3201" }));
            // Diagnoses are joined by '#'. Grouping writes the CBG code, the tariff and the
            // special codes to bpjs_charge and keeps the diagnosis text in ResumeINACBG.
            Assert.True(await eklaim.Grouping1(sep, caseId, "I21.0#E11.9", "36.06"));
            var charge = await fixture.Query<dynamic>("select * from bpjs_charge where caseid = @caseId", new { caseId });
            Assert.Equal("I-1-06-II", charge.KodeCBG);
            Assert.Equal(35000000L, charge.TarifHigh);
            Assert.Equal("YY-01-II", charge.special_prosthesis);
            // A special code the grouper does not return is stored as an empty string.
            Assert.Equal("", charge.special_drug);
            Assert.Equal("I21.0#E11.9", (await fixture.Query<dynamic>("select diagnosa from ResumeINACBG where [case id] = @caseId", new { caseId })).diagnosa);

            // After finalizing, BiayaINA holds the grouped 35000000 tariff and the resume status
            // becomes FINAL.
            Assert.True(await eklaim.Send_Final(sep, "3201", caseId));
            Assert.Equal(35000000L, (await fixture.Query<dynamic>("select BiayaINA from bpjs_charge where caseid = @caseId", new { caseId })).BiayaINA);
            Assert.Equal("FINAL", (await fixture.Query<dynamic>("select status from ResumeINACBG where [case id] = @caseId", new { caseId })).status);
        }

        [Fact]
        public async Task Claim_RefusedCallsReturnFalse()
        {
            var caseId = await Case(ServicesFixture.Id(), "BPJS");
            var sep = "SEP" + caseId;
            var eklaim = fixture.Service<IEklaimService>();

            // Each call out of order returns false rather than throwing: grouping before the claim
            // is filled, finalizing before it is grouped, and filling again once it is final.
            Assert.False(await eklaim.Grouping1(sep, caseId, "A01.0", ""));
            Assert.True(await eklaim.FillClaim(sep, new JObject()));
            Assert.False(await eklaim.Send_Final(sep, "3201", caseId));
            // A refused final leaves the resume status unchanged.
            Assert.Equal("GROUPING", (await fixture.Query<dynamic>("select status from ResumeINACBG where [case id] = @caseId", new { caseId })).status);
            Assert.True(await eklaim.Grouping1(sep, caseId, "A01.0", ""));
            Assert.True(await eklaim.Send_Final(sep, "3201", caseId));
            Assert.False(await eklaim.FillClaim(sep, new JObject()));
        }

        /// <summary>A closed case of Budi Santoso (male, born 1990, Jl. Melati 5) by dr. Sari (SIP-77), paid by BPJS Kesehatan.</summary>
        private async Task<(string caseId, string patient, int doctor)> Visit(string database = null)
        {
            // The doctor id is a number so that it fits the integer DoctorID and DoctIncharge
            // columns.
            var caseId = Number();
            var patient = ServicesFixture.Id();
            var doctor = int.Parse(Number());
            // A null database argument means the shared default database.
            await fixture.Execute("insert into Company (CompanyCode, CompanyName) values ('BPJS', 'BPJS Kesehatan') on conflict do nothing", null, database);
            await fixture.Execute("insert into Patient (PatientCode, Sex, BirthDate, Address, CellPhone) values (@patient, 'L', '1990-01-01', 'Jl. Melati 5', '0812345')", new { patient }, database);
            // The signing keyword is "KW" plus the doctor id, so each doctor's stamp is unique and
            // signed documents can be checked for it.
            await fixture.Execute("insert into Doctor (DoctorID, FirstName, NoSIP, KeywordSign, EmailSign, PinSign) values (@doctor, 'dr. Sari', 'SIP-77', 'KW' || @doctor, 'sari@rs.id', '1234')", new { doctor }, database);
            // The SEP number is "0301R001" + caseId. ReasonBPJS is printed as the discharge reason
            // and the sex 'L' as "Laki-laki" in later reports.
            await fixture.Execute("insert into Cases ([Case ID], PatientCode, Category, Description, [Intake Date], [Intake Time], [Closed Date], [Closed Time], NoSEP, CompanyCode, DoctIncharge, [Presenting Problem], ReasonBPJS) values (@caseId, @patient, 'RJ', 'Budi Santoso', '2024-03-15', '08:30', '2024-03-16', '10:00', @sep, 'BPJS', @doctor, 'Demam tifoid', 'Sembuh')",
                new { caseId, patient, sep = "0301R001" + caseId, doctor }, database);
            return (caseId, patient, doctor);
        }

        /// <summary>
        /// Fixed signer ids live in the shared database, and the existence check keeps a later
        /// insert of the same id from adding a second row.
        /// </summary>
        private async Task Signer(string doctorId) =>
            await fixture.Execute("insert into Doctor (DoctorID, FirstName, NoSIP, KeywordSign, EmailSign, PinSign) select @doctorId, 'dr. Lab', 'SIP-9', 'KW' || @doctorId, 'lab@rs.id', '9999' where not exists (select 1 from Doctor where DoctorID = @doctorId)", new { doctorId });

        [Fact]
        public async Task SuratKontrol_SignedStampsTheDoctorsKeyword()
        {
            var (caseId, patient, doctor) = await Visit();
            // The schedule names the visit's doctor, whose keyword, email and PIN the signed
            // letter returns.
            await fixture.Execute("insert into ControlSchedule (CaseID, NoSuratKontrol, DoctorID, noKartu, DateSchedule, TimeSchedule, KlinikName, diagnosa) values (@caseId, @no, @doctor, '0001112223334', '2024-03-29', '09:00', 'Poli Penyakit Dalam', 'Demam tifoid')", new { caseId, no = "SK" + caseId, doctor });

            // "Y" asks for the signed variant, which also returns the signer's text and signing
            // credentials.
            var (pdf, signText, keyword, email, pin) = await fixture.Service<IEklaimService>().GenerateSuratKontrolV2(caseId, "Y");

            var text = PdfText(pdf);
            Assert.Contains("SURAT KONTROL", text);
            Assert.Contains("SK" + caseId, text);
            // The control date and time are printed as day-month-year with dashes, followed by the
            // time.
            Assert.Contains("29-03-2024 09:00", text);
            Assert.Contains("KW" + doctor, text);
            Assert.Equal(("KW" + doctor, "sari@rs.id", "1234"), (keyword, email, pin));
            // The sign text ends with the doctor's name and a SIP line, separated by a newline.
            Assert.EndsWith("dr. Sari\nNo. SIP : SIP-77", signText);
        }

        /// <summary>A visit in a fresh database whose BPJS_ID points at the stand-in, with its SEP (participant of Klinik Pratama Melati) stored in VClaim.</summary>
        private async Task<(IServiceProvider services, string caseId, string database)> VclaimVisit()
        {
            // The BPJS database is a fresh one, so the bridge and the eklaim service must come
            // from services built for it.
            var database = await fixture.BpjsDatabase();
            var (caseId, _, _) = await Visit(database);
            var services = fixture.Services(database: database);
            // The participant's provUmum.nmProvider is later printed by the SEP PDF and as "Asal
            // Ruangan" in the inpatient resume.
            var sep = new
            {
                noSep = "0301R001" + caseId, tglSep = "2024-03-15", kelasRawat = "3", jnsPelayanan = "Rawat Jalan", diagnosa = "A01.0 Typhoid fever", catatan = "-", poli = "PENYAKIT DALAM",
                klsRawat = new { klsRawatNaik = "" }, dpjp = new { nmDPJP = "dr. Sari" },
                peserta = new { noKartu = "0001" + caseId, noMr = "RM-1", nama = "BUDI SANTOSO", hakKelas = "Kelas 3", tglLahir = "1990-01-01", kelamin = "L", mr = new { noTelepon = "0812345" }, umur = new { umurSekarang = "34 tahun" }, provUmum = new { nmProvider = "Klinik Pratama Melati" }, jenisPeserta = new { keterangan = "PBI (APBN)" } }
            };
            // Inserting the SEP through the bridge stores it where GenerateSepPdf and the resume
            // later read it back.
            await services.GetRequiredService<IBpjsBridgeService>().SendRequest("SEP/2.0/insert", sep);
            return (services, caseId, database);
        }

        [Fact]
        public async Task SepPdf_ReadsTheSepAndParticipantFromVclaim()
        {
            var (services, caseId, _) = await VclaimVisit();

            // The SEP number, participant name and provider come from the VClaim SEP, and the
            // company name comes from the case's CompanyCode.
            var text = PdfText(await services.GetRequiredService<IEklaimService>().GenerateSepPdf(caseId, "N"));

            Assert.Contains("SURAT ELEGIBILITAS PESERTA", text);
            Assert.Contains("0301R001" + caseId, text);
            Assert.Contains("BUDI SANTOSO", text);
            Assert.Contains("Klinik Pratama Melati", text);
            Assert.Contains("BPJS Kesehatan", text);
        }

        [Fact]
        public async Task StatementReport_ListsChargesByCategoryAndTheBalance()
        {
            var (caseId, _, doctor) = await Visit();
            // Charge holds the line total, not the unit price: 150000 + 90000 = 240000, even
            // though the lab line has Qty 2. A line with a DoctorID gets that doctor's name added
            // to its description.
            await fixture.Execute("insert into [Transaction] ([Case ID], Category, Description, Qty, Charge, DoctorID, TransactionDate) values (@caseId, 'KONSULTASI', 'Konsul spesialis', 1, 150000, @doctor, '2024-03-15'), (@caseId, 'LABORATORIUM', 'Darah lengkap', 2, 90000, null, '2024-03-15')", new { caseId, doctor });
            // One payment of 200000 leaves a balance of 240000 − 200000 = 40000.
            await fixture.Execute("insert into Payment ([Case ID], AmountTotal) values (@caseId, 200000)", new { caseId });

            var text = PdfText(await fixture.Service<IEklaimService>().GenerateStatementReport(caseId, "N"));

            Assert.Contains("STATEMENT OF ACCOUNT", text);
            Assert.Contains("Konsul spesialis dr. Sari", text);
            Assert.Contains("LABORATORIUM", text);
            Assert.Contains("240,000.00", text);
            // The extracted text runs the label and the amount together without a space.
            Assert.Contains("Balance40,000.00", text);
        }

        [Fact]
        public async Task TransferPasien_PrintsOnePagePerTransfer()
        {
            var (caseId, patient, _) = await Visit();
            // Clearing address and phone checks that the form still renders when these fields are
            // missing.
            await fixture.Execute("update Patient set Address = null, CellPhone = null where PatientCode = @patient", new { patient });
            // Two transfer rows become two pages; the first has the SEP flag set with a note, the
            // second has no flag and a null note.
            await fixture.Execute("insert into FormulirTransfer (CaseID, ruang_asal, tujuan, diagnosa1, tanggal_pindah, jam_pindah, sep, ket_sep) values (@caseId, 'IGD', 'Mawar', 'Demam tifoid', '15/03/2024', '11:00', 1, 'SEP terbit'), (@caseId, 'Mawar', 'ICU', 'Sepsis', '16/03/2024', '02:00', 0, null)", new { caseId });

            var text = PdfText(await fixture.Service<IEklaimService>().GenerateTransferPasien(caseId, "N"));

            // PdfText puts a newline between pages and a page of this form contains none, so the
            // split gives one entry per transfer.
            var pages = text.Split("\n");
            Assert.Equal(2, pages.Length);
            Assert.Contains("FORMULIR TRANSFER", pages[0]);
            Assert.Contains("Budi Santoso", pages[0]);
            Assert.Contains("Unit Asal: IGD", pages[0]);
            // A set SEP flag prints as a "V" right after "SEP", followed by the note.
            Assert.Contains("- SEPVSEP terbit", pages[0]);
            Assert.Contains("Unit Tujuan: ICU", pages[1]);
        }

        [Fact]
        public async Task AnatomiPathology_SignedStampsTheKeyword()
        {
            var (caseId, _, _) = await Visit();
            await Signer("900002");
            await fixture.Execute("insert into UnitLab (ReffNo, NamaUnit) values (@caseId, 'PA')", new { caseId });
            // The second row's ReffNo matches no PA entry in UnitLab, so its conclusion must not
            // be printed.
            await fixture.Execute("insert into PatologiAnatomi (CaseID, noLab, ReffNo, kesimpulan, tglRilisHasil) values (@caseId, 'PA-1', @caseId, 'Adenoma tubular', '20/03/2024'), (@caseId, 'PA-2', 'none', 'Tidak dicetak', '21/03/2024')", new { caseId });

            var result = await fixture.Service<IEklaimService>().CetakAnatomiPatholgy(caseId, "Y");

            var text = PdfText(result.stream);
            Assert.Contains("ANATOMIC PATHOLOGY REPORT", text);
            Assert.Contains("Adenoma tubular", text);
            Assert.DoesNotContain("Tidak dicetak", text);
            // The signed report stamps the keyword of doctor 900002, and the docterName field of
            // the result holds that doctor's email.
            Assert.Contains("KW900002", text);
            Assert.Equal("lab@rs.id", result.docterName);

            // A fresh database has no signer row, and this resume has no release date, yet the
            // unsigned report still prints the conclusion.
            var database = NewDatabase();
            (caseId, _, _) = await Visit(database);
            await fixture.Execute("insert into UnitLab (ReffNo, NamaUnit) values (@caseId, 'PA'); insert into PatologiAnatomi (CaseID, noLab, ReffNo, kesimpulan) values (@caseId, 'PA-3', @caseId, 'Polip kolon')", new { caseId }, database);
            Assert.Contains("Polip kolon", PdfText((await fixture.Services(database: database).GetRequiredService<IEklaimService>().CetakAnatomiPatholgy(caseId, "N")).stream));
        }

        [Fact]
        public async Task HistoriKunjungan_PrintsTheVisitOfThePatient()
        {
            var (caseId, patient, _) = await Visit();

            var text = PdfText(await fixture.Service<IEklaimService>().HistoriKunjunganReport(caseId, patient));

            Assert.Contains("HISTORI KUNJUNGAN PASIEN", text);
            // The header shows the patient code and the case id separated by " / ".
            Assert.Contains($"{patient} / {caseId}", text);
            Assert.Contains("Laki-laki", text);
            Assert.Contains("Alasan Pulang: Sembuh", text);
        }

        [Fact]
        public async Task LaboratoriumReport_GroupsResultsOfTheTransaction()
        {
            var (caseId, _, _) = await Visit();
            await Signer("900001");
            // Two lab transactions are seeded; only the requested TransactionID is printed. The
            // 'L' flag of the first row is printed after its result.
            await fixture.Execute("insert into HasilLaboratorium (CaseID, TransactionID, noLab, tglRegistrasi, tglSelesai, dokterReader, kelPemeriksaan, tarifName, namaPemeriksaan, hasil, satuan, nilaiRujukan, metodePeriksa, flagHl) values (@caseId, 7, 'LAB-7', '2024-03-15', '2024-03-16', 'dr. Sari', 'HEMATOLOGI', 'Darah Lengkap', 'Hemoglobin', '10.2', 'g/dL', '13-17', 'Otomatis', 'L'), (@caseId, 8, 'LAB-8', '2024-03-16', '2024-03-16', 'dr. Sari', 'KIMIA', 'Gula', 'Glukosa', '90', 'mg/dL', '70-110', 'Enzimatik', null)", new { caseId });

            var result = await fixture.Service<IEklaimService>().GetLaboratoriumReport(caseId, "N", "7");

            var text = PdfText(result.stream);
            Assert.Contains("TRANSACTION ID #7", text);
            Assert.Contains("HEMATOLOGI", text);
            // Cells are run together in the extracted text; the flag sits after a space following
            // the value.
            Assert.Contains("Hemoglobin10.2 Lg/dL13-17", text);
            Assert.DoesNotContain("Glukosa", text);
            // The place-and-date line takes the completion date, shown as day/month/year.
            Assert.Contains("Jakarta, 16/03/2024", text);
            // With the completion date cleared the report for transaction 8 must still render its
            // result.
            await fixture.Execute("update HasilLaboratorium set tglSelesai = null where CaseID = @caseId and TransactionID = 8", new { caseId });
            Assert.Contains("Glukosa90mg/dL70-110", PdfText((await fixture.Service<IEklaimService>().GetLaboratoriumReport(caseId, "N", "8")).stream));
        }

        [Fact]
        public async Task SuratOperasi_PrintsTheReportWithItsConclusion()
        {
            var (caseId, _, doctor) = await Visit();
            // The conclusion is HTML with two paragraphs and an escaped '<'.
            await fixture.Execute("insert into LaporanOperasi (CaseID, tanggalOperasi, tanggal, estimasi, diagnosa, jenisOperasi, teamPelaksana, kesimpulan, dokterTtd) values (@caseId, '17/03/2024', '2024-03-17', '2 jam', 'Apendisitis akut', 'Apendektomi', 'dr. Sari, Ns. Dewi', '<p>Apendiks diangkat</p><p>Perdarahan &lt; 10 cc</p>', @doctor)", new { caseId, doctor });

            var result = await fixture.Service<IEklaimService>().CetakSuratOperasi(caseId, "N");

            var text = PdfText(result.memoryStream);
            Assert.Contains("LAPORAN OPERASI", text);
            Assert.Contains("Jenis Operasi: Apendektomi", text);
            Assert.Contains("Kesimpulan:", text);
            // The paragraphs are joined by a space and the entity becomes '<' in the printed text.
            Assert.Contains("Apendiks diangkat Perdarahan < 10 cc", text);
            // The signing line shows the date as month/day/year followed directly by the doctor's
            // name.
            Assert.Contains("Jakarta, 03/17/2024dr. Sari", text);
        }

        [Fact]
        public async Task RadiologiReport_SignedHasOneSignerPerTransaction()
        {
            var (caseId, _, doctor) = await Visit();
            var reader = int.Parse(Number());
            await fixture.Execute("insert into Doctor (DoctorID, FirstName, NoSIP, KeywordSign, EmailSign, PinSign) values (@reader, 'dr. Rad', 'SIP-R', 'KWR' || @reader, 'rad@rs.id', '4321')", new { reader });
            // Each radiology transaction gets its own doctor, so the signed report needs one
            // signer per transaction.
            foreach (var (doctorId, photo) in new[] { (doctor, "Thorax PA"), (reader, "USG Abdomen") })
            {
                await fixture.Execute("insert into [Transaction] ([Case ID], Category, Description, RefNo, DoctorID, TransactionDate) values (@caseId, 'RADIOLOGI', @photo, 'RAD-1', @doctorId, '2024-03-15')", new { caseId, photo, doctorId });
                // The result row takes the highest TransactionID, which is the transaction
                // inserted just before, because the tests in this collection run one at a time.
                await fixture.Execute("insert into HasilRadiologi (TransactionID, notes) select max(TransactionID), 'Kesan: ' || @photo || ' normal' from [Transaction]", new { photo });
            }

            var (pdf, signers) = await fixture.Service<IEklaimService>().GenerateRadiologiReport(caseId, "Y");

            // One page per transaction, each stamped with the keyword of that transaction's
            // doctor; the signers come in the same order and carry the doctors' emails.
            var pages = PdfText(pdf).Split("\n");
            Assert.Contains("Kesan: Thorax PA normal", pages[0]);
            Assert.Contains("KW" + doctor, pages[0]);
            Assert.Contains("Kesan: USG Abdomen normal", pages[1]);
            Assert.Contains("KWR" + reader, pages[1]);
            Assert.Equal(new[] { "sari@rs.id", "rad@rs.id" }, signers.Select(s => s.Identifier));

            (caseId, _, _) = await Visit();
            // A transaction with no doctor and no result still prints and yields one signer whose
            // Identifier is null.
            await fixture.Execute("insert into [Transaction] ([Case ID], Category, Description, RefNo, TransactionDate) values (@caseId, 'RADIOLOGI', 'CT Scan', 'RAD-2', '2024-03-15')", new { caseId });
            (pdf, signers) = await fixture.Service<IEklaimService>().GenerateRadiologiReport(caseId, "Y");
            Assert.Contains("CT Scan", PdfText(pdf));
            Assert.Null(Assert.Single(signers).Identifier);
        }

        [Fact]
        public async Task LaporanKlaimIndkes_PrintsTheStoredSepAndApprovedTariff()
        {
            var (caseId, patient, _) = await Visit();
            // jsProsesSep holds the SEP response with its respon text and noSep; jsSep holds the
            // participant name, birth date and card number printed on the report.
            await fixture.Execute("insert into SepBpjs (CaseID, jsProsesSep, jsSep) values (@caseId, @proses, @peserta)",
                new { caseId, proses = $"{{\"respon\":\"Sukses\",\"response\":{{\"noSep\":\"0301R001{caseId}\"}}}}", peserta = "{\"nama\":\"BUDI SANTOSO\",\"tglLahir\":\"1990-01-01\",\"noKartu\":\"0001112223334\"}" });
            await fixture.Execute("insert into bpjs_charge (caseid, BiayaINA) values (@caseId, 2500000)", new { caseId });

            // The arguments are the patient, the case, the category "RJ", "N" for unsigned, and
            // false.
            var (pdf, _) = await fixture.Service<IEklaimService>().GetLaporanKlaimIndkes(patient, caseId, "RJ", "N", false);

            var text = PdfText(pdf);
            // Splitting on the title and skipping the first piece leaves exactly one piece, so the
            // statement appears once.
            Assert.Single(text.Split("SURAT PERNYATAAN PENERIMAAN BERKAS LENGKAP").Skip(1));
            // The respon value of the stored SEP is printed right after the salutation, before the
            // hospital name.
            Assert.Contains("Kepada Yth.Sukses  RS Sehat Sentosa", text);
            Assert.Contains("Pada Pelayanan pasien:", text);
            Assert.Contains("BUDI SANTOSO", text);
            Assert.Contains("0001112223334", text);
            // The INA tariff is formatted with dots as thousands separators.
            Assert.Contains("2.500.000", text);
            // The footer joins the hospital name and the SEP number with " - ".
            Assert.Contains($"RS Sehat Sentosa - 0301R001{caseId}", text);
        }

        [Fact]
        public async Task ResumeMedis_InpatientTakesAsalFromVclaim()
        {
            var (services, caseId, database) = await VclaimVisit();
            var drug = ServicesFixture.Id();
            // The resume takes its doctor from the case's DoctIncharge; the GCS values 15 and 9
            // map to the texts checked below, and an empty procedure prints as "Tidak Ada".
            await fixture.Execute("insert into ResumeMedis (CaseID, kategori, doctorId, tujuan, keluhan, gcs_saat_masuk, gcs_saat_keluar, td_saat_masuk, tindakan) select @caseId, 'IP', DoctIncharge, 'Mawar', '<p>Demam 3 hari</p>', '15', '9', '120/80', '' from Cases where [Case ID] = @caseId", new { caseId }, database);
            await fixture.Execute("insert into DiagnosaMedis (CaseID, kategori, icdCode, deskripsi_teks) values (@caseId, 'Primer', 'A01.0', 'Demam tifoid')", new { caseId }, database);
            // The drug given in the case is listed by its Pharmacy description.
            await fixture.Execute("insert into Pharmacy (PharmacyCode, Description) values (@drug, 'Ceftriaxone 1 g'); insert into [Activity Drugs] ([Case ID], DrugsID) values (@caseId, @drug)", new { caseId, drug }, database);
            await fixture.Execute("insert into [Transaction] ([Case ID], Category, Description) values (@caseId, 'LABORATORIUM', 'Widal'), (@caseId, 'LABORATORIUM', 'Widal')", new { caseId }, database);

            var result = await services.GetRequiredService<IEklaimService>().CetakResumeMedisRajalInap(caseId, "N", "IP");

            var text = PdfText(result.Item1);
            Assert.Contains("RESUME MEDISRAWAT INAP", text);
            // For inpatients the source room is the provider name from the VClaim SEP.
            Assert.Contains("Asal Ruangan : Klinik Pratama Melati", text);
            Assert.Contains("Demam 3 hari", text);
            Assert.Contains("GCS: 15 - Compos Mentis", text);
            Assert.Contains("GCS: 9 - Somnolen", text);
            Assert.Contains("Demam tifoid  - A01.0", text);
            Assert.Contains("- Ceftriaxone 1 g", text);
            Assert.Contains("Laboratorium:- Widal", text);
            // The colons are removed so the check does not depend on where the label puts them.
            Assert.Contains("ProsedurTidak Ada", text.Replace(":", ""));
            // With contact fields cleared, the outpatient category "OP" must still render and
            // switch the title to the outpatient one.
            await fixture.Execute("update Patient set Address = null, CellPhone = null where PatientCode = (select PatientCode from Cases where [Case ID] = @caseId)", new { caseId }, database);
            Assert.Contains("RESUME MEDISRAWAT JALAN", PdfText((await services.GetRequiredService<IEklaimService>().CetakResumeMedisRajalInap(caseId, "N", "OP")).Item1));
        }

        [Fact]
        public async Task SuratPengantarRuangInap_PrintsTheSpri()
        {
            var (caseId, patient, doctor) = await Visit();
            await fixture.Execute("insert into SPRI (CaseID, dokter_yang_mengirim, dirawatOleh, indikasi, diagnosa, rawatdi, kelasdiminta, diterima_oleh, tglPembuatan) values (@caseId, @doctor, @doctor, 'Dehidrasi berat', 'Demam tifoid', 'Ruang Mawar', '3', 'admisi1', '2024-03-15')", new { caseId, doctor });

            // This method takes the case id as an integer.
            var result = await fixture.Service<IEklaimService>().GetSuratPengantarRuangInapPdf(int.Parse(caseId), "N");

            var text = PdfText(result.memoryStream);
            Assert.Contains("SPRI", text);
            Assert.Contains("Dehidrasi berat", text);
            Assert.Contains("Ruang Mawar", text);
            Assert.Contains("admisi1", text);
            // The doctor name is looked up from the doctor ids stored in the SPRI row.
            Assert.Contains("dr. Sari", text);

            (caseId, patient, _) = await Visit();
            // A bare SPRI row with only an indication, for a patient without contact data, must
            // still print.
            await fixture.Execute("update Patient set Address = null, CellPhone = null where PatientCode = @patient; insert into SPRI (CaseID, indikasi) values (@caseId, 'Observasi')", new { caseId, patient });
            Assert.Contains("Observasi", PdfText((await fixture.Service<IEklaimService>().GetSuratPengantarRuangInapPdf(int.Parse(caseId), "N")).memoryStream));
        }

        [Fact]
        public async Task ResumeFromAnamnesis_StampsTheDoctorsAtTheSignMarks()
        {
            var caseId = Number();
            var (user, doctorUser, doctor, patient) = (int.Parse(Number()), int.Parse(Number()), int.Parse(Number()), int.Parse(Number()));
            // The doctor row links to a user with a name, the patient records who registered them,
            // and the case carries its doctor in pje and its SEP number in no_spr_jam.
            await fixture.Execute("insert into ahis_user (id, name) values (@user, 'Sari'), (@doctorUser, 'Bima'); insert into ahis_doctor (id, [user]) values (@doctor, @doctorUser); insert into ahis_patient (id, name, no_mr, BPJSNumber, registration_user) values (@patient, 'Ani', 'RM-9', '0009', @user); insert into ahis_case (id, pk_paciente, pje, no_spr_jam) values (@caseId, @patient, @doctor, 'SEP-9')",
                new { user, doctorUser, doctor, patient, caseId = int.Parse(caseId) });
            using var http = new HttpClient();
            // The resume lines for both kinds are posted to the host, each with "#TTD" marks for
            // signatures and a signedAt time.
            foreach (var kind in new[] { "resume-jalan", "resume-inap" })
                await http.PostAsync($"{fixture.HostsUrl}/anamnesis/cases/{caseId}/{kind}", new StringContent($"{{\"lines\":[\"RESUME {kind}\",\"DPJP: #TTD\",\"Dokter: #TTD\"],\"signedAt\":\"2024-03-15 10:00:00\"}}"));
            var services = fixture.Services();
            // The service reads the caller from IHttpContextAccessor, so the test installs a
            // principal whose NameIdentifier is a user id.
            var accessor = services.GetRequiredService<IHttpContextAccessor>();
            ClaimsPrincipal As(int id) => new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, id.ToString()) }));
            accessor.HttpContext = new DefaultHttpContext { User = As(user) };
            var eklaim = services.GetRequiredService<IEklaimService>();

            // With the caller set to the registering user, V1 stamps "dr. " plus that user's name
            // and the signedAt time with slashes, and prints no "Ditandatangani" line.
            var own = await eklaim.GenerateResumeJalanorInapPdfV1(caseId, "#TTD", "RJ");
            Assert.Equal(("Ani", "RM-9", "0009", "SEP-9"), (own.namaPasien, own.noRm, own.noBPJS, own.noSEP));
            var text = PdfText(own.stream);
            Assert.Contains("RESUME resume-jalan", text);
            Assert.DoesNotContain("Ditandatangani", text);
            Assert.Contains("dr. Sari|SIGNED_EKLAIM_STRING_2024/03/15 10:00:00", text);
            // Switching the caller to the doctor's user makes V2 stamp that doctor and print a
            // "Ditandatangani" line with the original signedAt.
            accessor.HttpContext.User = As(doctorUser);
            text = PdfText((await eklaim.GenerateResumeJalanorInapPdfV2(caseId, "#TTD", "RJ")).stream);
            Assert.Contains("Ditandatangani 2024-03-15 10:00:00", text);
            Assert.Contains("dr. Bima|SIGNED_EKLAIM_STRING_2024/03/15 10:00:00", text);
            // "IP" selects the inpatient resume posted above.
            text = PdfText((await eklaim.GenerateResumeJalanorInapPdfV2(caseId, "#TTD", "IP", false)).stream);
            Assert.Contains("RESUME resume-inap", text);
            Assert.Contains("dr. Bima", text);

            var bare = int.Parse(Number());
            // This case has no pje doctor, and its resume has only one sign mark; both versions
            // must still render the text.
            await fixture.Execute("insert into ahis_case (id, pk_paciente, no_spr_jam) values (@bare, @patient, 'SEP-8')", new { bare, patient });
            await http.PostAsync($"{fixture.HostsUrl}/anamnesis/cases/{bare}/resume-inap", new StringContent("{\"lines\":[\"RESUME TANPA DPJP\",\"Dokter: #TTD\"],\"signedAt\":\"2024-03-15 10:00:00\"}"));
            Assert.Contains("RESUME TANPA DPJP", PdfText((await eklaim.GenerateResumeJalanorInapPdfV1(bare.ToString(), "#TTD", "IP", false)).stream));
            Assert.Contains("RESUME TANPA DPJP", PdfText((await eklaim.GenerateResumeJalanorInapPdfV2(bare.ToString(), "#TTD", "IP", false)).stream));
        }

        [Fact]
        public async Task LaboratoriumFromLabSystem_IsSavedSignedAndDownloaded()
        {
            var caseId = Number();
            using var http = new HttpClient();
            // The lab system record for the case is posted first; the report takes its file name
            // and text fields from it.
            await http.PostAsync($"{fixture.HostsUrl}/vclab/dokumen-klaim/laboratorium/{caseId}", new StringContent($"[{{\"caseID\":\"{caseId}\",\"noMedicalRecord\":\"RM-5\",\"patientName\":\"Budi\",\"caseType\":\"RJ\",\"admissionDate\":\"2024-03-15\"}}]"));
            var eklaim = fixture.Service<IEklaimService>();

            // The result is the PDF, its file name, a SHA-1 value, the Base64 of the PDF and the
            // transaction id passed in.
            var (pdf, filename, sha1, base64, transactionId) = await eklaim.GenerateLaboratoriumReport(caseId, "signing-token", "TRX-1");

            Assert.Equal("TRX-1", transactionId);
            // The file name joins the transaction, record number, name, case type and admission
            // date with underscores, then adds the LAB_SPPA suffix.
            Assert.EndsWith("_TRX-1_RM-5_Budi_RJ_2024-03-15_LAB_SPPA.pdf", filename);
            Assert.Equal(Convert.ToBase64String(pdf.ToArray()), base64);
            var text = PdfText(pdf);
            Assert.Contains($"Laporan LAB-RESULT LIS/{caseId}/TRX-1", text);
            Assert.Contains("patientName: Budi", text);
            Assert.Contains("Ditandatangani secara elektronik (Lis)", text);
            // A wrong token yields an empty stream rather than an exception.
            Assert.Equal(0, (await eklaim.GenerateLaboratoriumReport(caseId, "wrong-token", "TRX-2")).Item1.Length);
        }

        [Fact]
        public async Task SpriAndOperasiForms_FillTheirTemplates()
        {
            var (caseId, _, doctor) = await Visit();
            await fixture.Execute("insert into SPRI (CaseID, dokter_yang_mengirim, dirawatOleh, indikasi, diterima_oleh) values (@caseId, @doctor, @doctor, 'Dehidrasi berat', 'admisi1'); insert into LaporanOperasi (CaseID, jenisOperasi, kesimpulan, dokterTtd) values (@caseId, 'Apendektomi', 'Baik', @doctor)", new { caseId, doctor });
            var eklaim = fixture.Service<IEklaimService>();

            var spri = await eklaim.GenerateSpriPdf(caseId, "N");
            var operasi = await eklaim.GenerateOperasiPdf(caseId, "N");

            // On success the SPRI code is an empty string, and tglSep equals the visit's intake
            // date.
            Assert.Equal(("", "2024-03-15"), (spri.code, spri.tglSep));
            var text = PdfText(spri.stream);
            // No newline means the SPRI form fits on one page.
            Assert.DoesNotContain("\n", text);
            Assert.Contains("Formulir Surat Perintah Rawat Inap (SPRI)", text);
            Assert.Contains("Indikasi: Dehidrasi berat", text);
            text = PdfText(operasi.stream);
            Assert.Contains("Formulir Laporan Pelaksanaan Operasi", text);
            Assert.Contains("Jenis Operasi: Apendektomi", text);
            // A visit with no operation report returns code "502" instead of throwing.
            Assert.Equal("502", (await eklaim.GenerateOperasiPdf((await Visit()).caseId, "N")).code);
        }
    }
}
