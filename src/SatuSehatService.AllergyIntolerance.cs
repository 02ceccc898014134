/*
 * Sends one case's allergy record to the Satu Sehat AllergyIntolerance endpoint as a FHIR resource
 * and logs the outcome. First it checks the Satu Sehat log and stops early if this case was
 * already sent. Otherwise it looks up the patient and practitioner by NIK, registers the encounter
 * if needed, and reads the encounter id and organization id from stored data. It then builds the
 * JSON body, posts it, and writes a SUCCESS or FAILED log row keyed by case, description and
 * module.
 */
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using CoreRepositories.Interfacases;
using CoreEntities.Model;
using CoreEntities.Tool;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Reflection;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        /// <summary>
        /// Returns true when the case is already logged or when the server replies with an id, and
        /// false on a null reply or a reply without an id. It throws if encounter registration
        /// fails. Lookups index entry[0], so each NIK must match at least one resource. An
        /// unparsable createdDate makes DateTime.Parse throw before anything is posted, so no log
        /// row is written.
        /// </summary>
        public async Task<bool> SendAlergyIntoleranceSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string alergi, string createdDate, string createBy, string kategori, string alergiMakan, string alergiUdara, string alergiObat)
        {
            // descriptionLog and module are the lookup key for the duplicate check and also the
            // values written to every log row, so both must stay the same for the check to find
            // earlier sends.
            string descriptionLog = "AlergyIntolerance, Case ID:" + caseId;
            string module = "alergyintolerance";
            // A SUCCESS log row for this case, description and module counts as already sent, so
            // this returns true without posting again; a FAILED row does not block a retry.
            if (await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module) != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                return true;
            }
            dynamic patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;

            // An empty encounter id means the visit is not yet registered, so registration is
            // attempted before the practitioner lookup; a false result aborts with
            // ArgumentException.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                if (!await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy))
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            dynamic nakes = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = nakes.entry[0].resource.id;
            string nakesName = nakes.entry[0].resource.name[0].text;

            // The encounter id is always re-read from the visit record and overwrites the
            // argument, so the Encounter reference uses the stored value even when a non-empty id
            // was passed in.
            var kunjungan = await coreService.GetKunjunganByCaseId(caseId);
            encounterSatuSehatId = kunjungan.EncounterSatusSehatId;

            // The organization id becomes part of the identifier system URL. Together with caseId
            // as the value, it identifies this allergy record.
            var credentialSatuSehat = await coreService.GetCredentialSatuSehat(false);
            string organizationId = credentialSatuSehat.OrganizationId;

            // Status comes from alergi: empty, or containing "tidak" in any letter case, gives
            // inactive and "Tidak Alergi". For example, "Tidak ada" gives inactive and "Udang"
            // gives active. The text then names the recorded allergies (alergi, food, air and drug)
            // that are neither empty nor "tidak ...".
            JObject alergyintoleranceData = new JObject
            {
                { "resourceType", "AllergyIntolerance" },
                { "identifier", new JArray {
                    new JObject {
                         { "system","http://sys-ids.kemkes.go.id/allergy/"+ organizationId },
                         { "use","official" },
                         { "value", caseId }
                    }
                }},
                { "clinicalStatus", new JObject{
                        { "coding", new JArray { new JObject {
                            { "system", "http://terminology.hl7.org/CodeSystem/allergyintolerance-clinical" },
                            { "code", string.IsNullOrEmpty(alergi) || alergi.ToLower().Contains("tidak") ?"inactive" :  "active" },
                            { "display", string.IsNullOrEmpty(alergi) || alergi.ToLower().Contains("tidak") ? "inactive" : "active" }
                        } } }
                    } },
                { "verificationStatus", new JObject{
                        { "coding", new JArray { new JObject {
                            { "system", "http://terminology.hl7.org/CodeSystem/allergyintolerance-verification" },
                            { "code", "confirmed" },
                            { "display", "Confirmed" }
                        } } }
                    } },
                { "category", new JArray { "food", "environment", "biologic" } },
                { "code", new JObject
                {
                    { "text", (string.IsNullOrEmpty(alergi) || alergi.ToLower().Contains("tidak") ? "Tidak Alergi" : string.Join(", ", new[] { alergi, alergiMakan, alergiUdara, alergiObat }.Where(a => !string.IsNullOrEmpty(a) && !a.ToLower().Contains("tidak")))) }
                } },
                { "patient", new JObject{
                    { "reference", "Patient/" + patientId },
                    { "display", patientName }
                } },
                { "encounter", new JObject{
                    { "reference", "Encounter/" + encounterSatuSehatId },
                    { "display", "Kunjungan " + patientName + " ditanggal " + createdDate }
                } },
                { "recordedDate", Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate)) },
                { "recorder", new JObject{
                    { "reference", "Practitioner/" + nakesId }
                } }
            };
            var endpoint = "AllergyIntolerance";
            // The body is serialized only after all lookups succeed, so a failed lookup never
            // produces a log row.
            var data = JsonConvert.SerializeObject(alergyintoleranceData, Helper.CamelCaseSetting());

            // A null response is logged as FAILED with an empty resource id, and false is
            // returned.
            var response = await curlService.SendRequest(data, endpoint, nameof(SatuSehatService), "POST");
            if (response == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            // The created resource id is read from the reply's id field. A reply that parses but
            // has no id is treated the same as a failure.
            dynamic responseObj = JsonConvert.DeserializeObject<dynamic>(response);
            string id = responseObj.id;
            if (!string.IsNullOrEmpty(id))
            {
                // Only this SUCCESS row stores the returned resource id. This is the outcome the
                // duplicate check at the top relies on.
                await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return true;
            }
            await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
            return false;
        }

    }
}
