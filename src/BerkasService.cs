/*
 * Serves case and signed-document lookups from the database and merges uploaded PDF files into one
 * file per case. The lookup methods append filter clauses to a base query and bind each filter
 * value as a Dapper parameter on the connection opened in the constructor. On any exception they
 * log it and return null instead of throwing. UploadProcess writes the merged PDF under the web
 * root at the configured BerkasUploadPath, named after the case ID. It reports its outcome as a
 * message string, and SUCCESS means the file was written.
 */
using Dapper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.AspNetCore.Http;
using System.Data;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Hosting;

namespace CoreRepositories.Services
{
    public class BerkasService : IBerkasService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        private System.Data.IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly ILogger<BerkasService> logger;
        private readonly IOptions<ProjectSettings> setting;
        private readonly IOptions<EklaimSetting> eklaimSetting;
        private readonly IWebHostEnvironment _env;
        public BerkasService(
            DBTaltenexContext dbTaltenexContext,
            HttpClient httpClient,
            ILogger<BerkasService> logger,
            IOptions<ProjectSettings> setting,
            IOptions<EklaimSetting> eklaimSetting,
            IWebHostEnvironment env)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            this.connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
            this.setting = setting;
            this.eklaimSetting = eklaimSetting;
            this._env = env;
        }

        /// <summary>
        /// Returns at most 1000 cases joined to their patient, highest Case ID first, as dynamic
        /// rows keyed by the SELECT aliases (caseId, noMr, namaPasien, tanggalMasuk, jamMasuk) and
        /// the raw column names.
        /// </summary>
        public async Task<object> GetAllCases(string caseId, string patientCode, string tanggalAwal, string tanggalAkhir)
        {

            try
            {
                string query = @" 
                SELECT top 1000 c.[Case ID] AS caseId, 
                       p.PatientCode AS noMr, 
                       c.Description AS namaPasien, 
                       c.Class, 
                       c.[Presenting Problem], 
                       c.[Doctor ID] AS DoctorID,
                       c.Category, 
                       c.Room, 
                       c.[Intake Date] as tanggalMasuk, 
                       c.[Closed Date], 
                       c.[Intake Time] AS jamMasuk  FROM cases c 
                JOIN Patient p ON p.PatientCode = c.PatientCode ";


                // The query has no WHERE clause, so each filter is appended with and onto the
                // JOIN's ON condition; for this inner join that narrows the rows just as a WHERE
                // would.
                DynamicParameters parameters = new DynamicParameters();
                if (!string.IsNullOrEmpty(caseId))
                {
                    query += $" and C.[Case ID] = @caseId ";
                    parameters.Add($"caseId", caseId, DbType.Int32);
                }
                if (!string.IsNullOrEmpty(patientCode))
                {
                    query += $" and P.PatientCode = @noPasien ";
                    parameters.Add($"noPasien", patientCode, DbType.String);
                }

                // With only tanggalAwal given, the intake date must equal it; with both given, it
                // must lie between them inclusive; tanggalAkhir alone is ignored. The two branches
                // exclude each other, so tanggalAwal is added only once.
                if (!string.IsNullOrEmpty(tanggalAwal) && string.IsNullOrEmpty(tanggalAkhir))
                {
                    query += $" and C.[Intake Date] =  @tanggalAwal ";
                    parameters.Add($"tanggalAwal", tanggalAwal, DbType.String);
                }
                if (!string.IsNullOrEmpty(tanggalAwal) && !string.IsNullOrEmpty(tanggalAkhir))
                {
                    query += $" and C.[Intake Date] between  @tanggalAwal  and  @tanggalAkhir ";

                    parameters.Add($"tanggalAwal", tanggalAwal, DbType.String);
                    parameters.Add($"tanggalAkhir", tanggalAkhir, DbType.String);
                }

                query += " Order by c.[Case ID] desc ";

                // ToList reads all rows before returning. A query with no match gives an empty
                // list, while null from the catches below means the query failed.
                return (await connection.QueryAsync(query, parameters)).ToList();
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                logger.LogError(ex, "Gagal mengambil data kasus");
                return null;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Gagal mengambil data kasus");
                return null;
            }
        }

        /// <summary>
        /// Merges the uploaded PDFs, in collection order, into one file named caseId.pdf in the
        /// upload folder. Every outcome, failures included, is returned as a message string.
        /// </summary>
        public async Task<string> UploadProcess(IFormFileCollection pdfFiles, string caseId)
        {
            try
            {
                if (pdfFiles == null || pdfFiles.Count == 0)
                {
                    return "Silakan pilih file PDF terlebih dahulu";
                }

                if (string.IsNullOrEmpty(setting.Value.BerkasUploadPath))
                {
                    return "Path Berkas Upload Not Set";
                }

                // If BerkasUploadPath is rooted, Path.Combine returns it unchanged instead of
                // placing it under the web root.
                var uploadPath = Path.Combine(_env.WebRootPath, setting.Value.BerkasUploadPath);
                // Pastikan direktori upload ada
                if (!Directory.Exists(uploadPath))
                {
                    Directory.CreateDirectory(uploadPath);
                }

                var outputFileName =  "" + caseId + ".pdf";

                // caseId ends up in a file name, so the name is resolved to a full path and must
                // start with the upload folder plus a trailing separator. A caseId such as ../x
                // resolves beside the folder and is refused. The separator also stops a sibling
                // folder whose name merely begins with the same text from passing.
                var finalOutputPath = Path.GetFullPath(Path.Combine(uploadPath, outputFileName));
                var uploadRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(uploadPath)) + Path.DirectorySeparatorChar;
                if (!finalOutputPath.StartsWith(uploadRoot, StringComparison.Ordinal))
                {
                    return "Case ID tidak valid";
                }

                try
                {
                    // Buat dokumen PDF baru untuk output
                    iTextSharp.text.Document document = new iTextSharp.text.Document();
                    // FileMode.Create truncates an existing file for this case as soon as it runs,
                    // before any page is merged.
                    using var output = new FileStream(finalOutputPath, FileMode.Create);
                    PdfCopy writer = new PdfCopy(document, output);
                    document.Open();

                    // Untuk tracking total halaman
                    int totalPages = 0;
                    int successfulFiles = 0;

                    foreach (var file in pdfFiles)
                    {
                        // A file is merged only when its declared content type is application/pdf
                        // and its name ends in .pdf, ignoring case; anything else is logged and
                        // skipped.
                        if (file.ContentType != "application/pdf" || !file.FileName.ToLower().EndsWith(".pdf"))
                        {
                            logger.LogWarning($"File {file.FileName} bukan PDF, dilewati");
                            continue;
                        }

                        // Simpan sementara file yang diupload
                        string tempPath = Path.GetTempFileName();
                        // Each upload is copied to its own temp file so PdfReader can open it from
                        // disk; the finally deletes that file whether the merge of it succeeded or
                        // not.
                        try
                        {
                            using (var stream = new FileStream(tempPath, FileMode.Create))
                            {
                                await file.CopyToAsync(stream);
                            }

                            // Baca PDF yang diupload
                            using PdfReader reader = new PdfReader(tempPath);
                            // PdfReader numbers pages from 1, so the loop runs from 1 to this
                            // count inclusive; a 3-page upload adds its pages 1, 2 and 3 in order.
                            int pages = reader.NumberOfPages;

                            // Tambahkan halaman dari PDF ini ke dokumen final
                            for (int i = 1; i <= pages; i++)
                            {
                                var page = writer.GetImportedPage(reader, i);
                                writer.AddPage(page);
                                totalPages++;
                            }

                            // Tutup reader
                            reader.Close();

                            successfulFiles++;
                        }
                        catch (Exception fileEx)
                        {
                            // A file that fails is logged and not counted, and merging continues
                            // with the next file; pages it added before failing stay in the
                            // output.
                            logger.LogError(fileEx, $"Gagal memproses file {file.FileName}");
                            // Lanjutkan dengan file berikutnya
                        }
                        finally
                        {
                            // Hapus file temp
                            System.IO.File.Delete(tempPath);
                        }
                    }

                    // Only files that merged without error are counted, so when every file was
                    // skipped or failed the document has no pages.
                    if (successfulFiles == 0)
                    {
                        // Dokumen tanpa halaman tidak bisa ditutup: buang file output
                        output.Close();
                        System.IO.File.Delete(finalOutputPath);
                        return "Tidak ada file PDF yang valid untuk digabungkan";
                    }

                    // Tutup dokumen
                    document.Close();

                  

                    // document.Close above completes the PDF in the output stream, and the using
                    // declaration disposes that stream when this block is left.
                    return  "SUCCESS";
                }
                catch (Exception mergeEx)
                {
                    // output is a using declaration scoped to the try block, so the stream is
                    // already disposed when this catch runs and the partial file can be deleted.
                    System.IO.File.Delete(finalOutputPath);
                    logger.LogError(mergeEx, $"Gagal memproses file {mergeEx.Message}");
                    return $"Terjadi kesalahan saat menggabungkan file PDF: {mergeEx.Message}";
                }
            }
            catch (Exception ex)
            {
                // Failures outside the merge, such as creating the upload folder, return only the
                // exception message.
                logger.LogError(ex, $"Gagal memproses file {ex.Message}");
                return $"{ex.Message}";
            }
        }

        /// <summary>
        /// Returns one page of cases as a boxed tuple of the row list and the filtered total, or
        /// null on failure. Rows are numbered in ascending Case ID order. Unlike GetAllCases, the
        /// intake date keeps its raw column name and there is no date filter.
        /// </summary>
        public async Task<object> GetAllCasesPagination(string caseId, string patientCode, int page = 1, int pageSize = 10)
        {

            try
            {
                // Define the base query for both counting and fetching paginated data
                string queryCount = @"
        SELECT COUNT(*) 
        FROM cases c 
        JOIN Patient p ON p.PatientCode = c.PatientCode 
        ";

                string baseQuery = @"
        SELECT c.[Case ID] AS caseId, 
               p.PatientCode AS noMr, 
               c.Description AS namaPasien, 
               c.Class, 
               c.[Presenting Problem], 
               c.[Doctor ID] AS DoctorID,
               c.Category, 
               c.Room, 
               c.[Intake Date], 
               c.[Closed Date], 
               c.[Intake Time] AS jamMasuk
        ";

                string fromClause = @"
        FROM cases c 
        JOIN Patient p ON p.PatientCode = c.PatientCode 
        ";

                // Optional filters
                string whereClause = string.Empty;
                var parameters = new DynamicParameters();

                // Only one filter applies: when caseId is given, patientCode is ignored. The same
                // WHERE text goes into both the count and the page query, so the total counts the
                // filtered set.
                if (!string.IsNullOrEmpty(caseId))
                {
                    whereClause += " WHERE c.[Case ID] = @caseId ";
                    parameters.Add("@caseId", caseId, DbType.String);
                }
                else if (!string.IsNullOrEmpty(patientCode))
                {
                    whereClause += " WHERE p.PatientCode = @patientCode ";
                    parameters.Add("@patientCode", patientCode, DbType.String);
                }

                var countQueryWithFilter = queryCount + " " + whereClause;

                // Add pagination
                string queryPagination = $@"
        WITH PaginatedResults AS (
            {baseQuery} 
            , ROW_NUMBER() OVER (ORDER BY c.[Case ID]) AS RowNum
            {fromClause}
            {whereClause}
        )
        SELECT * 
        FROM PaginatedResults
        WHERE RowNum BETWEEN @Offset + 1 AND @Offset + @PageSize;
        ";


                // Offset is the number of rows before the page: page 3 with pageSize 10 gives 20,
                // so RowNum 21 to 30 are returned. A page of 0 or less gives a range that no
                // RowNum reaches, so the list is empty.
                parameters.Add("@Offset", (page - 1) * pageSize, DbType.Int32);
                parameters.Add("@PageSize", pageSize, DbType.Int32);

                // QuerySingleAsync needs exactly one row, and COUNT(*) returns one even when
                // nothing matches, giving 0.
                var totalItems = await connection.QuerySingleAsync<int>(countQueryWithFilter, parameters);

                // Execute the paginated query
                var result = await connection.QueryAsync<dynamic>(queryPagination, parameters);
                return (result.ToList(), totalItems);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                logger.LogError(ex, "Gagal mengambil data kasus per halaman");
                return null;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Gagal mengambil data kasus per halaman");
                return null;
            }
        }

        /// <summary>
        /// Lists up to 1000 case IDs that have RESUME-flagged DocumentSign rows, one row per
        /// caseId, newest createDate first. Each column is a separate MAX over that case's rows, so
        /// desc, notificationDate and status in one result row can come from different records.
        /// </summary>
        public async Task<object> GetDocumentSign(string noKunjungan, string tanggalAwal, string tanggalAkhir)
        {
            try
            {

                string query = @"
                        SELECT TOP 1000
                            caseId,
                            MAX([desc]) AS deskripsi,
                            MAX(createDate) AS createDate,
                            MAX(notificationDate) AS notificationDate,
                            MAX(status) AS status
                        FROM DocumentSign
                        WHERE flag = 'RESUME' ";


                DynamicParameters parameters = new DynamicParameters();
                if (!string.IsNullOrEmpty(noKunjungan))
                {
                    query += $" and caseId = @caseId ";
                    parameters.Add($"caseId", noKunjungan, DbType.Int32);
                }

                // With only tanggalAwal, createDate must equal it exactly; with both dates, it
                // must lie between them inclusive; tanggalAkhir alone is ignored.
                if (!string.IsNullOrEmpty(tanggalAwal) && string.IsNullOrEmpty(tanggalAkhir))
                {
                    query += $" and createDate =  @tanggalAwal ";
                    parameters.Add($"tanggalAwal", tanggalAwal, DbType.String);
                }
                if (!string.IsNullOrEmpty(tanggalAwal) && !string.IsNullOrEmpty(tanggalAkhir))
                {
                    query += $" and createDate between  @tanggalAwal  and  @tanggalAkhir ";

                    parameters.Add($"tanggalAwal", tanggalAwal, DbType.String);
                    parameters.Add($"tanggalAkhir", tanggalAkhir, DbType.String);
                }

                query += " GROUP BY caseId ORDER BY MAX(createDate) DESC; ";

                return (await connection.QueryAsync(query, parameters)).ToList();
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                logger.LogError(ex, "Gagal mengambil data dokumen tanda tangan");
                return null;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Gagal mengambil data dokumen tanda tangan");
                return null;
            }
        }

        /// <summary>
        /// Returns all columns of RESUME-flagged DocumentSign rows, optionally narrowed to one
        /// caseId and one status, highest id first. With both arguments empty, every RESUME row is
        /// returned.
        /// </summary>
        public async Task<object> GetDocumentSignDetail(string noKunjungan,string status="")
        {
            try
            {

                string query = @"
                        SELECT *
                        FROM DocumentSign
                        WHERE flag = 'RESUME' ";

                DynamicParameters parameters = new DynamicParameters();
                if (!string.IsNullOrEmpty(noKunjungan))
                {
                    query += $" and caseId = @caseId ";
                    parameters.Add($"caseId", noKunjungan, DbType.Int32);
                }

                if (!string.IsNullOrEmpty(status))
                {
                    query += $" and status = @status ";
                    parameters.Add($"status", status, DbType.String);
                }

              

                query += " ORDER BY id DESC; ";

                return (await connection.QueryAsync(query, parameters)).ToList();
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                logger.LogError(ex, "Gagal mengambil detail dokumen tanda tangan");
                return null;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Gagal mengambil detail dokumen tanda tangan");
                return null;
            }
        }
    }
}
