/*
 * Sends one Immunization resource for a case to Satu Sehat, after making sure the case's
 * encounter, observation, specimen and service request have been sent first. Log entries kept by
 * coreService record what has been sent: an existing immunization log ends the call early, and
 * each earlier resource is sent only when its module has no log. The patient and practitioner are
 * looked up by NIK, and their ids go into a FHIR Immunization body that is posted. Every post
 * writes a SUCCESS or FAILED log entry.
 */
using System;
using System.Threading.Tasks;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Model = CoreEntities.Model;
using System.Reflection;

namespace CoreRepositories.Services;

public partial class SatuSehatService : ISatuSehatService
{
    /// <summary>
    /// Returns true when the case is already logged or the server returns a resource id. Returns
    /// false when there is no response or no id. Throws ArgumentException when an encounter has to
    /// be sent and that send fails.
    /// </summary>
    public async Task<bool> SendImmunizationReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori)
    {
        string descriptionLog = "Immunization, Case ID:" + caseId;
        string module = "immunization";
        // Any non-null log for this case, description and module counts as already sent, so
        // calling this again returns true without posting a second time.
        var satuSehatLog = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);
        if (satuSehatLog != null)
        {
            logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
            return true;
        }
        // Telusuri Subyek
        var patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
        // Uses the first search entry and its first name. A search with no entries or no names
        // makes the indexing throw before anything is sent.
        string patientId = patient.entry[0].resource.id;
        string patientName = patient.entry[0].resource.name[0].text;

        // An empty encounter id from the caller means the visit is not yet registered, so the
        // encounter is sent here before anything that references it.
        if (string.IsNullOrEmpty(encounterSatuSehatId))
        {
            var sendEncounter = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
            if (!sendEncounter)
            {
                throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
            }
        }

        // Ambil tanggal kunjungan
        var caseData = await coreService.GetKunjunganByCaseId(caseId);
        // The encounter id is always reread from the case record and replaces the argument. The
        // passed value only decides whether the encounter is sent above, and the stored id is what
        // the resources below reference.
        encounterSatuSehatId = caseData.EncounterSatusSehatId;

        //--- kirim observation Send To Satu Sehat
        var observationLog = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "observation");
        // Each earlier resource is sent only when its module has no log yet. A false result from a
        // sender does not stop the immunization post further down.
        if (observationLog == null)
        {
            var observation = await SendObservationSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy);
            if (observation)
            {
                await coreService.GetSatuSehatLogByCaseIdModule(caseId, "observation");
            }
        }
        //--- kirim Specimen Send To Satu Sehat
        var specimenLog = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "specimen");
        if (specimenLog == null)
        {
            var specimen = await SendSpecimenSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);
            if (specimen)
            {
                await coreService.GetSatuSehatLogByCaseIdModule(caseId, "specimen");
            }
        }
        //--- kirim ServiceRequest Send To Satu Sehat
        var servicerequestLog = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "servicerequest");
        if (servicerequestLog == null)
        {      
            var servicerequest = await SendServiceRequestSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, createdDate, createBy, kategori);
            if (servicerequest)
            {
                await coreService.GetSatuSehatLogByCaseIdModule(caseId, "servicerequest");
            }
        }

        //--- kirim Immunization Send To Satu Sehat
        var endpoint = "Immunization";


        // Like the patient lookup, this takes the first practitioner entry and needs at least one
        // match with a name.
        var practitioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
        string nakesId = practitioner.entry[0].resource.id;
        string nakesName = practitioner.entry[0].resource.name[0].text;

        var credential = await coreService.GetCredentialSatuSehat();
        string organizationId = credential.OrganizationId;
        // Records a Td dose that was not given. The status is not-done, the reason is no consent,
        // primarySource is false and the origin is recall. Both occurrence and recorded use the
        // current local time with its offset.
        var jsonData = new JObject
        {
            ["resourceType"] = "Immunization",
            ["status"] = "not-done",
            ["primarySource"] = false,
            ["vaccineCode"] = new JObject
            {
                ["coding"] = new JArray
                        {
                            new JObject
                            {
                                ["system"] = "http://sys-ids.kemkes.go.id/kfa",
                                ["code"] = "VG139", // Code for 'Td'
                                ["display"] = "Td"
                            }
                        }
            },
            ["patient"] = new JObject
            {
                ["reference"] = "Patient/" + patientId,
                ["display"] = patientName
            },
            ["encounter"] = new JObject
            {
                ["reference"] = "Encounter/" + encounterSatuSehatId
            },
            ["occurrenceDateTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"),
            ["recorded"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"),
            ["reportOrigin"] = new JObject
            {
                ["coding"] = new JArray
                {
                    new JObject
                    {
                        ["system"] = "http://terminology.hl7.org/CodeSystem/immunization-origin",
                        ["code"] = "recall", // Code for recall
                        ["display"] = "Parent/Guardian/Patient Recall"
                    }
                }
            },
            ["performer"] = new JArray
            {
                new JObject
                {
                    // Marks the practitioner found above as the entering provider. No one is
                    // recorded as the person who gave a vaccine.
                    ["function"] = new JObject
                    {
                        ["coding"] = new JArray
                        {
                            new JObject
                            {
                                ["system"] = "http://terminology.hl7.org/CodeSystem/v2-0443",
                                ["code"] = "EP",
                                ["display"] = "Entering Provider"
                            }
                        }
                    },
                    ["actor"] = new JObject
                    {
                        ["reference"] = "Practitioner/" + nakesId
                    }
                }
            },
            ["statusReason"] = new JObject
            {
                ["coding"] = new JArray
                {
                    new JObject
                    {
                        ["system"] = "http://snomed.info/sct",
                        ["code"] = "171257003", // SNOMED code for 'No consent'
                        ["display"] = "No consent - Tetanus/low dose diphtheria vaccine"
                    }
                }
            },
            ["reasonCode"] = new JArray
            {
                new JObject
                {
                    ["coding"] = new JArray
                    {
                        new JObject
                        {
                            ["system"] = "http://terminology.kemkes.go.id/CodeSystem/immunization-reason",
                            ["code"] = "IM-WUS",
                            ["display"] = "Imunisasi Program Rutin Lanjutan Wanita Usia Subur"
                        }
                    }
                }
            },
        };
        // Agar response dari ss bisa masuk pada body request maka json harus di Serialize menjadi camelcase
        var json = JsonConvert.SerializeObject(jsonData, Helper.CamelCaseSetting());
        // kirim ke satu sehat
        var response = await curlService.SendRequest(json, endpoint, nameof(SatuSehatService), "POST");
        // A null response is taken as a failed request. The FAILED entry stores no resource id,
        // and because the log check at the start finds it, a later call returns true without
        // posting again.
        if (response == null)
        {
            await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, String.Empty, String.Empty, String.Empty, module, caseId, string.Empty, createBy);
            return false;
        }
        // Reads the response as dynamic, so a body without an id leaves immunizationId null and
        // ends in the FAILED branch.
        var resData = JsonConvert.DeserializeObject<dynamic>(response);
        string immunizationId = resData.id;
        if (!string.IsNullOrEmpty(immunizationId))
        {
            // The SUCCESS entry keeps the id returned by the server, and this is the entry the
            // check at the start finds on later calls.
            await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog, String.Empty, String.Empty, String.Empty, module, caseId, immunizationId, createBy);
            return true;
        }
        // Reached when the server answered without an id. This writes the same FAILED entry as a
        // null response.
        await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, String.Empty, String.Empty, String.Empty, module, caseId, string.Empty, createBy);
        return false;
    }
}
