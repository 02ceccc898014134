/*
 * Reads one seeded clinic visit back through the clinic service's cashier queries. These cover the
 * case itself, its transaction lines, the payment found by invoice id, procedure categories, the
 * case listing and the payment listing. The visit comes from fixture.ClinicVisit, and the invoice
 * id is INV- followed by the case id. The test checks only the values it reads back.
 */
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

        [Fact]
        public async Task CashierData_ReadsCasePaymentsAndLines()
        {
            var caseId = await fixture.ClinicVisit();
            var clinic = fixture.Service<IClinicService>();

            var visit = await clinic.GetCaseId(caseId);
            Assert.Equal(new DateTime(2024, 3, 15), (DateTime)visit.intakeDate);
            Assert.Equal("08:30", (string)visit.intakeTime);

            List<object> lines = await clinic.GetTransactionDetail(caseId);
            // Categories are ordered before comparing, so the query's own order doesn't matter,
            // and the two line charges must sum to 200000.
            Assert.Equal(new[] { "LABORATORIUM", "PHARMACY DEPO" }, lines.Select(l => (string)((dynamic)l).Category).Order());
            Assert.Equal(200000m, lines.Sum(l => (decimal)((dynamic)l).Charge));

            var payment = await clinic.GetPaymentByInvoiceId("INV-" + caseId);
            Assert.Equal(caseId, (string)payment.caseId);
            // The expected AmountTotal of 1250000 is not the 200000 line sum, so it must come from
            // the payment row.
            Assert.Equal(1250000m, (decimal)payment.AmountTotal);

            List<object> categories = await clinic.GetMedicalProcedure(caseId);
            Assert.Contains("LABORATORIUM", categories.Select(c => (string)((dynamic)c).category));

            dynamic listed = Assert.Single((List<object>)await clinic.GetListCases(caseId));
            Assert.Equal("081234567", (string)listed.phoneNumber);
            Assert.Equal("08:30", (string)listed.intakeTime);

            // The payment listing is queried by invoice id and must yield exactly one row.
            dynamic paid = Assert.Single(await clinic.GetListPayment("INV-" + caseId));
            Assert.Equal(caseId, (string)paid.patientCode);
            Assert.Equal("Siti Aminah", (string)paid.paidBy);
        }
    }
}
