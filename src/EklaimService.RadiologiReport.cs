/*
 * Builds an A4 radiology result PDF for one case, with one section per radiology transaction from
 * GetTransaction, optionally limited to a single transaction ID. Each section prints patient data,
 * the transaction title and the free-text notes from GetNotes, then a signature block for that
 * transaction's reading doctor. The reader IDs are collected in page order into doctorIds. When
 * sign is "Y", each ID is looked up again to build one signing DTO and one keyword per section,
 * and the keywords are passed with the "#FIND" marker to CreateAbsoluteObject. Any failure is
 * logged and returned as a pair of nulls.
 */
using CoreEntities.DTO;
using CoreEntities.DTO.Sertisign;
using CoreRepositories.Interfacases;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using StackExchange.Redis;
using System.Drawing;

namespace CoreRepositories.Services;

public partial class EklaimService : IEklaimService
{
    /// <summary>
    /// Returns (stream, signing list). The list is null unless sign is "Y"; in that case it holds
    /// one entry per rendered transaction, in page order.
    /// </summary>
    public async Task<(MemoryStream, List<SertisignDto>)> RadiologiReport(string caseId, string transactionIdParam, string sign)
    {
        try
        {
            var memoryStream = new MemoryStream();
            var document = new Document(PageSize.A4, 50, 50, 50, 50);
            var writer = PdfWriter.GetInstance(document, memoryStream);
            // Keeps memoryStream open after document.Close, so it can be rewound and returned.
            writer.CloseStream = false;
            document.Open();

            var dataObject = await GetTransaction(caseId);
            if (dataObject == null || !dataObject.Any())
            {
                throw new Exception("No transaction data found");
            }

            var dataList = dataObject.ToList();
            // A non-numeric ID throws in decimal.Parse and ends in the catch block. E.g. "2048"
            // keeps only transactions with TransactionID 2048.
            if (!string.IsNullOrEmpty(transactionIdParam))
            {
                decimal trxId = decimal.Parse(transactionIdParam);
                dataList = dataList.Where(t => t.TransactionID == trxId).ToList();
            }

            var doctorIds = new List<string>();
            foreach (var result in dataList)
            {
                // Every section after the first starts on a new page.
                if (dataList.IndexOf(result) > 0)
                {
                    document.NewPage();
                }

                var notesData = await GetNotes(caseId, result.TransactionID.ToString());

                // The reader ID drives the doctor lookup, the signature image name and the signing
                // list. A null reader becomes "", which makes the image file name just ".png".
                string dokter_pemeriksa = result.dokterReader?.ToString() ?? "";

                iTextSharp.text.BaseColor headerColor = new BaseColor(4, 59, 171);
                iTextSharp.text.Font headerFont = FontFactory.GetFont("Helvetica-Bold", 11, headerColor);
                iTextSharp.text.Font normalFont = FontFactory.GetFont("Helvetica", 9, iTextSharp.text.BaseColor.BLACK);
                iTextSharp.text.Font titleFont = FontFactory.GetFont("Helvetica-Bold", 9, iTextSharp.text.BaseColor.BLACK);
                iTextSharp.text.Font boldFont = FontFactory.GetFont("Helvetica-Bold", 10, iTextSharp.text.BaseColor.BLACK);
                iTextSharp.text.Font italicFont = FontFactory.GetFont("Helvetica", 8);
                string logoPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                // One entry per transaction, duplicates kept, so the entries stay in the same
                // order as the sections and their markers.
                doctorIds.Add(dokter_pemeriksa);
                string signImagePath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathDoctorSign, $"{dokter_pemeriksa}.png");
                if (File.Exists(logoPath))
                {
                    iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(logoPath);
                    logo.ScaleToFit(150, 150);
                    logo.Alignment = iTextSharp.text.Element.ALIGN_LEFT;
                    // Absolute position: on A4 (842 pt high) the logo's bottom-left corner is at
                    // (50, 762), and the flowing text is not moved by it.
                    logo.SetAbsolutePosition(50f, document.PageSize.Height - 80f);
                    document.Add(logo);
                }

                Paragraph header = new Paragraph("UNIT RADIOLOGI", headerFont);
                header.Alignment = Element.ALIGN_RIGHT;
                document.Add(header);

                document.Add(new Chunk("\n"));

                PdfPTable table = new PdfPTable(6);
                table.WidthPercentage = 100;
                // Relative widths summing to 10.6; each 0.3 column takes about 3% of the row and
                // each value column about 28%.
                table.SetWidths(new float[] { 2, (float)0.3, 3, 2, (float)0.3, 3 });
                var dokter = await GetDoctorByDoctorId(dokter_pemeriksa);
                // Both dates come from Transaction_Date, converted to a string and parsed back
                // with DateTime.Parse under the current culture, then printed as dd-MM-yyyy. A
                // value that does not parse throws and ends the report in the catch block.
                AddTableRow(table, "No RM/No Rad", $"{result.PatientCode} / {result.RefNo}", "Tgl Registrasi", $"{DateTime.Parse(result.Transaction_Date.ToString()):dd-MM-yyyy}", normalFont);
                AddTableRow(table, "Nama Pasien", $"{result.FirstName}", "Tgl Hasil Selesai", $"{DateTime.Parse(result.Transaction_Date.ToString()):dd-MM-yyyy}", normalFont);
                // Any value other than "L", null included, prints the female label.
                var gender = result.jk == "L" ? "Laki-laki" : "Perempuan";
                AddTableRow(table, "Umur/J.Kelamin", $"{result.UMUR} th / {gender}", "Dokter Reader", $"{dokter?.FirstName?.ToString()}", normalFont);
                AddTableRow(table, "Tgl Lahir", $"{result.tgl}", "Alamat", $"{result.alamat}", normalFont);

                document.Add(table);
                document.Add(new Chunk("\n"));


                Paragraph title = new Paragraph("Hasil Pemeriksaan Radiologi", titleFont);
                title.Alignment = Element.ALIGN_CENTER;
                document.Add(title);
                document.Add(new Chunk(new LineSeparator(0.5F, 100, BaseColor.BLACK, Element.ALIGN_CENTER, -1)));

                Paragraph notes = new Paragraph("Notes", boldFont);
                // The negative spacing pulls the following separator line up toward the heading.
                notes.SpacingAfter = -10f;
                document.Add(notes);
                document.Add(new Chunk(new LineSeparator(0.5F, 100, BaseColor.BLACK, Element.ALIGN_CENTER, -1)));

                Paragraph transactionTitle = new Paragraph($"TRANSACTION ID {result.TransactionID} - {result.Description}", titleFont);
                document.Add(transactionTitle);
                document.Add(new Chunk("\n"));

                Paragraph kepada = new Paragraph("Ts. Yth", normalFont);
                document.Add(kepada);
                document.Add(new Chunk("\n"));

                // Null notes yield one empty paragraph. Each line is trimmed, so Windows line
                // endings lose their trailing '\r'; e.g. "A\r\nB" gives the paragraphs "A" and
                // "B".
                foreach (string line in ((string)notesData?.notes?.ToString() ?? "").Split('\n'))
                {
                    document.Add(new Paragraph(line.Trim(), normalFont) { SpacingAfter = 4 });
                }

                document.Add(new Chunk("\n"));
                float yPosition = writer.GetVerticalPosition(true);
                float bottomMargin = document.BottomMargin;
                // 50 + 70 = 120 pt. If the cursor is below that, the signature block moves to a
                // new page instead of starting in the last strip of the page.
                float minYPosition = bottomMargin + 70;
                if (yPosition < minYPosition)
                {
                    document.NewPage();
                }

                PdfPTable kolomBawah = new PdfPTable(1);
                kolomBawah.WidthPercentage = 100;
                kolomBawah.DefaultCell.Border = 0;
                PdfPCell signDateCell = new PdfPCell(new iTextSharp.text.Phrase($"{eklaimSetting.Value.SignCity}, {DateTime.Parse(result.Transaction_Date.ToString()):dd/MM/yyyy}", normalFont));
                signDateCell.HorizontalAlignment = Element.ALIGN_RIGHT;
                signDateCell.Border = 0;
                kolomBawah.AddCell(signDateCell);
                // The same three-line layout as in the lab report, but built from this
                // transaction's reader.
                var digitalSignData = $"{eklaimSetting.Value.QrValueDigitalSign}\n{dokter?.FirstName}\nNo. SIP : {dokter?.NoSIP}";
                var checked_sign = false;
                if (sign == "Y")
                {
                    // White "#FIND" text inside a 70 pt high cell: it does not show but reserves
                    // the height. The same marker string is passed to CreateAbsoluteObject at the
                    // end.
                    PdfPCell spacingCell = new PdfPCell(new Phrase("#FIND", new iTextSharp.text.Font(italicFont.BaseFont, italicFont.Size, italicFont.Style, BaseColor.WHITE)));
                    spacingCell.FixedHeight = 70f;
                    spacingCell.PaddingTop = 10;
                    spacingCell.PaddingRight = 50;
                    spacingCell.Border = 0;
                    spacingCell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    spacingCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    kolomBawah.AddCell(spacingCell);
                }
                else if (sign == "QR")
                {
                    var qrCell = new PdfPCell(CreateQrCode(digitalSignData, writer));
                    qrCell.Border = 0;
                    qrCell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    qrCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    qrCell.PaddingTop = 10f;
                    kolomBawah.AddCell(qrCell);
                }
                else if (File.Exists(signImagePath))
                {
                    checked_sign = true;
                    iTextSharp.text.Image signatureImage = iTextSharp.text.Image.GetInstance(signImagePath);
                    signatureImage.ScaleToFit(200f, 100f);
                    PdfPCell signatureCell = new PdfPCell(signatureImage);
                    signatureCell.Border = 0;
                    signatureCell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    signatureCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    signatureCell.PaddingTop = 10f;
                    kolomBawah.AddCell(signatureCell);
                }

                // True only after a signature image, so the label never appears with the
                // placeholder or the QR code.
                if (checked_sign)
                {
                    var ttd = new PdfPCell(new Phrase("Dokter Penanggung Jawab", normalFont));
                    ttd.HorizontalAlignment = Element.ALIGN_RIGHT;
                    ttd.Border = 0;
                    kolomBawah.AddCell(ttd);
                }

                PdfPCell nama_dokter = new PdfPCell(new Phrase($"{dokter?.FirstName}", normalFont));
                nama_dokter.HorizontalAlignment = Element.ALIGN_RIGHT;
                nama_dokter.Border = 0;
                kolomBawah.AddCell(nama_dokter);
                document.Add(kolomBawah);
            }

            document.Close();
            memoryStream.Position = 0;

            // Any sign other than "Y" returns the plain PDF with a null list.
            if (sign != "Y")
            {
                return (memoryStream, null);
            }

            var listResult = new List<SertisignDto>();
            var keywords = new List<string>();
            // A second lookup per ID. An entry is built even when the doctor is not found, with
            // null keyword, PIN and identifier, and "" is added to the keyword list.
            foreach (var item in doctorIds)
            {
                var doctor = await GetDoctorByDoctorId(item);
                var sertisign = new SertisignDto();
                sertisign.Keyword = doctor?.KeywordSign;
                sertisign.Pin = doctor?.PinSign;
                sertisign.Identifier = doctor?.EmailSign;
                sertisign.SignValue = $"{eklaimSetting.Value.QrValueDigitalSign}\n{doctor?.FirstName}\nNo. SIP : {doctor?.NoSIP}";
                listResult.Add(sertisign);
                keywords.Add(doctor?.KeywordSign ?? "");
            }

            // Passes an empty single keyword plus the per-section keyword list; the returned
            // stream is whatever CreateAbsoluteObject produces.
            return (CreateAbsoluteObject(memoryStream, writer, "#FIND", "", keywords), listResult);
        }
        catch (Exception ex)
        {
            // Logs the case ID and the message; callers only receive (null, null).
            logger.LogError(ex, $"[Eklaim.RadiologiReport] Error caseId : {caseId} {ex.Message}");
            return (null, null);
        }
    }
}
