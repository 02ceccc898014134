using CoreRepositories.Interfacases;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class ClinicServiceTests
    {
        private readonly ServicesFixture fixture;

        public ClinicServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>A closed visit of 15/03/2024 with a laboratory line, a drug of the pharmacy depot and its payment "INV-{caseId}".</summary>
        internal static async Task<string> Visit(ServicesFixture fixture)
        {
            var caseId = ServicesFixture.Id();
            var date = new DateTime(2024, 3, 15);
            await fixture.Execute("insert into Patient (PatientCode, CellPhone) values (@caseId, '081234567')", new { caseId });
            await fixture.Execute("insert into Cases ([Case ID], PatientCode, Description, [Intake Date], [Intake Time], [Closed Date], [Closed Time], [Case Status], PatientSource) values (@caseId, @caseId, 'Budi Santoso', @date, '08:30', @date, '11:00', 'Closed', 'PT Asuransi Maju')", new { caseId, date });
            await fixture.Execute("insert into MedicalProcedure ([Case ID], category, Description, Qty, Charge, Ppn, TransactionDate) values (@caseId, 'LABORATORIUM', 'Darah lengkap', 1, 150000, 16500, @date)", new { caseId, date });
            await fixture.Execute("insert into Pharmacy (PharmacyCode, Description) values (@caseId, 'Paracetamol 500 mg')", new { caseId });
            await fixture.Execute("insert into [Activity Drugs] ([Case ID], DrugsID, Qty, Charge, Ppn, TransactionDate) values (@caseId, @caseId, 10, 50000, 5500, @date)", new { caseId, date });
            await fixture.Execute("insert into Payment ([Invoice ID], [Case ID], PatientName, PaidBy, AmountTotal, UserCreated, DateCreated) values (@invoice, @caseId, 'Budi Santoso', 'Siti Aminah', 1250000, 'kasir1', @date)", new { caseId, invoice = "INV-" + caseId, date });
            return caseId;
        }

        [Fact]
        public async Task CashierData_ReadsCasePaymentsAndLines()
        {
            var caseId = await Visit(fixture);
            var clinic = fixture.Service<IClinicService>();

            var visit = await clinic.GetCaseId(caseId);
            Assert.Equal(new DateTime(2024, 3, 15), (DateTime)visit.intakeDate);
            Assert.Equal("08:30", (string)visit.intakeTime);

            List<object> lines = await clinic.GetTransactionDetail(caseId);
            Assert.Equal(new[] { "LABORATORIUM", "PHARMACY DEPO" }, lines.Select(l => (string)((dynamic)l).Category).Order());
            Assert.Equal(200000m, lines.Sum(l => (decimal)((dynamic)l).Charge));

            var payment = await clinic.GetPaymentByInvoiceId("INV-" + caseId);
            Assert.Equal(caseId, (string)payment.caseId);
            Assert.Equal(1250000m, (decimal)payment.AmountTotal);

            List<object> categories = await clinic.GetMedicalProcedure(caseId);
            Assert.Contains("LABORATORIUM", categories.Select(c => (string)((dynamic)c).category));

            dynamic listed = Assert.Single((List<object>)await clinic.GetListCases(caseId));
            Assert.Equal("081234567", (string)listed.phoneNumber);
            Assert.Equal("08:30", (string)listed.intakeTime);

            dynamic paid = Assert.Single(await clinic.GetListPayment("INV-" + caseId));
            Assert.Equal(caseId, (string)paid.patientCode);
            Assert.Equal("Siti Aminah", (string)paid.paidBy);
        }
    }
}
