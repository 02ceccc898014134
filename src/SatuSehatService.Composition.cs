/*
 * Sends an outpatient discharge diet summary for one case to Satu Sehat as a FHIR Composition and
 * records the outcome in the Satu Sehat log. The method first checks for an existing log entry
 * under a key built from the case id. It then looks up the patient and practitioner by NIK, and
 * registers the encounter first when no encounter id was passed. Next it builds the Composition as
 * a JObject and posts it. It finishes by writing a SUCCESS log with the returned resource id, or a
 * FAILED log.
 */
using System;
using System.Threading.Tasks;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        public async Task<bool> SendResumeDietSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori)
        {
            // The description and module together with caseId form the log key, and the same
            // values are reused in every log write below, so the lookup and the writes stay
            // matched.
            string descriptionLog = $"ResumeDiet, Case ID:{caseId}";
            string module = "resumediet";
            var satuSehatLog = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);
            // A SUCCESS log already stored under that key counts as sent, and the method reports
            // success without posting again; a FAILED log does not stop a resend.
            if (satuSehatLog != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                return true;
            }
            var patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // Only the first search entry is used: its resource id becomes the Subject reference
            // and its first name's text becomes the display.
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;
            // The parameter only decides whether an encounter must be sent first; the id placed in
            // the Composition is always re-read from the case record below.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                var isSuccesSendEncounter = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                if (!isSuccesSendEncounter)
                {
                    // A failed encounter registration throws instead of returning false, so no log
                    // entry is written for this attempt.
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }
            var practitioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = practitioner.entry[0].resource.id;
            string nakesName = practitioner.entry[0].resource.name[0].text;
            var dataCase = await coreService.GetKunjunganByCaseId(caseId);
            // This overwrites the parameter, so even a caller-supplied id is replaced by the one
            // stored on the case.
            encounterSatuSehatId = dataCase.EncounterSatusSehatId;
            var credential = await coreService.GetCredentialSatuSehat(false);
            var organizationId = credential.OrganizationId;
            JObject composition = new JObject
            {
                ["resourceType"] = "Composition"
            };
            // The identifier is scoped to the organization through the system URL, with the case
            // id as its value, so each case maps to one Composition identifier per organization.
            composition["identifier"] = new JObject
            {
                ["system"] = "http://sys-ids.kemkes.go.id/composition/" + organizationId,
                ["value"] = caseId
            };
            composition["status"] = "final";
            composition["type"] = new JObject
            {
                ["coding"] = new JArray
                {
                    new JObject
                    {
                        ["system"] = "http://loinc.org",
                        ["code"] = "18842-5",
                        ["display"] = "Discharge summary"
                    }
                }
            };
            composition["category"] = new JArray
            {
                new JObject
                {
                    ["coding"] = new JArray
                    {
                        new JObject
                        {
                            ["system"] = "http://loinc.org",
                            ["code"] = "LP173421-1",
                            ["display"] = "Report"
                        }
                    }
                }
            };

            composition["subject"] = new JObject
            {
                ["reference"] = "Patient/" + patientId,
                ["display"] = patientName
            };
            // The raw createdDate string is shown unchanged in the display text, while the date
            // field below gets it converted to UTC.
            composition["encounter"] = new JObject
            {
                ["reference"] = "Encounter/" + encounterSatuSehatId,
                ["display"] = "Kunjungan " + patientName + " ditanggal " + createdDate
            };
            // DateTime.Parse throws if createdDate cannot be parsed, after the lookups and any
            // encounter send have already run.
            composition["date"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate));
            composition["author"] = new JArray
            {
                new JObject
                {
                    ["reference"] = "Practitioner/" + nakesId,
                    ["display"] = nakesName
                }
            };
            composition["title"] = "Resume Medis Rawat Jalan";
            composition["custodian"] = new JObject
            {
                ["reference"] = "Organization/" + organizationId
            };
            // The single section carries fixed narrative text, so every case sends the same diet
            // recommendation.
            composition["section"] = new JArray
            {
                new JObject
                {
                    ["code"] = new JObject
                    {
                        ["coding"] = new JArray
                        {
                            new JObject
                            {
                                ["system"] = "http://loinc.org",
                                ["code"] = "42344-2",
                                ["display"] = "Discharge diet (narrative)"
                            }
                        }
                    },
                    ["text"] = new JObject
                    {
                        ["status"] = "additional",
                        ["div"] = "Rekomendasi diet rendah lemak, rendah kalori"
                    }
                }
            };
            string endpoint = "Composition";
            string content = JsonConvert.SerializeObject(composition, Helper.CamelCaseSetting());
            // The class name, SatuSehatService, is passed to the request sender as the name it logs
            // the request under.
            var response = await curlService.SendRequest(content, endpoint, nameof(SatuSehatService), "POST");
            // A null response is logged as FAILED with an empty resource id.
            if (response is null)
            {
                await coreService.CreateSatuSehatLog("FAILED", endpoint,
                descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }
            dynamic? result = JsonConvert.DeserializeObject<dynamic>(response);
            // If the response has no id property, the dynamic lookup yields null and the FAILED
            // branch is taken.
            string id = result.id;
            if (!string.IsNullOrEmpty(id))
            {
                // The returned id is stored with the SUCCESS log, and that log is what the lookup
                // at the start of the method finds on a later call.
                await coreService.CreateSatuSehatLog("SUCCESS", endpoint,
                descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return true;
            }
            else
            {
                await coreService.CreateSatuSehatLog("FAILED", endpoint,
                descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

        }

    }
}
