/*
 * Builds a PDF visit-history report for a patient. It loads the patient's visit rows, optionally
 * narrows them to one case id, and writes one page per remaining row with the logo, patient
 * details, diagnosis and discharge reason. Each page reads its case again through GetCaseId, and
 * AddTableRow and AddInfoRow lay out the cells. The PDF is written into a memory stream that is
 * returned rewound after the document closes. Any failure is logged and returns null instead.
 */
using CoreRepositories.Interfacases;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Dapper;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        public async Task<MemoryStream> HistoriKunjunganReport(string caseId, string patientCode)
        {
            MemoryStream ms = new MemoryStream();
            // A4 page with 50-point margins on every side.
            Document doc = new Document(PageSize.A4, 50, 50, 50, 50);
            try
            {
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);
                // Keeps ms open when doc.Close() closes the writer, so the stream can be rewound
                // and returned.
                writer.CloseStream = false;

                doc.Open();

                var data = await GetHistoryKunjungan(patientCode);
                // An empty history is raised as an exception, so it follows the same logged,
                // null-returning path as other errors.
                if (data == null || !data.Any())
                    throw new Exception($"No transaction data found");

                List<dynamic> transactions = data.ToList();

                // ✅ Filter berdasarkan CaseId
                if (!string.IsNullOrEmpty(caseId))
                {
                    // A non-numeric caseId throws here and also ends in null. A numeric id with no
                    // matching row leaves the list empty, so the loop writes nothing.
                    long caseIdNum = Convert.ToInt64(caseId);
                    transactions = transactions.Where(t => t.caseId == caseIdNum).ToList();
                }

                // ✅ Loop per CaseId
                foreach (var current in transactions)
                {

                    // Every row after the first starts a new page. IndexOf finds a row's first
                    // occurrence in the list, so with three rows, page breaks come before the
                    // second and third.
                    if (transactions.IndexOf(current) > 0) doc.NewPage();

                    // The header details come from a separate case query for each row, not from
                    // the history row itself.
                    dynamic caseData = await GetCaseId(current.caseId.ToString());

                    var fontTitle  = FontFactory.GetFont("Helvetica-Bold", 11, new BaseColor(4, 59, 171));
                    var fontNormal = FontFactory.GetFont("Helvetica", 9, BaseColor.BLACK);
                    var fontBold   = FontFactory.GetFont("Helvetica-Bold", 9, BaseColor.BLACK);
                    var fontSmall  = FontFactory.GetFont("Helvetica-Bold", 10, BaseColor.BLACK);

                    // ✅ Header Image
                    string logoPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                    // The logo is optional. When the configured file is missing, the page starts
                    // with the title.
                    if (System.IO.File.Exists(logoPath))
                    {
                        iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(logoPath);
                        logo.ScaleToFit(100f, 100f);
                        logo.Alignment = Element.ALIGN_LEFT;
                        // The logo is placed 100 points below the page top at the left margin. An
                        // image placed at an absolute position does not move the text after it.
                        logo.SetAbsolutePosition(50, doc.PageSize.Height - 100);
                        doc.Add(logo);
                    }

                    // ✅ Title
                    Paragraph title = new Paragraph("KUNJUNGAN", fontTitle);
                    title.Alignment = Element.ALIGN_RIGHT;
                    doc.Add(title);
                    doc.Add(Chunk.NEWLINE);

                    // ✅ Info Table (2 kolom)
                    PdfPTable infoTable   = new PdfPTable(6);
                    infoTable.WidthPercentage = 100;
                    // Six relative widths make two label, separator, value groups. Within each
                    // half, the label-to-value ratio is 2:3.
                    infoTable.SetWidths(new float[] { 2f, 0.3f, 3f, 2f, 0.3f, 3f });
                    // A null closedDate prints as an empty discharge date. Other dates print as
                    // day-month-year.
                    var tgl_keluar        = caseData.closedDate != null ? DateTime.Parse(caseData.closedDate.ToString()).ToString("dd-MM-yyyy") : "";

                    AddTableRow(infoTable, "No RM/No Kunjungan", $"{caseData.PatientCode} / {caseData.caseId}", "Tgl Masuk", $"{DateTime.Parse(caseData.intakeDate.ToString()).ToString("dd-MM-yyyy")}", fontNormal);
                    AddTableRow(infoTable, "Nama Pasien", $"{caseData.Description}", "Tgl Keluar", $"{tgl_keluar}", fontNormal);

                    // Any jk value other than L, including null, prints as Perempuan.
                    string gender = caseData.jk == "L" ? "Laki-laki" : "Perempuan";
                    string drName = caseData.NameDoctor != null ? caseData.NameDoctor.ToString() : "";
                    AddTableRow(infoTable, "Umur/J.Kelamin", $"{caseData.UMUR.ToString()} th / {gender}", "Dokter", drName ?? "", fontNormal);
                    AddTableRow(infoTable, "Tgl Lahir", $"{caseData.tgl}", "Alamat", $"{caseData.alamat}", fontNormal);
                    doc.Add(infoTable);
                    doc.Add(Chunk.NEWLINE);

                    // ✅ Section Header
                    Paragraph header = new Paragraph("HISTORI KUNJUNGAN PASIEN", fontBold);
                    header.Alignment = Element.ALIGN_CENTER;
                    doc.Add(header);
                    doc.Add(new Chunk(new LineSeparator(0.5f, 100, BaseColor.BLACK, Element.ALIGN_CENTER, -1)));

                    // ✅ Rekap
                    PdfPTable transTable = new PdfPTable(2);
                    transTable.WidthPercentage = 100;
                    transTable.SpacingAfter    = 10f;
                    transTable.SetWidths(new float[] { 1f, 3f });
                    transTable.DefaultCell.Border = 0;
                    
                    AddInfoRow(transTable, "Diagnosa", caseData.diagnosa, fontNormal);
                    AddInfoRow(transTable, "Alasan Pulang", current.ReasonBPJS, fontNormal);
                    doc.Add(transTable);
                    doc.Add(Chunk.NEWLINE);
                }

                // Closing writes the PDF into ms. The stream position is reset after the try
                // block, so the caller reads from the start.
                doc.Close();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"[Eklaim.HistoriKunjunganReport] Error caseId : {caseId} {ex.Message}");
                return null;
            }
            ms.Position = 0;
            return ms;
        }
    }
}
