/*
 * Sends a lab DiagnosticReport for one case to the Satu Sehat FHIR API. The method first checks
 * the local log so that a case is reported once, and makes sure an encounter exists. It then looks
 * up, or sends, the Observation, Specimen and ServiceRequest that the report references, and reads
 * each one back from the log to get its remote id. Only when all three ids are present does it
 * build the JSON resource, POST it through curlService, and record a SUCCESS or FAILED log entry
 * keyed by case and module.
 */
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        /// <summary>
        /// Returns true when a report was already logged or the POST returned an id. Returns false,
        /// after writing a FAILED log, when a prerequisite is missing or the server gives no id.
        /// Exceptions from the lookups, the encounter step or date parsing propagate to the caller.
        /// </summary>
        public async Task<bool> SendDiagnosticReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori)
        {

            // descriptionLog and module together form the key for the duplicate check and for
            // every log written below, so changing either text hides earlier reports from the
            // check.
            var descriptionLog = $"DiagnosticReport, Case ID:{caseId}";
            var module = "diagnosticreport";

            var satuSehatLog = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);

            // Whatever log the lookup returns is treated as already sent, so the call returns true
            // without contacting the server.
            if (satuSehatLog != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                return true;
            }


            // The patient search result is read as dynamic, and only the first entry is used; its
            // id becomes the subject reference.
            dynamic patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;


            // With no encounter id, an Encounter is sent first. If that fails, the call aborts
            // with an exception rather than writing a FAILED log.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                var resultEncounter = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                if (!resultEncounter)
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            // The encounter id is always reloaded from the stored visit, replacing the argument
            // even when one was passed in.
            var kunjungan = await coreService.GetKunjunganByCaseId(caseId);
            encounterSatuSehatId = kunjungan.EncounterSatusSehatId;

            // Each prerequisite follows the same pattern: read its log by case and module, send it
            // if absent, and re-read the log on success. Only the log holds the remote SatuSehatId
            // that the report references.
            var observation = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "observation");


            if (observation == null)
            {
                var result = await SendObservationSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy);

                if (result)
                {
                    observation = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "observation");
                }
            }


            var specimen = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "specimen");


            if (specimen == null)
            {
                var result = await SendSpecimenSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);

                if (result)
                {
                    specimen = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "specimen");
                }
            }

            var serviceRequest = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "servicerequest");


            if (serviceRequest == null)
            {
                var result = await SendServiceRequestSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);

                if (result)
                {
                    serviceRequest = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "servicerequest");
                }
            }

            // All three sends are attempted before this check, so one failing prerequisite does
            // not stop the others from being sent. The report itself is then logged as FAILED.
            if (observation == null || specimen == null || serviceRequest == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", "DiagnosticReport", descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            dynamic practitioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = practitioner.entry[0].resource.id;
            string nakesName = practitioner.entry[0].resource.name[0].text;

            // The organization id from the stored credentials forms both the identifier system and
            // the Organization performer reference.
            var credential = await coreService.GetCredentialSatuSehat(false);
            var organizationId = credential.OrganizationId;

            JObject diagnosticReportData = new JObject();
            diagnosticReportData["resourceType"] = "DiagnosticReport";
            diagnosticReportData["identifier"] = new JArray()
            {
                new JObject()
                {
                    // The case id is the official identifier under this organization-specific
                    // system, which gives one report identifier per case.
                    ["system"] = $"http://sys-ids.kemkes.go.id/diagnostic/{organizationId}/lab",
                    ["use"] = "official",
                    ["value"] = caseId
                },
            };
            diagnosticReportData["status"] = "final";
            // Category, code and conclusion are fixed, so every report is sent as a microbiology
            // acid-fast sputum smear with the same hardcoded conclusion code, whatever the case
            // data.
            diagnosticReportData["category"] = new JArray()
            {
                new JObject()
                {
                    ["coding"] = new JArray()
                    {
                        new JObject()
                        {
                            ["system"] = "http://terminology.hl7.org/CodeSystem/v2-0074",
                            ["code"] = "MB",
                            ["display"] = "Microbiology"
                        }
                    }
                },
            };
            diagnosticReportData["code"] = new JObject()
            {
                ["coding"] = new JArray()
                {
                    new JObject()
                    {
                        ["system"] = "http://loinc.org",
                        ["code"] = "11477-7",
                        ["display"] = "Microscopic observation [Identifier] in Sputum by Acid fast stain"
                    }
                }
            };
            diagnosticReportData["subject"] = new JObject()
            {
                ["reference"] = $"Patient/{patientId}"
            };
            diagnosticReportData["encounter"] = new JObject()
            {
                ["reference"] = $"Encounter/{encounterSatuSehatId}"
            };
            // effectiveDateTime and issued both come from createdDate. DateTime.Parse throws
            // FormatException on text it cannot read, and this happens before anything is posted.
            diagnosticReportData["effectiveDateTime"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate));
            diagnosticReportData["issued"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate));
            diagnosticReportData["performer"] = new JArray()
            {
                new JObject()
                {
                    ["reference"] = $"Practitioner/{nakesId}"
                },
                new JObject()
                {
                    ["reference"] = $"Organization/{organizationId}",
                }
            };

            // The three references below use the SatuSehatId values read from the logs; the null
            // check above guarantees that each log object exists.
            diagnosticReportData["result"] = new JArray()
            {
                new JObject()
                {
                    ["reference"] = $"Observation/{observation.SatuSehatId}"
                }
            };

            diagnosticReportData["specimen"] = new JArray()
            {
                new JObject()
                {
                    ["reference"] = $"Specimen/{specimen.SatuSehatId}"
                }
            };

            diagnosticReportData["basedOn"] = new JArray()
            {
                new JObject()
                {
                    ["reference"] = $"ServiceRequest/{serviceRequest.SatuSehatId}"
                }
            };


            diagnosticReportData["conclusionCode"] = new JArray()
            {
                new JObject()
                {
                    ["coding"] = new JArray()
                    {
                        new JObject()
                        {
                            ["system"] = "http://snomed.info/sct",
                            ["code"] = "260347006",
                            ["display"] = "+"
                        }
                    }
                },
            };


            // endpoint is both the FHIR resource path for the request and the type field of the
            // log entries below.
            var endpoint = "DiagnosticReport";
            var body = JsonConvert.SerializeObject(diagnosticReportData, Helper.CamelCaseSetting());
            var responseSatuSehat = await curlService.SendRequest(body, endpoint, nameof(SatuSehatService), "POST");

            // A null response is logged as FAILED with an empty remote id.
            if (responseSatuSehat == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            var responseObject = JsonConvert.DeserializeObject<dynamic>(responseSatuSehat);

            // A response without an id, such as an error body, falls through to the FAILED log.
            // Only a non-empty id is stored as SatuSehatId with SUCCESS, under the same case,
            // description and module that the check at the start looks up.
            string id = responseObject.id;

            if (!string.IsNullOrEmpty(id))
            {

                await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return true;

            }

            await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
            return false;

        }
    }
}
