using Dapper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services
{
    /// <summary>The data and the PDF parts of the E-Klaim documents (letters, forms and results).</summary>
    public partial class EklaimService
    {
        private PdfPTable patientTable;
        private PdfPTable topTable;

        private static MemoryStream CreateAbsoluteObject(MemoryStream ms, iTextSharp.text.pdf.PdfWriter writer, string findText, string keyword, List<string> keywordList = null)
        {
            if (keyword == null) {
                throw new ArgumentException("Keyword Sign pada table doctor not SET");
            }
            var textList = CoreEntities.Tool.Helper.FindTextPositionInPdf(ms, findText);
            if (textList == null || textList.Count == 0) {
                return ms;
            }

            ms.Position = 0;
            var templateBytes = ms.ToArray();


            var msBuv2 = new MemoryStream();
            // Membaca template PDF
            var pdfTemplate = new iTextSharp.text.pdf.PdfReader(templateBytes);
            var writerTemplate = new iTextSharp.text.pdf.PdfStamper(pdfTemplate, msBuv2, '\0', true);
            writerTemplate.Writer.CloseStream = false;

            // Menambahkan teks di atas template PDF
            iTextSharp.text.pdf.BaseFont baseFont = iTextSharp.text.pdf.BaseFont.CreateFont(
                iTextSharp.text.pdf.BaseFont.HELVETICA,
                iTextSharp.text.pdf.BaseFont.CP1252,
                iTextSharp.text.pdf.BaseFont.NOT_EMBEDDED);

            int indexs = 0;
            
            foreach (var pos in textList)
            {
                var contentByte = writerTemplate.GetOverContent(pos.PageNumber);
                contentByte.BeginText();
                contentByte.SetFontAndSize(baseFont, 9);
                contentByte.SetColorFill(iTextSharp.text.BaseColor.GRAY);
                contentByte.ShowTextAligned(
                    iTextSharp.text.pdf.PdfContentByte.ALIGN_LEFT,
                     keywordList != null ? keywordList[indexs] : keyword, 
                    pos.X, pos.Y, 0);
                contentByte.EndText();
                indexs += 1;
            }
            writerTemplate.Close();
            pdfTemplate.Close();
            msBuv2.Position = 0;
            return msBuv2;
        }

        /// <summary>The case with its patient (age in years, birth date dd/MM/yyyy) and doctor in charge.</summary>
        private async Task<dynamic> GetCaseId(object caseId)
        {
            return await connection.QueryFirstOrDefaultAsync(@"select c.[Case ID] as caseId, c.PatientCode, c.Description, c.[Intake Date] as intakeDate, c.[Intake Time] as intakeTime,
                c.[Closed Date] as closedDate, c.[Closed Time] as closedTime, c.NoSEP as noSep, c.Category as category, c.[Presenting Problem] as diagnosa,
                p.Sex as jk, convert(varchar(10), p.BirthDate, 103) as tgl, a.umur / 360 as UMUR, p.Address as alamat, p.CellPhone as noTelp, p.EmployeeID, d.FirstName as NameDoctor
                from Cases c left join Patient p on p.PatientCode = c.PatientCode left join v_age a on a.patientcode = c.PatientCode left join Doctor d on d.DoctorID = c.DoctIncharge
                where c.[Case ID] = @caseId", new { caseId = caseId?.ToString() });
        }

        private async Task<dynamic> GetSuratKontrol(string caseId)
        {
            return await connection.QueryFirstOrDefaultAsync(@"select top 1 s.*, d.FirstName as DoctorName, c.Description as PatientName
                from ControlSchedule s left join Doctor d on d.DoctorID = s.DoctorID left join Cases c on c.[Case ID] = s.CaseID
                where s.CaseID = @caseId order by s.id desc", new { caseId });
        }

        private async Task<dynamic> GetDoctorByDoctorId(string doctorId)
        {
            return await connection.QueryFirstOrDefaultAsync("select * from Doctor where DoctorID = @doctorId", new { doctorId = int.TryParse(doctorId, out var id) ? id : 0 });
        }

        private Task<dynamic> GetTtdDokter(string doctorId) => GetDoctorByDoctorId(doctorId);

        /// <summary>VClaim SEP/{noSep}, through the BPJS bridge: {metaData, response:{list: SEP}}.</summary>
        private async Task<dynamic> GetSepBpjs(string noSep)
        {
            return JObject.Parse(await bpjsBridgeService.SendRequest("SEP/" + noSep, null, "GET", "application/json"));
        }

        /// <summary>VClaim Peserta/nokartu/{noKartu}/tglSEP/{today}: {metaData, response:{list:{peserta}}}.</summary>
        private async Task<dynamic> GetPesertaBpjs(string noKartu)
        {
            return JObject.Parse(await bpjsBridgeService.SendRequest($"Peserta/nokartu/{noKartu}/tglSEP/{DateTime.Now:yyyy-MM-dd}", null, "GET", "application/json"));
        }

        private async Task<dynamic> GetJaminan(string caseId)
        {
            return await connection.QueryFirstOrDefaultAsync("select k.CompanyName from Cases c join Company k on k.CompanyCode = c.CompanyCode where c.[Case ID] = @caseId", new { caseId });
        }

        private async Task<IEnumerable<dynamic>> GetTransactionDetail(string caseId)
        {
            return await connection.QueryAsync(@"select t.TransactionID, t.Category, t.Qty, t.Charge, t.Description, d.FirstName as doctorname, t.TransactionDate as Transaction_Date, k.CompanyName
                from [Transaction] t join Cases c on c.[Case ID] = t.[Case ID] left join Doctor d on d.DoctorID = t.DoctorID left join Company k on k.CompanyCode = c.CompanyCode
                where t.[Case ID] = @caseId order by t.TransactionID", new { caseId });
        }

        /// <summary>The total paid on the case.</summary>
        private async Task<decimal> GetPaymentOkAsync(string caseId, bool isTotal)
        {
            return await connection.ExecuteScalarAsync<decimal>("select isnull(sum(AmountTotal), 0) from Payment where [Case ID] = @caseId", new { caseId });
        }

        private async Task<IEnumerable<dynamic>> GetFormulirTransfer(string caseId)
        {
            return await connection.QueryAsync("select * from FormulirTransfer where CaseID = @caseId order by id", new { caseId });
        }

        private async Task<IEnumerable<dynamic>> GetTransactionHeader(string caseId)
        {
            return await connection.QueryAsync(@"select a.*, c.PatientCode as noRM, c.Description as NamaPasien, p.Sex as sex
                from PatologiAnatomi a join Cases c on c.[Case ID] = a.CaseID left join Patient p on p.PatientCode = c.PatientCode
                where a.CaseID = @caseId order by a.id", new { caseId });
        }

        private async Task<dynamic> GetUnitlab(string reffNo)
        {
            return await connection.QueryFirstOrDefaultAsync("select * from UnitLab where ReffNo = @reffNo", new { reffNo });
        }

        private async Task<IEnumerable<dynamic>> GetHistoryKunjungan(string patientCode)
        {
            return await connection.QueryAsync("select cast([Case ID] as bigint) as caseId, ReasonBPJS from Cases where PatientCode = @patientCode order by [Intake Date] desc", new { patientCode });
        }

        private async Task<IEnumerable<dynamic>> GetTransactionLaboratorium(string caseId)
        {
            return await connection.QueryAsync("select distinct TransactionID from HasilLaboratorium where CaseID = @caseId order by TransactionID", new { caseId });
        }

        private async Task<List<dynamic>> GetLaboratoriumReport(string caseId, string trxId)
        {
            return (await connection.QueryAsync("select * from HasilLaboratorium where CaseID = @caseId and TransactionID = @trxId order by id", new { caseId, trxId = int.Parse(trxId) })).ToList();
        }

        private static iTextSharp.text.Image CreateQrCode(string text, PdfWriter writer)
        {
            var image = iTextSharp.text.Image.GetInstance(CoreEntities.Tool.Helper.GenerateQrCode(text));
            image.ScaleToFit(70f, 70f);
            return image;
        }

        private static PdfPCell Cell(string text, Font font, int colspan = 1) => new PdfPCell(new Phrase(text ?? "", font)) { Border = 0, Colspan = colspan };

        private void AddInfoRow(PdfPTable table, string label, string value, Font font)
        {
            table.AddCell(Cell(label, font));
            table.AddCell(Cell(": " + value, font));
        }

        private void AddRow(PdfPTable table, string label, string value, Font font) => AddInfoRow(table, label, value, font);

        /// <summary>Two label : value pairs in a row of six columns.</summary>
        private void AddTableRow(PdfPTable table, string label1, string value1, string label2, string value2, Font font)
        {
            foreach (var text in new[] { label1, ":", value1, label2, ":", value2 })
            {
                table.AddCell(Cell(text, font));
            }
        }

        private void AddRow(PdfPTable table, string label1, string value1, string label2, string value2, Font font) => AddTableRow(table, label1, value1, label2, value2, font);

        private void AddInfoRow(PdfPTable table, string label1, string value1, string label2, string value2, Font font) => AddTableRow(table, label1, value1, label2, value2, font);

        private void AddSection(Document document, string title, string content)
        {
            document.Add(new Paragraph(title, FontFactory.GetFont("Helvetica-Bold", 9)));
            document.Add(new Paragraph(content, FontFactory.GetFont("Helvetica", 8)) { SpacingAfter = 8f });
        }

        private void AddBillingHeader(PdfPTable table, string col1, string col2, string col3, string col4, Font font)
        {
            foreach (var text in new[] { col1, col2, col3, col4 })
            {
                table.AddCell(new PdfPCell(new Phrase(text, font)) { Border = Rectangle.BOTTOM_BORDER });
            }
        }

        private void AddBillingSectionHeader(PdfPTable table, string title, Font font) => table.AddCell(Cell(title, font, 4));

        private void AddBillingItem(PdfPTable table, string date, string description, string qty, decimal charge, Font font)
        {
            table.AddCell(Cell(date, font));
            table.AddCell(Cell(description, font));
            table.AddCell(Cell(qty, font));
            table.AddCell(new PdfPCell(new Phrase(charge.ToString("N2"), font)) { Border = 0, HorizontalAlignment = Element.ALIGN_RIGHT });
        }

        /// <summary>Total charge, the amount received and the balance left.</summary>
        private void AddFooterSummary(Document document, decimal totalCharge, decimal received)
        {
            var font = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 9);
            var table = new PdfPTable(2) { WidthPercentage = 50, HorizontalAlignment = Element.ALIGN_RIGHT, SpacingBefore = 40f };
            foreach (var (label, amount) in new[] { ("Total Charge", totalCharge), ("Payment Received", received), ("Balance", totalCharge - received) })
            {
                table.AddCell(Cell(label, font));
                table.AddCell(new PdfPCell(new Phrase(amount.ToString("N2"), font)) { Border = 0, HorizontalAlignment = Element.ALIGN_RIGHT });
            }
            document.Add(table);
        }

        private void AddLabTableHeader(PdfPTable table, string name, string result, string unit, string reference, string method, Font font)
        {
            foreach (var text in new[] { name, result, unit, reference, method })
            {
                table.AddCell(new PdfPCell(new Phrase(text, font)) { Border = Rectangle.BOTTOM_BORDER });
            }
        }

        private void AddLabSectionHeader(PdfPTable table, string title, Font font) => table.AddCell(Cell(title, font, 5));

        /// <summary>One result; a result flagged high or low ("H"/"L") is printed bold red with its flag.</summary>
        private void AddLabResultRow(PdfPTable table, string name, string result, string unit, string reference, string method, Font font, string flagHl)
        {
            var flagged = !string.IsNullOrEmpty(flagHl);
            table.AddCell(Cell(name, font));
            table.AddCell(Cell(flagged ? $"{result} {flagHl}" : result, flagged ? FontFactory.GetFont("Helvetica-Bold", font.Size, BaseColor.RED) : font));
            table.AddCell(Cell(unit, font));
            table.AddCell(Cell(reference, font));
            table.AddCell(Cell(method, font));
        }

        /// <summary>A "label : value" row of the transfer form's patient table.</summary>
        private void qa(string label, string value)
        {
            var font = FontFactory.GetFont(FontFactory.HELVETICA, 9);
            patientTable.AddCell(Cell(label, font));
            patientTable.AddCell(Cell(":", font));
            patientTable.AddCell(Cell(value, font));
        }

        /// <summary>Two "label : value" pairs of the transfer form's top table (label, value, gap, label, value).</summary>
        private void qb(string label1, string value1, string label2, string value2)
        {
            var font = FontFactory.GetFont(FontFactory.HELVETICA, 9);
            foreach (var text in new[] { label1, ": " + value1, "", label2, ": " + value2 })
            {
                topTable.AddCell(Cell(text, font));
            }
        }

        /// <summary>A bordered cell of the checklist; align 0 left, 1 center.</summary>
        private PdfPCell qc(string text, Font f, int align)
        {
            return new PdfPCell(new Phrase(text ?? "", f)) { HorizontalAlignment = align == 1 ? Element.ALIGN_CENTER : Element.ALIGN_LEFT };
        }

        /// <summary>The checklist mark: a tick when the item is done (bit column, "True").</summary>
        private PdfPCell CheckCell(string flag)
        {
            return qc(flag == "True" ? "V" : "", FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 9), 1);
        }
    }
}
