/*
 * Builds a signed laboratory result PDF for a case. It returns the PDF bytes with the file name,
 * SHA-1, Base64 string and transaction id reported by the signing service. The lab rows are
 * fetched over REST and stored as a document request through a stored procedure under a document
 * id. The signing endpoint is then asked to sign and stamp that same document id, and the file is
 * downloaded from the URL it returns. Radiology reports are passed on to RadiologiReport.
 */
using Azure.Core;
using CoreEntities;
using CoreEntities.DTO;
using CoreEntities.DTO.Sertisign;
using CoreRepositories.Interfacases;
using Dapper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.IIS.Core;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using Image = iTextSharp.text.Image;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        public async Task<(MemoryStream, string, string, string, string)> GenerateLaboratoriumReport(string caseId, string sign, string transactionIdParam = "")
        {
            var rc = new RestClient($"{_iconfiguration["UrlSetting:VCLAB"]}dokumen-klaim");
            var resultLab = await rc.GetAsync(new RestRequest($"laboratorium/{caseId}"));

            // A failed call or a null body gives an empty list, so the method goes straight to the
            // empty tuple. The null check below also covers a body that deserializes to null.
            var list_Lab = resultLab.IsSuccessful && resultLab.Content != null ? JsonConvert.DeserializeObject<List<HasilLabDTO>>(resultLab.Content) : new List<HasilLabDTO>();

            if (list_Lab != null && list_Lab.Any())
            {
                // A non-empty transactionIdParam is used as is; otherwise a new GUID string is
                // created. The id becomes part of the document id, the file name and the returned
                // tuple.
                var transactionId = string.IsNullOrEmpty(transactionIdParam) ? System.Guid.NewGuid().ToString() : transactionIdParam;
                var firstLab = list_Lab.FirstOrDefault();
                string formatMeasure = JsonConvert.SerializeObject(new
                {
                    PAGE_SIZE = "A4",
                    MARGIN_TOP = "5cm",
                    MARGIN_RIGHT = "17cm",
                    MARGIN_BOTTOM = "3cm",
                    MARGIN_LEFT = "2cm",
                    ORIENTATION = "portrait"
                });
                // The whole lab list becomes the data context, but the header fields below come
                // from the first row only.
                var dataContext = JsonConvert.SerializeObject(list_Lab);

                // The signing request below sends this same document id, so both steps refer to
                // one stored document. For example, case 12345 gives LIS/12345/ followed by the
                // transaction id.
                string documentId = $"LIS/{firstLab.caseID}/{transactionId}";
                var p = new DynamicParameters();
                p.Add("@type", "SppaReportProvider");
                p.Add("@source", "Lis");
                p.Add("@documentId", documentId);
                p.Add("@documentType", "application/pdf");
                p.Add("@referenceEntity", "-");
                p.Add("@referenceEntityId", firstLab.caseID);
                p.Add("@transactionId", transactionId);
                p.Add("@providerName", "-");
                p.Add("@sppaManagementCode", LaboratoriumTemplate);
                p.Add("@formatMeasure", formatMeasure);
                p.Add("@dataContext", dataContext);
                p.Add("@AppToken", "<APP_TOKEN>");
                p.Add("@qrContent", null);
                p.Add("@qrPosition", null);
                p.Add("@qrSize", null);
                p.Add("@qrPrefix", null);
                p.Add("@isReadyToReturn", null);
                p.Add("@ErrorMessage", "");
                // Logs is an output parameter of up to 512 characters. The other parameters are
                // inputs, and the QR ones are passed as null.
                p.Add("@Logs", dbType: DbType.String, direction: ParameterDirection.Output, size: 512);
                using (var conn = dbTaltenexContext.CreateConnection("VVIP"))
                {
                    // Runs with a 30-second command timeout. The connection is disposed before the
                    // signing call starts.
                    await conn.ExecuteAsync("sppa.Sp_SaveDocumentOutputAndOutboxAndStimulsoftNew", p, null, 30, CommandType.StoredProcedure);
                }
                // The file name joins today's date, the transaction id, and the medical record
                // number, patient name, case type and admission date from the first lab row.
                var filename = $"{DateTime.Now.ToString("yyyy-MM-dd")}_{transactionId}_{firstLab.noMedicalRecord}_{firstLab.patientName}_{firstLab.caseType}_{firstLab.admissionDate}_LAB_SPPA.pdf";
                var signClient = new RestClient($"{_iconfiguration["UrlSetting:EklaimLocalUrl"]}signing/manual-sign-and-stamp");
                var request = new RestRequest();
                // The timeout is in milliseconds: 9000000 ms is 9000 seconds, or 2.5 hours.
                request.Timeout = 9000000;
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", sign);
                request.AlwaysMultipartFormData = true;
                // The four form fields identify the stored document for the signing endpoint. The
                // Authorization header passes the caller's sign value unchanged.
                request.AddParameter("@source", "Lis");
                request.AddParameter("@documentId", documentId);
                request.AddParameter("@transactionId", transactionId);
                request.AddParameter("@filename", filename);
                var result = await signClient.ExecuteAsync(request);
                // A null body is replaced by an empty string before deserializing. A missing
                // result or a success flag that is not true leads to the empty result below.
                var signResult = JsonConvert.DeserializeObject<GeneratePdfDto>(result.Content ?? "");
                if (signResult?.success == true)
                {
                    // The signed file is fetched from the returned download URL. Its raw bytes
                    // back a new stream that starts at position zero.
                    rc = new RestClient(signResult.data.downloadUrl);
                    var downloaded = await rc.GetAsync(new RestRequest());
                    return (new MemoryStream(downloaded.RawBytes), signResult.data.filename, signResult.data.sha1, signResult.data.string64, transactionId);
                }
            }
            // An empty stream and empty strings mean there was no lab data or signing did not
            // succeed. Callers can tell this case by the empty file name.
            return (new MemoryStream(), "", "", "", "");
        }

        public async Task<(MemoryStream, List<SertisignDto>)> GenerateRadiologiReport(string caseId, string sign, string transactionIdParam = "")
        {
            // Passes the work to RadiologiReport, giving the transaction id before the sign value.
            return await RadiologiReport(caseId, transactionIdParam, sign);
        }
    }
}
