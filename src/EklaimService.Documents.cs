/*
 * Supplies the data and the PDF building blocks for the E-Klaim documents. It runs Dapper queries
 * on the shared connection, most of them returning dynamic rows whose column aliases are the
 * property names callers read, and it makes two VClaim calls through the BPJS bridge. Small
 * helpers add cells, rows and sections to iTextSharp tables and documents. Some helpers work on
 * instance fields instead of parameters: AddFormContent needs document and wr to be set, and the
 * transfer-form row helpers need patientTable and topTable. Each of these fields must be assigned
 * before its helper is called.
 */
using CoreEntities.DTO;
using CoreEntities.Model;
using Dapper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static CoreEntities.BPJSEklaimModels;

namespace CoreRepositories.Services
{
    /// <summary>The data and the PDF parts of the E-Klaim documents (letters, forms and results).</summary>
    public partial class EklaimService
    {
        /// <summary>
        /// Must be assigned a three-column table before AddPatientTableRow, and topTable a
        /// five-column table before AddTopTableRow, since those helpers write to these fields.
        /// </summary>
        private PdfPTable patientTable;
        private PdfPTable topTable;
        private Font fontNormal;

        /// <summary>The SPPA report template of the laboratory results.</summary>
        private string LaboratoriumTemplate => _iconfiguration["UrlSetting:LaboratoriumTemplate"];

        /// <summary>
        /// Each access builds a new AHISService on the same connection, so it keeps no state
        /// between uses.
        /// </summary>
        private AHISService AHISService => new AHISService(connection);

        /// <summary>The users who log in are AHIS's users.</summary>
        private AHISService AuthService => AHISService;

        /// <summary>The claim form being written (GenerateSpriPdf, GenerateOperasiPdf) and its writer.</summary>
        private Document document;
        /// <summary>
        /// Must be the writer of document; AddFormContent draws through it onto the pages that
        /// document creates.
        /// </summary>
        private PdfWriter wr;

        /// <summary>
        /// Reads kemenkesSetting.Value on every access.
        /// </summary>
        private KemenkesSetting configuration => kemenkesSetting.Value;

        /// <summary>The master data of the claim forms: this service's own look-ups.</summary>
        private EklaimService repoMaster => this;

        /// <summary>The SPRI of the case with the date of its SEP (the intake date, yyyy-MM-dd), as spriModel (null when there is none).</summary>
        private async Task<dynamic> GetSpriDetail(string caseId)
        {
            // The latest SPRI of the case, by highest id; date style 23 gives yyyy-MM-dd. The
            // inner join to Cases means an SPRI without a case row is not found. The anonymous
            // wrapper is why callers read .spriModel.
            return new { spriModel = await connection.QueryFirstOrDefaultAsync(@"select top 1 s.*, convert(varchar(10), c.[Intake Date], 23) as tglSep from SPRI s
                join Cases c on c.[Case ID] = s.CaseID where s.CaseID = @caseId order by s.id desc", new { caseId }) };
        }

        /// <summary>The operation report of the case with the date of its SEP, as operasiModel (null when there is none).</summary>
        private async Task<dynamic> GetOperasiDetail(string caseId)
        {
            // Same pattern as the SPRI query: the latest report by id, with tglSep in yyyy-MM-dd,
            // wrapped so callers read .operasiModel.
            return new { operasiModel = await connection.QueryFirstOrDefaultAsync(@"select top 1 o.*, convert(varchar(10), c.[Intake Date], 23) as tglSep from LaporanOperasi o
                join Cases c on c.[Case ID] = o.CaseID where o.CaseID = @caseId order by o.id desc", new { caseId }) };
        }

        /// <summary>Lays the pages of a document over the form: its first page on the current page, the others on new pages of the form.</summary>
        private void AddFormContent(MemoryStream content, PdfImportedPage form)
        {
            // ToArray copies the whole stream whatever its Position, so the caller need not
            // rewind. Only pages after the first get the form drawn here; the form under the first
            // page is not added by this method.
            var reader = new PdfReader(content.ToArray());
            for (int i = 1; i <= reader.NumberOfPages; i++)
            {
                if (i > 1)
                {
                    // Every page after the first gets its own new page with the form under the
                    // content. A three-page content therefore fills the current page and two new
                    // pages, and all are placed at origin (0, 0) at full size.
                    document.NewPage();
                    wr.DirectContentUnder.AddTemplate(form, 0, 0);
                }
                wr.DirectContent.AddTemplate(wr.GetImportedPage(reader, i), 0, 0);
            }
        }

        /// <summary>The case with its patient (age in years, birth date dd/MM/yyyy) and doctor in charge.</summary>
        private async Task<dynamic> GetCaseId(object caseId)
        {
            // The left joins keep the case row when the patient, age or doctor is missing, with
            // those columns null; an unknown case gives null. UMUR divides v_age's umur by 360,
            // and style 103 formats the birth date as dd/mm/yyyy.
            return await connection.QueryFirstOrDefaultAsync(@"select c.[Case ID] as caseId, c.PatientCode, c.Description, c.[Intake Date] as intakeDate, c.[Intake Time] as intakeTime,
                c.[Closed Date] as closedDate, c.[Closed Time] as closedTime, c.NoSEP as noSep, c.Category as category, c.[Presenting Problem] as diagnosa, c.PlanNo,
                p.Sex as jk, convert(varchar(10), p.BirthDate, 103) as tgl, a.umur / 360 as UMUR, p.Address as alamat, p.CellPhone as noTelp, p.EmployeeID, d.FirstName as NameDoctor
                from Cases c left join Patient p on p.PatientCode = c.PatientCode left join v_age a on a.patientcode = c.PatientCode left join Doctor d on d.DoctorID = c.DoctIncharge
                where c.[Case ID] = @caseId", new { caseId = caseId?.ToString() });
        }

        private async Task<dynamic> GetSuratKontrol(string caseId)
        {
            // The latest control schedule of the case by id, with the doctor's and patient's
            // names, or null.
            return await connection.QueryFirstOrDefaultAsync(@"select top 1 s.*, d.FirstName as DoctorName, c.Description as PatientName
                from ControlSchedule s left join Doctor d on d.DoctorID = s.DoctorID left join Cases c on c.[Case ID] = s.CaseID
                where s.CaseID = @caseId order by s.id desc", new { caseId });
        }

        private async Task<dynamic> GetDoctorByDoctorId(string doctorId)
        {
            // A non-numeric or empty ID is queried as 0 instead of throwing, so "abc" and "" both
            // look up DoctorID 0.
            return await connection.QueryFirstOrDefaultAsync("select * from Doctor where DoctorID = @doctorId", new { doctorId = int.TryParse(doctorId, out var id) ? id : 0 });
        }

        private Task<dynamic> GetTtdDokter(string doctorId) => GetDoctorByDoctorId(doctorId);

        /// <summary>VClaim SEP/{noSep}, through the BPJS bridge: {metaData, response:{list: SEP}}.</summary>
        private async Task<dynamic> GetSepBpjs(string noSep)
        {
            // The bridge's reply is parsed as JSON and returned as dynamic; a reply that is not
            // JSON makes JObject.Parse throw.
            return JObject.Parse(await bpjsBridgeService.SendRequest("SEP/" + noSep, null, "GET", "application/json"));
        }

        /// <summary>VClaim Peserta/nokartu/{noKartu}/tglSEP/{today}: {metaData, response:{list:{peserta}}}.</summary>
        private async Task<dynamic> GetPesertaBpjs(string noKartu)
        {
            // The SEP date in the path is today's local date, so the membership is checked as of
            // the moment of the call.
            return JObject.Parse(await bpjsBridgeService.SendRequest($"Peserta/nokartu/{noKartu}/tglSEP/{DateTime.Now:yyyy-MM-dd}", null, "GET", "application/json"));
        }

        private async Task<dynamic> GetJaminan(string caseId)
        {
            // The inner join returns null for a case with no matching company.
            return await connection.QueryFirstOrDefaultAsync("select k.CompanyName from Cases c join Company k on k.CompanyCode = c.CompanyCode where c.[Case ID] = @caseId", new { caseId });
        }

        private async Task<IEnumerable<dynamic>> GetTransactionDetail(string caseId)
        {
            // One row per transaction with its doctor and the case's company, in transaction
            // order.
            return await connection.QueryAsync(@"select t.TransactionID, t.Category, t.Qty, t.Charge, t.Description, d.FirstName as doctorname, t.TransactionDate as Transaction_Date, k.CompanyName
                from [Transaction] t join Cases c on c.[Case ID] = t.[Case ID] left join Doctor d on d.DoctorID = t.DoctorID left join Company k on k.CompanyCode = c.CompanyCode
                where t.[Case ID] = @caseId order by t.TransactionID", new { caseId });
        }

        /// <summary>The total paid on the case.</summary>
        private async Task<decimal> GetPaymentOkAsync(string caseId, bool isTotal)
        {
            // isnull makes a case with no payments return 0 instead of a null scalar.
            return await connection.ExecuteScalarAsync<decimal>("select isnull(sum(AmountTotal), 0) from Payment where [Case ID] = @caseId", new { caseId });
        }

        private async Task<IEnumerable<dynamic>> GetFormulirTransfer(string caseId)
        {
            return await connection.QueryAsync("select * from FormulirTransfer where CaseID = @caseId order by id", new { caseId });
        }

        private async Task<IEnumerable<dynamic>> GetTransactionHeader(string caseId)
        {
            // Rows come from PatologiAnatomi in entry order; a.* provides fields such as noLab and
            // the report texts, and the patient's sex comes from a left join, so it may be null.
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
            // The case IDs are cast to bigint, with the newest intake first.
            return await connection.QueryAsync("select cast([Case ID] as bigint) as caseId, ReasonBPJS from Cases where PatientCode = @patientCode order by [Intake Date] desc", new { patientCode });
        }

        private async Task<IEnumerable<dynamic>> GetTransactionLaboratorium(string caseId)
        {
            // One row per laboratory transaction of the case, with duplicates removed by DISTINCT.
            return await connection.QueryAsync("select distinct TransactionID from HasilLaboratorium where CaseID = @caseId order by TransactionID", new { caseId });
        }

        private async Task<List<dynamic>> GetLaboratoriumReport(string caseId, string trxId)
        {
            // int.Parse throws a FormatException for a non-numeric trxId before any query runs.
            return (await connection.QueryAsync("select * from HasilLaboratorium where CaseID = @caseId and TransactionID = @trxId order by id", new { caseId, trxId = int.Parse(trxId) })).ToList();
        }

        private async Task<dynamic> GetOperasi(string caseId) => (await GetOperasiDetail(caseId)).operasiModel;

        /// <summary>The radiology transactions of the case, with their patient.</summary>
        private async Task<IEnumerable<dynamic>> GetTransaction(string caseId)
        {
            return await connection.QueryAsync(@"select t.TransactionID, t.DoctorID as dokterReader, t.RefNo, t.TransactionDate as Transaction_Date, t.Description, c.PatientCode,
                p.FirstName, p.Sex as jk, a.umur / 360 as UMUR, convert(varchar(10), p.BirthDate, 103) as tgl, p.Address as alamat
                from [Transaction] t join Cases c on c.[Case ID] = t.[Case ID] left join Patient p on p.PatientCode = c.PatientCode left join v_age a on a.patientcode = c.PatientCode
                where t.[Case ID] = @caseId and t.Category = 'RADIOLOGI' order by t.TransactionID", new { caseId });
        }

        private async Task<dynamic> GetNotes(string caseId, string trxId)
        {
            // As in the laboratory report query, trxId must parse as an int; the transaction must
            // also belong to the given case.
            return await connection.QueryFirstOrDefaultAsync("select r.notes from HasilRadiologi r join [Transaction] t on t.TransactionID = r.TransactionID where t.[Case ID] = @caseId and r.TransactionID = @trxId",
                new { caseId, trxId = int.Parse(trxId) });
        }

        /// <summary>The SEP kept for the case (VClaim's answer to its insert and the participant), its dates, DPJP and the approved INA-CBG tariff.</summary>
        private async Task<LaporanKlaimIndkes> GetEklaimLaporanKlaimIndkes(long caseId)
        {
            // QueryFirstAsync throws when no row matches, so a case without a SepBpjs row fails
            // here rather than returning null. A missing INA-CBG charge reads as 0.
            var row = await connection.QueryFirstAsync(@"select s.jsProsesSep, s.jsSep, c.[Intake Date] as TanggalMasuk, c.[Closed Date] as TanggalPulang, c.[Presenting Problem] as DiagnosaAwal,
                isnull(b.BiayaINA, 0) as BiayaINA, d.DoctorID, d.FirstName
                from Cases c join SepBpjs s on s.CaseID = c.[Case ID] left join bpjs_charge b on b.caseid = c.[Case ID] left join Doctor d on d.DoctorID = c.DoctIncharge
                where c.[Case ID] = @caseId", new { caseId = caseId.ToString() });
            // The two JSON columns are deserialized into the SEP process answer and the SEP
            // itself. Both fields named for the DPJP take the doctor in charge, as ID and as name.
            return new LaporanKlaimIndkes
            {
                pasienSEP = new PasienSep { jsProsesSep = JsonConvert.DeserializeObject<ProsesSep>(row.jsProsesSep), biodataPesertaSep = new BiodataPesertaSep { jsSep = JsonConvert.DeserializeObject<JsSep>(row.jsSep) } },
                namaRS = eklaimSetting.Value.CompanyHeader,
                DiagnosaAwal = row.DiagnosaAwal,
                TarifINACBGDisetujui = Convert.ToDecimal(row.BiayaINA),
                TanggalMasuk = row.TanggalMasuk,
                TanggalPulang = row.TanggalPulang,
                NamaDokter = row.FirstName,
                DokterDPJP = row.DoctorID?.ToString(),
                namaDokterDPJP = row.FirstName,
            };
        }

        /// <summary>The columns of each section of the medical resume.</summary>
        private static readonly Dictionary<string, string> ResumeSections = new Dictionary<string, string>
        {
            ["ruangan"] = "doctorId, asal, tujuan",
            ["riwayatkesehatan"] = "pernahDirawat, SakitYangSama, Operasi, PenyakitKeluarga, keluhan",
            ["pemeriksaanfisikmasuk"] = "pemeriksaanFisikMasuk as pemeriksaanFisik",
            ["pemeriksaanfisik"] = "pemeriksaanFisik",
            ["tandavitalmasuk"] = "gcs_saat_masuk, td_saat_masuk, fnadi_saat_masuk, fnafas_saat_masuk, suhu_saat_masuk, tb, bb_saat_masuk, spo_saat_masuk",
            ["tandavitalkeluar"] = "gcs_saat_keluar, td_saat_keluar, fnadi_saat_keluar, fnafas_saat_keluar, suhu_saat_keluar, tb, bb_saat_keluar, spo_saat_keluar",
            ["kondancarapulang"] = "keadaan_keluar, cara_keluar",
            ["tindaklanjut"] = "tindak_lanjut, tanggal_tindak_lanjut",
            ["pasiendetail"] = "dateTimeIn, dateTimeOut, signDate",
            ["indikasi"] = "indikasi",
            ["tindakan"] = "tindakan",
        };

        /// <summary>One section of the case's medical resume of the category (outpatient or "IP").</summary>
        private async Task<dynamic> GetResumeReport(object caseId, string section, string kategori, string detail = "")
        {
            // An unknown section key throws KeyNotFoundException from the dictionary. Only the
            // column list is built into the SQL text; the case and category go as parameters, and
            // the latest row by id is taken.
            return await connection.QueryFirstOrDefaultAsync($"select top 1 {ResumeSections[section]} from ResumeMedis where CaseID = @caseId and kategori = @kategori order by id desc",
                new { caseId = caseId.ToString(), kategori });
        }

        /// <summary>The doctor in charge of the case.</summary>
        private async Task<dynamic> GetTtdDokterRajal(object caseId)
        {
            // Null when the case has no doctor in charge or the doctor row is missing.
            return await connection.QueryFirstOrDefaultAsync("select d.* from Cases c join Doctor d on d.DoctorID = c.DoctIncharge where c.[Case ID] = @caseId", new { caseId = caseId.ToString() });
        }

        /// <summary>The level of consciousness of a Glasgow Coma Scale total.</summary>
        private string GetKesadaran(string gcs)
        {
            // Bands of the total: 15 or 14 gives Compos Mentis, 13 gives Apatis, 11 gives
            // Delirium, 8 gives Somnolen, 6 gives Sopor, 4 gives Semi Coma, and 3 or less gives
            // Coma. Text that is not a number gives an empty string.
            return !int.TryParse(gcs, out var total) ? "" : total >= 14 ? "Compos Mentis" : total >= 12 ? "Apatis" : total >= 10 ? "Delirium" : total >= 7 ? "Somnolen" : total >= 5 ? "Sopor" : total == 4 ? "Semi Coma" : "Coma";
        }

        /// <summary>The diagnoses of the case with the description of their ICD-10 code.</summary>
        private async Task<List<dynamic>> GetDiagnosaMedisAsync(object caseId, string kategori, string detail = "")
        {
            // The ICD-10 system filter sits in the join condition, so diagnoses with an unmatched
            // code still return, with a null deskripsi_icd. Rows come in entry order.
            return (await connection.QueryAsync(@"select d.kategori, d.deskripsi_teks, d.icdCode, i.Description as deskripsi_icd from DiagnosaMedis d
                left join Inacbg_icd9_new i on i.Code = d.icdCode and i.[System] = 'ICD_10_2010' where d.CaseID = @caseId order by d.id", new { caseId = caseId.ToString() })).ToList();
        }

        /// <summary>The drugs given in the case.</summary>
        private async Task<IEnumerable<dynamic>> GetTerapiObay(object caseId, string kategori)
        {
            // The inner join drops drug entries with no Pharmacy row.
            return await connection.QueryAsync("select p.Description from [Activity Drugs] a join Pharmacy p on p.PharmacyCode = a.DrugsID where a.[Case ID] = @caseId order by a.TransactionID", new { caseId = caseId.ToString() });
        }

        /// <summary>
        /// Both wrappers fix the transaction category; the kategori argument does not reach the
        /// query.
        /// </summary>
        private Task<IEnumerable<dynamic>> GetLabDetailsAsync(object caseId, string kategori) => GetTransactionDescriptions(caseId, "LABORATORIUM");

        private Task<IEnumerable<dynamic>> GetRadDetailsAsync(object caseId, string kategori) => GetTransactionDescriptions(caseId, "RADIOLOGI");

        /// <summary>The descriptions of the case's transactions of one category.</summary>
        private async Task<IEnumerable<dynamic>> GetTransactionDescriptions(object caseId, string category)
        {
            return await connection.QueryAsync("select Description from [Transaction] where [Case ID] = @caseId and Category = @category order by TransactionID", new { caseId = caseId.ToString(), category });
        }

        /// <summary>
        /// Reads the "tindakan" section of the resume.
        /// </summary>
        private Task<dynamic> GetProsedurTindakan(object caseId, string kategori) => GetResumeReport(caseId, "tindakan", kategori);

        /// <summary>
        /// The case ID is converted to text for the SPRI query and unwrapped from spriModel.
        /// </summary>
        private async Task<dynamic> GetSuratPengantarRuangInap(int caseId) => (await GetSpriDetail(caseId.ToString())).spriModel;

        private async Task<UserV2> GetUserV2ByName(string userName)
        {
            // Mapped to UserV2; null when no user has that name.
            return await connection.QueryFirstOrDefaultAsync<UserV2>("select * from userV2 where UserName = @userName", new { userName });
        }

        /// <summary>A "label : value" row of a two-column table.</summary>
        private void AddRow(string label, string value, ref PdfPTable table) => AddInfoRow(table, label, value, FontFactory.GetFont("Helvetica", 9));

        /// <summary>A label, ":", value row of a three-column table.</summary>
        private void PasienDetail(string label, string value, ref PdfPTable table)
        {
            // Three cells in Helvetica 9; a null value prints as empty, as Cell replaces null.
            var font = FontFactory.GetFont("Helvetica", 9);
            table.AddCell(Cell(label, font));
            table.AddCell(Cell(":", font));
            table.AddCell(Cell(value, font));
        }

        private void emrReportTable(PdfPTable t, string label, string value, ref PdfPTable patientTable) => PasienDetail(label, value, ref t);

        /// <summary>A label/value row of a three-column (label, ":", value) or two-column table.</summary>
        private void addTableCell(string label, string value, ref PdfPTable table)
        {
            // Dispatch is by column count only: a three-column table gets label, colon and value
            // cells, and any other table gets two cells. A four-column table therefore needs two
            // calls per row.
            if (table.NumberOfColumns == 3) PasienDetail(label, value, ref table);
            else AddRow(label, value, ref table);
        }

        private static iTextSharp.text.Image CreateQrCode(string text, PdfWriter writer)
        {
            // ScaleToFit keeps the QR square within 70 by 70 points whatever size GenerateQrCode
            // returns.
            var image = iTextSharp.text.Image.GetInstance(CoreEntities.Tool.Helper.GenerateQrCode(text));
            image.ScaleToFit(70f, 70f);
            return image;
        }

        /// <summary>
        /// The base cell of most helpers: null text becomes "", no border, with an optional column
        /// span.
        /// </summary>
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
            // The six cells fill exactly one row of a six-column table; with another column count
            // the pairs wrap across rows.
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
            // The 8-point space after the body separates consecutive sections.
            document.Add(new Paragraph(content, FontFactory.GetFont("Helvetica", 8)) { SpacingAfter = 8f });
        }

        private void AddBillingHeader(PdfPTable table, string col1, string col2, string col3, string col4, Font font)
        {
            foreach (var text in new[] { col1, col2, col3, col4 })
            {
                // Header cells keep only a bottom border, which underlines the column titles.
                table.AddCell(new PdfPCell(new Phrase(text, font)) { Border = Rectangle.BOTTOM_BORDER });
            }
        }

        /// <summary>
        /// A span of 4 makes the section title fill a full row of the four-column billing table.
        /// </summary>
        private void AddBillingSectionHeader(PdfPTable table, string title, Font font) => table.AddCell(Cell(title, font, 4));

        private void AddBillingItem(PdfPTable table, string date, string description, string qty, decimal charge, Font font)
        {
            table.AddCell(Cell(date, font));
            table.AddCell(Cell(description, font));
            table.AddCell(Cell(qty, font));
            // N2 uses the current culture: 1234.5 prints as 1,234.50 under en-US. The charge is
            // right-aligned.
            table.AddCell(new PdfPCell(new Phrase(charge.ToString("N2"), font)) { Border = 0, HorizontalAlignment = Element.ALIGN_RIGHT });
        }

        /// <summary>Total charge, the amount received and the balance left.</summary>
        private void AddFooterSummary(Document document, decimal totalCharge, decimal received)
        {
            var font = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 9);
            var table = new PdfPTable(2) { WidthPercentage = 50, HorizontalAlignment = Element.ALIGN_RIGHT, SpacingBefore = 40f };
            // The balance is the charge minus the amount received: 500,000 charged and 200,000
            // paid gives 300,000, and overpayment gives a negative balance.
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

        /// <summary>
        /// A span of 5 covers the five columns of the lab table.
        /// </summary>
        private void AddLabSectionHeader(PdfPTable table, string title, Font font) => table.AddCell(Cell(title, font, 5));

        /// <summary>One result; a result flagged high or low ("H"/"L") is printed bold red with its flag.</summary>
        private void AddLabResultRow(PdfPTable table, string name, string result, string unit, string reference, string method, Font font, string flagHl)
        {
            // Any non-empty flag counts, not just "H" or "L": result "12.5" with flag "H" prints
            // "12.5 H" in bold red at the row's font size.
            var flagged = !string.IsNullOrEmpty(flagHl);
            table.AddCell(Cell(name, font));
            table.AddCell(Cell(flagged ? $"{result} {flagHl}" : result, flagged ? FontFactory.GetFont("Helvetica-Bold", font.Size, BaseColor.RED) : font));
            table.AddCell(Cell(unit, font));
            table.AddCell(Cell(reference, font));
            table.AddCell(Cell(method, font));
        }

        /// <summary>A "label : value" row of the transfer form's patient table.</summary>
        private void AddPatientTableRow(string label, string value) => PasienDetail(label, value, ref patientTable);

        /// <summary>Two "label : value" pairs of the transfer form's top table (label, value, gap, label, value).</summary>
        private void AddTopTableRow(string label1, string value1, string label2, string value2)
        {
            var font = FontFactory.GetFont(FontFactory.HELVETICA, 9);
            // Five cells per row: the third, empty cell is the gap between the two pairs, so
            // topTable needs five columns.
            foreach (var text in new[] { label1, ": " + value1, "", label2, ": " + value2 })
            {
                topTable.AddCell(Cell(text, font));
            }
        }

        /// <summary>A bordered cell of the checklist; align 0 left, 1 center.</summary>
        private PdfPCell ChecklistCell(string text, Font f, int align)
        {
            // Unlike Cell, this keeps the default cell border, so the checklist is drawn as a
            // grid; any align value other than 1 is treated as left.
            return new PdfPCell(new Phrase(text ?? "", f)) { HorizontalAlignment = align == 1 ? Element.ALIGN_CENTER : Element.ALIGN_LEFT };
        }

        /// <summary>The checklist mark: a tick when the item is done (bit column, "True").</summary>
        private PdfPCell CheckCell(string flag)
        {
            // Only the exact text "True", as a bit column gives it through ToString, gets the "V"
            // tick; "true", "1" or null leave the box empty.
            return ChecklistCell(flag == "True" ? "V" : "", FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 9), 1);
        }
    }
}
