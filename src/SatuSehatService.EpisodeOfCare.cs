/*
 * Posts an antenatal-care EpisodeOfCare resource for one case to the Satu Sehat API, and skips
 * cases that already have a matching local log entry. It first resolves the patient and makes sure
 * an encounter exists. Next it sends any observation, specimen or service request that has no log
 * row yet. Finally it posts the EpisodeOfCare and writes a SUCCESS or FAILED log row keyed by case
 * ID, description and module. It returns true only when an earlier log was found or the response
 * carried an id.
 */
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        public async Task<bool> SendEpisodeOfCaresReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori)
        {
            // Together with caseId, these two values form the key for the duplicate check below,
            // and they are also the values written by every CreateSatuSehatLog call at the end, so
            // later calls can find them.
            var descriptionLog = $"EpisodeOfCares, Case ID:{caseId}";
            var module = "episodeofcares";

            // Check if already exists
            var registeredLog = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);

            if (registeredLog is not null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                // When a log is found, the method returns here with true and never contacts the
                // API, so callers see an earlier submission as success.
                return true;
            }

            //GET PATIENT BY NIK FIRST.
            dynamic getPatientResource = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // Only the first search entry is used. If the search returns no entries, this dynamic
            // index throws and the method ends with that exception.
            string patientId = getPatientResource.entry[0].resource.id;
            string patientName = getPatientResource.entry[0].resource.name[0].text;

            //Check if encounterSatuSehatId Is empty
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                //If IsEmpty
                var send = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                // A failed encounter submission aborts the whole method with an exception instead
                // of a false return, so nothing after this point is sent.
                if (!send)
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            var kunjungan = await coreService.GetKunjunganByCaseId(caseId);

            // The encounter id is always reloaded from the visit record, replacing the argument,
            // so an encounter created just above is picked up by the sends that follow.
            encounterSatuSehatId = kunjungan.EncounterSatusSehatId;

            var observation = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "observation");

            // Each prerequisite resource is sent only when its module has no log row for this
            // case. A failed send here does not stop the EpisodeOfCare post.
            if (observation == null)
            {
                var sendObservation = await SendObservationSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy);
                if (sendObservation)
                {
                    await coreService.GetSatuSehatLogByCaseIdModule(caseId, "observation");
                }
            }

            // Same rule as the observation step, with createdDate passed through for the specimen.
            var specimen = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "specimen");
            if (specimen == null)
            {
                var sendSpecimen = await SendSpecimenSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);
                if (sendSpecimen)
                {
                    await coreService.GetSatuSehatLogByCaseIdModule(caseId, "specimen");
                }
            }

            // Same rule again for the service request, which also receives createdDate.
            var servicerequest = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "servicerequest");
            if (servicerequest == null)
            {
                var sendServiceRequest = await SendServiceRequestSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);
                if (sendServiceRequest)
                {
                    await coreService.GetSatuSehatLogByCaseIdModule(caseId, "servicerequest");
                }
            }

            //GET PRACTITIONER BY NIK FIRST.
            dynamic getPractitionerResource = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string practitionerId = getPractitionerResource.entry[0].resource.id;
            string practitionerName = getPractitionerResource.entry[0].resource.name[0].text;

            // The organization id from the credential is used twice: as the suffix of the
            // identifier system URL and as the managingOrganization reference.
            var credential = await coreService.GetCredentialSatuSehat(false);
            string organizationId = credential.OrganizationId;

            //Geneated Data
            JObject postData = new JObject
            {
                ["resourceType"] = "EpisodeOfCare",
                ["identifier"] = new JArray
                    {
                        new JObject
                        {
                            // The identifier is scoped per organization and keyed by case. For
                            // example, organization "X" and case "C1" give the system
                            // ".../episode-of-care/X" with the value "C1".
                            ["system"] = $"http://sys-ids.kemkes.go.id/episode-of-care/{organizationId}",
                            ["value"] = caseId
                        }
                    },
                ["status"] = "active",
                ["statusHistory"] = new JArray
                    {
                        new JObject
                        {
                            // The "K" specifier appends the local UTC offset. Because DateTime.Now
                            // is read separately here and for the top-level period, the two start
                            // values can differ slightly.
                            ["status"] = "active",
                            ["period"] = new JObject
                            {
                                ["start"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK")
                            }
                        }
                    },
                ["type"] = new JArray
                    {
                        new JObject
                        {
                            ["coding"] = new JArray
                            {
                                new JObject
                                {
                                    // The type is fixed to ANC for every case, whatever kategori
                                    // holds.
                                    ["system"] = "http://terminology.kemkes.go.id/CodeSystem/episodeofcare-type",
                                    ["code"] = "ANC",
                                    ["display"] = "Antenatal Care"
                                }
                            }
                        }
                    },
                ["patient"] = new JObject
                {
                    ["reference"] = "Patient/" + patientId,
                    ["display"] = patientName
                },
                ["managingOrganization"] = new JObject
                {
                    ["reference"] = "Organization/" + organizationId
                },
                ["period"] = new JObject
                {
                    ["start"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK")
                }
            };

            var endpoint = "EpisodeOfCare";
            // The request body is serialized with the shared camel-case settings, and the keys
            // above are already written in camelCase.
            var requestBody = JsonConvert.SerializeObject(postData, Helper.CamelCaseSetting());
            var result = await curlService.SendRequest(requestBody, endpoint, nameof(SatuSehatService), "POST");
            // A null response is logged as FAILED with an empty resource id and ends the method
            // with false.
            if (result == null)
            {
                await coreService.CreateSatuSehatLog(
                    "FAILED",
                    endpoint,
                    descriptionLog,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    module,
                    caseId,
                    string.Empty,
                    createBy
                    );
                return false;
            }

            // The server-assigned id is read from the response, and a non-empty value marks
            // success.
            dynamic objResult = JsonConvert.DeserializeObject<object>(result);
            string id = objResult.id;
            if (!string.IsNullOrEmpty(id))
            {
                // On success, the returned id is stored as the resource id in a log row under the
                // same description and module that the check at the top looks up.
                await coreService.CreateSatuSehatLog(
                    "SUCCESS",
                    endpoint,
                    descriptionLog,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    module,
                    caseId,
                    id,
                    createBy
                    );
                return true;
            }
            else
            {
                // A response that parses but has no id is logged as FAILED with an empty resource
                // id, and the method returns false.
                await coreService.CreateSatuSehatLog(
                    "FAILED",
                    endpoint,
                    descriptionLog,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    module,
                    caseId,
                    string.Empty,
                    createBy
                    );
                return false;
            }
        }
    }

}
