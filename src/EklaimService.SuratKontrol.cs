/*
 * Renders a control-visit letter (SURAT KONTROL) as an A4 PDF from the case record, the control
 * schedule and the doctor's signature data. The page has a logo and centered header, a details
 * table beside a QR code of the letter number, and a rescheduling notice. A footer pairs a QR code
 * of the patient's card number with a doctor block whose signature depends on sign. With sign "Y"
 * the page gets a hidden #FIND placeholder, which CreateAbsoluteObject then stamps with the
 * doctor's KeywordSign. "QR" draws a QR code, and any other value uses the doctor's signature
 * image when that file exists.
 */
using CoreRepositories.Interfacases;
using Dapper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        /// <summary>
        /// For sign "Y", returns the stamped PDF with the signature text and the doctor's
        /// KeywordSign, EmailSign and PinSign. For any other sign value the four strings are empty,
        /// and any exception yields five nulls.
        /// </summary>
        public async Task<(MemoryStream, string, string, string, string)> GenerateSuratKontrolV2(string caseId, string sign)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                Document doc = new Document(PageSize.A4, 36f, 36f, 36f, 36f);
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);
                // Leaves ms open after doc.Close so it can be rewound and, for sign "Y", read
                // again by CreateAbsoluteObject.
                writer.CloseStream = false;

                doc.Open();

                // Custom fonts
                var boldFont = FontFactory.GetFont("Helvetica-Bold", 10);
                var regularFont = FontFactory.GetFont("Helvetica", 10);
                var headerFont = FontFactory.GetFont("Helvetica-Bold", 12);
                var smallFont = FontFactory.GetFont("Helvetica", 8);

                var cases = await GetCaseId(caseId);
                // A missing schedule throws here and ends in the catch, which returns the all-null
                // tuple.
                var surkon = await GetSuratKontrol(caseId) ?? throw new Exception("Data ControlSchedule Tidak Ditemukan");

                string noSuratKontrol = surkon.NoSuratKontrol.ToString();
                string drId = surkon.DoctorID.ToString();

                // ttdDokter may be null. Its fields are read with ?., so a missing record leaves
                // the SIP number blank, the signature file name as just .png and KeywordSign null.
                var ttdDokter = await GetTtdDokter(drId);

                // Initialize File Path
                string logoHeaderPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);

                // Add Left Image
                if (File.Exists(logoHeaderPath))
                {
                    Image leftLogo = Image.GetInstance(logoHeaderPath);
                    leftLogo.ScaleToFit(140f, 140f);

                    // Set position
                    leftLogo.Alignment = Image.ALIGN_LEFT;
                    // The logo is placed absolutely, 50 points from the left and 78 points below
                    // the top. Because it sits outside the text flow, it does not push the
                    // centered title down.
                    leftLogo.SetAbsolutePosition(50, doc.PageSize.Height - 78);

                    // Add image to the document
                    doc.Add(leftLogo);
                }

                // Title
                var title = new Paragraph("SURAT KONTROL", headerFont)
                {
                    Alignment = Element.ALIGN_CENTER
                };
                doc.Add(title);

                // Hospital Name
                var hospitalName = new Paragraph(eklaimSetting.Value.CompanyHeader.ToUpper() ?? "", headerFont)
                {
                    Alignment = Element.ALIGN_CENTER,
                    SpacingAfter = 10
                };
                doc.Add(hospitalName);

                // Horizontal Line
                doc.Add(new Chunk(new LineSeparator(1f, 100f, BaseColor.BLACK, Element.ALIGN_CENTER, -1)));

                doc.Add(new Paragraph("\n"));

                // Create a table with 2 columns
                var table = new PdfPTable(2)
                {
                    WidthPercentage = 100
                };
                // The outer table splits 80/20: details on the left, the letter-number QR code on
                // the right.
                table.SetWidths(new float[] { 80f, 20f });
                table.DefaultCell.Border = PdfPCell.NO_BORDER;
                table.SpacingAfter = 10;

                // Left column content
                var leftColumn = new PdfPTable(2)
                {
                    WidthPercentage = 100
                };
                leftColumn.SetWidths(new float[] { 30f, 70f });
                leftColumn.DefaultCell.Border = PdfPCell.NO_BORDER;

                AddRow(leftColumn, "Kepada Yth", surkon?.DoctorName?.ToString(), regularFont);
                AddRow(leftColumn, "Mohon Pemeriksaan", "dan penanganan Lebih Lanjut,", regularFont);
                AddRow(leftColumn, "Nama", surkon?.PatientName?.ToString(), regularFont);
                AddRow(leftColumn, "No.MR / No.Kartu", $"{cases?.PatientCode} / {surkon?.noKartu}", regularFont);
                AddRow(leftColumn, "No.Kontrol", surkon?.NoSuratKontrol?.ToString(), regularFont);

                // DateSchedule is parsed from its string form; a null or unparsable value throws
                // and no letter is produced.
                DateTime scheduledDate = DateTime.Parse(surkon?.DateSchedule?.ToString());
                AddRow(leftColumn, "Jadwal Kontrol", $"{scheduledDate.ToString("dd-MM-yyyy")} {surkon?.TimeSchedule}", boldFont);
                // Validity ends 87 calendar days after the scheduled date. AddDays counts month
                // lengths and leap days as they fall.
                AddRow(leftColumn, "Masa Aktif", scheduledDate.AddDays(87).ToString("dd-MM-yyyy") ?? "", regularFont);
                AddRow(leftColumn, "Poliklinik / Unit", surkon?.KlinikName?.ToString(), regularFont);
                AddRow(leftColumn, "Diagnosa", surkon?.diagnosa?.ToString(), regularFont);
                AddRow(leftColumn, "Catatan", $"Silahkan datang sebelum 30 menit jadwal praktek dokter", boldFont);

                table.AddCell(leftColumn);

                var rightColumn = new PdfPTable(1)
                {
                    WidthPercentage = 100
                };
                rightColumn.DefaultCell.Border = PdfPCell.NO_BORDER;

                var noSuratKontrolCell = new PdfPCell(new Phrase("No. Surat Kontrol", regularFont))
                {
                    Border = PdfPCell.NO_BORDER,
                    HorizontalAlignment = Element.ALIGN_CENTER,
                };
                rightColumn.AddCell(noSuratKontrolCell);

                PdfPCell qrNoSurkon = new PdfPCell(CreateQrCode($"{noSuratKontrol}", writer))
                {
                    Border = PdfPCell.NO_BORDER,
                    HorizontalAlignment = Element.ALIGN_CENTER
                };
                rightColumn.AddCell(qrNoSurkon);

                // A fixed-height empty cell pads the bottom of the right column by 20 points.
                PdfPCell emptyCell = new PdfPCell() { Border = PdfPCell.NO_BORDER, FixedHeight = 20f };
                rightColumn.AddCell(emptyCell);

                table.AddCell(rightColumn);
                doc.Add(table);

                // Footer
                var footer1 = new Paragraph($"Apabila berhalangan hadir sesuai tanggal kontrol tertera, harap konfirmasi terlebih dahulu ke Verifikasi agar di jadwalkan ulang. Hub: {eklaimSetting.Value.NoTelpKonfirmasi}", regularFont);
                doc.Add(footer1);

                doc.Add(new Paragraph("\n"));

                // Digital Sign & Patient Footer
                PdfPTable footTable = new PdfPTable(2)
                {
                    WidthPercentage = 90
                };
                footTable.SetWidths(new float[] { 50f, 50f });

                PdfPCell patientFooter = new PdfPCell() { Border = PdfPCell.NO_BORDER };
                patientFooter.AddElement(new Phrase("No. Kartu Peserta", regularFont));
                // The card-number QR code is added as an element of the cell, below its label.
                patientFooter.AddElement(CreateQrCode(surkon?.noKartu?.ToString(), writer));
                footTable.AddCell(patientFooter);

                PdfPCell doctorFooter1 = new PdfPCell() { Border = PdfPCell.NO_BORDER };
                doctorFooter1.HorizontalAlignment = Element.ALIGN_RIGHT;
                PdfPTable footerSign = new PdfPTable(1);
                footerSign.WidthPercentage = 100;
                footerSign.DefaultCell.Border = PdfPCell.NO_BORDER;

                PdfPCell doctorHeader = new PdfPCell(new Phrase("Mengetahui DPJP,\n\n", regularFont))
                {
                    Border = PdfPCell.NO_BORDER,
                    HorizontalAlignment = Element.ALIGN_LEFT
                };

                footerSign.AddCell(doctorHeader);

                // Initialize File Path
                var filePath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathDoctorSign, $"{ttdDokter?.DoctorID}.png");
                
                // Holds three lines: the configured QR signature value, the doctor's name and the
                // SIP number. It is drawn as a QR code for sign "QR" and returned to the caller
                // for sign "Y".
                string textDigitalSign = string.Format("{0}\n{1}\nNo. SIP : {2}", eklaimSetting.Value.QrValueDigitalSign, surkon?.DoctorName, ttdDokter?.NoSIP);

                // Set only when the image branch draws a signature image; it decides whether the
                // SIP line is printed under the name.
                bool fileExist = false;

                // sign is compared case-sensitively, so "y" or "qr" fall through to the image
                // branch.
                if (sign == "Y")
                {
                    // The #FIND text is white, so it is invisible on the page but still found by
                    // text search. It must match the findText passed to CreateAbsoluteObject
                    // below. The 70-point fixed height keeps the signature area that tall.
                    PdfPCell digitalPlaceholder = new PdfPCell(new Phrase("#FIND", new Font(smallFont.BaseFont, smallFont.Size, smallFont.Style, BaseColor.WHITE)))
                    {
                        FixedHeight = 70,
                        Border = PdfPCell.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_LEFT,
                        VerticalAlignment = Element.ALIGN_MIDDLE
                    };

                    footerSign.AddCell(digitalPlaceholder);
                }
                else if (sign == "QR")
                {
                    PdfPCell signQrCode = new PdfPCell(CreateQrCode(textDigitalSign, writer))
                    {
                        Border = PdfPCell.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_LEFT,
                        VerticalAlignment = Element.ALIGN_MIDDLE,
                        PaddingTop = 5f
                    };

                    footerSign.AddCell(signQrCode);
                }
                else if (File.Exists(filePath))
                {
                    fileExist = true;
                    Image dSign = Image.GetInstance(filePath);
                    // The image is scaled to fit within 200 by 100 points, keeping its aspect
                    // ratio.
                    dSign.ScaleToFit(200f, 100f);

                    PdfPCell digitalSign = new PdfPCell(dSign)
                    {
                        Border = PdfPCell.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_LEFT,
                        VerticalAlignment = Element.ALIGN_MIDDLE,
                        PaddingTop = 5f
                    };

                    footerSign.AddCell(digitalSign);
                }

                PdfPTable dsDoctor = new PdfPTable(1);
                dsDoctor.WidthPercentage = 100;
                dsDoctor.DefaultCell.Border = PdfPCell.NO_BORDER;

                if (fileExist)
                {
                    dsDoctor.AddCell(new PdfPCell(new Phrase($"{surkon?.DoctorName}\n", regularFont))
                    {
                        Border = PdfPCell.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_LEFT,
                    });

                    dsDoctor.AddCell(new PdfPCell(new Phrase($"SIP: {ttdDokter?.NoSIP}\n", regularFont))
                    {
                        Border = PdfPCell.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_LEFT
                    });
                }
                else
                {
                    dsDoctor.AddCell(new PdfPCell(new Phrase($"{surkon?.DoctorName}\n", regularFont))
                    {
                        Border = PdfPCell.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_LEFT
                    });
                }

                // The release date falls back to the current time when tglBuat is null; that
                // fallback is formatted and parsed back under the same culture.
                DateTime createDate = DateTime.Parse(surkon?.tglBuat?.ToString() ?? DateTime.Now.ToString());
                dsDoctor.AddCell(new PdfPCell(new Phrase($"Tgl. Release: {createDate:dd/MM/yyyy}\n", smallFont))
                {
                    Border = PdfPCell.NO_BORDER,
                    HorizontalAlignment = Element.ALIGN_LEFT
                });

                // The print timestamp is taken at render time, so every reprint shows a new value.
                dsDoctor.AddCell(new PdfPCell(new Phrase($"Tgl. Cetak / Cetak Ulang: {DateTime.Now:dd/MM/yyyy HH:mm:ss}\n", smallFont))
                {
                    Border = PdfPCell.NO_BORDER,
                    HorizontalAlignment = Element.ALIGN_LEFT
                });

                footerSign.AddCell(dsDoctor);

                doctorFooter1.AddElement(footerSign);

                footTable.AddCell(doctorFooter1);

                doc.Add(footTable);

                doc.Close();

                // Rewound before being returned or handed on for stamping.
                ms.Position = 0;

                // For sign "Y", every #FIND match is stamped in gray with the same
                // ttdDokter.KeywordSign, since keywordList is null. A null KeywordSign makes
                // CreateAbsoluteObject throw, and the catch then returns nulls.
                if (sign != "Y") return (ms, "", "", "", "");
                else return (CreateAbsoluteObject(ms, writer, "#FIND", ttdDokter?.KeywordSign, null), textDigitalSign, ttdDokter?.KeywordSign, ttdDokter?.EmailSign, ttdDokter?.PinSign);
            }
            catch (Exception ex)
            {
                // Every failure path ends here, including parse errors, missing data and a null
                // signature keyword, with a logged error and a tuple of five nulls.
                logger.LogError(ex, $"Cetak Surat Kontrol V2 Error {caseId}", ex.Message);
                return (null!, null!, null!, null!, null!);
            }
        }
    }
}
