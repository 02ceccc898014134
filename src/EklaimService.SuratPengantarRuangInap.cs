/*
 * Renders an A4 PDF titled "SPRI" for an integer case ID into a MemoryStream. The page holds the
 * shared letterhead, a two-column block with the title beside patient data from GetCaseId, and the
 * fields from GetSuratPengantarRuangInap. Below that comes a footer with an admission-officer
 * signature on the left and a doctor signature on the right, then a validity note and the print
 * time. Two doctors come from the record: dirawatOleh only supplies a printed name, while
 * dokter_yang_mengirim supplies the right-hand signature. sign selects QR codes, a hidden "#FIND"
 * marker for CreateAbsoluteObject ("Y"), or PNG files; only "Y" returns the sign text, keyword,
 * email and PIN, and any failure yields a tuple of nulls.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Net.Http;
using System.Xml.Serialization;
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        /// <summary>
        /// Unlike CetakSuratOperasi, caseId is an int here. "N" and any unrecognised value take the
        /// PNG branches, and the four strings come back empty unless sign is "Y".
        /// </summary>
        public async Task<(MemoryStream memoryStream, string authorization, string doctorName, string email, string signingKeyword)> GetSuratPengantarRuangInapPdf(int caseId, string sign = "N")
        {
            try
            {
                // Create a memory stream to store the PDF
                MemoryStream memoryStream = new MemoryStream();
                // Create a new document
                Document document = new Document(PageSize.A4, 36, 36, 36, 36);

                // Create a PDF writer
                PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
                // Keeps memoryStream open after document.Close(), so it can be rewound and
                // returned or handed on to CreateAbsoluteObject.
                writer.CloseStream = false;

                // Open the document
                document.Open();

                // Define fonts
                var fontTitle = FontFactory.GetFont("Helvetica-Bold", 11);
                var fontBold = FontFactory.GetFont("Helvetica-Bold", 9);
                var fontNormal = FontFactory.GetFont("Helvetica", 9);
                var fontSmall = FontFactory.GetFont("Helvetica", 7);

                // Create the table for the header
                PdfPTable headerTable = new PdfPTable(2); // 2 columns: Logo and Title
                headerTable.WidthPercentage = 100;
                headerTable.DefaultCell.Border = 0;
                headerTable.SetWidths(new float[] { 1.3f, 3f });

                PdfPCell leftCell = new PdfPCell() { Border = 0, HorizontalAlignment = Element.ALIGN_LEFT };
                // Add logo
                string logoPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                // A missing logo leaves the left cell empty but still added, keeping two cells in
                // the header row.
                if (File.Exists(logoPath))
                {
                    Image logo = Image.GetInstance(logoPath);
                    logo.ScaleToFit(140, 140);
                    logo.SetAbsolutePosition(50, document.PageSize.Height - 80);
                    leftCell.AddElement(logo);
                }
                headerTable.AddCell(leftCell);

                // Title cell
                PdfPCell rightCell = new PdfPCell() { Border = 0 };

                rightCell.AddElement(new Paragraph(eklaimSetting.Value.CompanyHeader, fontTitle));
                rightCell.AddElement(new Paragraph(projectSetting.Value.Address, fontNormal));
                rightCell.AddElement(new Paragraph($"Telp: {projectSetting.Value.Telp}", fontNormal));
                headerTable.AddCell(rightCell);

                // Add header table to document
                document.Add(headerTable);

                // Add line
                document.Add(new Paragraph(new string('.', 209), fontNormal));

                // The case row is used without a null check, so a missing case fails at its first
                // field read and lands in the catch. Only a missing SPRI record gets its own
                // exception message.
                var data = await GetCaseId(caseId);
                var dataSPRI = await GetSuratPengantarRuangInap(caseId);



                if (dataSPRI == null)
                {
                    throw new Exception("Data SPRI Not Found");
                }

                var LokasiTable = new PdfPTable(2);
                LokasiTable.WidthPercentage = 100;
                // Equal widths: the left half holds the centred title and the right half holds the
                // patient table.
                LokasiTable.SetWidths(new float[] { 2.5f, 2.5f });

                PdfPCell LokasiProfile = new PdfPCell() { Border = 0 };
                Paragraph lokasi = new Paragraph("", fontTitle)
                {
                    Alignment = Element.ALIGN_CENTER
                };
                Paragraph title = new Paragraph("SPRI", fontTitle)
                {
                    Alignment = Element.ALIGN_CENTER
                };
                LokasiProfile.AddElement(lokasi);
                LokasiProfile.AddElement(title);
                LokasiProfile.HorizontalAlignment = Element.ALIGN_CENTER;
                LokasiProfile.VerticalAlignment = Element.ALIGN_MIDDLE;
                LokasiTable.AddCell(LokasiProfile);



                PdfPCell patientProfile = new PdfPCell() { Border = 0 };
                // Create the table for patient information
                PdfPTable patientTable = new PdfPTable(3); // 3 columns
                patientTable.WidthPercentage = 100;
                patientTable.DefaultCell.Border = 0;
                // Relative widths 2 : 0.3 : 4 give the first column about 32% (2 / 6.3) of this
                // half-page table.
                patientTable.SetWidths(new float[] { 2, 0.3f, 4 });

                // Patient information data
                string jk = data.jk?.ToString() == "L" ? "Laki-laki" : "Perempuan";

                // Add patient data to the table
                addTableCell("Nama", data.Description?.ToString(), ref patientTable);
                addTableCell("No.MR", data.PatientCode?.ToString(), ref patientTable);
                // intakeDate is read without ?., so a null value throws into the catch. Otherwise
                // it is parsed with the current culture, reprinted as dd/MM/yyyy, and intakeTime
                // is appended after a space unchanged.
                addTableCell("Tgl Kunjungan", DateTime.Parse(data.intakeDate.ToString()).ToString("dd/MM/yyyy") + " " + data.intakeTime, ref patientTable);
                addTableCell("Tgl Lahir", $"{data.tgl?.ToString()} / {data.UMUR?.ToString()} th", ref patientTable);
                addTableCell("Jenis Kelamin", jk, ref patientTable);
                addTableCell("Alamat", data.alamat?.ToString(), ref patientTable);
                addTableCell("No.Telp", data.noTelp?.ToString(), ref patientTable);
                patientProfile.AddElement(patientTable);
                LokasiTable.AddCell(patientProfile);
                // Add patient table to document
                document.Add(LokasiTable);

                // Add line
                document.Add(new Paragraph(new string('.', 209), fontNormal));

                // Add some space after patient info
                document.Add(new Paragraph("\n"));
                //Data SPRI

                // Create the table for the SPRI data
                PdfPTable dataTable = new PdfPTable(2); // 2 columns: Label and Value
                dataTable.WidthPercentage = 100;
                dataTable.DefaultCell.Border = 0;
                dataTable.SetWidths(new float[] { 3, 7 });

                // The sending doctor drives the signature image, QR text and returned sign data.
                // The treating doctor, looked up next, is used only for the "Dirawat Oleh Dokter"
                // name.
                var doctor = await GetDoctorByDoctorId(dataSPRI.dokter_yang_mengirim?.ToString());
                var dirawatOleh = await GetDoctorByDoctorId(dataSPRI.dirawatOleh?.ToString());
                // Add data to the table
                addTableCell("Indikasi", dataSPRI.indikasi?.ToString(), ref dataTable);
                addTableCell("Dirawat Oleh Dokter", dirawatOleh?.FirstName?.ToString(), ref dataTable);
                addTableCell("Diagnosis", dataSPRI.diagnosa?.ToString(), ref dataTable);
                addTableCell("Petugas Ruangan", dataSPRI.pesan_kepada?.ToString(), ref dataTable);
                addTableCell("Rencana Rawat Inap Tanggal", dataSPRI.tanggalrencanainap?.ToString(), ref dataTable);
                addTableCell("Perlu Rawat Inap di", dataSPRI.rawatdi?.ToString(), ref dataTable);
                addTableCell("Ruangan", dataSPRI.roomreservation?.ToString(), ref dataTable);
                addTableCell("O2", dataSPRI.o2?.ToString(), ref dataTable);
                addTableCell("Kebutuhan Pelayanan", dataSPRI.kebutuhanpelayanan?.ToString(), ref dataTable);
                addTableCell("Kelas yang diminta", dataSPRI.kelasdiminta?.ToString(), ref dataTable);

                // Add data table to document
                document.Add(dataTable);

                // Add some space after the data
                document.Add(new Paragraph("\n\n"));

                // Create footer table with two cells side by side
                PdfPTable footerTable = new PdfPTable(2);
                footerTable.WidthPercentage = 100;
                footerTable.SetWidths(new float[] { 1, 1 });
                PdfPCell cellLeft = new PdfPCell()
                {
                    Border = Rectangle.NO_BORDER,
                };
                // Admission officer
                cellLeft.AddElement(new Paragraph("Petugas Admission", fontNormal));
                // A null diterima_oleh is looked up as an empty name. When no user comes back,
                // userName is empty and the image path ends in just ".png".
                var petugas = await GetUserV2ByName(dataSPRI.diterima_oleh?.ToString() ?? "");
                string userName = petugas?.UserName.ToString() ?? "";
                // This check runs after part of the document is built. The exception is caught
                // below, so a missing setting returns a null tuple rather than a partial PDF.
                if (string.IsNullOrEmpty(eklaimSetting.Value.PathPetugasSign))
                {
                    throw new Exception("Path Petugas Sign Not Set");
                }
                // File path to the petugas signature image
                string adminImagePath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathPetugasSign, $"{userName}.png");
                logger.LogInformation("Eklaim.PATH PETUGAS :"+adminImagePath);
                // The officer's QR encodes only the diterima_oleh text, not the three-line doctor
                // payload. In every other mode, "Y" included, the officer's PNG is used when it
                // exists, because the hidden marker goes only into the doctor cell.
                if (sign == "QR")
                {
                    var image = Image.GetInstance(CreateQrCode(dataSPRI.diterima_oleh?.ToString(), writer));
                    image.ScaleToFit(70, 70);
                    cellLeft.AddElement(image);
                }
                else if (File.Exists(adminImagePath))
                {
                    Image adminImage = Image.GetInstance(adminImagePath);
                    adminImage.ScaleToFit(70, 70);
                    cellLeft.AddElement(adminImage);
                }

                // The officer's name is printed under whichever image was added, or alone if there
                // was none.
                cellLeft.AddElement(new Paragraph(dataSPRI.diterima_oleh?.ToString(), fontBold));

                footerTable.AddCell(cellLeft);
                PdfPCell cellRight = new PdfPCell()
                {
                    Border = Rectangle.NO_BORDER,
                };
                // When tglPembuatan is present, it is parsed and printed after SignCity as
                // two-digit month, unpadded day and four-digit year. When it is absent, only
                // "SignCity, " remains.
                cellRight.AddElement(new Paragraph($"{eklaimSetting.Value.SignCity}, {(dataSPRI.tglPembuatan?.ToString() != null ? DateTime.Parse(dataSPRI.tglPembuatan?.ToString()).ToString("MM/d/yyyy") : "")}", fontNormal));
                cellRight.AddElement(new Paragraph("Dokter IGD/VK/Poli", fontNormal));
                cellRight.AddElement(new Paragraph("\n"));


                //File path to the dokter signature image
                string dokterImagePath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathDoctorSign, string.Format("{0}.png", (string)doctor?.DoctorID?.ToString()));
                // The payload has three lines: QrValueDigitalSign, the doctor's first name and the
                // SIP number. It is both the QR content and the second value returned on the "Y"
                // path.
                string digitalSignData = string.Format("{0}\n{1}\nNo. SIP : {2}", eklaimSetting.Value.QrValueDigitalSign, doctor?.FirstName?.ToString(), doctor?.NoSIP?.ToString());
                bool doctorImageFound = false;

                // Only the file branch sets doctorImageFound, so the SIP line is printed only
                // beneath a PNG signature; "Y" and "QR" show the name alone.
                if (sign == "Y")
                {
                    // A white copy of the small font makes "#FIND" invisible on the page while
                    // keeping it as text, for CreateAbsoluteObject to locate later.
                    Font hiddenFont = new Font(fontSmall.BaseFont, fontSmall.Size, fontSmall.Style, BaseColor.WHITE);
                    Paragraph paragraph = new Paragraph("#FIND", hiddenFont)
                    {
                        Alignment = Element.ALIGN_CENTER,
                        SpacingBefore = 20f, // Adjust this value to set the space above the paragraph
                        SpacingAfter = 20f  // Adjust this value to set the space below the paragraph
                    };
                    cellRight.AddElement(paragraph);
                }
                else if (sign == "QR")
                {
                    var doctorImage = Image.GetInstance(CreateQrCode(digitalSignData, writer));
                    doctorImage.ScaleToFit(70, 70);
                    cellRight.AddElement(doctorImage);
                }
                else if (File.Exists(dokterImagePath))
                {
                    doctorImageFound = true;
                    Image doctorImage = Image.GetInstance(dokterImagePath);
                    doctorImage.ScaleToFit(70, 70);
                    cellRight.AddElement(doctorImage);
                }
                if (doctorImageFound)
                {
                    cellRight.AddElement(new Paragraph(doctor?.FirstName, fontBold));
                    cellRight.AddElement(new Paragraph(string.Format("No.SIP : {0}", (string)doctor?.NoSIP), fontNormal));
                }
                else
                {
                    cellRight.AddElement(new Paragraph(doctor?.FirstName, fontBold));
                }

                footerTable.AddCell(cellRight);

                document.Add(footerTable);

                // Add some space and footer text
                document.Add(new Paragraph("\n"));
                // Both lines are printed on every copy. The print time is read from the server
                // clock when the PDF is built, as day, abbreviated month, year and 24-hour time.
                document.Add(new Paragraph("Surat ini berlaku 7 (tujuh) hari sejak diterbitkan.", fontSmall));
                document.Add(new Paragraph($"Print : {DateTime.Now:dd-MMM-yyyy HH:mm}", fontSmall));

                // Close the document
                document.Close();

                // Reset memory stream position to the beginning
                memoryStream.Position = 0;
                // All modes except "Y" return here with the rewound stream and four empty strings.
                if (sign != "Y")
                {
                    return (memoryStream, "","","","");
                }
                string keyword = doctor?.KeywordSign;
                string docemail = doctor?.EmailSign;
                string pin = doctor?.PinSign;

                // The rewound stream, writer, marker text and KeywordSign are passed along with an
                // extra null argument. The stream CreateAbsoluteObject returns replaces
                // memoryStream in the result.
                return (CreateAbsoluteObject(memoryStream, writer, "#FIND", keyword, null), digitalSignData, keyword, docemail, pin);
            }
            catch(Exception ex)
            {
                // The case ID is logged with the exception. A missing record, a missing
                // PathPetugasSign or a parse failure all end as a null tuple.
                logger.LogError(ex, "Cetak SPRI Error " + caseId, new object[] { ex.Message });
                return (null,null,null,null,null);
            }
        }
    }
}
