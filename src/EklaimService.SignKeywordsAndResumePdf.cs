/*
 * Builds outpatient or inpatient resume PDFs for a case and stamps texts over a marker in them.
 * Each GenerateResumeJalanorInapPdf variant first checks that the case and patient exist. It then
 * asks AnamnesisHttpClient for the PDF path, loads the PDF through WebPathCombine and passes it to
 * CreateAbsoluteObject. CreateAbsoluteObject searches the PDF for the marker text and writes a
 * gray text over each occurrence, taking the texts in order from a keyword list or repeating one
 * keyword. The stamped stream is returned with the patient's name, medical record number, BPJS
 * number and the case's no_spr_jam value.
 */
using CoreEntities;
using CoreEntities.Dtos;
using CoreEntities.Tool;
using iTextSharp.text;
using CoreRepositories.Interfacases;
using CoreRepositories.Repositories;

namespace CoreRepositories.Services  {
    public partial class EklaimService : IEklaimService   {
        /// <summary>
        /// Finds every occurrence of findText in the PDF held in ms and draws a text at each
        /// match's X/Y on that match's page, returning a new stream rewound to 0. Match number n
        /// gets keywordList[n] when a list is given, so the list needs at least as many entries as
        /// there are matches or the indexer throws ArgumentOutOfRangeException. Without a list,
        /// every match gets keyword.
        /// </summary>
        private static MemoryStream CreateAbsoluteObject(MemoryStream ms, iTextSharp.text.pdf.PdfWriter writer, string findText, string keyword, List<string> keywordList = null)
        {
            // keyword must be non-null even when keywordList supplies the texts. A null doctor
            // KeywordSign from the control-letter caller ends here with an ArgumentException.
            if (keyword == null) {
                throw new ArgumentException("Keyword Sign pada table doctor not SET");
            }
            var textList = CoreEntities.Tool.Helper.FindTextPositionInPdf(ms, findText);
            // No match means there is nothing to stamp, so the caller gets back the same stream
            // instance, unchanged.
            if (textList == null || textList.Count == 0) {
                return ms;
            }

            ms.Position = 0;
            // PdfReader works on a byte copy, so the source stream is left as it is.
            var templateBytes = ms.ToArray();


            var stampedStream = new MemoryStream();
            // Membaca template PDF
            var pdfTemplate = new iTextSharp.text.pdf.PdfReader(templateBytes);
            // The fourth argument true opens the stamper in append mode, so the text is added as
            // an incremental update after the original bytes rather than by rewriting the file.
            // '\0' keeps the source PDF version.
            var stamper = new iTextSharp.text.pdf.PdfStamper(pdfTemplate, stampedStream, '\0', true);
            // Keeps stampedStream open when stamper.Close runs, so it can still be rewound and
            // returned.
            stamper.Writer.CloseStream = false;

            // Menambahkan teks di atas template PDF
            iTextSharp.text.pdf.BaseFont baseFont = iTextSharp.text.pdf.BaseFont.CreateFont(
                iTextSharp.text.pdf.BaseFont.HELVETICA,
                iTextSharp.text.pdf.BaseFont.CP1252,
                iTextSharp.text.pdf.BaseFont.NOT_EMBEDDED);

            // index pairs each match with its keyword entry, advancing once per match in the order
            // FindTextPositionInPdf returned them.
            int index = 0;
            
            foreach (var pos in textList)
            {
                // Over content draws above the existing page content, so the new text sits on top
                // of the marker text rather than beneath it.
                var contentByte = stamper.GetOverContent(pos.PageNumber);
                contentByte.BeginText();
                contentByte.SetFontAndSize(baseFont, 9);
                contentByte.SetColorFill(iTextSharp.text.BaseColor.GRAY);
                // The text starts at the match position, left aligned and unrotated. For example,
                // a marker found at X=100, Y=200 on page 2 gets the text starting at (100, 200) on
                // page 2.
                contentByte.ShowTextAligned(
                    iTextSharp.text.pdf.PdfContentByte.ALIGN_LEFT,
                     keywordList != null ? keywordList[index] : keyword, 
                    pos.X, pos.Y, 0);
                contentByte.EndText();
                index += 1;
            }
            // Closing the stamper writes the result into stampedStream. The reader is closed only
            // afterwards, since the stamper reads from it until then.
            stamper.Close();
            pdfTemplate.Close();
            stampedStream.Position = 0;
            return stampedStream;
        }

        /// <summary>
        /// Throws when the case or patient is missing, and caseId must parse as an int or int.Parse
        /// throws before any lookup. The resume PDF is chosen by kategori and the current user, two
        /// stamp texts are built, and both are stamped over the occurrences of sign.
        /// </summary>
        public async Task<(MemoryStream stream, string namaPasien, string noRm, string noBPJS, string noSEP)> GenerateResumeJalanorInapPdfV1(string caseId, string sign, string kategori = "", bool isUseSign = true) {
            var caseRecord = AHISService.GetCasedById(int.Parse(caseId));
            if (caseRecord == null) {
                throw new Exception("Kasus tidak ditemukan.");
            }

            var patient = AHISService.GetPatientById(caseRecord.pk_paciente);
            if (patient == null) {
                throw new Exception("Pasien tidak ditemukan.");
            }

            var caseDetailList = AHISService.GetCaseDetailByCaseId(caseId);
            // Keeps detail rows that are diagnoses of type A or R with confirmation POST-OP or
            // FINAL, then takes the one with the latest period. The result is null when nothing
            // matches or the list is null.
            var caseDetail =   caseDetailList?.Where(t => t.is_diagnose == true &&  t.diagnose_type!= null &&    (t.diagnose_type == "A" || t.diagnose_type == "R") && ( t.confirmation == "POST-OP" || t.confirmation == "FINAL" )).OrderByDescending(t=> t.period).FirstOrDefault();
            var user = AuthService.GetUserById(Helper.GetCurrentUserId(_httpContextAccessor));
            var userDoc = AHISService.GetDoctorByUserId(Convert.ToInt32(user.id));

            var anamnesisHttpClient = new AnamnesisHttpClient();
            string pathPDF = "";
            // Only kategori "RJ" takes the outpatient resume; any other value, including the
            // default empty string, takes the inpatient one. Within "RJ", the patient's
            // registering user gets the patient variant and every other user gets the signed
            // variant.
            if (kategori == "RJ") {
                if (user?.id == patient?.registration_user) {
                    pathPDF = await anamnesisHttpClient.GetCaseAnamnesisResumeJalanPatient(Convert.ToInt32(caseId));
                } else {
                    var paramsSigned = new PdfAnamneseSignedRequest();
                    paramsSigned.case_id = Convert.ToInt32(caseId);
                    paramsSigned.user_id = Convert.ToInt32(user?.id);
                    pathPDF = await anamnesisHttpClient.GetCaseAnamnesisResumeJalanSigned(Convert.ToInt32(caseId));
                }
            } else {
                pathPDF = await anamnesisHttpClient.GetCaseAnamnesisResumeInapPatient(Convert.ToInt32(caseId));
            }

            List<string> keywordList = new List<string>();

            // The responsible doctor comes from pje, falling back to pje_operasi when no doctor is
            // found. userDok is that doctor's user account, whose name is stamped when no
            // signature is applied.
            var dokter = AHISService.GetDoctorById(Convert.ToInt32(caseRecord?.pje)) ?? AHISService.GetDoctorById(Convert.ToInt32(caseRecord.pje_operasi));
            var userDok = AHISService.GetUserById(Convert.ToInt32(dokter?.user));

            // The two entries go to the first and second marker matches respectively. With
            // signing, the first entry joins the current user's name, the SIGNED_EKLAIM_STRING_
            // tag and the signing time that the client holds after the PDF request above.
            // DateTime.Parse throws if dateTimeSigned is null or unparsable.
            if (isUseSign) {
                keywordList.Add(
                    $"dr. {user?.name}" + "|SIGNED_EKLAIM_STRING_" +
                    DateTime.Parse(anamnesisHttpClient.dateTimeSigned).ToString("yyyy/MM/dd HH:mm:ss"));

                keywordList.Add($"dr. {user?.name}");
            }
            else {
                keywordList.Add($"dr. {userDok?.name}");

                keywordList.Add($"dr. {userDok?.name}");
            }

            // GetPDFFromWebPath yields the PDF stream and a writer; a null stream means the path
            // could not be loaded.
            var pdfStream = await WebPathCombine.GetPDFFromWebPath(_httpContextAccessor, pathPDF);
            if (pdfStream.stream == null) {
                throw new Exception("PDF tidak ditemukan.");
            }

            // sign is the marker text searched for in the PDF. The literal keyword only has to
            // pass the null check, because keywordList is always supplied here.
            var newPdf = CreateAbsoluteObject(pdfStream.stream, pdfStream.writer, sign, "SIGNED_EKLAIM_STRING", keywordList);
            // Missing patient fields and a missing no_spr_jam become empty strings rather than
            // null.
            return (newPdf, namaPasien: patient?.name ?? "", noRm: patient?.no_mr ?? "", noBPJS: patient?.BPJSNumber ?? "", noSEP: caseRecord?.no_spr_jam ?? "");
        }

        /// <summary>
        /// Same flow as V1 with two differences. The case-detail list is fetched without the
        /// diagnosis filter. A CRLF ends the second stamped name when signing, or the first stamped
        /// name when not signing.
        /// </summary>
        public async Task<(MemoryStream stream, string namaPasien, string noRm, string noBPJS, string noSEP)> GenerateResumeJalanorInapPdfV2(string caseId, string sign, string kategori = "", bool isUseSign = true) {
            var caseRecord = AHISService.GetCasedById(int.Parse(caseId));
            if (caseRecord == null) {
                throw new Exception("Kasus tidak ditemukan.");
            }

            var patient = AHISService.GetPatientById(caseRecord.pk_paciente);
            if (patient == null) {
                throw new Exception("Pasien tidak ditemukan.");
            }

            var caseDetail = AHISService.GetCaseDetailByCaseId(caseId);
            var user = AuthService.GetUserById(Helper.GetCurrentUserId(_httpContextAccessor));
            var userDoc = AHISService.GetDoctorByUserId(Convert.ToInt32(user.id));

            var anamnesisHttpClient = new AnamnesisHttpClient();
            string pathPDF = "";
            if (kategori == "RJ") {
                if (user?.id == patient?.registration_user) {
                    pathPDF = await anamnesisHttpClient.GetCaseAnamnesisResumeJalanPatient(Convert.ToInt32(caseId));
                } else {
                    var paramsSigned = new PdfAnamneseSignedRequest();
                    paramsSigned.case_id = Convert.ToInt32(caseId);
                    paramsSigned.user_id = Convert.ToInt32(user?.id);
                    pathPDF = await anamnesisHttpClient.GetCaseAnamnesisResumeJalanSigned(Convert.ToInt32(caseId));
                }
            } else {
                pathPDF = await anamnesisHttpClient.GetCaseAnamnesisResumeInapPatient(Convert.ToInt32(caseId));
            }

            List<string> keywordList = new List<string>();

            var dokter = AHISService.GetDoctorById(Convert.ToInt32(caseRecord?.pje)) ?? AHISService.GetDoctorById(Convert.ToInt32(caseRecord.pje_operasi));
            var userDok = AHISService.GetUserById(Convert.ToInt32(dokter?.user));

            if (isUseSign) {
                keywordList.Add(
                    $"dr. {user?.name}" +  "|SIGNED_EKLAIM_STRING_" +
                    DateTime.Parse(anamnesisHttpClient.dateTimeSigned).ToString("yyyy/MM/dd HH:mm:ss"));

                keywordList.Add($"dr. {user?.name}\r\n");
            }
            else {
                keywordList.Add($"dr. {userDok?.name}\r\n");

                keywordList.Add($"dr. {userDok?.name}");
            }

            var pdfStream = await WebPathCombine.GetPDFFromWebPath(_httpContextAccessor, pathPDF);
            if (pdfStream.stream == null) {
                throw new Exception("PDF tidak ditemukan.");
            }

            var newPdf = CreateAbsoluteObject(pdfStream.stream, pdfStream.writer, sign, "SIGNED_EKLAIM_STRING", keywordList);
            return (newPdf, namaPasien: patient?.name ?? "", noRm: patient?.no_mr ?? "", noBPJS: patient?.BPJSNumber ?? "", noSEP: caseRecord?.no_spr_jam ?? "");
        }
    }
}
