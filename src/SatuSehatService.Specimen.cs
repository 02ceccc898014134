/*
 * Sends a lab specimen for a case to the national health platform once, then records the outcome
 * in the local log. The method returns early if a matching log entry exists. Otherwise it resolves
 * the patient, makes sure an encounter and a service request exist (creating either on demand),
 * builds a FHIR Specimen resource tied to that service request, and POSTs it. Each send attempt
 * writes a SUCCESS or FAILED log under the same description and module. That log acts as the dedup
 * key for later calls, and the service request's own log supplies the id the specimen links to.
 */
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        /// <summary>
        /// Returns true when the specimen is sent or was already logged, and false when no service
        /// request can be found or the POST yields no id; it throws when a missing encounter cannot
        /// be created.
        /// </summary>
        public async Task<bool> SendSpecimenSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori)
        {
            string descriptionLog = "Specimen, Case ID:" + caseId;
            string module = "specimen";

            // The idempotency check keys on both this description and module; the log entries
            // written below use the same pair, so a later call for this case finds the SUCCESS one
            // here (the lookup skips FAILED entries).
            var cekLogSatuSehat = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);

            if (cekLogSatuSehat is not null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                // Returning true here makes repeat calls harmless: nothing is resent and no new
                // log row is written.
                return true;
            }

            var patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // Only the first search hit is used; the code assumes the NIK matched at least one
            // patient.
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;

            // An empty encounter id means the visit was never registered, so one is sent first; if
            // that fails, the whole call aborts with an exception rather than returning false.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                if (!await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy))
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            var descriptionLogServiceRequest = "ServiceRequest, Case ID:" + caseId;

            // The service request is found through its own log entry, built with the same
            // description pattern, because its platform id is what the specimen must reference.
            var serviceRequest = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLogServiceRequest, "servicerequest");

            if (serviceRequest is null)
            {
                var responseServiceRequest = await SendServiceRequestSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);

                if (responseServiceRequest)
                {
                    // The send only reports success as a bool, so the log is read again to obtain
                    // the new request's SatuSehatId.
                    serviceRequest = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLogServiceRequest, "servicerequest");
                } 
            }

            // Without a logged service request there is nothing to link the specimen to.
            if (serviceRequest is null)
            {
                return false;
            }

            var nakes = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = nakes.entry[0].resource.id;
            string nakesName = nakes.entry[0].resource.name[0].text;

            var @case = await coreService.GetKunjunganByCaseId(caseId);
            encounterSatuSehatId = @case.EncounterSatusSehatId;
            
            var credential = await coreService.GetCredentialSatuSehat(false);
            // The organization id scopes the specimen identifier system and also serves as the
            // assigner and the collecting organization reference.
            var orgId = credential.OrganizationId;


            var specimenBody = new JObject
            {
                ["resourceType"] = "Specimen",
                ["identifier"] = new JArray
                {
                    new JObject
                    {
                        // The identifier pairs this organization-scoped system with the case id,
                        // so the platform record stays tied to the case.
                        ["system"] = "http://sys-ids.kemkes.go.id/specimen/" + orgId,
                        ["value"] = caseId,
                        ["assigner"] = new JObject
                        {
                            ["reference"] = "Organization/" + orgId
                        }
                    }
                },
                ["status"] = "available",
                ["type"] = new JObject
                {
                    ["coding"] = new JArray
                    {
                        new JObject
                        {
                            ["system"] = "http://snomed.info/sct",
                            ["code"] = "119294007",
                            ["display"] = "Dried blood specimen"
                        }
                    }
                },
                ["collection"] = new JObject
                {
                    ["collectedDateTime"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate)),
                    ["extension"] = new JArray
                    {
                        new JObject{
                            ["url"] = "https://fhir.kemkes.go.id/r4/StructureDefinition/CollectorOrganization",
                            ["valueReference"] = new JObject
                            {
                                ["reference"] = "Organization/" + orgId
                            }
                        }
                    }
                },
                ["subject"] = new JObject
                {
                    ["reference"] = "Patient/" + patientId,
                    ["display"] = patientName
                },
                ["request"] = new JArray
                {
                    new JObject
                    {
                        // Links the specimen to the service request by the platform id saved in
                        // that request's log entry.
                        ["reference"] = "ServiceRequest/" + serviceRequest.SatuSehatId
                    }
                },
                ["receivedTime"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate)),
                ["extension"] = new JArray
                {
                    new JObject{
                        ["url"] = "https://fhir.kemkes.go.id/r4/StructureDefinition/TransportedTime",
                        ["valueDateTime"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate))
                    }
                }

            };

            var endpoint = "Specimen";
            var data = JsonConvert.SerializeObject(specimenBody, Helper.CamelCaseSetting());

            var response = await curlService.SendRequest(data, endpoint, nameof(SatuSehatService), "POST");
            if (response is null)
            {
                // A null response is logged as FAILED with an empty platform id, so a later call
                // will try again.
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            var responseObject = JsonConvert.DeserializeObject<dynamic>(response);

            // If the reply has no id field, the dynamic lookup yields null and control falls
            // through to the FAILED branch.
            string id = responseObject.id;

            if (!string.IsNullOrEmpty(id))
            {
                // The returned id is stored with the log, so the early-exit check at the top will
                // find this entry next time.
                await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return true;
            }

            await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
            return false;
        }
    }
}
