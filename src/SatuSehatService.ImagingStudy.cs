/*
 * Posts a FHIR ImagingStudy resource for one case to the SATUSEHAT API through the shared request
 * service, after setting up the resources it depends on. A log lookup by case, description and
 * module stops repeat sends. Otherwise the method looks up the patient and registers the encounter
 * when no id was given. It then sends any observation, specimen and service request that has no
 * log yet. The service request log supplies the id the study is based on, and each end of the
 * final POST (no output, an id, no id) is written back as a SUCCESS or FAILED log row under the
 * same key.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using CoreRepositories.Interfacases;
using CoreRepositories.Services;
using System.Net.Http.Headers;
using System.Net.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Microsoft.VisualBasic;
using Hangfire;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using System.Data.SqlTypes;
using static System.Net.Mime.MediaTypeNames;
using System.Reflection;
using CoreEntities.Model;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IO.Pipelines;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;
using iTextSharp.text;
using iTextSharp.text.pdf;
using FileStream = System.IO.FileStream;
using System.Globalization;
using System.Numerics;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        /// <summary>
        /// Sends one ImagingStudy for a case. Returns true when it was already logged or the server
        /// returned an id, and false when no service request is logged for the case or the request
        /// got no output or an empty id. It throws when the patient has no visit and one can't be
        /// registered.
        /// </summary>
        public async Task<bool> SendImagingStudyReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori)
        {


            // The description and module together form the duplicate-check key, and both are also
            // written into every log below. Changing either string makes earlier sends invisible
            // to the check below.
            var descriptionLog = $"ImagingStudy, Case ID:{caseId}";
            var module = "imagingstudy";

            // When the lookup returns a row, the method returns true before any patient, encounter
            // or server call. A case is therefore posted at most once per key, as long as this
            // lookup finds the earlier row.
            var logData = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);
            if (logData != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                return true;
            }


            // Only the first entry of the patient search is read, so the NIK is expected to match
            // at least one patient. That entry's id becomes the subject reference in the payload.
            var patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;


            // A null or empty encounter id triggers a fresh encounter send. A false result aborts
            // with an exception, so no FAILED log is written on that path.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                var encounterStatus = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                if (!encounterStatus)
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            var dataEncounter = await coreService.GetKunjunganByCaseId(caseId);
            // This replaces the id passed in with the one stored on the visit, so the observation,
            // specimen and service request sends below reference it too.
            encounterSatuSehatId = dataEncounter.EncounterSatusSehatId;

            // Observation and specimen are sent only when no log exists for them, and their
            // results do not decide whether the imaging study goes ahead. A failed send here still
            // lets the flow reach the service request step.
            var logSatuSehatObservation = await coreService.GetSatuSehatLogByCaseIdModule(caseId, module: "observation");

            if (logSatuSehatObservation == null)
            {
                var sendObservation = await SendObservationSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy);
                if (sendObservation)
                {
                    await coreService.GetSatuSehatLogByCaseIdModule(caseId, module: "observation");
                }
            }
            var logSatuSehatSpecimen = await coreService.GetSatuSehatLogByCaseIdModule(caseId, module: "specimen");

            if (logSatuSehatSpecimen == null)
            {
                var sendSpecimen = await SendSpecimenSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);
                if (sendSpecimen)
                {
                    await coreService.GetSatuSehatLogByCaseIdModule(caseId, module: "specimen");
                }
            }


            // The service request is the one prerequisite that gates the send. After a successful
            // post its log is read again, so the SatuSehatId stored there can fill basedOn below.
            var serviceRequest = await coreService.GetSatuSehatLogByCaseIdModule(caseId, module: "servicerequest");


            if (serviceRequest == null)
            {
                var sendServicerequest = await SendServiceRequestSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);
                if (sendServicerequest)
                {
                    serviceRequest = await coreService.GetSatuSehatLogByCaseIdModule(caseId, module: "servicerequest");


                }
            }
            // This is reached with null when no log was found and either the send returned false
            // or its log could not be read back. The FAILED row uses the same description and
            // module as the success path, with empty request, response and id.
            if (serviceRequest == null)
            {
                await coreService.CreateSatuSehatLog(status: "FAILED", api: "ImagingStudy", description: descriptionLog, ipAddress: string.Empty, request: string.Empty, response: string.Empty, module: module, caseId: caseId, satuSehatId: string.Empty, createBy: createBy);
                return false;
            }

            #region Practitioner
            var practitioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string practitionerId = practitioner.entry[0].resource.id;
            string practitionerName = practitioner.entry[0].resource.name[0].text;



            #endregion


            // The organization id from the stored credentials is appended to the ACSN identifier
            // system, so the accession value (the case id) is scoped to this organization.
            var credential = await coreService.GetCredentialSatuSehat();
            var organizationId = credential.OrganizationId;
            // A new UID (2.25 form, from a UUID) per study; its series and instance UIDs extend it.
            var studyUid = "2.25." + BigInteger.Parse("0" + Guid.NewGuid().ToString("N"), NumberStyles.HexNumber);


            // The "0" placed before the 32 hex digits of the GUID matters. BigInteger.Parse with
            // HexNumber reads a leading digit from 8 to f as a sign bit, so a GUID starting with
            // "f" would otherwise parse as negative. With the prefix the number is non-negative,
            // and the UID holds only digits and dots.
            var imagingStudy = new JObject
            {
                ["resourceType"] = "ImagingStudy",
                ["identifier"] = new JArray
                {
                    new JObject
                    {
                        // The first identifier carries the case id as the accession number (ACSN
                        // type), and the second carries the study UID as an OID URN.
                        ["use"] = "usual",
                        ["type"] = new JObject
                        {
                            ["coding"] = new JArray
                            {
                                new JObject
                                {
                                    ["system"] = "http://terminology.hl7.org/CodeSystem/v2-0203",
                                    ["code"] = "ACSN"
                                }
                            }
                        },
                        ["system"] = $"http://sys-ids.kemkes.go.id/acsn/{organizationId}",
                        ["value"] = caseId
                    },
                    new JObject
                    {
                        ["system"] = "urn:dicom:uid",
                        ["value"] = "urn:oid:" + studyUid
                    }
                },
                ["status"] = "available",
                ["modality"] = new JArray
                {
                    new JObject
                    {
                        // Study and series both declare the same modality code. The study counts
                        // are fixed at one series and one instance to match the single series and
                        // single instance built below.
                        ["system"] = "http://dicom.nema.org/resources/ontology/DCM",
                        ["code"] = "OP"
                    }
                },
                ["subject"] = new JObject
                {
                    ["reference"] = "Patient/"+patientId
                },
                ["started"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"),
                ["basedOn"] = new JArray
                {
                    new JObject
                    {
                        // The service request's SatuSehatId comes from the log row read above. It
                        // is the only link from this study back to the earlier sends.
                        ["reference"] = "ServiceRequest/"+serviceRequest.SatuSehatId
                    }
                },
                ["numberOfSeries"] = 1,
                ["numberOfInstances"] = 1,
                ["series"] = new JArray
                {
                    new JObject
                    {
                        ["uid"] = studyUid + ".1",
                        ["number"] = 1,
                        ["modality"] = new JObject
                        {
                            ["system"] = "http://dicom.nema.org/resources/ontology/DCM",
                            ["code"] = "OP"
                        },
                        ["numberOfInstances"] = 1,
                        ["started"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"),
                        ["instance"] = new JArray
                        {
                            new JObject
                            {
                                // In the title below, the C# escape "\\" becomes a single
                                // backslash, so the JSON value is ORIGINAL\PRIMARY.
                                ["uid"] = studyUid + ".1.1",
                                ["sopClass"] = new JObject
                                {
                                    ["system"] = "urn:ietf:rfc:3986",
                                    ["code"] = "urn:oid:1.2.840.10008.5.1.4.1.1.77.1.5.1"
                                },
                                ["number"] = 7,
                                ["title"] = "ORIGINAL\\PRIMARY"
                            }
                        }
                    }
                }
            };





            // The endpoint name also fills the api field of every log row written after the POST.
            string endpoint = "ImagingStudy";

            string payload = JsonConvert.SerializeObject(imagingStudy, CoreEntities.Tool.Helper.CamelCaseSetting());

            // A null output is the only request failure checked here. It is logged as FAILED and
            // returns false without an exception.
            string output = await curlService.SendRequest(payload, endpoint, nameof(SatuSehatService), "POST");
            if (output == null)
            {
                await coreService.CreateSatuSehatLog(
                                                status: "FAILED",
                                                api: endpoint,
                                                description: descriptionLog,
                                                ipAddress: string.Empty,
                                                request: string.Empty,
                                                response: string.Empty,

                                                module: module,
                                                caseId: caseId,
                                                satuSehatId: string.Empty,
                                                createBy: createBy);

                return false;
            }

            // The body is parsed dynamically and its id is read. If the response has no id
            // property, the value comes back null and falls through to the FAILED branch below.
            var resultToken = JsonConvert.DeserializeObject<dynamic>(output);
            string id = resultToken!.id;

            if (!string.IsNullOrEmpty(id))
            {
                // Only this path stores the id assigned by the server, passed as satuSehatId in
                // the log row.
                await coreService.CreateSatuSehatLog(
                                           status: "SUCCESS",
                                           api: endpoint,
                                           description: descriptionLog,
                                           ipAddress: string.Empty,
                                           request: string.Empty,
                                           response: string.Empty,
                                           module: module,
                                           caseId: caseId,
                                           satuSehatId: id,
                                           createBy: createBy);

                return true;
            }
            // A response without an id still counts as a failure, so the next call will not be
            // skipped because of this entry unless the lookup at the top matches FAILED logs too.
            await coreService.CreateSatuSehatLog(
                                               status: "FAILED",
                                               api: endpoint,
                                               description: descriptionLog,
                                               ipAddress: string.Empty,
                                               request: string.Empty,
                                               response: string.Empty,

                                               module: module,
                                               caseId: caseId,
                                               satuSehatId: string.Empty,
                                               createBy: createBy);

            return false;
        }

       
    }
}
