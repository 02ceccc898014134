/*
 * Builds the anatomic pathology report PDF of a case, with one A4 page set per pathology record
 * and an optional filter on the lab number. It loads the records with GetTransactionHeader, the
 * responsible doctor named in the E-Klaim settings, and a unit-lab row for each record, and it
 * draws with the row and section helpers of the Documents part. The sign mode picks one of four
 * endings: a hidden marker for later digital signing, a QR code, a stored signature image, or the
 * doctor's name alone. The PDF stays in memory and is returned rewound, together with the signing
 * data when the mode is "Y".
 */
using iTextSharp.text.pdf;
using System.Data;
using System.Net.NetworkInformation;
using iTextSharp.text;
using iTextSharp.text.pdf.draw;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        /// <summary>
        /// Returns the PDF stream and, for sign "Y", the text encoded in the QR and the doctor's
        /// keyword, email and PIN, in that order across the tuple's second to fifth slots. Other
        /// modes return four empty strings, and any failure returns five nulls after logging.
        /// </summary>
        public async Task<(MemoryStream stream, string content, string appName, string docterName, string pinName)> CetakAnatomiPatholgy(string caseId, string sign, string? noLab = null)
        {
            var memoryStream = new MemoryStream();
            Document document = new Document(PageSize.A4, 40, 40, 40, 40);
            PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
            // Keeps memoryStream open after document.Close, so it can be rewound and returned
            // below; without this the writer would close it together with the document.
            writer.CloseStream = false;

            document.Open();

            try
            {
                var fonttBold9 = FontFactory.GetFont("Helvetica-Bold", 9);
                var font8 = FontFactory.GetFont("Helvetica", 8);
                var fontBold9 = FontFactory.GetFont("Helvetica-Bold", 9);
                var normalFont8 = FontFactory.GetFont("Helvetica", 8);

                var transHeader = await GetTransactionHeader(caseId);

                // A case with no pathology rows throws, but the catch below turns that into the
                // null tuple, so callers see nulls rather than an exception.
                if (transHeader == null || !transHeader.Any())
                {
                    throw new Exception("No transaction data found");
                }

                List<dynamic> dataList = transHeader.ToList();

                // The lab number is compared with ==, so a filter that matches no row leaves an
                // empty list and the loop adds no pages.
                if (!string.IsNullOrEmpty(noLab))
                {
                    // Filter the data based on noLab
                    dataList = dataList.Where(item => item.noLab == noLab).ToList();
                }

                // Menambahkan konten
                var doctor = await GetDoctorByDoctorId(eklaimSetting.Value.IdDokterAnatomi ?? "");
                // Three lines: the configured QR prefix, the doctor's first name and the SIP
                // number. A missing doctor leaves the last two lines empty. The same text is
                // returned to the caller as the content to sign.
                var digitalSign = string.Format("{0}\n{1}\nNo. SIP : {2}", eklaimSetting.Value.QrValueDigitalSign, doctor?.FirstName?.ToString(), doctor?.NoSIP?.ToString());

                foreach (var header in dataList)
                {
                    // A record whose ReffNo has no UnitLab row is only logged and skipped, so it
                    // gets no page.
                    var unitlab = await GetUnitlab(header.ReffNo?.ToString());
                    if (unitlab == null)
                    {
                        logger.LogWarning($"Eklaim.AnatomiReport. Unit Lab Not Found {header.ReffNo?.ToString()}");
                    }
                    else
                    {
                        // Page breaks depend on the record's position in the filtered list, not on
                        // how many pages were drawn. Every record after the first starts a new
                        // page, even when the records before it were skipped.
                        if (dataList.IndexOf(header) > 0)
                        {
                            document.NewPage();
                        }

                        // The logo path is wwwroot/layout/assets plus the configured folder and
                        // file name; when the file is absent the page simply has no logo.
                        string logoFilePath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);

                        if (File.Exists(logoFilePath))
                        {
                            var image = iTextSharp.text.Image.GetInstance(logoFilePath);
                            image.ScaleToFit(150f, 150f);
                            image.Alignment = Element.ALIGN_LEFT;
                            // The absolute position lifts the logo out of the text flow: on A4,
                            // which is 842 points high, its lower-left corner sits at (25, 762),
                            // and the right-aligned heading below shares that band.
                            image.SetAbsolutePosition(25f, document.PageSize.Height - 80f);
                            document.Add(image);
                        }

                        // Menambahkan tulisan di atas garis
                        var header1 = new Paragraph("UNIT LABORATORIUM", fonttBold9);
                        header1.Alignment = Element.ALIGN_RIGHT;
                        document.Add(header1);
                        document.Add(Chunk.NEWLINE);
                        document.Add(new Paragraph("\n", font8));
                        // A 1-point black rule across 100% of the width, drawn 1 point below the
                        // baseline, separating the heading from the report.
                        document.Add(new Chunk(new LineSeparator(1f, 100f, iTextSharp.text.BaseColor.BLACK, Element.ALIGN_CENTER, -1)));
                        document.Add(new Paragraph("\n", font8));


                        // J U D U L
                        var title2 = new Paragraph("HASIL PEMERIKSAAN PATOLOGI ANATOMI / ANATOMIC PATHOLOGY REPORT", fontBold9);
                        title2.Alignment = Element.ALIGN_CENTER;
                        document.Add(title2);
                        document.Add(new Paragraph("\n", font8));
                        document.Add(new Paragraph("\n", font8));


                        // Create a tblDemografi with 6 columns
                        var tblDemografi = new PdfPTable(6);
                        tblDemografi.WidthPercentage = 100;
                        // The widths are relative, 126 units in all, so each label column takes
                        // about 20% and each value column about 28%. The 3-unit columns hold the
                        // colons.
                        var columnWidths = new float[] { 25f, 3f, 35f, 25f, 3f, 35f };
                        tblDemografi.SetWidths(columnWidths);
                        // The 30 cells below fill the six columns left to right, giving five rows
                        // of two label-value pairs; the pairs must stay in label, colon, value
                        // order or every later cell shifts.
                        tblDemografi.AddCell(new PdfPCell(new Phrase("No. Lab", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.noLab?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Tanggal Registrasi", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.tglReg?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("No. RM", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.noRM?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Jam Terima Bahan", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.jamTerimaBahan?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Nama Pasien", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.NamaPasien?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Cara Bayar", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.caraBayar?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Tgl. Lahir / Umur", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        // " Th" is appended even when the age is null, so an empty value prints as
                        // " Th".
                        tblDemografi.AddCell(new PdfPCell(new Phrase($"{header.tglLahir_umur?.ToString()} Th", font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Ruangan", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.room?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Jenis Kelamin", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(header.sex?.ToString(), font8)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase("Dokter", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(":", fonttBold9)) { Border = 0 });
                        tblDemografi.AddCell(new PdfPCell(new Phrase(doctor?.FirstName?.ToString(), font8)) { Border = 0 });
                        document.Add(tblDemografi);
                        document.Add(new Paragraph("\n", font8));

                        // Each empty narrative field prints "-" so its heading is never left
                        // without a body.
                        AddSection(document, "Keterangan Klinik / Location of The Lession:", header.ketKlinik?.ToString() ?? "-");
                        AddSection(document, "Diagnosa Klinik / Clinical Diagnosis:", header.diagKlinik?.ToString() ?? "-");
                        AddSection(document, "Makroskopik / Macroscopic Description:", header.makroskopik?.ToString() ?? "-");
                        AddSection(document, "Mikroskopik / Microscopic Description:", header.mikroskopik?.ToString() ?? "-");
                        AddSection(document, "Kesimpulan / Conclusion:", header.kesimpulan?.ToString() ?? "-");
                        AddSection(document, "Saran / Advice:", header.saran?.ToString() ?? "-");

                        // Spasi di dalam bawah konten
                        document.Add(new Paragraph("\n\n", font8));

                        // Lokasi dan tanggal + Nama dokter
                        string locdate = string.Format("{0}, {1}\nPenanggung Jawab Patologi Anatomi", eklaimSetting.Value.SignCity, header.tglRilisHasil?.ToString() ?? "-");
                        var locationDateParagraph = new Paragraph(locdate, font8);
                        locationDateParagraph.Alignment = Element.ALIGN_RIGHT;
                        document.Add(locationDateParagraph);


                        string wwwrootPath = _env.WebRootPath; // Dapatkan path wwwroot dari IWebHostEnvironment
                        var relativePath = "layout/assets";
                        // The signature image file is named after the doctor's numeric DoctorID
                        // with ".png", inside the configured signature folder under
                        // wwwroot/layout/assets.
                        var DocFilename = string.Format("{0}.png", (string)doctor?.DoctorID?.ToString());

                        var signature = Path.Combine(wwwrootPath, relativePath, eklaimSetting.Value.PathDoctorSign, DocFilename);
                        var docSigntable = new PdfPTable(1);
                        docSigntable.WidthPercentage = 100;
                        docSigntable.DefaultCell.Border = 0;
                        int isDocSignFound = 0;
                        // Sign modes are matched exactly: "Y" and "QR" take priority, and any
                        // other value falls back to the stored image when the file exists.
                        if (sign == "Y")
                        {
                            // Menyisipkan tandatangan digital

                            var cell = new PdfPCell(new Phrase("#FIND", new iTextSharp.text.Font(normalFont8.BaseFont, normalFont8.Size, normalFont8.Style, iTextSharp.text.BaseColor.WHITE)));
                            cell.FixedHeight = 70f; //set height from cell
                            cell.Border = 0;
                            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                            cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                            docSigntable.AddCell(cell);
                            document.Add(docSigntable);
                        }
                        else if (sign == "QR")
                        {
                            // Menyisipkan tandatangan qrcode digital
                            var cell = new PdfPCell(CreateQrCode(digitalSign, writer));
                            cell.Border = 0;
                            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                            cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                            cell.PaddingTop = 5f;
                            docSigntable.AddCell(cell);
                            // isDocSignFound marks that a visible signature was drawn. Then the
                            // doctor's name is printed with the SIP number; otherwise, and in mode
                            // "Y", only the name is printed.
                            isDocSignFound = 1;
                            document.Add(docSigntable);
                        }
                        else if (File.Exists(signature))
                        {
                            // Menyisipkan gambar tandatangan digital
                            var imageSign = iTextSharp.text.Image.GetInstance(signature);
                            // ScaleToFit keeps the aspect ratio within 140 by 70 points, so a 400
                            // by 100 image becomes 140 by 35.
                            imageSign.ScaleToFit(140f, 70f); //set widht and height
                            var cell = new PdfPCell(imageSign);
                            cell.Border = 0;
                            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                            cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                            cell.PaddingTop = 5f;
                            docSigntable.AddCell(cell);
                            isDocSignFound = 1;
                            document.Add(docSigntable);
                        }

                        // Menambahkan signature di bawah Nama Dokter
                        if (isDocSignFound != 0)
                        {
                            string signFormat = "{0}\nSIP : {1}";

                            var doctorParagraph = new Paragraph(string.Format(signFormat, doctor?.FirstName?.ToString(), doctor?.NoSIP?.ToString()), font8);
                            doctorParagraph.Alignment = Element.ALIGN_RIGHT;
                            document.Add(doctorParagraph);

                        }
                        else
                        {
                            // Without a drawn signature, only the doctor's first name goes under
                            // the place-and-date line.
                            string signFormat = "{0}";
                            var doctorParagraph = new Paragraph(string.Format(signFormat, (string)doctor?.FirstName?.ToString()), font8);
                            doctorParagraph.Alignment = Element.ALIGN_RIGHT;
                            document.Add(doctorParagraph);
                        }
                    }

                }

                // Close flushes the PDF into memoryStream; it must come before the rewind, and
                // before CreateAbsoluteObject reads the bytes.
                document.Close();

                // Rewinding lets the caller, or CreateAbsoluteObject, read the PDF from its first
                // byte.
                memoryStream.Position = 0;
                if (sign == "Y")
                {
                    // The signing data comes from the doctor row chosen at the start; a missing
                    // doctor gives null values in the tuple.
                    string keywordSign = doctor?.KeywordSign;
                    string emailSign = doctor?.EmailSign;
                    string pinSign = doctor?.PinSign;
                    return (CreateAbsoluteObject(memoryStream, writer, "#FIND", keywordSign, null!), digitalSign, keywordSign, emailSign, pinSign);
                }
                else
                {
                    // Outside mode "Y" the stream is returned as drawn, with empty strings instead
                    // of signing data.
                    return (memoryStream, $"", $"", $"", $"");
                }


            }
            catch (Exception ex)
            {
                // Every failure, including the no-data exception above, ends here: the case ID is
                // logged and all five slots come back null, so callers must check the stream
                // before using it.
                logger.LogError(ex, $"Cetak Form Anatomi Pathology Error {caseId}", ex.Message);
                return (null!, null!, null!, null!, null!);

            }

        }
    }
}
