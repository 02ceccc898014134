/*
 * Sends a SATUSEHAT ClinicalImpression for one case and records the outcome in the SATUSEHAT log.
 * A prior log entry ends the call early. Otherwise the patient and practitioner are looked up by
 * NIK, an encounter is sent first if none was given, and the visit's stored encounter id is
 * reloaded. The organization id comes from the stored credential. The method then builds the JSON
 * body, posts it, and writes a SUCCESS log with the returned id or a FAILED log.
 */
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire.Server;
using Hangfire.States;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        /// <summary>
        /// Returns true when a log already exists or the response carries an id. Returns false when
        /// the response is null or has no id. It throws when the encounter cannot be sent, and
        /// DateTime.Parse throws on an unparsable createdDate; in both cases no log is written.
        /// </summary>
        public async Task<bool> SendClinicalImpressionSatuSehat(string caseId,string patientNik, string nakesNik, string encounterSatuSehatId
           , string diagnosaPrimer, string createdDate, string createBy, string kategori, string keluhanUtama)
        {
            var descriptionLog = $"ClinicalImpression, Case ID:{caseId}";
            var module = "clinicalimpression";

            // A SUCCESS log matching this case, description and module counts as already sent and
            // returns true without a request; a FAILED log does not. The description and module
            // must equal what CreateSatuSehatLog writes below, or earlier sends will not be found.
            var logs = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId,descriptionLog,module);
            if (logs != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                return true;
            }
            var patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // Only the first search result is used for the patient id and display name.
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;

            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                // A false result stops the method with an exception rather than a false return, so
                // no FAILED log is written for this case.
                var encounterSent = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                if (!encounterSent)
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }
            var practitioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = practitioner.entry[0].resource.id;
            string nakesName = practitioner.entry[0].resource.name[0].text;

            var kunjungan = await coreService.GetKunjunganByCaseId(caseId);
            // The parameter is replaced unconditionally by the id stored on the visit record. The
            // encounter reference below therefore uses that stored value whether or not the caller
            // passed one.
            encounterSatuSehatId = kunjungan.EncounterSatusSehatId;

            var credential = await coreService.GetCredentialSatuSehat();
            var organizationId = credential.OrganizationId;

            // Membuat JObject
            JObject jsonObject = new JObject
            {
                ["resourceType"] = "ClinicalImpression",
                ["status"] = "completed"
             };
            // Menambahkan array identifier
            jsonObject["identifier"] = new JArray
            {
                new JObject
                {
                    // The identifier system embeds the organization id, so the case id is scoped
                    // to the credential's organization.
                    ["system"] = $"http://sys-ids.kemkes.go.id/clinicalimpression/{organizationId}",
                    ["use"] = "official",
                    ["value"] = caseId
                }
            };

            // Menambahkan objek code
            jsonObject["code"] = new JObject
            {
                ["coding"] = new JArray
                {
                    new JObject
                    {
                        // The coding is fixed, so every case gets the same ClinicalImpression
                        // code.
                        ["system"] = "http://snomed.info/sct",
                        ["code"] = "312850006",
                        ["display"] = "History of disorder"
                    }
                }
            };

            // Menambahkan objek subject
            jsonObject["subject"] = new JObject
            {
                ["reference"] = $"Patient/{patientId}",
                ["display"] = patientName
            };

            // Menambahkan objek encounter
            jsonObject["encounter"] = new JObject
            {
                ["reference"] = $"Encounter/{encounterSatuSehatId}"
            };

            // Menambahkan effectiveDateTime
            jsonObject["effectiveDateTime"] = CoreEntities.Tool.Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate));

            // Menambahkan date
            jsonObject["date"] = CoreEntities.Tool.Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate));

            // Menambahkan assessor
            jsonObject["assessor"] = new JObject
            {
                ["reference"] = $"Practitioner/{nakesId}"
            };
            // With a null keluhanUtama, interpolation leaves only the fixed sentence prefix.
            jsonObject["summary"] = $"Pasien datang dengan keluhan utama {keluhanUtama}";

            // Menambahkan prognosisCodeableConcept
            // The prognosisCodeableConcept value is an array holding one concept with its own
            // coding array: [{"coding":[{"system":…,"code":"170968001",…}]}].
            JArray prognosisCodeableConcepts = new JArray();
            JObject prognosisCodeableConcept = new JObject();
            JArray prognosisCoding = new JArray();
            prognosisCoding.Add(new JObject
        {
            ["system"] = "http://snomed.info/sct",
            ["code"] = "170968001",
            ["display"] = "Prognosis good"
        });
            prognosisCodeableConcept["coding"] = prognosisCoding;
            prognosisCodeableConcepts.Add(prognosisCodeableConcept);
            // Assigned last, so the complete nested array is attached in a single step.
            jsonObject["prognosisCodeableConcept"] = prognosisCodeableConcepts;

            string endpoint = "ClinicalImpression";
            var requestBody = JsonConvert.SerializeObject(jsonObject, CoreEntities.Tool.Helper.CamelCaseSetting());
            // A null return is the only transport-failure signal handled here.
            var responseCI = await curlService.SendRequest(requestBody, endpoint, nameof(SatuSehatService));
            
            if (responseCI == null)
            {
                // The response id argument is empty because nothing came back, and the method
                // reports false instead of throwing.
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            // The response is read as dynamic JSON, and only its top-level id field is used. Text
            // that is not valid JSON makes Newtonsoft throw here before any log is written.
            var resultCI = JsonConvert.DeserializeObject<dynamic>(responseCI);
            string id = resultCI.id;
            if(!string.IsNullOrEmpty(id))
            {
                // The returned resource id is stored with the SUCCESS entry, and this is the kind
                // of entry the lookup at the start matches on later calls.
                await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return true;
            }
            // A response without an id, such as an error body, is logged as FAILED just like a
            // null response.
            await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
            return false;
        }
    }
}
