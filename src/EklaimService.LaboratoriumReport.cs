/*
 * Builds an A4 laboratory result PDF for one case and returns it in a MemoryStream together with
 * signing details, with one section per lab transaction. Transactions come from
 * GetTransactionLaboratorium and can be narrowed to one ID. For each transaction, the two-argument
 * GetLaboratoriumReport overload supplies result rows, which are grouped by examination group and
 * tariff name into a five-column table. One doctor, taken from the IdDokterLab setting, supplies
 * the name, the QR text and the signing credentials for every section. The sign argument picks the
 * signature block: "Y" leaves a hidden placeholder, "QR" draws a QR code, and anything else uses a
 * stored signature image if the file exists.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CoreRepositories.Interfacases;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Hosting;

namespace CoreRepositories.Services;

public partial class EklaimService
{
    /// <summary>
    /// Returns (stream, signing text, keyword, email, pin). With sign "Y" the last three come from
    /// the lab doctor's record; otherwise they are empty strings. Any exception inside is logged
    /// and turned into a tuple of five nulls, so callers must check the stream for null instead of
    /// catching.
    /// </summary>
    public async Task<(MemoryStream stream, string digitalSignData, string signName, string signEmail, string pin)>
        GetLaboratoriumReport(string caseId, string sign, string transactionIdParam)
    {
        // Not disposed here; the returned stream stays open and belongs to the caller.
        var memoryStream = new MemoryStream();
        // Each margin is 50 pt. On A4 (595 x 842 pt) this leaves a 495 pt wide content area, which
        // the 100% width tables fill.
        var document = new Document(PageSize.A4, 50, 50, 50, 50);
        try
        {
            // Looked up once, before the loop, so every transaction section shows and is signed by
            // the same configured lab doctor.
            var doctor = await GetDoctorByDoctorId(eklaimSetting.Value.IdDokterLab);
            // Three lines: the configured QR prefix, the doctor's first name and the SIP number. A
            // missing doctor leaves the last two lines blank, but the line breaks remain. Used for
            // the QR code and returned as the signing text.
            var digitalSignData =
                $"{eklaimSetting.Value.QrValueDigitalSign}\n{doctor?.FirstName?.ToString()}\nNo. SIP : {doctor?.NoSIP?.ToString()}";
            var writer = PdfWriter.GetInstance(document, memoryStream);
            // Keeps document.Close from closing memoryStream, so the stream can be rewound and
            // returned after the PDF is finished.
            writer.CloseStream = false;
            document.Open();

            var getDataResult = await GetTransactionLaboratorium(caseId);

            // A null or empty result aborts the whole report through the catch block, which
            // returns all nulls.
            if (getDataResult == null || !getDataResult.Any())
            {
                throw new Exception("No transaction data found");
            }
            var labTransactions = getDataResult.ToList();
            
            // A non-numeric ID makes decimal.Parse throw, which ends in the null tuple. A numeric
            // ID with no match leaves the list empty. E.g. "1024" keeps only transactions whose
            // TransactionID equals 1024.
            if (!string.IsNullOrEmpty(transactionIdParam))
            {
                var trxId = decimal.Parse(transactionIdParam);
                labTransactions = labTransactions.Where(x => x.TransactionID == trxId).ToList();
            }

            foreach (var laboratorium in labTransactions)
            {
                // Every transaction after the first starts on a fresh page, so each section begins
                // at the top with its own header.
                if (labTransactions.IndexOf(laboratorium) > 0)
                {
                    document.NewPage();
                }

                // Result rows for this transaction only; the first row supplies the header fields
                // used below (lab number, dates, referring doctor, note).
                List<dynamic> laboratoriumReportItems =
                    await GetLaboratoriumReport(caseId, laboratorium.TransactionID.ToString());
                var laboratoriumReportObj = laboratoriumReportItems.FirstOrDefault();
                // The same caseId is passed on every iteration, so each section prints the same
                // patient data.
                var caseIdData = await GetCaseId(caseId);

                var headerFont = FontFactory.GetFont("Helvetica-Bold", 10, BaseColor.BLUE);
                var titleFont = FontFactory.GetFont("Helvetica-Bold", 10, BaseColor.BLACK);
                var normalFont = FontFactory.GetFont("Helvetica", 9, BaseColor.BLACK);
                var boldFont = FontFactory.GetFont("Helvetica-Bold", 9, BaseColor.BLACK);
                var smallFont = FontFactory.GetFont("Helvetica", 7, BaseColor.DARK_GRAY);
                var kelPemeriksaanFont = FontFactory.GetFont("Helvetica-Bold", 9, BaseColor.BLUE);

                // The path is web root, then "layout/assets", then the configured folder and file
                // name. A missing file skips the logo without error.
                var imagePath = Path.Combine(_env.WebRootPath, "layout/assets",
                    eklaimSetting.Value.PathLogoHeader,
                    eklaimSetting.Value.LogoHeader);
                if (File.Exists(imagePath))
                {
                    var image = iTextSharp.text.Image.GetInstance(imagePath);
                    image.ScaleToFit(150, 150);
                    image.Alignment = Element.ALIGN_LEFT;
                    // Absolute placement does not move the text cursor. On A4 the logo's
                    // bottom-left corner sits at (50, 762), 80 pt below the top edge, beside the
                    // right-aligned unit heading that follows.
                    image.SetAbsolutePosition(50, document.PageSize.Height - 80);
                    document.Add(image);
                }

                var header = new Paragraph("UNIT LABORATORIUM", headerFont);
                header.Alignment = Element.ALIGN_RIGHT;
                document.Add(header);
                document.Add(Chunk.NEWLINE);

                var patientTable = new PdfPTable(6);
                patientTable.WidthPercentage = 100;
                // Relative widths summing to 10.4: each wide label column gets about 19% of the
                // row, each value column about 29%, and the two 0.2 columns about 2% each.
                patientTable.SetWidths(new float[] { 2, 0.2f, 3, 2, 0.2f, 3 });

                AddInfoRow(patientTable, "No RM/No Lab", $"{caseIdData?.PatientCode} / {laboratoriumReportObj.noLab}",
                    "Tgl Registrasi",
                    laboratoriumReportObj?.tglRegistrasi?.ToString(),
                    normalFont);
                AddInfoRow(patientTable, "Nama Pasien", $"{caseIdData?.Description}",
                    "Tgl Hasil Selesai", laboratoriumReportObj?.tglSelesai?.ToString(),
                    normalFont);

                // Only "L" maps to the male label; any other value, including one from a null
                // caseIdData, prints the female label.
                var jenisKelamin = caseIdData?.jk == "L" ? "Laki-laki" : "Perempuan";

                AddInfoRow(patientTable, "Umur/J.Kelamin", $"{caseIdData?.UMUR} th / {jenisKelamin}",
                    "Dokter Pengirim", laboratoriumReportObj?.dokterReader?.ToString(),
                    normalFont);

                AddInfoRow(patientTable, "Tgl Lahir", $"{caseIdData?.tgl}",
                    "Alamat", caseIdData?.alamat,
                    normalFont);
                document.Add(patientTable);
                document.Add(Chunk.NEWLINE);

                var titleLab = new Paragraph("HASIL PEMERIKSAAN LABORATORIUM", titleFont);
                titleLab.Alignment = Element.ALIGN_CENTER;
                titleLab.SpacingAfter = 10;
                document.Add(titleLab);

                var transId = new Paragraph($"TRANSACTION ID #{laboratorium.TransactionID}", boldFont);
                transId.SpacingAfter = 10;
                document.Add(transId);

                var labTable = new PdfPTable(5);
                labTable.WidthPercentage = 100;
                labTable.SetWidths(new float[] { 3, 1.5f, 1, 2, 2 });
                AddLabTableHeader(labTable, "Nama Pemeriksaan", "Hasil", "Satuan", "Nilai Rujukan",
                    "Metode", boldFont);

                // GroupBy keeps groups in order of first appearance. Taking the first row of each
                // group therefore yields the distinct examination groups, and below the distinct
                // tariff names, in the order they occur in the data.
                var kelPemeriksaans = laboratoriumReportItems.GroupBy(x => x.kelPemeriksaan)
                    .Select(g => g.First()).ToList();
                var pemeriksaans = laboratoriumReportItems.GroupBy(x => x.tarifName)
                    .Select(g => g.First()).ToList();

                foreach (var pemeriksaan in kelPemeriksaans)
                {
                    AddLabSectionHeader(labTable, pemeriksaan.kelPemeriksaan, kelPemeriksaanFont);
                    // A tariff name is listed only under the group of its first row. E.g. rows
                    // (G1,T1), (G1,T2), (G2,T3) give heading G1 with T1 and T2 under it, then G2
                    // with T3.
                    var trfGroups = pemeriksaans.Where(x => x.kelPemeriksaan == pemeriksaan.kelPemeriksaan);
                    foreach (var trfName in trfGroups)
                    {
                        AddLabSectionHeader(labTable, trfName.tarifName, boldFont);

                        // Matches on tariff name only, across all groups, so every row that shares
                        // the name is printed under this one heading.
                        var records = laboratoriumReportItems.Where(x => x.tarifName == trfName.tarifName);
                        foreach (var record in records)
                        {
                            // A row with no result, unit, reference range or method is skipped
                            // even when it has a name. The tariff heading above it is still
                            // written.
                            if (string.IsNullOrEmpty(record.hasil) && string.IsNullOrEmpty(record.satuan) &&
                                string.IsNullOrEmpty(record.nilaiRujukan) &&
                                string.IsNullOrEmpty(record.metodePeriksa)) continue;

                            AddLabResultRow(labTable,
                                record.namaPemeriksaan,
                                record.hasil,
                                record.satuan,
                                record.nilaiRujukan,
                                record.metodePeriksa,
                                normalFont,
                                record.flagHl);
                        }
                    }
                }

                document.Add(labTable);

                // A null note prints as "Catatan : " with nothing after it.
                string catatan = laboratoriumReportObj.catatanGlobal != null
                    ? laboratoriumReportObj.catatanGlobal.ToString()
                    : "";

                document.Add(new Paragraph($"Catatan : {catatan}", normalFont)
                {
                    SpacingAfter = 4f
                });
                document.Add(Chunk.NEWLINE);
                document.Add(Chunk.NEWLINE);

                // Vertical position of the text cursor in points, measured from the bottom of the
                // page.
                var currentPosition = writer.GetVerticalPosition(true);
               
                // With the 50 pt bottom margin this is 120 pt. If the cursor is lower, e.g. at
                // 100, the signature block starts on a new page instead.
                var bottomMargin = document.BottomMargin + 70;

                if (currentPosition < bottomMargin)
                {
                    document.NewPage();
                }

                var signatureTable = new PdfPTable(1);
                signatureTable.WidthPercentage = 100;
                signatureTable.DefaultCell.Border = Rectangle.NO_BORDER;
                // A null completion date leaves only the city followed by a comma and a space.
                string time = laboratoriumReportObj?.tglSelesai?.ToString("dd/MM/yyyy");
                var signatureDate = new PdfPCell(new Phrase($"{eklaimSetting.Value.SignCity}, {time}", normalFont));
                signatureDate.HorizontalAlignment = Element.ALIGN_RIGHT;
                signatureDate.Border = Rectangle.NO_BORDER;
                signatureTable.AddCell(signatureDate);

                // The image file name is the configured lab doctor ID plus ".png".
                var signImagePath = Path.Combine(_env.WebRootPath, "layout/assets",
                    eklaimSetting.Value.PathDoctorSign,
                    eklaimSetting.Value.IdDokterLab+".png");
                
                var availableSign = false;
                if (sign == "Y")
                {
                    // The "#FIND" text is drawn in white, so it does not show, inside a 70 pt high
                    // cell that reserves vertical room. The same marker string is later passed to
                    // CreateAbsoluteObject.
                    var emptyImageCell = new PdfPCell(new Phrase("#FIND",
                        new Font(smallFont.BaseFont, smallFont.Size, smallFont.Style, BaseColor.WHITE)));
                    emptyImageCell.FixedHeight = 70f;
                    emptyImageCell.PaddingTop = 10;
                    emptyImageCell.PaddingRight = 50;
                    emptyImageCell.Border = Rectangle.NO_BORDER;
                    emptyImageCell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    emptyImageCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    signatureTable.AddCell(emptyImageCell);
                }
                else if (sign == "QR")
                {
                    // Encodes digitalSignData. Like the placeholder branch, this branch adds no
                    // "Dokter Penanggung Jawab" label.
                    var qrCode = CreateQrCode(digitalSignData, writer);
                    var qrCap = new PdfPCell(qrCode);
                    qrCap.Border = Rectangle.NO_BORDER;
                    qrCap.HorizontalAlignment = Element.ALIGN_RIGHT;
                    qrCap.VerticalAlignment = Element.ALIGN_MIDDLE;
                    qrCap.PaddingTop = 2;
                    signatureTable.AddCell(qrCap);
                }
                else if (File.Exists(signImagePath))
                {
                    availableSign = true;
                    var image = iTextSharp.text.Image.GetInstance(signImagePath);
                    image.ScaleToFit(200, 100);
                    var imageCell = new PdfPCell(image);
                    imageCell.Border = Rectangle.NO_BORDER;
                    imageCell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    imageCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    imageCell.PaddingTop = 2;
                    signatureTable.AddCell(imageCell);
                }

                // True only in the image branch, so the label appears between the signature image
                // and the doctor's name.
                if (availableSign)
                {
                    var signatureLabel = new PdfPCell(new Phrase("Dokter Penanggung Jawab", normalFont));
                    signatureLabel.HorizontalAlignment = Element.ALIGN_RIGHT;
                    signatureLabel.Border = Rectangle.NO_BORDER;
                    signatureTable.AddCell(signatureLabel);
                }

                // Added in every branch; a missing doctor prints an empty line.
                var signatureName = new PdfPCell(new Phrase($"{doctor?.FirstName?.ToString()}", normalFont));
                signatureName.HorizontalAlignment = Element.ALIGN_RIGHT;
                signatureName.Border = Rectangle.NO_BORDER;
                signatureTable.AddCell(signatureName);
                
                document.Add(signatureTable);
            }

            // Closing writes the finished PDF into memoryStream. The rewind lets both the plain
            // return and CreateAbsoluteObject read it from the start.
            document.Close();
            memoryStream.Position = 0;
            // Any value other than "Y", including "QR" and null, returns the finished stream
            // unchanged with empty strings.
            if (sign != "Y")
            {
                return (memoryStream, "", "", "", "");
            }
            else
            {
                string keywordSign = doctor?.KeywordSign;
                string emailSign = doctor?.EmailSign;
                string pinSign = doctor?.PinSign;
                // The stream returned is whatever CreateAbsoluteObject produces from the PDF, the
                // writer, the "#FIND" marker and the doctor's keyword. The email and PIN are
                // returned alongside it.
                return (CreateAbsoluteObject(memoryStream, writer, "#FIND", keywordSign),
                    digitalSignData: digitalSignData,
                    keywordSign, emailSign,
                    pinSign);
            }
        }
        catch (Exception ex)
        {
            // Logs the case ID and the message; the null tuple is the only failure signal callers
            // receive.
            logger.LogError(ex, $"[Eklaim.LaboratoriumReport] Error caseId : {caseId} {ex.Message}");
            return (null, null, null, null, null);
        }
    }
}
