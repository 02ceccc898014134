/*
 * Renders an A4 PDF titled "LAPORAN OPERASI" for one case into a MemoryStream. It starts with a
 * letterhead taken from settings, then a patient block from GetCaseId, then the operation fields
 * and free-text kesimpulan from GetOperasi. A signature block follows for the doctor whose ID is
 * in dokterTtd. The sign argument picks the signature form: "Y" plants a hidden "#FIND" marker and
 * passes the closed stream to CreateAbsoluteObject, "QR" draws a QR code of the doctor's sign
 * text, and any other value uses the doctor's PNG if that file exists. Only the "Y" path fills the
 * four string slots of the returned tuple, and any failure is logged and returned as a tuple of
 * nulls.
 */
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Security.Policy;
using Font = iTextSharp.text.Font;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        /// <summary>
        /// The string slots are filled by position: on the "Y" path they carry, in order, the sign
        /// text, KeywordSign, EmailSign and PinSign. Other paths return empty strings and failures
        /// return nulls, so callers must null-check memoryStream. The default "N", like null or any
        /// unknown value, falls through to the PNG branch.
        /// </summary>
        public async Task<(MemoryStream memoryStream, String jenisOperasi, String doctorName, String doctorSip, String kesimpulan)> CetakSuratOperasi(String caseId, String? sign = "N")
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                Document document = new Document(PageSize.A4, 36, 36, 36, 36);
                PdfWriter writer = PdfWriter.GetInstance(document, ms);
                // Without this, document.Close() would also close ms, and the stream could then be
                // neither rewound nor returned.
                writer.CloseStream = false;
                document.Open();

                Font headerFont = FontFactory.GetFont("Helvetica-Bold", 11);
                Font sectionTitleFont = FontFactory.GetFont("Helvetica-Bold", 9);
                Font fontNormal = FontFactory.GetFont("Helvetica", 9);
                Font footerFont = FontFactory.GetFont("Helvetica", 7);


                PdfPTable headerTable = new PdfPTable(2);
                headerTable.WidthPercentage = 100;
                headerTable.DefaultCell.Border = 0;
                // Relative widths 1.3 : 3 give the logo column about 30% of the row (1.3 / 4.3).
                headerTable.SetWidths(new float[] { 1.3f, 3f });

                PdfPCell leftCell = new PdfPCell { Border = 0, HorizontalAlignment = Element.ALIGN_LEFT };
                var path = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                // A missing logo file is not an error; the left cell is still added, empty, so the
                // header row keeps its two cells.
                if (File.Exists(path))
                {
                    Image logo = Image.GetInstance(path);
                    logo.ScaleToFit(140, 140);
                    logo.SetAbsolutePosition(50, document.PageSize.Height - 80);
                    leftCell.AddElement(logo);
                }
                headerTable.AddCell(leftCell);

                PdfPCell rightCell = new PdfPCell { Border = 0 };
                rightCell.AddElement(new Paragraph(eklaimSetting.Value.CompanyHeader, headerFont));
                rightCell.AddElement(new Paragraph(projectSetting.Value.Address, fontNormal));
                rightCell.AddElement(new Paragraph("Telp: " + projectSetting.Value.Telp, fontNormal));
                headerTable.AddCell(rightCell);

                document.Add(headerTable);
                document.Add(new Paragraph(new string('.', 209), fontNormal));

                // Both lookups run before any check. Only a null operation record aborts here, and
                // that exception is caught below and turned into a null tuple.
                dynamic caseData = await GetCaseId(caseId);
                dynamic operasiData = await GetOperasi(caseId);

                if (operasiData == null)
                {
                    throw new Exception("Data Operasi Not Found");
                }

                PdfPTable pasienTable = new PdfPTable(1);
                pasienTable.WidthPercentage = 100;
                pasienTable.SetWidths(new float[] { 2.5f });


                PdfPCell pasienCells = new PdfPCell { Border = 0 };


                PdfPTable patientTable = new PdfPTable(2);
                patientTable.WidthPercentage = 100;
                patientTable.DefaultCell.Border = 0;
                patientTable.SetWidths(new float[] { 3f, 7 });
                
                // Any jk other than exactly "L", null included, prints "Perempuan".
                var gender = caseData.jk?.ToString() == "L" ? "Laki-laki" : "Perempuan";
                AddRow("Nama", caseData.Description?.ToString(), ref patientTable);
                AddRow("No.MR", caseData.PatientCode?.ToString(), ref patientTable);
                AddRow("Tgl Operasi", operasiData?.tanggalOperasi?.ToString(), ref patientTable);
                // Null parts print as empty text, e.g. an UMUR of 45 with no tgl gives " / 45 th".
                AddRow("Tgl Lahir", String.Format("{0} / {1} th", caseData.tgl?.ToString(), caseData.UMUR?.ToString()), ref patientTable);
                AddRow("Jenis Kelamin", gender, ref patientTable);
                AddRow("Alamat", caseData.alamat?.ToString(), ref patientTable);
                AddRow("No.Telp", caseData.noTelp?.ToString(), ref patientTable);

                pasienCells.AddElement(patientTable);
                pasienTable.AddCell(pasienCells);

                document.Add(pasienTable);
                document.Add(new Paragraph(new string('.', 209), fontNormal));


                Paragraph Title = new Paragraph("LAPORAN OPERASI", sectionTitleFont);
                Title.Alignment = Element.ALIGN_CENTER;
                Title.SpacingAfter = 10f;
                document.Add(Title);

                PdfPTable dataTable = new PdfPTable(2);
                dataTable.WidthPercentage = 100;
                dataTable.DefaultCell.Border = 0;
                dataTable.SetWidths(new float[] { 3, 7 });

                // The doctor is looked up once and feeds the signature file path, the QR/sign text
                // and the printed name. A null result leaves those parts blank rather than
                // failing.
                var doctor = await GetDoctorByDoctorId(operasiData?.dokterTtd?.ToString());

                AddRow("Tanggal", operasiData?.tanggal?.ToString(), ref dataTable);
                AddRow("Estimasi Operasi", operasiData?.estimasi?.ToString(), ref dataTable);
                AddRow("Diagnosa", operasiData?.diagnosa?.ToString(), ref dataTable);
                AddRow("Tanggal Selesai", operasiData?.tanggalSelesai?.ToString(), ref dataTable);
                AddRow("Jenis Operasi", operasiData?.jenisOperasi?.ToString(), ref dataTable);
                AddRow("Team Pelaksana", operasiData?.teamPelaksana?.ToString(), ref dataTable);

                // This row carries only the label; the kesimpulan text is written after the table
                // as separate paragraphs.
                AddRow("Kesimpulan", "", ref dataTable);

                document.Add(dataTable);
                document.Add(new Paragraph("\n\n"));



                // The cast turns the dynamically bound result back into a string so Split is
                // statically typed. Each newline-separated piece becomes its own trimmed 9pt
                // paragraph with 4pt spacing after it.
                foreach (var paragraph in ((string)Helper.CleanHtml(operasiData?.kesimpulan?.ToString())).Split('\n'))
                {
                    document.Add(new Paragraph(paragraph.Trim(), fontNormal) { SpacingAfter = 4 });
                }

                document.Add(Chunk.NEWLINE);

                var signeTable = new PdfPTable(2);
                signeTable.WidthPercentage = 100;
                signeTable.SetWidths(new float[] { 1, 1 });

                var leftSigne = new PdfPCell { Border = 0 };
                // Empty paragraphs keep the left half blank, so the city, date and signature sit
                // in the right of two equal columns.
                leftSigne.AddElement(new Paragraph("", fontNormal));
                leftSigne.AddElement(new Paragraph("", sectionTitleFont));
                signeTable.AddCell(leftSigne);

                var rightSigne = new PdfPCell { Border = 0 };
                // A present tanggal is parsed with the current culture and reprinted as two-digit
                // month, unpadded day and four-digit year. A missing one leaves only the city and
                // comma.
                var date = operasiData?.tanggal?.ToString() == null ? "" : DateTime.Parse(operasiData?.tanggal?.ToString()).ToString("MM/d/yyyy");
                rightSigne.AddElement(new Paragraph($"{eklaimSetting.Value.SignCity}, {date}", fontNormal));
                rightSigne.AddElement(new Paragraph("\n"));
                var path_ttd = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathDoctorSign, $"{doctor?.DoctorID?.ToString()}.png");
                // The text has three lines: QrValueDigitalSign, the doctor's first name and the
                // SIP number. It is the QR payload and, on the "Y" path, the second returned
                // value.
                var digitalSignData = $"{eklaimSetting.Value.QrValueDigitalSign}\n{doctor?.FirstName?.ToString()}\nNo. SIP : {doctor?.NoSIP?.ToString()}";
                var signImageFound = false;

                if (sign == "Y")
                {
                    // White text cannot be seen on the page but is still part of it; this "#FIND"
                    // string is the marker handed to CreateAbsoluteObject after closing.
                    var fonts = new Font(footerFont.BaseFont, footerFont.Size, footerFont.Style, BaseColor.WHITE);
                    Paragraph para = new Paragraph("#FIND", fonts) { Alignment = Element.ALIGN_CENTER, SpacingBefore = 20, SpacingAfter = 20 };
                    rightSigne.AddElement(para);
                }
                else if (sign == "QR")
                {
                    var qr_code = CreateQrCode(digitalSignData,writer);
                    Image img = Image.GetInstance(qr_code);
                    img.ScaleToFit(70, 70);
                    rightSigne.AddElement(img);
                }
                else
                {
                    // Only this branch sets signImageFound, so the SIP line appears only under a
                    // PNG signature. A missing file is silent, and the cell then shows just the
                    // name.
                    if (File.Exists(path_ttd))
                    {
                        signImageFound = true;
                        Image img = Image.GetInstance(path_ttd);
                        img.ScaleToFit(70, 70);
                        rightSigne.AddElement(img);
                    }
                }

                if (signImageFound)
                {
                    rightSigne.AddElement(new Paragraph(doctor?.FirstName, sectionTitleFont));
                    rightSigne.AddElement(new Paragraph($"No.SIP : {doctor?.NoSIP}", fontNormal));
                }
                else
                {
                    rightSigne.AddElement(new Paragraph(doctor?.FirstName, sectionTitleFont));

                }

                signeTable.AddCell(rightSigne);
                document.Add(signeTable);

                // Closing writes out the PDF into ms; nothing can be added to document after this.
                document.Close();

                ms.Position = 0;


                // Every mode except "Y" returns here with the rewound stream and four empty
                // strings.
                if (sign != "Y")
                {
                    return (ms, String.Empty, String.Empty, String.Empty, String.Empty);
                }

                var keywordSign = (string)doctor?.KeywordSign;
                var emailSign = (string)doctor?.EmailSign;
                var pinSign = (string)doctor?.PinSign;

                // The stream returned by CreateAbsoluteObject, not ms, is what the caller
                // receives.
                var newMemoryStream = EklaimService.CreateAbsoluteObject(ms, writer, "#FIND", keywordSign);

                return (newMemoryStream, digitalSignData, keywordSign, emailSign, pinSign);
            }
            catch (Exception e)
            {
                // The case ID goes into the message. Any failure ends here, including a missing
                // operation record or an unparsable tanggal.
                logger.LogError(e, $"Cetak Operasi Error {caseId}", e.Message);
                return (null, null, null, null, null);
            }
        }
    }
}
