/*
 * Renders an A4 medical resume PDF for a numeric case id into memory, as inpatient or outpatient
 * by kategori. The single private method fetches the case record and a set of report sections,
 * lays them out as header, patient block, origin/destination line, clinical table and signature
 * footer, then closes the document. Detail rows go through PasienDetail and emrReportTable, which
 * receive patientTable by reference. The method assigns to fontNormal and patientTable without
 * declaring them, so those two belong to the class rather than to the call. sign "Y" additionally
 * routes the stream through CreateAbsoluteObject and returns signing data; errors are logged and
 * produce a null tuple.
 */
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        #region eklaim resume medis

        /// <summary>
        /// Returns (pdfStream, digitalSignData, keywordSign, emailSign, pinSign); the last four are
        /// empty strings unless sign is "Y". Defaults: sign "N" (plain footer), isUseSign false (no
        /// image signature), kategori "IP". The case's own category is therefore only used when the
        /// caller passes null or "".
        /// </summary>
        private async Task<(MemoryStream pdfStream, string digitalSignData, string keywordSign, string emailSign, string pinSign)> CetakResumeMedisRawatJalanInapV2(int caseId, string sign = "N", bool isUseSign = false, string kategori = "IP")
        {
            try
            {

                MemoryStream pdfStream = new();
                // A4 with 36pt (half-inch) margins; the footer page-break check adds 70pt to this
                // bottom margin.
                Document doc = new(PageSize.A4, 36f, 36f, 36f, 36f);
                PdfWriter writer = PdfWriter.GetInstance(doc, pdfStream);
                // Stops doc.Close() from closing pdfStream, so the stream is still usable when it
                // is rewound and returned.
                writer.CloseStream = false;
                doc.Open();
                Font fonttitletable = FontFactory.GetFont("Helvetica-Bold", 11);
                Font fonttitle = FontFactory.GetFont("Helvetica-Bold", 9);
                // fontNormal is assigned here rather than declared, so it is a class member; it is
                // the 9pt body font for the rest of this method.
                fontNormal = FontFactory.GetFont("Helvetica", 9);
                Font fontNormalSmall = FontFactory.GetFont("Helvetica", 7);
                PdfPTable headTable = new(2);
                headTable.WidthPercentage = 100;
                headTable.DefaultCell.Border = Rectangle.NO_BORDER;
                // Header proportions 1:3: the logo takes a quarter of the width, the hospital text
                // three quarters.
                headTable.SetWidths(new float[] { 1f, 3f });
                PdfPCell headCell1 = new PdfPCell();
                headCell1.Border = Rectangle.NO_BORDER;
                headCell1.HorizontalAlignment = Element.ALIGN_LEFT;
                headCell1.VerticalAlignment = Element.ALIGN_MIDDLE;
                headCell1.PaddingRight = 15;
                // The logo is web root + "layout/assets" + the configured logo folder and file;
                // when missing, a single-space paragraph keeps the logo cell non-empty.
                string logoOrg = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                if (File.Exists(logoOrg))
                {
                    iTextSharp.text.Image png = iTextSharp.text.Image.GetInstance(logoOrg);
                    // ScaleToFit keeps the logo's aspect ratio inside 120 by 120pt.
                    png.ScaleToFit(120f, 120f);
                    headCell1.AddElement(png);
                }
                else
                {
                    headCell1.AddElement(new Paragraph(" "));
                }
                headTable.AddCell(headCell1);

                PdfPCell headCell2 = new();
                headCell2.Border = Rectangle.NO_BORDER;
                headCell2.HorizontalAlignment = Element.ALIGN_LEFT;
                // The right header cell stacks the configured company name in 11pt bold, then the
                // project address and the "Telp:" line in 9pt.
                Paragraph orgTitle = new(eklaimSetting.Value.CompanyHeader, fonttitletable)
                {
                    Alignment = Element.ALIGN_LEFT,
                };
                headCell2.AddElement(orgTitle);
                Paragraph alamat = new(projectSetting.Value.Address, fontNormal)
                {
                    Alignment = Element.ALIGN_LEFT,
                };
                headCell2.AddElement(alamat);
                Paragraph cp = new();
                cp.Add(new Chunk("Telp: " + projectSetting.Value.Telp, fontNormal));
                cp.Alignment = Element.ALIGN_LEFT;
                headCell2.AddElement(cp);
                headTable.AddCell(headCell2);
                doc.Add(headTable);
                // new string('.', 209) draws a dotted divider of 209 dots.
                doc.Add(new Paragraph(new string('.', 209), fontNormal));
                // pasienData is dynamic; a null record makes the following member reads throw into
                // the catch block.
                dynamic? pasienData = await GetCaseId(caseId);
                // With kategori "IP" the title reads "RAWAT INAP"; any other value gives "RAWAT
                // JALAN".
                kategori = string.IsNullOrEmpty(kategori) ? pasienData.category.ToString() : kategori;
                string title = kategori == "IP" ? "RAWAT INAP" : "RAWAT JALAN";
                PdfPTable table = new(2);
                table.WidthPercentage = 100;
                // Two equal columns: titles on the left, the nested patient table on the right
                // inside cell1.
                table.SetWidths(new float[] { 2.5f, 2.5f });
                PdfPCell cell = new();
                cell.Border = Rectangle.NO_BORDER;
                Paragraph paragraph1 = new("RESUME MEDIS", fonttitletable) { Alignment = Element.ALIGN_CENTER };
                Paragraph paragraph2 = new(title, fonttitletable) { Alignment = Element.ALIGN_CENTER };
                cell.AddElement(paragraph1);
                cell.AddElement(paragraph2);
                cell.HorizontalAlignment = Element.ALIGN_CENTER;
                cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                table.AddCell(cell);
                PdfPCell cell1 = new();
                cell1.Border = Rectangle.NO_BORDER;
                // patientTable is also a class member, rebuilt here as a fresh three-column table
                // (2 : 0.3 : 4) before the patient rows are written.
                patientTable = new PdfPTable(3);
                patientTable.WidthPercentage = 100;
                patientTable.DefaultCell.Border = Rectangle.NO_BORDER;
                patientTable.SetWidths(new float[] { 2, 0.3f, 4 });
                // Ten report sections are fetched one at a time by key string, kategori and an
                // empty fourth argument; each may be null, so every read below is null-guarded.
                dynamic? ruangan = await GetResumeReport(caseId, "ruangan", kategori, "");
                dynamic? dataRiwayatKesehatan = await GetResumeReport(caseId, "riwayatkesehatan", kategori, "");
                dynamic? dataPemeriksaanFisikMasuk = await GetResumeReport(caseId, "pemeriksaanfisikmasuk", kategori, "");
                dynamic? pemeriksaanFisik = await GetResumeReport(caseId, "pemeriksaanfisik", kategori, "");
                dynamic? dataTandaVitalMasuk = await GetResumeReport(caseId, "tandavitalmasuk", kategori, "");
                dynamic? dataTandaVitalKeluar = await GetResumeReport(caseId, "tandavitalkeluar", kategori, "");
                dynamic? kondancarapulang = await GetResumeReport(caseId, "kondancarapulang", kategori, "");
                dynamic? tindakLanjut = await GetResumeReport(caseId, "tindaklanjut", kategori, "");
                dynamic? infoPasien = await GetResumeReport(caseId, "pasiendetail", kategori, "");
                dynamic? indikasiRawatInap = await GetResumeReport(caseId, "indikasi", kategori, "");
                await GetTtdDokterRajal(caseId);

                // doctorId defaults to "" when the room section or its doctor is absent; the
                // footer signature file name is built from it too.
                string doctorId = ruangan?.doctorId ?? "";
                dynamic? dokter = await GetDoctorByDoctorId(doctorId);
                string dokterName = dokter?.FirstName;
                string dokterSip = dokter?.NoSIP ?? "";

                PasienDetail("Nama", pasienData.Description.ToString(), ref patientTable);
                PasienDetail("No.MR", pasienData.PatientCode.ToString(), ref patientTable);
                // intakeDate goes through DateTime.Parse and is reprinted as dd/MM/yyyy with
                // intakeTime appended; an unparsable value throws into the catch block.
                PasienDetail("Tgl Kunjungan", DateTime.Parse(pasienData.intakeDate.ToString()).ToString("dd/MM/yyyy") + " " + pasienData.intakeTime.ToString(), ref patientTable);
                PasienDetail("Tgl Lahir", $"{pasienData.tgl} / {pasienData.UMUR.ToString()} th", ref patientTable);
                // "L" prints "Laki-laki"; any other value, empty included, prints "Perempuan".
                PasienDetail("Jenis Kelamin", pasienData.jk.ToString() == "L" ? "Laki-laki" : "Perempuan", ref patientTable);
                PasienDetail("Alamat", pasienData.alamat?.ToString(), ref patientTable);

                PasienDetail("No.Telp", pasienData.noTelp?.ToString(), ref patientTable);
                PasienDetail("Dokter", dokterName, ref patientTable);

                cell1.AddElement(patientTable);
                table.AddCell(cell1);
                doc.Add(table);
                doc.Add(new Paragraph(new string('.', 209), fontNormal));
                PdfPTable headerAsalTable = new(2)
                {
                    WidthPercentage = 100,
                    SpacingAfter = -10f
                };

                headerAsalTable.SetWidths(new float[] { 1, 1 });

                // The cast result may be null; string.Format then prints the label with nothing
                // after the colon.
                string tglMasuk = string.Format("Tgl & Jam Masuk : {0}", (string)infoPasien?.dateTimeIn?.ToString());
                headerAsalTable.AddCell(new PdfPCell(new Phrase(tglMasuk, fontNormal)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_LEFT, VerticalAlignment = Element.ALIGN_MIDDLE });

                string tglKeluar = string.Format("Tgl & Jam Keluar : {0}", (string)infoPasien?.dateTimeOut?.ToString());
                headerAsalTable.AddCell(new PdfPCell(new Phrase(tglKeluar, fontNormal)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_LEFT, VerticalAlignment = Element.ALIGN_MIDDLE });


                doc.Add(headerAsalTable);
                // A 1pt black rule spanning the full width, offset 1pt below the baseline.
                doc.Add(new Chunk(new LineSeparator(1.0F, 100f, BaseColor.BLACK, Element.ALIGN_CENTER, -1)));

                PdfPTable headerTable = new(2)
                {
                    WidthPercentage = 100
                };

                headerTable.SetWidths(new float[] { 1, 1 });
                headerTable.SpacingAfter = 10; // Setel jarak bawah

                // Card number: PlanNo, or EmployeeID when PlanNo is blank. It is only used below
                // when the room section gives no origin.
                string noPlan = pasienData?.PlanNo ?? string.Empty;
                if (string.IsNullOrWhiteSpace(noPlan))
                {
                    noPlan = pasienData?.EmployeeID ?? string.Empty;
                };

                string asal = "";

                // Origin text comes from ruangan.asal when present. Otherwise it is the provider
                // name from the BPJS participant lookup. When no card number was found, noKartu
                // from the SEP lookup by noSep is used first. A failed chain leaves asal null.
                if (!string.IsNullOrEmpty(ruangan?.asal?.ToString()))
                {
                    asal = ruangan.asal;
                }
                else
                {
                    if (string.IsNullOrEmpty(noPlan))
                    {
                        dynamic? sepData = await GetSepBpjs(pasienData?.noSep?.ToString());
                        noPlan = sepData?.response?.list?.peserta?.noKartu?.ToString();
                    }
                    dynamic? pesertaData = await GetPesertaBpjs(noPlan);
                    asal = pesertaData?.response?.list?.peserta?.provUmum?.nmProvider?.ToString();
                }

                // Outpatients ("OP") are labelled "Asal"; all other categories use "Asal Ruangan".
                string labelAsal = kategori == "OP" ? "Asal" : "Asal Ruangan";

                PdfPCell cellAsal = new PdfPCell(new Phrase(labelAsal + " : " + asal, fonttitle)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_LEFT, VerticalAlignment = Element.ALIGN_MIDDLE };

                headerTable.AddCell(cellAsal);

                PdfPCell cellTujuan = new(new Phrase($"Ruang Rawat : {ruangan?.tujuan}", fonttitle)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_LEFT, VerticalAlignment = Element.ALIGN_MIDDLE };

                headerTable.AddCell(cellTujuan);

                doc.Add(headerTable);

                //Riwayat Kesehatan,
                PdfPTable table3 = new(3);
                // Every clinical section below is written into table3 (label 2, colon 0.1, value
                // 5), which is added to the document once, after the follow-up section.
                table3.WidthPercentage = 100;
                table3.SetWidths(new float[] { 2, 0.1f, 5 });

                // Section headers span all three columns with a light grey background and 5pt
                // padding; each later section header repeats this style.
                PdfPCell cell6 = new PdfPCell(new Phrase("Riwayat Kesehatan & Keluhan", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(cell6);

                // Missing history fields fall back to "-" before formatting, so a null section
                // prints "-" in each row.
                object pernahDirawat = dataRiwayatKesehatan?.pernahDirawat ?? "-";
                emrReportTable(table3, "Pernah dirawat sebelumnya", string.Format("{0} ,", pernahDirawat), ref patientTable);

                object sakitYgSama = dataRiwayatKesehatan?.SakitYangSama ?? "-";
                emrReportTable(table3, "Sakit yang sama", string.Format("{0}", sakitYgSama), ref patientTable);

                object riwayatOP = dataRiwayatKesehatan?.Operasi ?? "-";
                emrReportTable(table3, "Riwayat operasi", string.Format("{0},", riwayatOP), ref patientTable);

                object riwayatPenyakit = dataRiwayatKesehatan?.PenyakitKeluarga ?? "-";
                emrReportTable(table3, "Riwayat penyakit keluarga", string.Format("{0}", riwayatPenyakit), ref patientTable);

                // keluhan is passed through CleanHtml when non-empty; a missing section or empty
                // complaint prints "-".
                string keluhan = dataRiwayatKesehatan == null ? "-" : (!string.IsNullOrEmpty(dataRiwayatKesehatan.keluhan) ? CoreEntities.Tool.Helper.CleanHtml(dataRiwayatKesehatan.keluhan.ToString()) : "-");
                emrReportTable(table3, "Keluhan", keluhan, ref patientTable);

                // The inpatient indication header and row are only written when the indikasi
                // section exists and its text is non-empty.
                if (indikasiRawatInap != null && !string.IsNullOrEmpty(indikasiRawatInap?.indikasi?.ToString()))
                {
                    PdfPCell cellIndikasiRanap = new PdfPCell(new Phrase("Indikasi Rawat Inap", fonttitle))
                    {
                        Colspan = 3,
                        BackgroundColor = BaseColor.LIGHT_GRAY,
                        Padding = 5f,
                        Border = Rectangle.NO_BORDER,
                    };
                    table3.AddCell(cellIndikasiRanap);

                    emrReportTable(table3, "Indikasi", $"{CoreEntities.Tool.Helper.CleanHtml(indikasiRawatInap?.indikasi?.ToString()) ?? "-"} ,", ref patientTable);

                }

                // Inpatients see "Pemeriksaan Fisik Saat Masuk"; outpatients see "Pemeriksaan
                // Fisik".
                string teksPemeriksaanFisikMasuk = $"Pemeriksaan Fisik" + (kategori == "IP" ? " Saat Masuk" : "");
                PdfPCell pemeriksaanFisikMasuk = new PdfPCell(new Phrase($"{teksPemeriksaanFisikMasuk}", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(pemeriksaanFisikMasuk);
                string gcsMasuk = dataTandaVitalMasuk?.gcs_saat_masuk;
                // The admission GCS is handed to GetKesadaran; the returned text follows the score
                // on the first vitals line.
                string kesadaranMasuk = GetKesadaran(gcsMasuk);
                string pemeriksaanFisikMasukTxt = $"{CoreEntities.Tool.Helper.CleanHtml(dataPemeriksaanFisikMasuk?.pemeriksaanFisik ?? "")}";
                emrReportTable(table3, $"Pemeriksaan Fisik", $"{pemeriksaanFisikMasukTxt}", ref patientTable);

                // One vital sign per line via \n; the same format string is reused for discharge
                // vitals. Missing values become "", so empty data prints only labels and units.
                string tandaVitalFormat = "GCS: {0} - {1}\nTekanan Darah: {2} mmHg\nFrekuensi Nadi: {3} x/mnt\nFrekuensi Nafas: {4} x/mnt\nSuhu: {5} °C\nTinggi Badan: {6} cm\nBerat Badan: {7} kg\nSpO2: {8} %";
                string ttvSaatMasukTxt = string.Format(tandaVitalFormat,
                 gcsMasuk ?? "",
                 kesadaranMasuk ?? "",
                 dataTandaVitalMasuk?.td_saat_masuk ?? "",
                 dataTandaVitalMasuk?.fnadi_saat_masuk ?? "",
                 dataTandaVitalMasuk?.fnafas_saat_masuk ?? "",
                 dataTandaVitalMasuk?.suhu_saat_masuk ?? "",
                 dataTandaVitalMasuk?.tb ?? "",
                 dataTandaVitalMasuk?.bb_saat_masuk ?? "",
                 dataTandaVitalMasuk?.spo_saat_masuk ?? "");

                emrReportTable(table3, $"Tanda-tanda vital", $"{ttvSaatMasukTxt}", ref patientTable);

                // Diagnosa
                PdfPCell cell9 = new PdfPCell(new Phrase("Diagnosa", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(cell9);
                var strDiagnosa = string.Empty;

                // Each diagnosis becomes its own row, labelled by its kategori and showing
                // "deskripsi_teks deskripsi_icd - icdCode"; no rows means only the "Diagnosa"
                // header appears.
                List<dynamic> diagnosaMedis = await GetDiagnosaMedisAsync(caseId, kategori, "");

                if (diagnosaMedis.Count() > 0)
                {
                    foreach (var item in diagnosaMedis)
                    {
                        strDiagnosa = $"{item.deskripsi_teks} {item.deskripsi_icd} - {item.icdCode}";
                        emrReportTable(table3, (string)item?.kategori?.ToString(), strDiagnosa, ref patientTable);
                    }
                }

                PdfPCell terapiCell = new PdfPCell(new Phrase("Terapi", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(terapiCell);
                var strObat = "";
                var terapiObat = await GetTerapiObay(caseId, kategori);
                // No drugs prints "Tidak Ada"; otherwise each drug Description is added as "-
                // name" plus a newline. Two drugs give "- A\n- B\n".
                if (terapiObat.Count() == 0)
                {
                    strObat = "Tidak Ada";
                }
                foreach (var item in terapiObat)
                {
                    strObat = strObat + $"- {item.Description}\n";
                }
                emrReportTable(table3, "Terapi Obat", strObat, ref patientTable);

                // Penunjang
                var penunjangCell = new PdfPCell(new Phrase("Penunjang", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(penunjangCell);
                var labReport = await GetLabDetailsAsync(caseId, kategori);
                var strLab = "";

                var radReport = await GetRadDetailsAsync(caseId, kategori);
                var strRad = "";

                //Laboratorium
                strLab = "Tidak Ada";

                // Grouping by Description lists each distinct lab test once; three rows
                // "Hematologi", "Hematologi", "Kimia" produce "- Hematologi\n- Kimia\n".
                var grupLabReport = labReport?.GroupBy(x => (string)x.Description).Select(g => new
                {
                    Description = g.Key,
                    Count = g.Count()
                });
                // The "Tidak Ada" default survives only when there are zero groups; otherwise it
                // is cleared before the lines are appended.
                strLab = grupLabReport.Count() == 0 ? strLab : "";
                foreach (var item in grupLabReport)
                {
                    strLab = strLab + "- " + item.Description + "\n";
                }
                emrReportTable(table3, $"Laboratorium", strLab, ref patientTable);
                //Radiologi
                strRad = "Tidak Ada";

                // Radiology follows the same rule: one line per distinct Description, or "Tidak
                // Ada" when there are none.
                var grupRadReport = radReport?.GroupBy(x => (string)x.Description).Select(g => new
                {
                    Description = g.Key,
                    Count = g.Count()
                });
                strRad = grupRadReport.Count() == 0 ? strRad : "";
                foreach (var item in grupRadReport)
                {
                    strRad = strRad + "- " + item.Description + "\n";
                }
                emrReportTable(table3, $"Radiologi", strRad, ref patientTable);


                // Prosedur
                PdfPCell prosedurCell = new PdfPCell(new Phrase("Prosedur Tindakan dan atau Operasi", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(prosedurCell);

                var prosedurTindakan = await GetProsedurTindakan(caseId, kategori);
                // A null procedure record or empty tindakan prints "Tidak Ada"; the chosen text is
                // passed through CleanHtml when the row is written.
                string prosedur = prosedurTindakan == null ? "Tidak Ada" : (!string.IsNullOrEmpty(prosedurTindakan.tindakan) ? prosedurTindakan.tindakan.ToString() : "Tidak Ada");

                emrReportTable(table3, $"Prosedur", CoreEntities.Tool.Helper.CleanHtml(prosedur), ref patientTable);

                // Only inpatients get the discharge examination, taken from the pemeriksaanfisik
                // and tandavitalkeluar sections, with the shared vitals format.
                if (kategori == "IP")
                {
                    // Pemeriksaan Fisik Saat Keluar
                    PdfPCell cell9Keluar = new PdfPCell(new Phrase("Pemeriksaan Fisik Saat Keluar", fonttitle))
                    {
                        Colspan = 3,
                        BackgroundColor = BaseColor.LIGHT_GRAY,
                        Padding = 5f,
                        Border = Rectangle.NO_BORDER
                    };
                    table3.AddCell(cell9Keluar);
                    string gcsKeluar = dataTandaVitalKeluar?.gcs_saat_keluar;
                    var kesadaranKeluar = GetKesadaran(gcsKeluar);
                    string teksPemeriksaanFisikKeluar = $"Pemeriksaan Fisik";
                    emrReportTable(table3, $"{teksPemeriksaanFisikKeluar}", $"{CoreEntities.Tool.Helper.CleanHtml(pemeriksaanFisik?.pemeriksaanFisik ?? "")}", ref patientTable);

                    string ttvSaatKeluarTxt = string.Format(tandaVitalFormat,
                    gcsKeluar ?? "",
                    kesadaranKeluar ?? "",
                    dataTandaVitalKeluar?.td_saat_keluar ?? "",
                    dataTandaVitalKeluar?.fnadi_saat_keluar ?? "",
                    dataTandaVitalKeluar?.fnafas_saat_keluar ?? "",
                    dataTandaVitalKeluar?.suhu_saat_keluar ?? "",
                    dataTandaVitalKeluar?.tb ?? "",
                    dataTandaVitalKeluar?.bb_saat_keluar ?? "",
                    dataTandaVitalKeluar?.spo_saat_keluar ?? "");
                    emrReportTable(table3, $"Tanda-tanda vital", $"{ttvSaatKeluarTxt}", ref patientTable);
                }
                PdfPCell kondisiCellHeader = new PdfPCell(new Phrase("Kondisi dan Cara Pulang", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(kondisiCellHeader);
                // A missing kondancarapulang section casts to null, leaving the value cell empty.
                emrReportTable(table3, $"Kondisi saat pulang", (string)kondancarapulang?.keadaan_keluar, ref patientTable);
                emrReportTable(table3, $"Cara pulang", (string)kondancarapulang?.cara_keluar, ref patientTable);


                // Tindak Lanjut
                PdfPCell rencanaCell = new PdfPCell(new Phrase("Tindak Lanjut", fonttitle))
                {
                    Colspan = 3,
                    BackgroundColor = BaseColor.LIGHT_GRAY,
                    Padding = 5f,
                    Border = Rectangle.NO_BORDER
                };
                table3.AddCell(rencanaCell);

                string tanggalTindakLanjut = tindakLanjut?.tanggal_tindak_lanjut?.ToString();
                // Action and date are joined by a space; with both missing the cell holds just "
                // ".
                string tindakLanjutText = tindakLanjut?.tindak_lanjut + " " + tanggalTindakLanjut;
                emrReportTable(table3, $"Tindak lanjut", tindakLanjutText, ref patientTable);

                doc.Add(table3);
                doc.Add(new Paragraph("\n"));
                // GetVerticalPosition(true) gives the remaining y position above the page bottom.
                // If it is under BottomMargin + 70 (36 + 70 = 106pt), the footer starts on a new
                // page with at least 70pt of room.
                float jarak = writer.GetVerticalPosition(true);
                float cekJarak = doc.BottomMargin + 70;

                if (jarak < cekJarak)
                {
                    doc.NewPage();
                }
                PdfPTable tableFoot = new(1);
                tableFoot.WidthPercentage = 100;
                tableFoot.DefaultCell.Border = Rectangle.NO_BORDER;

                string signDate = infoPasien?.signDate?.ToString();
                PdfPCell footer1 = new PdfPCell(new Phrase($"{eklaimSetting.Value.SignCity}, {signDate}", fontNormal))
                {
                    Border = Rectangle.NO_BORDER,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    PaddingTop = 0f
                };
                tableFoot.AddCell(footer1);

                string footer2String = "Dokter Penanggung Jawab Pelayanan";

                PdfPCell footer2 = new PdfPCell(new Phrase($"{footer2String}", fontNormal))
                {
                    Border = Rectangle.NO_BORDER,
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    PaddingTop = 3f
                };
                tableFoot.AddCell(footer2);
                // The signature image is expected at "<doctorId>.png" in the configured
                // doctor-sign folder.
                string pathTtd = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathDoctorSign, $"{doctorId}.png");
                // Three lines (configured prefix, doctor name, "No. SIP : ..."): the QR code
                // content, and the second returned item when sign is "Y".
                string digitalSignData = $"{eklaimSetting.Value.QrValueDigitalSign}\n{dokterName}\nNo. SIP : {dokterSip}";
                bool isTtdImage = false;

                if (sign == "Y")
                {
                    // sign "Y" writes "#FIND" in white 7pt text inside a 70pt-high cell; the text
                    // does not show on white paper, and CreateAbsoluteObject later receives the
                    // same string.
                    PdfPCell signCell = new PdfPCell(new Phrase("#FIND", new iTextSharp.text.Font(fontNormalSmall.BaseFont, fontNormalSmall.Size, fontNormalSmall.Style, BaseColor.WHITE)))
                    {
                        FixedHeight = 70,
                        PaddingTop = 10f,
                        PaddingRight = 50f,
                        Border = Rectangle.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_RIGHT,
                        VerticalAlignment = Element.ALIGN_MIDDLE
                    };
                    tableFoot.AddCell(signCell);
                }
                else if (sign == "QR")
                {
                    // sign "QR" places the QR code that CreateQrCode builds from digitalSignData
                    // with this writer.
                    PdfPCell ttdQr = new PdfPCell(CreateQrCode(digitalSignData, writer));
                    ttdQr.Border = Rectangle.NO_BORDER;
                    ttdQr.HorizontalAlignment = Element.ALIGN_RIGHT;
                    ttdQr.VerticalAlignment = Element.ALIGN_MIDDLE;
                    ttdQr.PaddingTop = 5f;
                    tableFoot.AddCell(ttdQr);
                }
                else if (File.Exists(pathTtd) & isUseSign)
                {
                    // Taken only when the doctor's PNG exists and isUseSign is true;
                    // ScaleToFit(140, 70) keeps the image inside 140 by 70pt. isTtdImage is set
                    // only in this branch.
                    isTtdImage = true;
                    iTextSharp.text.Image png = iTextSharp.text.Image.GetInstance(pathTtd);
                    png.ScaleToFit(140, 70);
                    PdfPCell ttdImg = new PdfPCell(png)
                    {
                        Border = Rectangle.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_RIGHT,
                        VerticalAlignment = Element.ALIGN_MIDDLE,
                        PaddingTop = 5f
                    };
                    tableFoot.AddCell(ttdImg);
                }
                else
                {
                    // Otherwise a 40pt blank cell leaves space for a handwritten signature.
                    PdfPCell ttdVoid = new PdfPCell(new Phrase(""))
                    {
                        Border = Rectangle.NO_BORDER,
                    };
                    ttdVoid.FixedHeight = 40f;
                    tableFoot.AddCell(ttdVoid);
                }
                // After an image signature, the doctor's name and SIP number are printed; every
                // other branch prints the name only.
                if (isTtdImage)
                {
                    PdfPCell footer3 = new(new Phrase($"{dokterName}", fontNormal))
                    {
                        Border = Rectangle.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_RIGHT,
                        PaddingTop = 5f,
                    };
                    tableFoot.AddCell(footer3);

                    PdfPCell sipCell = new(new Phrase($"{dokterSip}", fontNormal))
                    {
                        Border = Rectangle.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_RIGHT,
                    };
                    tableFoot.AddCell(sipCell);
                }
                else
                {
                    PdfPCell footer3 = new PdfPCell(new Phrase($"{dokterName}", fontNormal))
                    {
                        Border = Rectangle.NO_BORDER,
                        HorizontalAlignment = Element.ALIGN_RIGHT,
                        PaddingTop = 5f,
                    };
                    tableFoot.AddCell(footer3);
                }
                doc.Add(tableFoot);
                doc.Close();
                // Rewound so the caller reads the PDF from its first byte.
                pdfStream.Position = 0;

                // Any sign other than "Y" returns the plain stream and empty strings for the
                // signing fields.
                if (sign != "Y")
                {
                    return (pdfStream: pdfStream, digitalSignData: "", keywordSign: "", emailSign: "", pinSign: "");
                }
                string keywordSign = dokter?.KeywordSign;
                string emailSign = dokter?.EmailSign;
                string pinSign = dokter?.PinSign;
                // For "Y", CreateAbsoluteObject receives the stream, the writer, the "#FIND"
                // marker and the doctor's KeywordSign. Its result is returned with the QR text and
                // the doctor's keyword, email and PIN.
                return (pdfStream: CreateAbsoluteObject(pdfStream, writer, "#FIND", keywordSign, null), digitalSignData: digitalSignData, keywordSign: keywordSign, emailSign: emailSign, pinSign: pinSign);
            }
            catch (Exception e)
            {
                // The error is logged with the case id, and all five tuple items come back null;
                // callers must check the stream for null.
                logger.LogError(e, $"Cetak Resume Medis Rawat Jalan / INAP V2 Error {caseId}", e.Message);
                return (null, null, null, null, null);
            }

        }
        #endregion
    }
}
