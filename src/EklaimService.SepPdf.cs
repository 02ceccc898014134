/*
 * Renders a one-page A4 SEP eligibility letter for a case into an in-memory PDF. The case record
 * gives the SEP number, and the SEP lookup gives the card number. The participant lookup by that
 * card fills phone, age, primary facility and participant type, while the SEP fills most other
 * fields. The body is a six-column label/value table, then a rule line, then a footer. The footer
 * holds service, doctor and notice text on the left, and a signature area with a card-number QR
 * code on the right. The stream comes back rewound, or null when any step throws.
 */
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CoreEntities;
using CoreRepositories.Interfacases;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;


namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {

      
        public async Task<MemoryStream> GenerateSepPdf(string caseId, string sign)
        {
            try
            {
                var memoryStream = new MemoryStream();
                Document document = new Document(PageSize.A4, 40f, 40f, 40f, 40f);
                PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
                // Without this, closing the document would also close the MemoryStream, and the
                // returned stream could not be read.
                writer.CloseStream = false;
                document.Open();
                Font fontTitle = FontFactory.GetFont("Helvetica-Bold", 10);
                Font fontBold = FontFactory.GetFont("Helvetica-Bold", 9);
                Font fontNormal = FontFactory.GetFont("Helvetica", 9);

                // The logo path is built from the web root, the fixed layout/assets folder and two
                // configured parts; if the file is missing, the page simply has no logo.
                String logoPath = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                if (File.Exists(logoPath))
                {
                    Image logo = Image.GetInstance(logoPath);
                    logo.ScaleToFit(120f, 120f);
                    logo.Alignment = Image.ALIGN_LEFT;
                    // Absolute placement bypasses the flowing layout, so on A4 (842 points tall)
                    // the logo's lower-left corner sits at x 50, y 772. It is scaled to fit a
                    // 120-point box with its aspect ratio kept.
                    logo.SetAbsolutePosition(50f, document.PageSize.Height - 70f);
                    document.Add(logo);
                }

                //----------------------------------------------------------------------------------------------------------------------
                var data = await GetCaseId(caseId);
                string noSep = (data.noSep).ToString();
                // A null SEP or participant response throws here; the catch turns that into a null
                // return.
                var sepBpjs = await GetSepBpjs(noSep) ?? throw new Exception();
                // The card number read from the SEP response is the key for the participant lookup
                // below.
                string noKartu = sepBpjs.response.list.peserta.noKartu.ToString();
                var peserta = await GetPesertaBpjs(noKartu) ?? throw new Exception();
                var sepList = sepBpjs.response.list;
                var pesertaList = peserta.response.list;
                //----------------------------------------------------------------------------------------------------------------------
             
                Paragraph paraSurat = new Paragraph("SURAT ELEGIBILITAS PESERTA\n" + eklaimSetting.Value.CompanyHeader, fontTitle )
                {
                    Alignment = Element.ALIGN_CENTER,
                    SpacingAfter = 10f
                };
                document.Add(paraSurat);
                PdfPTable table = new PdfPTable(6);
                table.WidthPercentage = 100;
                // The widths are relative: label, narrow 2-unit column and value, twice over. They
                // total 114, so each label column gets 25/114, about 22% of the table width.
                table.SetWidths(new float[] { 25f, 2f, 30f, 25f, 2f, 30f });

                var jaminan = await GetJaminan(caseId);

                // Each AddRow call passes two label/value pairs, one for the left three columns
                // and one for the right three.
                AddRow(table, "No Kunjungan", caseId, "Tanggal SEP", sepList.tglSep.ToString(), fontNormal);
                AddRow(table, "No MR", string.Format("{0} / LAMA", sepList.peserta.noMr.ToString()), "Kls. Hak", sepList.peserta.hakKelas.ToString(), fontNormal);
                AddRow(table, "No SEP", sepList.noSep.ToString(), "Kls. Rawat", sepList.kelasRawat.ToString(), fontNormal);
                AddRow(table, "No Kartu", sepList.peserta.noKartu.ToString(), "Penj Naik Kelas", sepList.klsRawat.klsRawatNaik.ToString(), fontNormal);
                AddRow(table, "Nama Pasien", sepList.peserta.nama.ToString(), "Tanggal Lahir", string.Format("{0} ({1})", sepList.peserta.tglLahir.ToString(), sepList.peserta.kelamin.ToString()), fontNormal);
                AddRow(table, "No Telepon", pesertaList.peserta.mr.noTelepon.ToString(), "Umur Pasien", pesertaList.peserta.umur.umurSekarang.ToString(), fontNormal);
                // The configuration flag forces the fixed text BPJS KESEHATAN; otherwise the
                // company name from GetJaminan is printed.
                AddRow(table, "Penjamin",
                     eklaimSetting.Value.IsPenjaminBpjs ? "BPJS KESEHATAN" : jaminan.CompanyName?.ToString(), "Jns. Rawat",
                      sepList.jnsPelayanan.ToString(),
                      fontNormal);

                // The Procedure value is printed as an empty string.
                AddRow(table, "Asal Faskes Tk.I",
                  pesertaList.peserta.provUmum.nmProvider.ToString(),
                    "Procedure", "", fontNormal);
                AddRow(table, "Peserta",
                    pesertaList.peserta.jenisPeserta.keterangan.ToString(),
                        "Diagnosa Awal", sepList.diagnosa.ToString(), fontNormal);
                        

                // Empty strings leave the right-hand pair of this last row blank.
                AddRow(table, "Catatan", sepList.catatan.ToString(), "", "", fontNormal);              
                document.Add(table);
                document.Add(new Paragraph("\n"));
                // A 2-point black rule spanning 100% of the width, with a -1 vertical offset,
                // divides the data table from the footer.
                document.Add(new Chunk(new LineSeparator(2, 100, BaseColor.BLACK, Element.ALIGN_CENTER, -1)));

                // The footer is split 70/30, and each side is a single-column nested table whose
                // cells have no borders.
                PdfPTable footerTbl = new PdfPTable(2);
                footerTbl.WidthPercentage = 100;
                footerTbl.SetWidths(new float[] { 70f, 30f });
                PdfPTable nestedTable = new PdfPTable(1);
                nestedTable.AddCell(new PdfPCell(new Phrase("Jasa Pelayanan / Dokter", fontBold)) { Border = Rectangle.NO_BORDER });
                nestedTable.AddCell(new PdfPCell(new Phrase(string.Format("{0} /", sepList.poli), fontNormal)) { Border = Rectangle.NO_BORDER });
                nestedTable.AddCell(new PdfPCell(new Phrase(string.Format("{0}", sepList.dpjp.nmDPJP), fontNormal)) { Border = Rectangle.NO_BORDER });
                nestedTable.AddCell(new PdfPCell(new Phrase("\n*Saya Menyetujui BPJS Kesehatan menggunakan informasi Medis Pasien jika diperlukan,", FontFactory.GetFont("Helvetica-Oblique", 9))) { Border = Rectangle.NO_BORDER });
                nestedTable.AddCell(new PdfPCell(new Phrase("*SEP bukan sebagai bukti penjaminan peserta,", FontFactory.GetFont("Helvetica-Oblique", 9))) { Border = Rectangle.NO_BORDER });
                nestedTable.AddCell(new PdfPCell(new Phrase("**Dengan tampilnya luaran SEP elektronik ini merupakan hasil validasi terhadap elegibilitas Pasien secara elektronik", FontFactory.GetFont("Helvetica-Oblique", 9))) { Border = Rectangle.NO_BORDER });

                PdfPTable nestedTable2 = new PdfPTable(1);
                nestedTable2.AddCell(new PdfPCell(new Phrase("Paraf Dokter", fontBold)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });
                nestedTable2.AddCell(new PdfPCell(new Phrase("..........................", fontNormal)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });

                // The QR code encodes the participant's card number; the helper's result is cast
                // to a byte array so iTextSharp can load it as an image.
                var qrCode = iTextSharp.text.Image.GetInstance((byte[])CoreEntities.Tool.Helper.GenerateQrCode((sepList.peserta.noKartu).ToString()));
                qrCode.ScaleToFit(70f, 70f);
                qrCode.Alignment = iTextSharp.text.Image.ALIGN_LEFT;
                qrCode.SetAbsolutePosition(70f, document.PageSize.Height - 150f);

                // The QR image sits in its own right-aligned cell between the signature line and
                // the participant label, padded 10 points above.
                nestedTable2.AddCell(new PdfPCell(qrCode) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT, PaddingTop = 10f });

                nestedTable2.AddCell(new PdfPCell(new Phrase("Peserta,", fontNormal)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });


                footerTbl.AddCell(new PdfPCell(nestedTable) { Border = Rectangle.NO_BORDER });
                footerTbl.AddCell(new PdfPCell(nestedTable2) { Border = Rectangle.NO_BORDER });

                document.Add(footerTbl);
                // Closing the document writes the finished PDF into the stream; resetting Position
                // lets the caller read from the first byte.
                document.Close();
                memoryStream.Position = 0;
                return memoryStream;
            }
            catch (Exception ex)
            {
                // Failures are logged with the case id, and callers must handle the null result.
                logger.LogError(ex, "Cetak SEP Error " + caseId, ex.Message);
                return null;
            }
        }

    }
}
