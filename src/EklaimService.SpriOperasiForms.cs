/*
 * Produces two PDF forms for a case, one on the spri.pdf template and one on
 * form-pelaksana-pertama.pdf. Each method loads its detail record from repoMaster and opens its
 * template from the configured assets folder. It then draws page 1 of the template as the
 * background of a new A4 document, held in the class's document and wr members, and passes that
 * page and the stream of a separately generated PDF to AddFormContent. The result tuple carries a
 * status code: empty on success, "502" when no detail record exists, and "500" with the exception
 * message and stack trace on failure.
 */
using CoreEntities.Common;
using CoreRepositories.Interfacases;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        /// <summary>
        /// Generate SPRI Form.
        /// </summary>
        public async Task<(MemoryStream stream, string filePath, string code, string message, string tglSep)> GenerateSpriPdf(string caseId, string sign)
        {
            // Each MiscellaneousC.TimeCounter call below receives this same stopwatch together
            // with a step number from 1 to 3.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            MemoryStream stream = null;
            var path = "";
            var code = "";
            var message = "";
            var tglSep = "";

            try
            {
                var spriDetail = await this.repoMaster.GetSpriDetail(caseId);
                await MiscellaneousC.TimeCounter(this.logger, nameof(GenerateSpriPdf), 1, timer, caseId);

                // With no detail record the method returns a null stream and an empty path,
                // skipping all PDF work.
                if (spriDetail.spriModel == null)
                {
                    code = "502";
                    message = "Tidak ada data yang ditemukan";
                }
                else
                {
                    // The path is built by plain concatenation, so the assets setting must end
                    // with a path separator.
                    path = $"{this.configuration.folderKemenkes.assets}pdf/spri.pdf";

                    code = "";
                    message = "Sukses membuka dokumen";
                    tglSep = spriDetail.spriModel.tglSep;

                    // formReader must stay open until document.Close, because the imported page is
                    // written out from it when the writer finishes.
                    using (PdfReader formReader = new PdfReader(path))
                    {
                        using (var outStream = new MemoryStream())
                        {
                            document = new Document(PageSize.A4);
                            // document and wr are instance members rather than locals, so each
                            // call replaces whatever the previous call left in them.
                            wr = PdfWriter.GetInstance(document, outStream);

                            stream = new MemoryStream();

                            // Only page 1 of the template is imported.
                            PdfImportedPage formPage = wr.GetImportedPage(formReader, 1);
                            // outStream must remain readable after document.Close so its bytes can
                            // be copied out below.
                            wr.CloseStream = false;

                            document.Open();

                            // The template is drawn at the origin without scaling, as the first
                            // page's background. The margins set next take effect on pages started
                            // after this one.
                            wr.DirectContent.AddTemplate(formPage, 0, 0);
                            document.SetMargins(30, 30, 100, 160);


                            {
                                await Task.WhenAll(

                                    Task.Run(() =>
                                    {

                                    }),
                                    Task.Run(() =>
                                    {


                                    }),
                                    Task.Run(() =>
                                    {


                                    })

                                );
                            }

                            // caseId must parse as an int here; a FormatException is caught below
                            // and reported with code "500".
                            AddFormContent((await GetSuratPengantarRuangInapPdf(int.Parse(caseId), sign)).memoryStream, formPage);

                            this.logger.WriteLog(MyLogLevel.Debug, $"{nameof(GenerateSpriPdf)} C: {DateTime.Now}");
                            await MiscellaneousC.TimeCounter(this.logger, nameof(GenerateSpriPdf), 2, timer, caseId);


                            // Closing the document flushes all pages into outStream. The bytes are
                            // then copied into a fresh stream because outStream is disposed when
                            // its using block ends.
                            document.Close();
                            stream = new MemoryStream(outStream.ToArray());
                            wr.CloseStream = false;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // On failure the stream may still be null, and path keeps whatever value was set
                // before the exception.
                code = "500";
                message = $"{ex.Message}\n{ex.StackTrace}";
            }
            finally
            {
                // Step 3 is logged on every exit, whether the PDF was built or not.
                await MiscellaneousC.TimeCounter(this.logger, nameof(GenerateSpriPdf), 3, timer, caseId);
            }

            return (stream, path, code, message, tglSep);
        }

        /// <summary>
        /// Operasi
        /// </summary>
        public async Task<(MemoryStream stream, string filePath, string code, string message, string tglSep)> GenerateOperasiPdf(string caseId, string sign)
        {
            // Follows the same steps as GenerateSpriPdf, but uses the operasi detail record, the
            // form-pelaksana-pertama.pdf template and CetakSuratOperasi as the content source.
            // Here caseId is passed on as a string.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            MemoryStream stream = null;
            var path = "";
            var code = "";
            var message = "";
            var tglSep = "";
            try
            {
                // get data pasien & klaim
                var operasiDetail = await this.repoMaster.GetOperasiDetail(caseId);
                await MiscellaneousC.TimeCounter(this.logger, nameof(GenerateOperasiPdf), 1, timer, caseId);

                // No operasi record yields code "502" with a null stream and an empty path.
                if (operasiDetail.operasiModel == null)
                {
                    code = "502";
                    message = "Tidak ada data yang ditemukan";
                }
                else
                {
                    path = $"{this.configuration.folderKemenkes.assets}pdf/form-pelaksana-pertama.pdf";

                    code = "";
                    message = "Sukses membuka dokumen";
                    tglSep = operasiDetail.operasiModel.tglSep;

                    using (PdfReader formReader = new PdfReader(path))
                    {
                        using (var outStream = new MemoryStream())
                        {
                            document = new Document(PageSize.A4);
                            wr = PdfWriter.GetInstance(document, outStream);

                            stream = new MemoryStream();

                            PdfImportedPage formPage = wr.GetImportedPage(formReader, 1);
                            wr.CloseStream = false;

                            document.Open();

                            wr.DirectContent.AddTemplate(formPage, 0, 0);
                            document.SetMargins(30, 30, 100, 160);


                            {
                                await Task.WhenAll(

                                    Task.Run(() =>
                                    {

                                    }),
                                    Task.Run(() =>
                                    {


                                    }),
                                    Task.Run(() =>
                                    {


                                    })

                                );
                            }

                            // The content PDF comes from CetakSuratOperasi with the same sign
                            // value this method received.
                            AddFormContent((await CetakSuratOperasi(caseId, sign)).memoryStream, formPage);

                            this.logger.WriteLog(MyLogLevel.Debug, $"{nameof(GenerateOperasiPdf)} C: {DateTime.Now}");
                            await MiscellaneousC.TimeCounter(this.logger, nameof(GenerateOperasiPdf), 2, timer, caseId);


                            document.Close();
                            stream = new MemoryStream(outStream.ToArray());
                            wr.CloseStream = false;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                code = "500";
                message = $"{ex.Message}\n{ex.StackTrace}";

                // Unlike GenerateSpriPdf, step 3 is logged only on failure, so a successful run
                // stops at step 2.
                await MiscellaneousC.TimeCounter(this.logger, nameof(GenerateOperasiPdf), 3, timer, caseId);
            }

            return (stream, path, code, message, tglSep);
        }
    }
}
