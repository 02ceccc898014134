/*
 * Builds two PDF documents in memory with iTextSharp and returns them as byte arrays: a statement
 * of account for a case and a payment receipt for an invoice. Each method first loads its data
 * through the injected clinic service, then lays out the PDF. The logo, application name, address
 * and phone number come from the project settings. Both methods follow the same order: bind a
 * PdfWriter to a MemoryStream, open the document, add content top to bottom, close the document,
 * and copy the stream's bytes.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using static iTextSharp.text.pdf.PdfDocument;
using Font = iTextSharp.text.Font;
using FontFactory = iTextSharp.text.FontFactory;
using Image = iTextSharp.text.Image;
using Paragraph = iTextSharp.text.Paragraph;

namespace CoreRepositories.Services
{
    public class ReportClinicService : IReportClinicService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        private IDbConnection connection;
        private readonly HttpClient httpClient;

        private readonly ILogger<ReportClinicService> logger;
        private IClinicService clinicService;
        private readonly IOptions<ProjectSettings> setting;

        
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Settings are read through setting.Value at each use rather than copied here, so each
        /// report shows the logo name and texts present when it is generated.
        /// </summary>
        public ReportClinicService(DBTaltenexContext dbTaltenexContext,  HttpClient httpClient, ILogger<ReportClinicService> logger, IClinicService clinicService, IOptions<ProjectSettings> setting,IWebHostEnvironment env)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            this.connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
            this.clinicService = clinicService;
            this.setting = setting;
            _env = env;
        }

        
        /// <summary>
        /// Fetches the case, its transaction lines and its procedure categories, then prints the
        /// case details and a charge table grouped by category. It closes with the charge total,
        /// the Ppn total and their sum.
        /// </summary>
        public async Task<byte[]> GetAccountStatement(string caseId)
        {
            var cases = await clinicService.GetCaseId(caseId);

            var transactionDetail = await this.clinicService.GetTransactionDetail(caseId);
            var medicalProcedures = await clinicService.GetMedicalProcedure(caseId);


            // When intakeDate is null the cell stays empty. Otherwise it shows the date as
            // yyyy-MM-dd, then a space, then intakeTime as stored. Closed date below follows the
            // same rule.
            string intakeDate = cases.intakeDate != null ? ((DateTime)cases.intakeDate).ToString("yyyy-MM-dd") + " " + cases.intakeTime : string.Empty;
            string closedDate = cases.closedDate != null ? ((DateTime)cases.closedDate).ToString("yyyy-MM-dd") + " " + cases.closedTime : string.Empty;

            MemoryStream stream = new MemoryStream();
            Document document = new Document(PageSize.A4, 50, 50, 50, 50);
            // The writer must be attached before Open; content added to an unbound document would
            // not reach the stream.
            PdfWriter.GetInstance(document, stream);
            document.Open();

            Font titleFont = FontFactory.GetFont("Helvetica-Bold", 14);
            Font normalFont = FontFactory.GetFont("Helvetica", 10);
            Font boldFont = FontFactory.GetFont("Helvetica-Bold", 10);


            // The logo file is looked up under wwwroot/assets/img using the configured file name.
            Image logo = Image.GetInstance(Path.Combine(_env.WebRootPath, "assets", "img", setting.Value.LogoName));
            logo.ScaleToFit(100, 100);
            logo.Alignment = Element.ALIGN_LEFT;
            // ScaleToFit keeps the aspect ratio inside a 100×100 box. Absolute positioning puts
            // the image at x = 50 and y = page height − 100 (742 on an 842-point A4 page). It
            // takes no space in the text flow, so the centred title starts at the top margin
            // beside it.
            logo.SetAbsolutePosition(50, document.PageSize.Height - 100);
            document.Add(logo);

            Paragraph appName = new Paragraph(setting.Value.LoginAppName, titleFont);
            appName.Alignment = Element.ALIGN_CENTER;
            document.Add(appName);

            Paragraph heading = new Paragraph("STATEMENT OF ACCOUNT", boldFont);
            heading.Alignment = Element.ALIGN_CENTER;
            heading.SpacingAfter = 20f;
            document.Add(heading);


            // The 1:2 width ratio gives the bold labels one third of the row and the values two
            // thirds.
            PdfPTable caseTable = new PdfPTable(2);
            caseTable.WidthPercentage = 100;
            caseTable.SetWidths(new float[] { 1, 2 });
            caseTable.AddCell(new PdfPCell(new Phrase("Case ID:", boldFont)) { Border = Rectangle.NO_BORDER });
            caseTable.AddCell(new PdfPCell(new Phrase(caseId, normalFont)) { Border = Rectangle.NO_BORDER });

            caseTable.AddCell(new PdfPCell(new Phrase("MR ID:", boldFont)) { Border = Rectangle.NO_BORDER });
            caseTable.AddCell(new PdfPCell(new Phrase(cases.PatientCode, normalFont)) { Border = Rectangle.NO_BORDER });


            caseTable.AddCell(new PdfPCell(new Phrase("Patient Name:", boldFont)) { Border = Rectangle.NO_BORDER });
            caseTable.AddCell(new PdfPCell(new Phrase(cases.Description, normalFont)) { Border = Rectangle.NO_BORDER });


            caseTable.AddCell(new PdfPCell(new Phrase("Intake Date:", boldFont)) { Border = Rectangle.NO_BORDER });
            caseTable.AddCell(new PdfPCell(new Phrase(intakeDate, normalFont)) { Border = Rectangle.NO_BORDER });


            caseTable.AddCell(new PdfPCell(new Phrase("Closed Date:", boldFont)) { Border = Rectangle.NO_BORDER });
            caseTable.AddCell(new PdfPCell(new Phrase(closedDate, normalFont)) { Border = Rectangle.NO_BORDER });


            caseTable.AddCell(new PdfPCell(new Phrase("Company Name:", boldFont)) { Border = Rectangle.NO_BORDER });
            caseTable.AddCell(new PdfPCell(new Phrase(cases.PatientSource, normalFont)) { Border = Rectangle.NO_BORDER });

            document.Add(caseTable);

            document.Add(new Paragraph("\n"));

            // The 3:1:1 ratio gives Description 60% of the width and Qty and Charge 20% each.
            PdfPTable tableDetail = new PdfPTable(3);
            tableDetail.WidthPercentage = 100;
            tableDetail.SetWidths(new float[] { 3, 1, 1 });
            tableDetail.AddCell(new PdfPCell(new Phrase("Description", boldFont)) { Border = Rectangle.BOTTOM_BORDER });
            tableDetail.AddCell(new PdfPCell(new Phrase("Qty", boldFont)) { Border = Rectangle.BOTTOM_BORDER });
            tableDetail.AddCell(new PdfPCell(new Phrase("Charge", boldFont)) { Border = Rectangle.BOTTOM_BORDER });

            HashSet<string> categorySet = new HashSet<string>();
            // Rows are printed only for categories in this list. Adding "PHARMACY DEPO" at the end
            // lets transactions of that category appear and count toward the totals, after every
            // procedure category.
            medicalProcedures.Add(new { category = "PHARMACY DEPO" });

            decimal grandTotal = 0;
            decimal ppn = 0;
            // Output order follows the category list first, then the order of transactionDetail
            // within each category. A transaction whose category matches no entry is neither
            // printed nor summed.
            foreach (var category in medicalProcedures)
            {
                foreach (var tr in transactionDetail)
                {
                    if (category.category == tr.Category)
                    {
                        // The set makes sure the grey category header row is written only before
                        // the first matching transaction, so categories with no transactions get
                        // no header.
                        if (!categorySet.Contains(category.category))
                        {
                            var cell = new PdfPCell(new Phrase(category.category, boldFont));
                            cell.Colspan = 3;
                            cell.BackgroundColor = BaseColor.LIGHT_GRAY;
                            tableDetail.AddCell(cell);
                            categorySet.Add(category.category);
                        }
                        // Each description is prefixed with its transaction date as dd-MM-yyyy.
                        tableDetail.AddCell(new PdfPCell(new Phrase($"{tr.Transaction_Date.ToString("dd-MM-yyyy")} {tr.Description}", normalFont)));
                        tableDetail.AddCell(new PdfPCell(new Phrase(tr.Qty.ToString(), normalFont)) { HorizontalAlignment = Element.ALIGN_CENTER });
                        // Charges are formatted with the Indonesian culture's currency pattern,
                        // the same one used for every amount in both reports.
                        tableDetail.AddCell(new PdfPCell(new Phrase(tr.Charge.ToString("C", new CultureInfo("id-ID")), normalFont)) { HorizontalAlignment = Element.ALIGN_RIGHT });

                        // Only Charge goes into the subtotal. Ppn is added up separately and
                        // joined to the charges only in the amount to be paid.
                        grandTotal += tr.Charge;
                        ppn += tr.Ppn;
                    }
                }
            }
            // The label spans the Description and Qty columns so the subtotal lines up under
            // Charge. It holds the same value as Total Charge below.
            var subtotalCell = new PdfPCell(new Phrase("Subtotal", boldFont)) { Colspan = 2, HorizontalAlignment = Element.ALIGN_RIGHT };
            tableDetail.AddCell(subtotalCell);
            tableDetail.AddCell(new PdfPCell(new Phrase($"{grandTotal.ToString("C", new CultureInfo("id-ID"))}", boldFont)) { HorizontalAlignment = Element.ALIGN_RIGHT });
            document.Add(tableDetail);
            document.Add(new Paragraph("\n"));

            var totalCharge = new Paragraph("Total Charge: " + $"{grandTotal.ToString("C", new CultureInfo("id-ID"))}", boldFont);
            totalCharge.Alignment = Element.ALIGN_RIGHT;
            document.Add(totalCharge);

            var totalPpn = new Paragraph("Total Ppn: " + $"{ppn.ToString("C", new CultureInfo("id-ID"))}", boldFont);
            totalPpn.Alignment = Element.ALIGN_RIGHT;
            document.Add(totalPpn);

            // For example, charges of 100000 and 50000 with Ppn of 11000 and 5500 give a total
            // charge of 150000, a total Ppn of 16500 and 166500 to be paid.
            decimal amountToBePaid = grandTotal + ppn;
            var toBePaid = new Paragraph("To be paid: " + $"{amountToBePaid.ToString("C", new CultureInfo("id-ID"))}", boldFont);
            toBePaid.Alignment = Element.ALIGN_RIGHT;
            document.Add(toBePaid);


            // Closing writes the end of the PDF into the stream, so the bytes must be copied after
            // this call. MemoryStream.ToArray still works even if the stream has already been
            // closed.
            document.Close();
            byte[] fileBytes = stream.ToArray();
            stream.Close();

            return fileBytes;
        }

        /// <summary>
        /// Loads the payment by invoice id, then loads its case through payment.caseId. Builds a
        /// receipt with Indonesian labels: a header, payment details beside the case identifiers,
        /// and a cashier signature block.
        /// </summary>
        public async Task<byte[]> GetPaymentReceipt(string invoiceId)
        {

            var payment = await this.clinicService.GetPaymentByInvoiceId(invoiceId);
            var cases = await clinicService.GetCaseId(payment.caseId.ToString());

            // Only the date part is shown. It is empty when DateCreated is null, which also leaves
            // the signature date blank.
            string paymentDate = payment.DateCreated != null ? ((DateTime)payment.DateCreated).ToString("yyyy-MM-dd") : string.Empty;
            
            

            MemoryStream stream = new MemoryStream();
            Document document = new Document(PageSize.A4, 50, 50, 50, 50);
            PdfWriter.GetInstance(document, stream);
            document.Open();

            Font titleFont = FontFactory.GetFont("Helvetica-Bold", 14);
            Font subtitleFont = FontFactory.GetFont("Helvetica-Bold", 12);


            Font normalFont = FontFactory.GetFont("Helvetica", 10);
            Font boldFont = FontFactory.GetFont("Helvetica-Bold", 10);

            Image logo = Image.GetInstance(Path.Combine(_env.WebRootPath, "assets", "img", setting.Value.LogoName));
            logo.ScaleToFit(100, 100);
            logo.Alignment = Element.ALIGN_LEFT;
            logo.SetAbsolutePosition(50, document.PageSize.Height - 100);
            document.Add(logo);

            Paragraph appName = new Paragraph(setting.Value.LoginAppName, titleFont);
            appName.Alignment = Element.ALIGN_CENTER;
            document.Add(appName);

            // Address and phone go on separate lines. The trailing blank lines leave space before
            // the horizontal rule.
            Paragraph address = new Paragraph(setting.Value.Address + "\nTelp : "+ setting.Value.Telp+ "\n\n", boldFont);
            address.Alignment = Element.ALIGN_CENTER;
            document.Add(address);


            // A default LineSeparator draws a full-width rule between the header and the receipt
            // title.
            document.Add(new LineSeparator());

            Paragraph heading = new Paragraph("\nKWITANSI/RECEIPT\n", subtitleFont);
            heading.Alignment = Element.ALIGN_CENTER;
            document.Add(heading);


            // Tabel persegi di sebelah kiri
            PdfPTable paymentTable = new PdfPTable(3);
            // Each row has three columns: label, a narrow colon column, and the value, in a 3 :
            // 0.5 : 5 ratio.
            paymentTable.WidthPercentage = 60;
            paymentTable.SetWidths(new float[] { 3, 0.5f, 5 }); // Menentukan persentase lebar setiap kolom
            paymentTable.DefaultCell.Border = Rectangle.NO_BORDER;
            // Baris tabel
            paymentTable.AddCell(new Phrase("Tanggal", boldFont));
            paymentTable.AddCell(new Phrase(":", boldFont));
            paymentTable.AddCell(new Phrase($"{paymentDate}", normalFont));

            paymentTable.AddCell(new Phrase("Terima Dari", boldFont));
            paymentTable.AddCell(new Phrase(":", boldFont));
            paymentTable.AddCell(new Phrase(payment.PaidBy, normalFont));

            paymentTable.AddCell(new Phrase("Nama Pasien", boldFont));
            paymentTable.AddCell(new Phrase(":", boldFont));
            paymentTable.AddCell(new Phrase(payment.PatientName, normalFont));

            paymentTable.AddCell(new Phrase("Total", boldFont));
            paymentTable.AddCell(new Phrase(":", boldFont));
            paymentTable.AddCell(new Phrase(payment.AmountTotal.ToString("C", new CultureInfo("id-ID")), normalFont));

            // The two empty cells push the amount in words into the value column, directly under
            // the numeric total.
            paymentTable.AddCell(new Phrase("", normalFont));
            paymentTable.AddCell(new Phrase("", normalFont));
            // Convert.ToInt64 rounds the decimal total to the nearest whole number, with halves
            // going to the even number (1500.5 becomes 1500). The result goes to
            // Helper.ToIndonesianWords, and "Rupiah" is appended.
            paymentTable.AddCell(new Phrase($"{Helper.ToIndonesianWords(Convert.ToInt64(payment.AmountTotal))} Rupiah", boldFont));


            // Tabel kanan
            PdfPTable idTable = new PdfPTable(3);
            // This table holds the medical record code, case id and invoice number, using the same
            // label/colon/value layout.
            idTable.WidthPercentage = 30;
            idTable.SetWidths(new float[] { 5, 0.5f, 5 });
            idTable.DefaultCell.Border = Rectangle.NO_BORDER;
            // Baris tabel
            idTable.AddCell(new Phrase("MR ID", boldFont));
            idTable.AddCell(new Phrase(":", boldFont));
            idTable.AddCell(new Phrase(cases.PatientCode, normalFont));
            idTable.AddCell(new Phrase("Case ID", boldFont));
            idTable.AddCell(new Phrase(":", boldFont));
            idTable.AddCell(new Phrase(cases.caseId.ToString(), normalFont));
            idTable.AddCell(new Phrase("No", boldFont));
            idTable.AddCell(new Phrase(":", boldFont));
            idTable.AddCell(new Phrase(payment.invoiceId.ToString(), normalFont));

            // The two tables sit side by side as cells of one borderless full-width row. The
            // details get three fifths of the width and the identifiers two fifths.
            PdfPTable headerTable = new PdfPTable(2);
            headerTable.WidthPercentage = 100;
            headerTable.SetWidths(new float[] { 3, 2 });
            headerTable.DefaultCell.Border = Rectangle.NO_BORDER;
            headerTable.AddCell(paymentTable);
            headerTable.AddCell(idTable);
            document.Add(headerTable);


            document.Add(new Paragraph("\nUntuk Pembayaran :", boldFont));

            // A single-column borderless table right-aligns the place and date, the blank
            // signature line, and the cashier's name.
            PdfPTable signatureTable = new PdfPTable(1); // 1 kolom
            signatureTable.WidthPercentage = 100;
            signatureTable.DefaultCell.Border = Rectangle.NO_BORDER;
            // The city is fixed text; only the payment date varies.
            signatureTable.AddCell(new PdfPCell(new Phrase($"\nJakarta, {paymentDate}\nDiterima Oleh", normalFont)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });
            signatureTable.AddCell(new PdfPCell(new Phrase("\n\n______________________", normalFont)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });
            // The name printed under the signature line is the UserCreated value of the payment
            // record.
            signatureTable.AddCell(new PdfPCell(new Phrase($"{payment.UserCreated}\nPetugas Kasir", normalFont)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });

            document.Add(signatureTable);

            document.Close();
            byte[] fileBytes = stream.ToArray();
            stream.Close();

            return fileBytes;
        }
        
    }
}
