/*
 * Builds a single-page-style A4 PDF statement for a claim case from the data returned by
 * GetEklaimLaporanKlaimIndkes, and returns it with a list of signing DTOs. The page is a sequence
 * of fixed-width PdfPTables: a title and recipient block, two text blocks, a five-column patient
 * and tariff table with signature lines, and a one-line footer. Each table is filled cell by cell.
 * Cells flow left to right and wrap once a row's columns are used up, so the order and Colspan of
 * the AddCell calls decide the layout. Unlike the report methods beside it, this method catches no
 * exceptions; they reach the caller.
 */
#pragma warning disable

using iTextSharp.text.pdf;
using iTextSharp.text;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using CoreRepositories.Interfacases;
using static CoreEntities.BPJSEklaimModels;
using CoreEntities.DTO.Sertisign;

namespace CoreRepositories.Services
{

    public partial class EklaimService : IEklaimService
    {

        /// <summary>
        /// caseId must parse as a 64-bit integer, e.g. "12345". Otherwise Convert.ToInt64 throws
        /// FormatException and the exception reaches the caller; a null caseId becomes 0.
        /// </summary>
        public async Task<(MemoryStream pdf, List<SertisignDto> listSertisign)> GetLaporanKlaimIndkes(string norm, string caseId, string kategori, string sign, bool isUseSign)
        {
            List<SertisignDto> listSertisign = new List<SertisignDto>();

            MemoryStream memoryStream = new MemoryStream();
            // Narrow margins (5 pt left and right, 15 top, 10 bottom) leave room for tables fixed
            // at the page width minus 40 pt.
            Document document = new Document(PageSize.A4, 5, 5, 15, 10);
            // The writer is bound before any content exists. Tables can be built now, but nothing
            // can be added until document.Open.
            PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
            // Leaves memoryStream open after the document and writer are closed, so it can be
            // rewound and returned.
            writer.CloseStream = false;

            Font normalTextFont = FontFactory.GetFont(FontFactory.HELVETICA, 8f, Font.NORMAL, BaseColor.BLACK);
            Font boldTextFont = FontFactory.GetFont(FontFactory.HELVETICA, 8f, Font.BOLD, BaseColor.BLACK);
            Font smallTextFont = FontFactory.GetFont(FontFactory.HELVETICA, 6f, Font.NORMAL);
            PdfPTable table = new PdfPTable(4);
            PdfPCell cell;

            // result and its nested pasienSEP members are dereferenced directly below, so a null
            // anywhere along those paths ends the method with an exception.
            var result = await GetEklaimLaporanKlaimIndkes(Convert.ToInt64(caseId));
            // Judul
            table = new PdfPTable(3);
            // A4 is 595 pt wide, so every table here is 555 pt. LockedWidth makes iText use this
            // absolute width instead of a percentage.
            table.TotalWidth = document.PageSize.Width - 40;
            table.LockedWidth = true;
            // Relative widths summing to 103, giving about 43, 458 and 54 pt of the 555 pt.
            table.SetWidths(new float[] { 8, 85, 10 });

            // Spans all three columns, so the title fills its own shaded row.
            cell = new PdfPCell(new Phrase("SURAT PERNYATAAN PENERIMAAN BERKAS LENGKAP", boldTextFont));
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.Colspan = 3;
            cell.BackgroundColor = BaseColor.LIGHT_GRAY;
            table.AddCell(cell);


            cell = new PdfPCell(new Phrase(" ", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.Colspan = 4;
            cell.BorderColor = BaseColor.WHITE;
            table.AddCell(cell);

            // Header 1
            cell = new PdfPCell(new Phrase("No Sep", boldTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            cell.BackgroundColor = BaseColor.LIGHT_GRAY;
            table.AddCell(cell);

            // The response value from jsProsesSep, converted with ToString. The same value also
            // prefixes the hospital name in the recipient cell.
            cell = new PdfPCell(new Phrase(result.pasienSEP.jsProsesSep.respon.ToString(), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            table.AddCell(cell);

            // Nama RS
            cell = new PdfPCell(new Phrase("Kepada Yth. ", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            cell.BackgroundColor = BaseColor.LIGHT_GRAY;
            cell.BorderColor = BaseColor.WHITE;
            table.AddCell(cell);

            // The two values are joined by two spaces: value V and hospital name H print "V  H".
            // Spanning three columns makes this cell take a full row.
            cell = new PdfPCell(new Phrase(result.pasienSEP.jsProsesSep.respon.ToString() + "  " + result.namaRS, boldTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 3;
            cell.BackgroundColor = BaseColor.LIGHT_GRAY;
            cell.BorderColor = BaseColor.WHITE;
            table.AddCell(cell);
            // The document must be opened before the first document.Add; the first table can be
            // built before that.
            document.Open();
            document.Add(table);

            // Each block gets a fresh table of the same shape, so it is added to the page as a
            // separate element below the previous one.
            table = new PdfPTable(3);
            table.TotalWidth = document.PageSize.Width - 40;
            table.LockedWidth = true;
            table.SetWidths(new float[] { 8, 85, 10 });

            // Informasi KC PT ASKES
            cell = new PdfPCell(new Phrase("Bersama ini kami sampaikan dengan sebenar-benarnya dan tanggung jawab sepenuhnya bahwa berkas klaiM untuk", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 3;
            table.AddCell(cell);

            cell = new PdfPCell(new Phrase("KC PT ASKES INDONESIA ", boldTextFont));
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.Colspan = 3;
            cell.BackgroundColor = BaseColor.LIGHT_GRAY;
            table.AddCell(cell);

            document.Add(table);

            table = new PdfPTable(3);
            table.TotalWidth = document.PageSize.Width - 40;
            table.LockedWidth = true;
            table.SetWidths(new float[] { 8, 85, 10 });


            cell = new PdfPCell(new Phrase("Pada Pelayanan pasien: ", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 3;
            table.AddCell(cell);
            document.Add(table);

            // Informasi Pasien
            int[] columnWidths = { 80, 20, 150, 20, 275 };

            PdfPTable tablePasien = new PdfPTable(columnWidths.Length);
            tablePasien.TotalWidth = document.PageSize.Width - 40;
            tablePasien.LockedWidth = true;
            // Relative widths summing to 164 over 555 pt: about 27, 135, 10, 281 and 102 pt.
            tablePasien.SetWidths(new float[] { 8, 40, 3, 83, 30 });


            cell = new PdfPCell(new Phrase("Nama", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 4;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(result.pasienSEP.biodataPesertaSep.jsSep.nama.ToString(), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 4;
            tablePasien.AddCell(cell);


            // These five single-column cells fill exactly one row: label, colon, value, second
            // label, second value. The Diagnosa and Tanggal Masuk rows repeat the same pattern.
            cell = new PdfPCell(new Phrase("Tanggal Lahir", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(":", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(result.pasienSEP.biodataPesertaSep.jsSep.tglLahir.ToString(), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase("Nomor Kartu", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(result.pasienSEP.biodataPesertaSep.jsSep.noKartu.ToString(), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);


            cell = new PdfPCell(new Phrase("Diagnosa", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(":", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(result.DiagnosaAwal, normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase("Nilai INA CBGs", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            // "C0" with the id-ID culture prints a Rupiah amount with no decimals and dots as
            // thousands separators; e.g. 1500000 shows as Rp with 1.500.000.
            cell = new PdfPCell(new Phrase(result.TarifINACBGDisetujui.ToString("C0", new System.Globalization.CultureInfo("id-ID")), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);

            cell = new PdfPCell(new Phrase("Tanggal Masuk", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(":", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase(result.TanggalMasuk.ToString(), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase("Tanggal Pulang", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            // TanggalPulang is a date value (AddHours is called on it below), so its plain
            // ToString follows the running thread's current culture.
            cell = new PdfPCell(new Phrase(result.TanggalPulang.ToString(), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);



            // Spans all five columns as one full-width sentence row.
            cell = new PdfPCell(new Phrase("Telah kami lakukan proses pemeriksaan dan didapat hasil sebagai berikut:", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 5;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase("Tarif CBG", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            // The same approved tariff, with the same currency formatting as the earlier value
            // cell.
            cell = new PdfPCell(new Phrase(result.TarifINACBGDisetujui.ToString("C0", new System.Globalization.CultureInfo("id-ID")), normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);

            // A blank full-width row that adds vertical spacing.
            cell = new PdfPCell(new Phrase(" ", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 5;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase("Silahkan melakukan proses selanjutnya.", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 5;
            tablePasien.AddCell(cell);
            // An empty Phrase still produces a cell, so this adds another full-width row with no
            // text.
            cell = new PdfPCell(new Phrase("", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 5;
            tablePasien.AddCell(cell);


            // The run of spaces only gives the cell some content; the column span decides where
            // the next cell lands.
            cell = new PdfPCell(new Phrase("                                                                     ", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 4;
            tablePasien.AddCell(cell);
            // A pipe-joined line of the doctor name, the response value, the DPJP doctor and the
            // SEP number, in that order.
            cell = new PdfPCell(new Phrase(result.NamaDokter + '|' + result.pasienSEP.jsProsesSep.respon + "|" + result.DokterDPJP + "|" + result.pasienSEP.jsProsesSep.response.noSep, normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase("                                                                     ", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 4;
            tablePasien.AddCell(cell);
            // Label placed above the DPJP doctor's name, which follows two cells later.
            cell = new PdfPCell(new Phrase("TTD DPJP", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            cell = new PdfPCell(new Phrase("                                                                     ", normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 3;
            tablePasien.AddCell(cell);

            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 1;
            tablePasien.AddCell(cell);
            // Prefixes "dr. " to namaDokterDPJP; a null name prints just "dr. ".
            cell = new PdfPCell(new Phrase("dr. " + result.namaDokterDPJP, normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 4;
            tablePasien.AddCell(cell);

            document.Add(tablePasien);


            // Informasi Box KC PT ASKES
            table = new PdfPTable(1);
            table.TotalWidth = document.PageSize.Width - 40;
            table.LockedWidth = true;
            table.SetWidths(new float[] { 150 });


            // The time shown is TanggalPulang plus 20 hours, formatted dd-MM-yyyy HH:mm, so a
            // discharge stamped 00:00 prints 20:00 on the same day. The print count text is fixed
            // at 0.
            cell = new PdfPCell(new Phrase($"{result.namaRS} - {result.pasienSEP.jsProsesSep.response.noSep}    -   Cetakan ke 0   -   {result.TanggalPulang.AddHours(20).ToString("dd-MM-yyyy HH:mm")}, oleh {result.NamaDokter}"
                , normalTextFont));
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Colspan = 4;
            cell.BorderColor = BaseColor.WHITE;
            table.AddCell(cell);
            document.Add(table);

            // Closing the document writes the end of the PDF. Rewinding afterwards lets the caller
            // read the bytes from the start.
            document.Close();
            writer.Close();
            memoryStream.Flush();
            memoryStream.Position = 0;

            // The stream is returned open; disposing it is up to the caller.
            return (memoryStream, listSertisign);
        }
    }
}
