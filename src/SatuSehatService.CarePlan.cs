/*
 * Builds a discharge care plan for one visit case and posts it to the CarePlan endpoint as a
 * FHIR-style resource. A stored log looked up by case id, description and module stops a case from
 * being sent twice. The patient and practitioner are resolved by NIK and the encounter id is read
 * from the case record. If the case has no encounter id yet, an encounter is sent first. Each send
 * attempt records a SUCCESS or FAILED log, and a SUCCESS log keeps the returned CarePlan id.
 */
using System;
using System.Threading.Tasks;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services;

public partial class SatuSehatService : ISatuSehatService
{
    public async Task<bool> SendCareplanSatuSehat(string caseId, string patientNik, string nakesNik,
    string encounterSatuSehatId, string tindaklanjut, string createdDate, string createBy, string kategori)
    {
        // The description and module together form the duplicate-check key, and every log written
        // below reuses them, so they must stay identical. For example, case "A1" gives "CarePlan,
        // Case ID:A1".
        var descriptionLog = "CarePlan, Case ID:" + caseId;
        var module = "careplan";
        var dataSatuSehatLog = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);
        // Any log found for this key ends the call with true and sends nothing.
        if (dataSatuSehatLog != null)
        {
            logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
            return true;
        }

        var patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
        // Only the first entry of the lookup result is used, so the NIK lookup must return at
        // least one patient.
        string patientId = patient.entry[0].resource.id;
        string patientName = patient.entry[0].resource.name[0].text;

        // An empty encounter id makes the method send the encounter first; if that fails, it
        // throws instead of returning false.
        if (string.IsNullOrEmpty(encounterSatuSehatId))
        {

            bool encounterSendToSatuSehat = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
            if (!encounterSendToSatuSehat)
            {
                throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
            }
        }

        var nakes = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
        string nakesId = nakes.entry[0].resource.id;
        string nakesName = nakes.entry[0].resource.name[0].text;

        var @case = await coreService.GetKunjunganByCaseId(caseId);

        // The encounter reference always comes from the case record, replacing the parameter even
        // when a value was passed in.
        encounterSatuSehatId = @case.EncounterSatusSehatId;

        JObject carePlanResource = new JObject();


        carePlanResource["resourceType"] = "CarePlan";
        carePlanResource["title"] = "Perencanaan Pemulangan Pasien";
        carePlanResource["status"] = "active";
        carePlanResource["intent"] = "plan";
        carePlanResource["description"] = tindaklanjut;

        JArray categoryArray = new JArray();
        JObject categoryObject = new JObject();
        JArray codingArray = new JArray();
        codingArray.Add(new JObject()
        {
            { "system", "http://snomed.info/sct" },
            { "code", "736372004" },
            { "display", "Discharge care plan" }
        });

        categoryObject["coding"] = codingArray;
        categoryArray.Add(categoryObject);
        carePlanResource["category"] = categoryArray;

        // Menambahkan data subject
        carePlanResource["subject"] = new JObject()
        {
            { "reference", $"Patient/{patientId}" },
            { "display", patientName }
        };

        // Menambahkan data encounter
        carePlanResource["encounter"] = new JObject()
        {
            { "reference", $"Encounter/{encounterSatuSehatId}" }
        };

        // Menambahkan created
        carePlanResource["created"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate));

        // Menambahkan author
        carePlanResource["author"] = new JObject()
        {
            { "reference", $"Practitioner/{nakesId}" }
        };

        string endpoint = "CarePlan";
        string requestBody = JsonConvert.SerializeObject(carePlanResource, Helper.CamelCaseSetting());

        string jsonResponseCarePlan = await curlService.SendRequest(requestBody, endpoint, nameof(SatuSehatService), "POST");
        // A null response writes a FAILED log with no resource id and returns false.
        if (jsonResponseCarePlan is null)
        {
            await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog,
            string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);

            return false;
        }

        dynamic dataCarePlanResponse = JsonConvert.DeserializeObject<dynamic>(jsonResponseCarePlan);
        // If the response has no id, carePlanId is null or empty, so the method skips to the
        // FAILED log below.
        string carePlanId = dataCarePlanResponse.id;
        if (!string.IsNullOrEmpty(carePlanId))
        {
            await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog,
            string.Empty, string.Empty, string.Empty, module, caseId, carePlanId, createBy);

            return true;
        }
        await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog,
        string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);

        return false;
    }
}
