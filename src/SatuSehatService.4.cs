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
        public async Task<bool> SendAlergyIntoleranceSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string alergi, string createdDate, string createBy, string kategori, string alergiMakan, string alergiUdara, string alergiObat)
        {
            // The description text and module name, with the case id, are the lookup key for the
            // duplicate check, so changing either stops earlier logs from matching.
            string descriptionLog = "AlergyIntolerance, Case ID:" + caseId;
            string module = "alergyintolerance";
            // A log row for this case, description and module counts as already sent, so this
            // returns true without posting again.
            if (await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module) != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                return true;
            }
            dynamic patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // The lookup must return at least one entry with a name; otherwise indexing throws.
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;

            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                // A failed registration throws instead of returning false, so no log row is
                // written for it.
                if (!await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy))
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            dynamic nakes = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = nakes.entry[0].resource.id;
            string nakesName = nakes.entry[0].resource.name[0].text;

            var kunjungan = await coreService.GetKunjunganByCaseId(caseId);
            DateTime? IntakeDate = kunjungan.IntakeDate;
            // The encounter id passed in is replaced by the one stored on the visit, so the
            // caller's value only decides whether registration is attempted first.
            encounterSatuSehatId = kunjungan.EncounterSatusSehatId;

            var credentialSatuSehat = await coreService.GetCredentialSatuSehat(false);
            string organizationId = credentialSatuSehat.OrganizationId;

            // Status and text come from alergi: empty, or containing "tidak" in any letter case,
            // gives inactive and "Tidak Alergi". For example, "Tidak ada" gives inactive and
            // "Udang" gives active.
            JObject alergyintoleranceData = new JObject
            {
                { "resourceType", "AllergyIntolerance" },
                { "identifier", new JArray {
                    new JObject {
                         { "system","http://sys-ids.kemkes.go.id/allergy/"+ organizationId },
                         { "use","official" },
                         { "value","98457729" }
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
                    { "coding", new JArray { new JObject {
                            { "system", "http://snomed.info/sct" },
                            { "code", "89811004" },
                            { "display", "Gluten" }
                        } } },
                    { "text", (string.IsNullOrEmpty(alergi) || alergi.ToLower().Contains("tidak") ? "Tidak Alergi" : "Alergi") }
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
            var data = JsonConvert.SerializeObject(alergyintoleranceData, Helper.CamelCaseSetting());
            var sender = MethodBase.GetCurrentMethod().DeclaringType.Name;

            // A null response is logged as failed with an empty resource id.
            var response = await curlService.SendRequest(data, endpoint, sender, "POST");
            if (response == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            dynamic responseObj = JsonConvert.DeserializeObject<dynamic>(response);
            // Success requires an id in the response, and that id is saved in the success log row.
            string id = responseObj.id;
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
