/*
 * Renders a statement-of-account PDF for a case. It contains a header with an optional logo, the
 * company name and title, a patient info table, a billing table grouped by category with
 * per-category subtotals, and a footer summary of charges against payments. Transaction rows come
 * from GetTransactionDetail and can be narrowed to one TransactionID; patient data comes from
 * GetCaseId and payments from GetPaymentOkAsync. AddInfoRow, AddBillingHeader,
 * AddBillingSectionHeader, AddBillingItem and AddFooterSummary fill the tables and the footer.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CoreEntities;
using CoreRepositories.Interfacases;
using Dapper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        /// <summary>
        /// Returns the finished PDF rewound to position 0, or null when the layout step throws. An
        /// empty or null transaction list throws to the caller instead, because that check runs
        /// before the try.
        /// </summary>
        public async Task<MemoryStream> GenerateStatementReport(string caseId, string sign, string transactionIdParam = "")
        {
            var memoryStream = new MemoryStream();
            Document document = new Document(PageSize.A4, 50, 50, 50, 50);
            var writer = PdfWriter.GetInstance(document, memoryStream);
            // Keeps memoryStream open after document.Close so it can be rewound and returned.
            writer.CloseStream = false;
            document.Open();



            var transactionDetailList = await GetTransactionDetail(caseId);
            if (transactionDetailList == null || !transactionDetailList.Any())
            {
                throw new Exception("No transaction data found");
            }


            var transactionList = transactionDetailList.ToList();
            if (!string.IsNullOrEmpty(transactionIdParam))
            {
                // transactionIdParam must be a decimal string, or decimal.Parse throws out of the
                // method. An id that matches no row leaves an empty list, which still yields a
                // statement with no billing rows and zero totals.
                decimal trxId = decimal.Parse(transactionIdParam);
                transactionList = transactionList.Where(t => t.TransactionID == trxId).ToList();
            }




            try
            {
                // Keeps one representative row per distinct Category, sorted by Category; only its
                // Category value is used, and it sets the order of the sections.
                var categories = transactionList.GroupBy(x => x.Category).Select(g => g.First()).OrderBy(x => x.Category).ToList();


                // Standard Fonts
                iTextSharp.text.Font titleFont = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 13, BaseColor.BLACK);
                iTextSharp.text.Font normalFont = FontFactory.GetFont(FontFactory.HELVETICA, 9, BaseColor.BLACK);
                iTextSharp.text.Font boldFont = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 9, BaseColor.BLACK);
                iTextSharp.text.Font footerFont = FontFactory.GetFont(FontFactory.HELVETICA, 7, BaseColor.BLACK);

                // Header with Logo
                string logoPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                if (File.Exists(logoPath))
                {
                    Image logo = Image.GetInstance(logoPath);
                    logo.ScaleToFit(140, 140);
                    logo.Alignment = Element.ALIGN_LEFT;
                    // The logo is placed absolutely, 50 points from the left and 90 points below
                    // the top edge, outside the text flow.
                    logo.SetAbsolutePosition(50, document.PageSize.Height - 90);
                    document.Add(logo);
                }

                // Company Name and Title
                var companyHeader = new Paragraph(eklaimSetting.Value.CompanyHeader.ToUpper(), titleFont);
                companyHeader.Alignment = Element.ALIGN_CENTER;
                document.Add(companyHeader);

                var title = new Paragraph("STATEMENT OF ACCOUNT", titleFont);
                title.Alignment = Element.ALIGN_CENTER;
                title.SpacingAfter = 15;

                document.Add(title);


                LineSeparator line = new LineSeparator(2f, 100f, BaseColor.BLACK, Element.ALIGN_CENTER, -1);
                document.Add(new Chunk(line));

                // Patient Info Table
                PdfPTable infoTable = new PdfPTable(2);

                infoTable.WidthPercentage = 100;
                infoTable.SpacingAfter = 10;
                infoTable.SetWidths(new float[] { 1, 3 });
                infoTable.DefaultCell.Border = Rectangle.NO_BORDER;

                var patient = await GetCaseId(caseId);
                var firstItem = transactionList.FirstOrDefault();

                AddInfoRow(infoTable, "Case ID", caseId, normalFont);


                AddInfoRow(infoTable, "MR ID", patient.PatientCode, normalFont);
                AddInfoRow(infoTable, "Patient Name", patient.Description, normalFont);
                // Dates are converted to text and parsed back before being formatted as
                // dd-MM-yyyy. A value that does not parse under the current culture throws, and
                // the method returns null. The separate time field is appended as it is.
                AddInfoRow(infoTable, "Intake Date", DateTime.Parse(patient.intakeDate.ToString()).ToString("dd-MM-yyyy") + " " + patient.intakeTime, normalFont);
                AddInfoRow(infoTable, "Closed Date", DateTime.Parse(patient.closedDate.ToString()).ToString("dd-MM-yyyy") + " " + patient.closedTime, normalFont);

                // Shows BPJS KESEHATAN when the BPJS payer setting is on; otherwise shows the
                // company name from the first transaction row.
                AddInfoRow(infoTable, "Company Name", !eklaimSetting.Value.IsPenjaminBpjs ? firstItem?.CompanyName?.ToString() : "BPJS KESEHATAN", normalFont);


                document.Add(infoTable);



                // Billing Table
                PdfPTable billingTable = new PdfPTable(4);
                billingTable.WidthPercentage = 100;
                billingTable.SetWidths(new float[] { 1.7f, 3.8f, 0.8f, 1.5f });
                // The negative spacing pulls the footer summary 30 points up toward the table.
                billingTable.SpacingAfter = -30;
                billingTable.DefaultCell.Border = Rectangle.NO_BORDER;
                

                AddBillingHeader(billingTable, "Description", "", "Qty", "Charge", boldFont);

                decimal totalCharge = 0;

                foreach (var category in categories)
                {
                    AddBillingSectionHeader(billingTable, category.Category, boldFont);
                    decimal totalPerCategory = 0;
                    foreach (var item in transactionList.Where(x => category.Category == x.Category))
                    {

                        decimal qty = (decimal)item.Qty;
                        // The displayed charge is rounded to at most two decimals by formatting
                        // with 0.## and parsing back, while the totals add the unrounded charge.
                        // Example: two items of 1.004 each show as 1 and 1, but the subtotal is
                        // 2.008, shown as 2.01.
                        decimal charge = Convert.ToDecimal(Convert.ToDecimal(item.Charge).ToString("0.##"));

                        var description = $"{item.Description?.ToString()} {item.doctorname?.ToString()}";
                        string itemDate = DateTime.Parse(item.Transaction_Date.ToString()).ToString("dd-MM-yyyy");

                        AddBillingItem(billingTable, itemDate, description, qty.ToString(), charge, normalFont);
                        totalPerCategory += Convert.ToDecimal(item.Charge);
                        totalCharge += Convert.ToDecimal(item.Charge);
                    }
                    // Bold subtotal row with blank date, description and quantity, written after
                    // each category's items.
                    AddBillingItem(billingTable, "", "", "", decimal.Parse(totalPerCategory.ToString("0.##")), boldFont);
                }
                document.Add(billingTable);





                var totalPayment = await GetPaymentOkAsync(caseId, true);
                // The payment result is turned into text and then into a decimal. Text that is not
                // a decimal makes decimal.Parse throw, which the catch turns into a null return.
                decimal ReceiveTotal = decimal.Parse(totalPayment.ToString() ?? "0");


                // The footer compares totalCharge, the unrounded sum of all listed charges,
                // against ReceiveTotal.
                AddFooterSummary(document, totalCharge, ReceiveTotal);

                document.Close();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"[Eklaim.StatementReport] Error caseId : {caseId} {ex.Message}");
                // On failure the partly written stream is dropped and null is returned, so callers
                // must check for null.
                return null;
            }

            memoryStream.Position = 0;
            return memoryStream;
        }

    }
}
