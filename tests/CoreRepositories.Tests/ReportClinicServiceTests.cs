/*
 * Renders the account statement and the payment receipt of a clinic visit as PDF bytes, extracts
 * the text and checks it for expected substrings. The constructor writes the logo file into the
 * web root before any report is rendered.
 */
using System.Globalization;
using CoreRepositories.Interfacases;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class ReportClinicServiceTests
    {
        private readonly ServicesFixture fixture;

        public ReportClinicServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
            // The hospital logo (ProjectSettings.LogoName) under wwwroot/assets/img: a 1x1 PNG.
            var img = Directory.CreateDirectory(Path.Combine(fixture.WebRootPath, "assets", "img")).FullName;
            File.WriteAllBytes(Path.Combine(img, "logo.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        }

        /// <summary>
        /// Expected amounts use the id-ID currency format; the assertions hold only while the
        /// reports format money with the same culture.
        /// </summary>
        private static string Rupiah(decimal amount) => amount.ToString("C", new CultureInfo("id-ID"));

        [Fact]
        public async Task GetAccountStatement_ListsLinesByCategoryWithTotals()
        {
            var caseId = await fixture.ClinicVisit();

            // The extracted text joins table cells without separators, which is why the expected
            // strings run the columns together.
            var text = ServicesFixture.PdfText(new MemoryStream(await fixture.Service<IReportClinicService>().GetAccountStatement(caseId)));

            Assert.Contains("Klinik Sehat Sentosa", text);
            Assert.Contains("STATEMENT OF ACCOUNT", text);
            Assert.Contains("2024-03-15 08:30", text);
            Assert.Contains("PT Asuransi Maju", text);
            // Category, date, description, quantity 1 and amount 150000 of the laboratory line.
            Assert.Contains("LABORATORIUM15-03-2024 Darah lengkap1" + Rupiah(150000), text);
            Assert.Contains("PHARMACY DEPO15-03-2024 Paracetamol 500 mg10" + Rupiah(50000), text);
            // 150000 + 50000 = 200000 before tax.
            Assert.Contains("Subtotal" + Rupiah(200000), text);
            // 22000 is 11% of the 200000 subtotal.
            Assert.Contains("Total Ppn: " + Rupiah(22000), text);
            // 200000 + 22000 = 222000 to pay.
            Assert.Contains("To be paid: " + Rupiah(222000), text);
        }

        [Fact]
        public async Task GetPaymentReceipt_SpellsTheAmount()
        {
            var caseId = await fixture.ClinicVisit();

            // The receipt is looked up by invoice number, "INV-" plus the case id.
            var text = ServicesFixture.PdfText(new MemoryStream(await fixture.Service<IReportClinicService>().GetPaymentReceipt("INV-" + caseId)));

            Assert.Contains("Telp : 021-5550101", text);
            Assert.Contains("KWITANSI/RECEIPT", text);
            Assert.Contains("Siti Aminah", text);
            Assert.Contains(Rupiah(1250000), text);
            // The amount 1250000 is also spelled out in Indonesian words.
            Assert.Contains("satu juta dua ratus lima puluh ribu", text);
            Assert.Contains("Rupiah", text);
            Assert.Contains("INV-" + caseId, text);
            Assert.Contains("kasir1", text);
        }
    }
}
