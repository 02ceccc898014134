/*
 * Builds a one-page-or-more A4 medical resume ("RESUME MEDIS") PDF in memory for an outpatient or
 * inpatient case and returns it with signing data. The one method loads the case record and about
 * a dozen report sections, then writes them top to bottom. The order is: hospital header, title
 * beside patient details, admission and discharge times, origin and destination, one long
 * three-column clinical table, and a signature block. The sign argument picks the signature style.
 * Only "Y" passes the finished stream through CreateAbsoluteObject and returns the doctor's
 * signing keyword, email and PIN. Any exception is logged and turns into a tuple of five nulls.
 */
using CoreEntities;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.AspNetCore.Http;

namespace CoreRepositories.Services;

public partial class EklaimService : IEklaimService
{
    /// <summary>
    /// Returns (PDF stream, QR/signature text, keyword, email, PIN). On success the stream is
    /// rewound to position 0. kategori "IP" gives the inpatient layout and any other non-empty
    /// value gives the outpatient one. A null or empty kategori is replaced by the case's own
    /// category. isUseSign only matters when sign is neither "Y" nor "QR".
    /// </summary>
    public async Task<(MemoryStream, string, string, string, string)> CetakResumeMedisRajalInap(string caseId, string sign, string kategori, bool isUseSign = true)
    {

        try
        {
            var memoryStream = new MemoryStream();
            // A4 with 36pt margins on every side, i.e. half an inch; the page-break check near the
            // signature block adds 70pt to this bottom margin.
            var document = new Document(PageSize.A4, 36f, 36f, 36f, 36f);
            var writer = PdfWriter.GetInstance(document, memoryStream);
            // document.Close() below would otherwise close memoryStream too; keeping it open is
            // what lets the method rewind and return the stream afterwards.
            writer.CloseStream = false;

            document.Open();

            // Four Helvetica fonts are used throughout: 11pt bold for titles, 9pt bold for section
            // captions, 9pt regular for body text, and 7pt for the signature marker text.
            iTextSharp.text.Font fontTitle = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 11);
            iTextSharp.text.Font fontCaption = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 9);
            var fontNormal = FontFactory.GetFont(FontFactory.HELVETICA, 9);
            iTextSharp.text.Font fontTiny = FontFactory.GetFont(FontFactory.HELVETICA, 7);

            // Header
            PdfPTable layout = new PdfPTable(2)
            {
                WidthPercentage = 100,
                DefaultCell = { Border = 0 }
            };
            // Relative widths 1:3 give the logo a quarter of the page width and the hospital name,
            // address and phone the remaining three quarters.
            layout.SetWidths(new float[] { 1f, 3f });

            // Logo 
            PdfPCell cellLogo = new PdfPCell()
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_LEFT,
                VerticalAlignment = Element.ALIGN_MIDDLE,
                PaddingRight = 15
            };

            // The logo path is web root + "layout/assets" + configured folder + configured file
            // name; both parts come from eklaimSetting.
            var logoPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
            if (File.Exists(logoPath))
            {
                Image logo = Image.GetInstance(logoPath);
                // ScaleToFit keeps the aspect ratio, so the logo fits inside a 120 by 120pt box
                // without stretching.
                logo.ScaleToFit(120, 120);
                cellLogo.AddElement(logo);
            }
            else
            {
                // A single-space paragraph keeps the logo cell from being empty when the file is
                // missing, so the header row still has both columns.
                cellLogo.AddElement(new Paragraph(" "));
            }
            layout.AddCell(cellLogo);

            // Infomaasi RS
            PdfPCell cellInstansiInfo = new PdfPCell()
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_LEFT
            };

            var instansiName = new Paragraph(eklaimSetting.Value.CompanyHeader, fontTitle)
            {
                Alignment = Element.ALIGN_LEFT
            };
            cellInstansiInfo.AddElement(instansiName);

            var instansiAddress = new Paragraph(projectSetting.Value.Address, fontNormal)
            {
                Alignment = Element.ALIGN_LEFT
            };
            cellInstansiInfo.AddElement(instansiAddress);

            var instansiTelp = new Paragraph()
            {
                new Chunk("Telp: " + projectSetting.Value.Telp, fontNormal),
            };

            instansiTelp.Alignment = Element.ALIGN_LEFT;

            cellInstansiInfo.AddElement(instansiTelp);
            layout.AddCell(cellInstansiInfo);

            document.Add(layout);

            // A row of 209 dots serves as a dotted divider; "".PadLeft(209, '.') is simply 209 '.'
            // characters.
            document.Add(new Paragraph("".PadLeft(209, '.'), fontNormal));


            // caseIn is read as a dynamic record; a null record makes the member accesses below
            // throw, which ends in the catch block and a null tuple.
            var caseIn = await GetCaseId(caseId);

            // Example: kategori null and the case category "IP" gives "IP" and the title "RAWAT
            // INAP"; kategori "OP", or any value other than "IP", gives "RAWAT JALAN".
            kategori = string.IsNullOrEmpty(kategori) ? caseIn.category.ToString() : kategori;
            var judul = kategori == "IP" ? "RAWAT INAP" : "RAWAT JALAN";

            PdfPTable titleTable = new PdfPTable(2)
            {
                WidthPercentage = 100,
            };
            // Two equal halves: the left cell holds the two title lines, the right cell holds the
            // nested patient-detail table.
            titleTable.SetWidths(new float[] { 2.5f, 2.5f });


            PdfPCell cellTitle = new PdfPCell()
            {
                Border = 0
            };
            var titleResume = new Paragraph("RESUME MEDIS", fontTitle)
            {
                Alignment = Element.ALIGN_CENTER,
            };
            var titleKategori = new Paragraph(judul, fontTitle)
            {
                Alignment = Element.ALIGN_CENTER,
            };
            cellTitle.AddElement(titleResume);
            cellTitle.AddElement(titleKategori);
            cellTitle.HorizontalAlignment = Element.ALIGN_CENTER;
            cellTitle.VerticalAlignment = Element.ALIGN_MIDDLE;
            titleTable.AddCell(cellTitle);

            // Wrapper for the right half of titleTable; patientTable is placed inside it once all
            // patient rows are added.
            PdfPCell cell = new PdfPCell()
            {
                Border = 0
            };

            PdfPTable patientTable = new PdfPTable(3)
            {
                WidthPercentage = 100,
                DefaultCell = { Border = 0 }
            };
            // Column widths 2 : 0.3 : 4 for label, colon and value, so values get roughly twice
            // the label width.
            patientTable.SetWidths(new float[] { 2f, .3f, 4f });

            // Appends one borderless label ":" value row; it fills all three columns, so it only
            // suits three-column tables such as patientTable and analisa.
            void AddRow(PdfPTable table, string label, string value)
            {
                table.AddCell(new PdfPCell(new Phrase(label, fontNormal)) { Border = 0 });
                table.AddCell(new PdfPCell(new Phrase(":", fontNormal)) { Border = 0 });
                table.AddCell(new PdfPCell(new Phrase(value, fontNormal)) { Border = 0 });
            }

            void AddPatientRow(string label, string value)
            {
                AddRow(patientTable, label, value);
            }

            // Each section is fetched by its key string and kategori, awaited one after another;
            // any of them may come back null, which is why every read below uses ?. and ??
            // defaults.
            var ruangan = await GetResumeReport(caseId, "ruangan", kategori);
            var riwayatkesehatan = await GetResumeReport(caseId, "riwayatkesehatan", kategori);
            var pemeriksaanfisikmasuk = await GetResumeReport(caseId, "pemeriksaanfisikmasuk", kategori);
            var pemeriksaanfisik = await GetResumeReport(caseId, "pemeriksaanfisik", kategori);
            var tandavitalmasuk = await GetResumeReport(caseId, "tandavitalmasuk", kategori);
            var tandavitalkeluar = await GetResumeReport(caseId, "tandavitalkeluar", kategori);
            var kondisipulang = await GetResumeReport(caseId, "kondancarapulang", kategori);
            var tindaklanjut = await GetResumeReport(caseId, "tindaklanjut", kategori);
            var pasien = await GetResumeReport(caseId, "pasiendetail", kategori);
            var indikasi = await GetResumeReport(caseId, "indikasi", kategori);

            await GetTtdDokterRajal(caseId);

            // doctorId falls back to "" when the room section or its doctor is missing; it also
            // names the signature image file further down.
            string doctorId = ruangan?.doctorId ?? "";
            var dokter = await GetDoctorByDoctorId(doctorId);
            string namaDokter = dokter?.FirstName;
            string noSip = dokter?.NoSIP ?? "";

            AddPatientRow("Nama", caseIn.Description.ToString());
            AddPatientRow("No.MR", caseIn.PatientCode.ToString());
            // intakeDate is parsed with DateTime.Parse and reprinted as dd/MM/yyyy, then
            // intakeTime is appended as is; an unparsable date throws into the catch block.
            AddPatientRow("Tgl Kunjungan", DateTime.Parse(caseIn.intakeDate.ToString()).ToString("dd/MM/yyyy") + " " + caseIn.intakeTime.ToString());
            AddPatientRow("Tgl Lahir", $"{caseIn.tgl} / {caseIn.UMUR.ToString()} th");
            // Only "L" maps to "Laki-laki"; every other value, including empty, prints
            // "Perempuan".
            AddPatientRow("Jenis Kelamin", (caseIn.jk.ToString() == "L") ? "Laki-laki" : "Perempuan");
            AddPatientRow("Alamat", caseIn.alamat?.ToString());
            AddPatientRow("No.Telp", caseIn.noTelp?.ToString());
            AddPatientRow("Dokter", namaDokter);

            cell.AddElement(patientTable);
            titleTable.AddCell(cell);

            document.Add(titleTable);
            document.Add(new Paragraph("".PadLeft(209, '.'), fontNormal));

            // The negative SpacingAfter pulls the following line separator 10pt up, tight under
            // the admission and discharge times.
            PdfPTable header = new PdfPTable(2)
            {
                WidthPercentage = 100,
                SpacingAfter = -10f
            };
            header.SetWidths(new float[] { 1f, 1f });


            header.AddCell(new PdfPCell(new Phrase($"Tgl & Jam Masuk : {pasien?.dateTimeIn}", fontNormal))
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_LEFT,
                VerticalAlignment = Element.ALIGN_MIDDLE,
            });
            header.AddCell(new PdfPCell(new Phrase($"Tgl & Jam Keluar : {pasien?.dateTimeOut}", fontNormal))
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_LEFT,
                VerticalAlignment = Element.ALIGN_MIDDLE,
            });

            document.Add(header);
            // A 1pt black rule across 100% of the width, drawn 1pt below the text baseline.
            document.Add(
                new Chunk(new LineSeparator(1f, 100, BaseColor.BLACK, Element.ALIGN_CENTER, -1f))
            );

            PdfPTable penanggungjawab = new PdfPTable(2)
            {
                WidthPercentage = 100,
            };
            penanggungjawab.SetWidths(new float[] { 1f, 1f });
            penanggungjawab.SpacingAfter = 10f;
            // The card number comes from PlanNo, then EmployeeID if PlanNo is blank; it is only
            // used when the room section has no origin.
            string penanggung = caseIn?.PlanNo ?? string.Empty;
            if (string.IsNullOrWhiteSpace(penanggung))
            {
                penanggung = caseIn?.EmployeeID ?? string.Empty;
            }

            string asal;
            // Origin: the room section's asal when present. Otherwise the BPJS participant lookup
            // supplies the provider name. If no card number was found yet, the SEP lookup by noSep
            // supplies noKartu first. Any missing link leaves asal null and prints an empty value.
            if (!string.IsNullOrEmpty(ruangan?.asal?.ToString()))
            {
                asal = ruangan.asal;
            }
            else
            {
                if (string.IsNullOrEmpty(penanggung))
                {
                    var sepBpjs = await GetSepBpjs(caseIn?.noSep?.ToString());
                    penanggung = sepBpjs?.response?.list?.peserta?.noKartu?.ToString();
                }

                var pesertaBpjsData = await GetPesertaBpjs(penanggung);
                asal = pesertaBpjsData?.response?.list?.peserta?.provUmum?.nmProvider?.ToString();
            }

            // Outpatients ("OP") get the label "Asal"; every other category gets "Asal Ruangan".
            var t_asal = kategori == "OP" ? "Asal" : "Asal Ruangan";
            
            penanggungjawab.AddCell(new PdfPCell(new Phrase(t_asal  + " : " + asal, fontCaption))
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_LEFT,
                VerticalAlignment = Element.ALIGN_MIDDLE,
            });

            penanggungjawab.AddCell(new PdfPCell(new Phrase($"Tujuan : {ruangan?.tujuan}", fontCaption))
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_LEFT,
                VerticalAlignment = Element.ALIGN_MIDDLE,
            });

            document.Add(penanggungjawab);


            // All clinical sections go into this single three-column table (label 2, colon 0.1,
            // value 5), added to the document once at the end.
            PdfPTable analisa = new PdfPTable(3)
            {
                WidthPercentage = 100,
            };
            analisa.SetWidths(new float[] { 2f, .1f, 5f });

            // Section headers span all three columns on a light grey background with 5pt padding;
            // the same style repeats for every section below.
            var riwayatHeader = new PdfPCell(new Phrase("Riwayat Kesehatan & Keluhan", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };
            analisa.AddCell(riwayatHeader);
            AddRow(analisa, "Pernah dirawat sebelumnya", $"{riwayatkesehatan?.pernahDirawat ?? "-"} ,");
            AddRow(analisa, "Sakit yang sama", $"{riwayatkesehatan?.SakitYangSama ?? "-"}");
            AddRow(analisa, "Riwayat operasi", $"{riwayatkesehatan?.Operasi ?? "-"},");
            AddRow(analisa, "Riwayat penyakit keluarga", $"{riwayatkesehatan?.PenyakitKeluarga ?? "-"}");
            // keluhan is shown through Helper.CleanHtml when it has text; a null section or empty
            // keluhan shows "-".
            AddRow(analisa, "Keluhan", riwayatkesehatan == null ? "-" : !string.IsNullOrEmpty(riwayatkesehatan.keluhan) ? (Helper.CleanHtml(riwayatkesehatan.keluhan.ToString())) : "-");

            // The inpatient indication section is only added when the indikasi section exists and
            // its text is non-empty.
            if (indikasi != null && !string.IsNullOrEmpty(indikasi?.indikasi?.ToString()))
            {
                var indikasiRinap = new PdfPCell(new Phrase("Indikasi Rawat Inap", fontCaption))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5,
                    Border = 0
                };
                analisa.AddCell(indikasiRinap);

                AddRow(analisa, "Indikasi", $"{Helper.CleanHtml(indikasi?.indikasi?.ToString()) ?? "-"} ,");

            }

            // Inpatients get the header "Pemeriksaan Fisik Saat Masuk"; outpatients get plain
            // "Pemeriksaan Fisik".
            string saatMasuk = "";
            if (kategori == "IP")
            {
                saatMasuk = " Saat Masuk";
            }

            PdfPCell pemeriksaanFisikHeader = new PdfPCell(new Phrase($"Pemeriksaan Fisik{saatMasuk}", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };
            analisa.AddCell(pemeriksaanFisikHeader);


            // The admission GCS value is passed to GetKesadaran, and the result is printed after
            // it on the first vitals line.
            string GcsM = tandavitalmasuk?.gcs_saat_masuk;
            var kesadaranMasuk = GetKesadaran(GcsM);

            AddRow(analisa, "Pemeriksaan Fisik", $"{Helper.CleanHtml(pemeriksaanfisikmasuk?.pemeriksaanFisik ?? "")}");

            // The verbatim string keeps its source line breaks, giving one vital sign per line in
            // the value cell. Every missing value becomes "", so an empty section prints "GCS:  -
            // " and the bare units.
            string tandaMasuk = string.Format(@"GCS: {0} - {1}
Tekanan Darah: {2} mmHg
Frekuensi Nadi: {3} x/mnt
Frekuensi Nafas: {4} x/mnt
Suhu: {5} °C
Tinggi Badan: {6} cm
Berat Badan: {7} kg
SpO2: {8} %",
             new object[] {GcsM ?? "",
                kesadaranMasuk ?? "",
                 tandavitalmasuk?.td_saat_masuk ?? "",
                 tandavitalmasuk?.fnadi_saat_masuk ?? "",
                 tandavitalmasuk?.fnafas_saat_masuk ?? "",
                 tandavitalmasuk?.suhu_saat_masuk?? "",
                 tandavitalmasuk?.tb ?? "",
                 tandavitalmasuk?.bb_saat_masuk ?? "",
                 tandavitalmasuk?.spo_saat_masuk ??"",
             });


            AddRow(analisa, "Tanda-tanda vital", tandaMasuk);


            var diagnosa = new PdfPCell(new Phrase("Diagnosa", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };

            analisa.AddCell(diagnosa);

            var diagnosaText = String.Empty;
            // Each diagnosis gets its own row labelled by its kategori, with text "deskripsi_teks
            // deskripsi_icd - icdCode"; an empty list leaves only the "Diagnosa" header.
            List<dynamic> diagnosanya = await GetDiagnosaMedisAsync(caseId, kategori);
            if (diagnosanya.Count > 0)
            {
                foreach (var i in diagnosanya)
                {
                    diagnosaText = $"{i.deskripsi_teks} {i.deskripsi_icd} - {i.icdCode}";

                    AddRow(analisa, i?.kategori?.ToString(), diagnosaText);
                }

            }

            var terapi = new PdfPCell(new Phrase("Terapi", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };

            analisa.AddCell(terapi);

            var obat = "";

            // No drugs gives "Tidak Ada". Otherwise each Description becomes a "- name" line
            // followed by a newline, so three drugs give three lines.
            var terapiObat = await GetTerapiObay(caseId, kategori);
            if (terapiObat.Count() == 0)
            {
                obat = "Tidak Ada";
            }
            foreach (var i in terapiObat)
            {
                obat = obat  + string.Format(@"- {0}
", i.Description);
            }
            AddRow(analisa, "Terapi Obat", obat);

            var penunjang = new PdfPCell(new Phrase("Penunjang", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };

            analisa.AddCell(penunjang);

            var laboratorium = await GetLabDetailsAsync(caseId, kategori);

            var radiologi = await GetRadDetailsAsync(caseId, kategori);
            var Lab = "Tidak Ada";
            // Grouping by Description lists each lab examination once. Two "Hematologi" rows and
            // one "Urinalisis" give "- Hematologi\n- Urinalisis\n".
            var group = laboratorium?.GroupBy(x => (string)x.Description, g => g, (key, g) => new { Description = key, Name = g.Count() });

            // When groups exist, the "Tidak Ada" default is cleared before the lines are appended;
            // with zero groups it stays.
            Lab = group?.Count() == 0 ? Lab : "";
            foreach (var i in group)
                Lab = Lab +  $"- {i.Description}\n";

            AddRow(analisa, "Laboratorium", Lab);

            var Rad = "Tidak Ada";
            // Radiology follows the same rule: one line per distinct Description, or "Tidak Ada"
            // when there are no groups.
            var groupRad = radiologi?.GroupBy(x => (string)x.Description, g => g, (key, g) => new { Description = key, Name = g.Count() });

            Rad = groupRad?.Count() == 0 ? Rad : "";
            foreach (var i in groupRad)
                Rad = Rad + $"- {i.Description}\n";

            AddRow(analisa, "Radiologi", Rad);

            var prosedur = new PdfPCell(new Phrase("Prosedur Tindakan dan atau Operasi", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };
            analisa.AddCell(prosedur);
            var tindakan = await GetProsedurTindakan(caseId, kategori);

            // A null procedure record or empty tindakan text prints "Tidak Ada"; otherwise the
            // text is passed through Helper.CleanHtml with the row.
            var prosedurText = $"{(tindakan is null || string.IsNullOrEmpty(tindakan?.tindakan?.ToString()) ? "Tidak Ada" : tindakan.tindakan)}";

            AddRow(analisa, $"Prosedur", Helper.CleanHtml(prosedurText));

            // Evaluasi
            if (kategori == "IP")
            {
                // Only inpatients get the discharge examination and discharge vitals, read from
                // the separate pemeriksaanfisik and tandavitalkeluar sections.
                var pemeriksaanFisiskeluar = new PdfPCell(new Phrase("Pemeriksaan Fisik Saat Keluar", fontCaption))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5,
                    Border = 0
                };
                analisa.AddCell(pemeriksaanFisiskeluar);

                string GcsK = tandavitalkeluar?.gcs_saat_keluar;
                var kesadaranKeluar = GetKesadaran(GcsK);

                AddRow(analisa, "Pemeriksaan Fisik", $"{Helper.CleanHtml(pemeriksaanfisik?.pemeriksaanFisik ?? "")}");

                string tandaKeluar = string.Format(@"GCS: {0} - {1}
Tekanan Darah: {2} mmHg
Frekuensi Nadi: {3} x/mnt
Frekuensi Nafas: {4} x/mnt
Suhu: {5} °C
Tinggi Badan: {6} cm
Berat Badan: {7} kg
SpO2: {8} %",
                 new object[] { GcsK ?? "",
                kesadaranKeluar ?? "",
                 tandavitalkeluar?.td_saat_keluar ?? "",
                 tandavitalkeluar?.fnadi_saat_keluar ?? "",
                 tandavitalkeluar?.fnafas_saat_keluar ?? "",
                 tandavitalkeluar?.suhu_saat_keluar?? "",
                 tandavitalkeluar?.tb ?? "",
                 tandavitalkeluar?.bb_saat_keluar ?? "",
                 tandavitalkeluar?.spo_saat_keluar ??"",
                 });

                AddRow(analisa, "Tanda-tanda vital", tandaKeluar);
            }

            var planning = new PdfPCell(new Phrase("Kondisi dan Cara Pulang", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };
            analisa.AddCell(planning);

            // A missing kondancarapulang section leaves these values null, so the rows print an
            // empty value after the colon.
            AddRow(analisa, "Kondisi saat pulang", kondisipulang?.keadaan_keluar);
            AddRow(analisa, "Cara pulang", kondisipulang?.cara_keluar);

            var evaluasi = new PdfPCell(new Phrase("Tindak Lanjut", fontCaption))
            {
                Colspan = 3,
                BackgroundColor = BaseColor.LIGHT_GRAY,
                Padding = 5,
                Border = 0
            };

            analisa.AddCell(evaluasi);

            string date_evaluasi = tindaklanjut?.tanggal_tindak_lanjut?.ToString();

            // The action text and its date are joined with a space; when both are missing the cell
            // holds a single space.
            AddRow(analisa, "Tindak lanjut", tindaklanjut?.tindak_lanjut + " " + date_evaluasi);

            document.Add(analisa);


            document.Add(new Paragraph("\n"));



            // GetVerticalPosition(true) is the current y in points above the page bottom. Below
            // BottomMargin + 70 (36 + 70 = 106pt) a new page starts, so the signature block begins
            // with at least 70pt of room.
            var posisiCurr = writer.GetVerticalPosition(true);
            var minPosition = document.BottomMargin + 70;
            if (posisiCurr < minPosition)
            {
                document.NewPage();
            }
            PdfPTable tableTtd = new PdfPTable(1)
            {
                WidthPercentage = 100,
                DefaultCell = { Border = 0 }
            };

            string signDate = pasien?.signDate?.ToString();

            var ttdRight = new PdfPCell(new Phrase(eklaimSetting.Value.SignCity + ", " + signDate, fontNormal))
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_RIGHT,
                PaddingTop = 0f,
            };
            tableTtd.AddCell(ttdRight);

            var ttdB = new PdfPCell(new Phrase("Dokter Penanggung Jawab Pelayanan", fontNormal))
            {
                Border = 0,
                HorizontalAlignment = Element.ALIGN_RIGHT,
                PaddingTop = 3f,
            };
            tableTtd.AddCell(ttdB);

            bool useText = false;
            // The signature image is looked up as "<doctorId>.png" under the configured folder; an
            // empty doctorId looks for ".png".
            string ttdPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathDoctorSign, doctorId + ".png");

            // The same three-line text (configured prefix, doctor name, "No. SIP : ...") feeds the
            // QR code and is returned as the second tuple item when sign is "Y".
            var qrValue = $"{eklaimSetting.Value.QrValueDigitalSign}\n{namaDokter?.ToString()}\nNo. SIP : {noSip?.ToString()}";

            // KESELAMATAN PASIEN
            if (sign == "Y")
            {
                // For "Y", the marker "#FIND" is written in white 7pt text inside a 70pt-high
                // cell. The text does not show on the page, but CreateAbsoluteObject is given the
                // same string when the stream is returned.
                var cell1 = new PdfPCell(new Phrase("#FIND", new iTextSharp.text.Font(fontTiny.BaseFont, fontTiny.Size, fontTiny.Style, BaseColor.WHITE)))
                {
                    FixedHeight = 70f,
                    Border = 0,
                    PaddingTop = 10,
                    PaddingRight = 50,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    VerticalAlignment = Element.ALIGN_MIDDLE
                };
                tableTtd.AddCell(cell1);
            }
            // QR
            else if (sign == "QR")
            {
                // For "QR", the cell holds the QR code built from qrValue by CreateQrCode on this
                // writer.
                var cell1 = new PdfPCell(CreateQrCode(qrValue, writer))
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    VerticalAlignment = Element.ALIGN_MIDDLE,
                    PaddingTop = 5
                };
                tableTtd.AddCell(cell1);
            }

            else if (File.Exists(ttdPath) & isUseSign)
            {
                // Normal
                useText = true;
                // Both conditions are needed: the doctor's image file must exist and isUseSign
                // must be true. ScaleToFit(140, 70) keeps the image within 140 by 70pt.
                var image = Image.GetInstance(ttdPath);
                image.ScaleToFit(140, 70);
                var cell1 = new PdfPCell(image)
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    VerticalAlignment = Element.ALIGN_MIDDLE,
                    PaddingTop = 5
                };
                tableTtd.AddCell(cell1);
            }
            else
            {
                // Without a usable signature, a 40pt blank cell leaves room for a handwritten
                // signature.
                useText = true;
                var cell1 = new PdfPCell(new Phrase(""))
                {
                    Border = 0,
                    FixedHeight = 40f
                };
                tableTtd.AddCell(cell1);
            }

            // useText is true for the image and blank branches, which print the doctor's name and
            // SIP number; the "Y" and "QR" branches print the name only.
            if (useText)
            {
                var cell1 = new PdfPCell(new Phrase(namaDokter, fontNormal))
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    PaddingTop = 5
                };
                tableTtd.AddCell(cell1);
                var cell2 = new PdfPCell(new Phrase(noSip, fontNormal))
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                };
                tableTtd.AddCell(cell2);

            }
            else
            {

                var cell1 = new PdfPCell(new Phrase(namaDokter, fontNormal))
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    PaddingTop = 5
                };
                tableTtd.AddCell(cell1);
            }

            document.Add(tableTtd);
            document.Close();

            // Rewinding is needed because the writer leaves the position at the end of the written
            // PDF; callers read from the start.
            memoryStream.Position = 0;

            // Any sign other than "Y" returns the plain stream with four empty strings.
            if (sign != "Y")
            {
                return (memoryStream, "", "", "", "");
            }
            else
            {
                string keywordSign = dokter?.KeywordSign;
                string emailSign = dokter?.EmailSign;
                string pinSign = dokter?.PinSign;

                // For "Y", the stream, writer, marker text and the doctor's KeywordSign go to
                // CreateAbsoluteObject, and its result is returned with the QR text and the
                // doctor's keyword, email and PIN.
                return (CreateAbsoluteObject(memoryStream, writer, "#FIND", keywordSign, null), qrValue, keywordSign, emailSign, pinSign);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged with the case id; callers must treat a null stream as a
            // failed print.
            logger.LogError(ex, "Cetak Resume Medis Rawat Jalan / INAP Error " + caseId, ex.Message);

            return (null, null, null, null, null);
        }
    }
}
