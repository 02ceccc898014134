/*
 * Renders one A4 PDF holding a "FORMULIR TRANSFER PASIEN" form for each transfer record of a case,
 * with each record starting on its own page. Patient data is fetched once from GetCaseId and
 * repeated on every page. Each record from GetFormulirTransfer fills a summary of units, doctors,
 * diagnosis and transfer time, and a four-column checklist whose tick cells come from CheckCell
 * and whose remarks come from the ket_ fields. The patient and summary tables are held in the
 * class members patientTable and topTable, which are reassigned per page before the
 * AddPatientTableRow and AddTopTableRow calls, none of which take a table argument. Failures are
 * logged and returned as null.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CoreRepositories.Interfacases;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        /// <summary>
        /// Returns the rewound stream, or null when anything fails, including when there are zero
        /// records.
        /// </summary>
        public async Task<MemoryStream> GenerateTransferPasien(string caseId, string sign)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                iTextSharp.text.Document doc = new iTextSharp.text.Document(PageSize.A4, 36f, 36f, 36f, 36f);
                iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, ms);
                // Keeps ms open after doc.Close() so the caller can read it from the start.
                writer.CloseStream = false;

                doc.Open();

                iTextSharp.text.Font fontHeader = iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA_BOLD, 11);
                iTextSharp.text.Font fontBold = iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA_BOLD, 9);
                iTextSharp.text.Font fontNormal = iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA, 9);
                iTextSharp.text.Font fontTanda = iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA, 7);

                // Fetched once, outside the loop, so the same patient values are reprinted on
                // every record's page.
                dynamic cases = await GetCaseId(caseId);

                var transfers = await GetFormulirTransfer(caseId);

                // Null and empty results throw the same message, and the catch converts either
                // into a null return.
                if (transfers == null) { throw new Exception("Data Formulir Transfer Pasien Not Found"); }
                if (transfers.Count() == 0) { throw new Exception("Data Formulir Transfer Pasien Not Found"); }

                // The records are materialised once, so the loop and the IndexOf page check work
                // on the same list.
                var transferList = transfers.ToList();

                foreach (var item in transferList)
                {
                    // PAGE 1
                    if (transferList.IndexOf(item) > 0)
                    {
                        doc.NewPage();
                    }
                    var table_header = new PdfPTable(2);
                    table_header.WidthPercentage = 100;
                    table_header.DefaultCell.Border = 0;
                    table_header.SetWidths(new float[] { 1.3f, 3f });

                    PdfPCell cell = new PdfPCell();
                    cell.Border = 0; cell.HorizontalAlignment = PdfPCell.ALIGN_LEFT;
                    var path_logo_header = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                    // A missing logo file leaves the cell empty, but the cell is still added so
                    // the header keeps two cells.
                    if (File.Exists(path_logo_header))
                    {
                        var logo = iTextSharp.text.Image.GetInstance(path_logo_header);
                        logo.ScaleToFit(140f, 140f);
                        logo.SetAbsolutePosition(50, doc.PageSize.Height - 80);
                        cell.AddElement(logo);
                    }
                    table_header.AddCell(cell);

                    PdfPCell cell2 = new PdfPCell();
                    cell2.Border = 0;
                    cell2.AddElement(new iTextSharp.text.Paragraph(eklaimSetting.Value.CompanyHeader, fontHeader));
                    cell2.AddElement(new iTextSharp.text.Paragraph(projectSetting.Value.Address, fontNormal));
                    cell2.AddElement(new iTextSharp.text.Paragraph("Telp: " + projectSetting.Value.Telp, fontNormal));
                    table_header.AddCell(cell2);

                    doc.Add(table_header);
                    // PadLeft on an empty string produces the same dot separator line the other
                    // forms build with new string('.', n).
                    doc.Add(new iTextSharp.text.Paragraph("".PadLeft(209, '.'), fontNormal));

                    var table = new PdfPTable(2);
                    table.WidthPercentage = 100;
                    table.SetWidths(new float[] { 2.5f, 2.5f });
                    PdfPCell cell3 = new PdfPCell();
                    cell3.Border = 0;
                    var para = new iTextSharp.text.Paragraph("", fontHeader);
                    para.Alignment = iTextSharp.text.Element.ALIGN_CENTER;
                    var para2 = new iTextSharp.text.Paragraph("FORMULIR TRANSFER\nPASIEN", fontHeader);
                    para2.Alignment = iTextSharp.text.Element.ALIGN_CENTER;
                    cell3.AddElement(para);
                    cell3.AddElement(para2);
                    cell3.HorizontalAlignment = PdfPCell.ALIGN_CENTER;
                    cell3.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                    table.AddCell(cell3);

                    PdfPCell cell4 = new PdfPCell();
                    cell4.Border = 0;
                    // patientTable is a member, not a local. A new three-column table is assigned
                    // here for each record so each page gets its own rows before the
                    // AddPatientTableRow calls.
                    patientTable = new PdfPTable(3);
                    patientTable.WidthPercentage = 100;
                    patientTable.DefaultCell.Border = 0;
                    patientTable.SetWidths(new float[] { 2f, 0.3f, 4f });

                    // jk, Description and PatientCode are read without ?., so a null there throws
                    // into the catch. Only "L" maps to "Laki-laki".
                    var sex = cases.jk.ToString() == "L" ? "Laki-laki" : "Perempuan";
                    AddPatientTableRow("Nama", (string)cases.Description.ToString());
                    AddPatientTableRow("No.MR", (string)cases.PatientCode.ToString());
                    // intakeDate is parsed with the current culture and reprinted as dd/MM/yyyy,
                    // with intakeTime appended after a space unchanged.
                    AddPatientTableRow("Tgl Kunjungan", (string)(DateTime.Parse(cases.intakeDate.ToString()).ToString("dd/MM/yyyy") + " " + cases.intakeTime));
                    // Casting the dynamic values to object binds string.Format statically. Nulls
                    // print as empty, e.g. an UMUR of 45 with no tgl gives " / 45 th".
                    AddPatientTableRow("Tgl Lahir", string.Format("{0} / {1} th", (object)cases.tgl, (object)cases.UMUR));
                    AddPatientTableRow("Jenis Kelamin", sex);
                    AddPatientTableRow("Alamat", (string)cases.alamat?.ToString());
                    AddPatientTableRow("No.Telp", (string)cases.noTelp?.ToString());
                    cell4.AddElement(patientTable);
                    table.AddCell(cell4);
                    doc.Add(table);
                    doc.Add(new iTextSharp.text.Paragraph("".PadLeft(209, '.'), fontNormal));

                    // topTable is also a member. Relative widths 2 : 3 : 0.2 : 1.5 : 3 sum to 9.7,
                    // so the narrow middle column takes about 2% of the width.
                    topTable = new PdfPTable(5);
                    topTable.WidthPercentage = 100;
                    topTable.DefaultCell.Border = 0;
                    topTable.SetWidths(new float[] { 2f, 3, 0.2f, 1.5f, 3f });

                    doc.Add(new iTextSharp.text.Paragraph(" "));
                    // Each call passes two labels and two values. The doctor names here come from
                    // the ket_ remark fields, which appear again in the KET column for checklist
                    // items 2 and 3.
                    AddTopTableRow("Unit Asal", (string)item.ruang_asal?.ToString(), "Unit Tujuan", (string)item.tujuan?.ToString());
                    AddTopTableRow("Dokter yang merawat", (string)item.ket_konsul_dpjp?.ToString(), "Dokter Konsulan", (string)item.ket_konsulan_dokter?.ToString());
                    // Missing date or time parts print as empty, so a record with neither shows "
                    // / ".
                    AddTopTableRow("Diagnosa", (string)item.diagnosa1?.ToString(), "Tanggal / Jam", string.Format("{0} / {1}", (object)item.tanggal_pindah?.ToString(), (object)item.jam_pindah?.ToString()));
                    doc.Add(topTable);
                    doc.Add(new iTextSharp.text.Paragraph(" "));

                    //-- table main -- //
                    var tabel = new PdfPTable(4);
                    tabel.WidthPercentage = 100;
                    tabel.SetWidths(new float[] { 0.5f, 5, 1, 3 });
                    tabel.AddCell(ChecklistCell("NO.", fontBold, 0));
                    tabel.AddCell(ChecklistCell("PELAKSANAAN", fontBold, 0));
                    // Only the CEKLIS header passes 1 as the third ChecklistCell argument; every
                    // other ChecklistCell call passes 0.
                    tabel.AddCell(ChecklistCell("CEKLIS", fontBold, 1));
                    tabel.AddCell(ChecklistCell("KET", fontBold, 0));

                    // A section heading row gives a number and a title, then an empty tick cell
                    // and an empty KET cell. The tick cell is added as a plain string, so it takes
                    // the table's DefaultCell style instead of ChecklistCell's.
                    tabel.AddCell(ChecklistCell("1", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("Persiapan administratif", fontNormal, 0));
                    tabel.AddCell("");
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    // This empty cell opens the next row in the NO. column. Each sub-item row is a
                    // blank number, a "- " label, the record value through CheckCell, then its
                    // ket_ remark.
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Pengantar Rawat", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.pengantar_rawat?.ToString()));
                    // Pengantar Rawat has no remark field, so its KET cell stays blank.
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- SEP", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.sep?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_sep?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Resep", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.resep?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_resep?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- DEPO", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.depo?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_depo?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Gelang Identitas", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.gelang?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_gelang?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Dll", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.persiapan_lain?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_persiapan_lain?.ToString(), fontNormal, 0));
                    // Items 2 and 3 are single rows: their own CheckCell value and remark sit on
                    // the numbered row, with no sub-items beneath.
                    tabel.AddCell(ChecklistCell("2", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("ACC / konsul DPJP", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.konsul_dpjp?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_konsul_dpjp?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("3", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("ACC / konsul dokter konsulan", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.konsulan_dokter?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_konsulan_dokter?.ToString(), fontNormal, 0));
                    // Items 4, 5 and 6 repeat item 1's pattern of a heading row with a blank tick
                    // and remark, followed by sub-item rows.
                    tabel.AddCell(ChecklistCell("4", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("Komunikasi awal dengan tempat tujuan transfer", fontNormal, 0));
                    tabel.AddCell("");
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Kesiapan Ruangan...", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.kesiapan_ruangan?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_kesiapan_ruangan?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Fasilitas tambahan yang perlu disiapkan di tempat tujuan transfer (02 / matras keras dll)", fontNormal, 0));
                    // The extra-facilities row reads the o2 and ket_o2 fields.
                    tabel.AddCell(CheckCell(item.o2?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_o2?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Yang menerima telepon di ruangan", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.nerima_telpon?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_nerima_telpon?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("5", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("Persiapan peralatan transfer - Oksigen portable", fontNormal, 0));
                    tabel.AddCell("");
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Oksigen Portable", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.oksigen_portable?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_oksigen_portable?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Monitor Portable", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.monitor_portable?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_monitor_portable?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Alkes yang melekat pada pasien : IV line / NGT / urine catherer / spalk / collar neck, dll", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.alkes?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_alkes?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Transfer menggunakan bed / kursi roda", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.kursi_roda?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_kursi_roda?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("6", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("Hasil pemeriksaan penunjang - EKG", fontNormal, 0));
                    tabel.AddCell("");
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- EKG", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.ekg?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_ekg?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Rontgen", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.rontgen?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_rontgen?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- Laboratorium", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.lab?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_lab?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- USG", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.usg?.ToString()));
                    tabel.AddCell(ChecklistCell(item.ket_usg?.ToString(), fontNormal, 0));
                    tabel.AddCell(ChecklistCell("", fontNormal, 0));
                    tabel.AddCell(ChecklistCell("- DLL", fontNormal, 0));
                    tabel.AddCell(CheckCell(item.hasil_lain?.ToString()));
                    // This remark closes the final DLL row, leaving the grid complete at four
                    // cells per row before the table is added.
                    tabel.AddCell(ChecklistCell(item.ket_hasil_lain?.ToString(), fontNormal, 0));

                    // One checklist table is added per record, after that record's summary block.
                    doc.Add(tabel);
                }

                // The document is closed once, after all records, so a single PDF carries every
                // form.
                doc.Close();
                ms.Position = 0;

                return ms;
            }
            catch (Exception ex)
            {
                // The case ID is logged with the exception. A missing case field, no records or an
                // unparsable date all return null here.
                logger.LogError(ex, "Cetak Form Transfer Pasien Error " + caseId, ex.Message);
                return null;
            }
        }
    }
}
