/*
 * Sends one laboratory ServiceRequest for a case to the Satu Sehat API and records the outcome in
 * a log. It first checks for an existing log entry for the case, then resolves the patient and
 * practitioner by NIK, ensures an encounter exists, and reads the encounter and organization ids
 * from stored data. The FHIR request body is built as a JObject, posted through curlService, and
 * the returned resource id decides whether a SUCCESS or FAILED log is written. The method returns
 * false when it fails to post, and throws when a lookup or the encounter step fails.
 */
using CoreRepositories.Interfacases;
using CoreEntities.Tool;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {

        public async Task<bool> SendServiceRequestSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori)
        {
            // Check Log
            string descriptionLog = "ServiceRequest, Case ID:" + caseId;
            // The description and module together act as the duplicate-check key, and every log
            // written below reuses both.
            string module = "servicerequest";

            // Get
            var alreadySaveToSatuSehat = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);

            // Validation
            if (alreadySaveToSatuSehat != null)
            {
                // Any non-null lookup result counts as already sent, so the method returns true
                // and sends nothing.
                logger.LogWarning("[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}", caseId, descriptionLog, module);
                return true;
            }

            var patientSatuSehat = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // The first entry of the NIK search is used; an empty result makes this indexing
            // throw, since the null-forgiving operator only silences the compiler.
            string patientId = patientSatuSehat!.entry[0].resource.id;
            string patientName = patientSatuSehat!.entry[0].resource.name[0].text;

            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                // An encounter is sent only when the caller passed no encounter id; if that send
                // reports failure, the request is abandoned with an exception rather than a false
                // return.
                if (!await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy))
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            var practitionerSatuSehat = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = practitionerSatuSehat!.entry[0].resource.id;
            string nakesName = practitionerSatuSehat!.entry[0].resource.name[0].text;

            var caseResult = await coreService.GetKunjunganByCaseId(caseId);

            // The case record's encounter id always replaces the argument, so the argument only
            // decides whether an encounter is sent first.
            encounterSatuSehatId = caseResult.EncounterSatusSehatId;

            var credentialSatuSehat = await coreService.GetCredentialSatuSehat();
            string organizationId = credentialSatuSehat.OrganizationId;


            // Creator
            JObject serviceRequest = new JObject
            {
                ["resourceType"] = "ServiceRequest",
                ["identifier"] = new JArray{
                    new JObject
                    {
                        // The identifier is scoped by the organization id, with the case id as
                        // value, so each case maps to one identifier per organization.
                        ["system"] = $"http://sys-ids.kemkes.go.id/servicerequest/{organizationId}",
                        ["value"] = caseId,
                    },
                },
                ["status"] = "active",
                ["intent"] = "original-order",
                ["priority"] = "routine",
                ["category"] = new JArray {
                        new JObject
                        {
                            ["coding"] = new JArray {
                                new JObject
                                {
                                    // Category and code are fixed, so every request this method
                                    // builds is the same sputum examination whatever the case.
                                    ["system"] = "http://snomed.info/sct" ,
                                    ["code"] = "108252007" ,
                                    ["display"] = "Laboratory Test"
                                }
                            }
                        }
                },
                ["code"] = new JObject
                {
                ["coding"] = new JArray {
                    new JObject
                    {
                        ["system"] = "http://loinc.org",
                        ["code"] = "11477-7",
                        ["display"] = "Microscopic observation [Identifier] in Sputum by Acid fast stain",
                    },
                },
                ["text"] = "Pemeriksaan Sputum BTA"
                },
                ["subject"] = new JObject
                {
                    ["reference"] = "Patient/" + patientId,
                },
                ["encounter"] = new JObject
                {
                    ["reference"] = $"Encounter/{encounterSatuSehatId}",
                    ["display"] = $"Kunjungan {patientName} pada tanggal {createdDate}",
                },
                ["occurrenceDateTime"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate)),
                ["authoredOn"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate)),
                ["requester"] = new JObject
                {
                    ["reference"] = $"Practitioner/{nakesId}",
                    ["display"] = $"{nakesName}",
                },
                ["performer"] = new JArray{
                    new JObject
                    {
                        // The same practitioner resolved from nakesNik is used as both requester
                        // and performer.
                        ["reference"] = $"Practitioner/{nakesId}",
                        ["display"] = $"{nakesName}",
                    }
                },
                ["reasonCode"] = new JArray
                {
                    new JObject
                    {
                        // The reason text is constant and is not taken from the case data.
                        ["text"] = "Periksa jika ada kemungkinan Tuberculosis",
                    }
                }
            };

            var endpoint = "ServiceRequest";

            // Serialized with the shared camel-case settings before posting.
            var requestContent = JsonConvert.SerializeObject(serviceRequest, Helper.CamelCaseSetting());
            var response = await curlService.SendRequest(requestContent, endpoint, nameof(SatuSehatService), "POST");

            if(response == null)
            {
                // A null response is logged as FAILED with no resource id and reported as false
                // instead of throwing.
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;   
            }

            var convertedResponse = JsonConvert.DeserializeObject<dynamic>(response);
            // The response is read dynamically; an empty or absent id falls through to the FAILED
            // branch.
            string id = convertedResponse!.id;

            if (!string.IsNullOrEmpty(id))
            {
                // Only this branch stores the server-assigned id in the log.
                await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);

                return true;
            }
            else
            {
                // The call returned a body but no id, so it is logged like a null response.
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }
        }
    }
}
