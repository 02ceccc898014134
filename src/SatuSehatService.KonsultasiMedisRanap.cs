/*
 * Sends a case's primary diagnosis to Satu Sehat as a FHIR Condition resource and records the
 * outcome in a send log. The method reads the case and its physical exam data, normalizes the
 * diagnosis code, and skips sending if a log entry already exists for the same case, description
 * and module. It then looks up the patient by NIK and registers an encounter first when none was
 * given. Finally it fills a Condition template, posts it, and logs SUCCESS or FAILED.
 */
using System;
using System.Threading.Tasks;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        public async Task<bool> KirimKonsultasiMedisRanapSatuSehatAsync(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, Kategori kategori, string createBy)
        {
            var caseData = await coreService.GetKunjunganByCaseId(caseId);
            dynamic pemeriksaanFisikRaw = await coreService.GetPemeriksaanFisikByCaseId(caseId);
            string diagnosaPrimer = pemeriksaanFisikRaw.diagnosaPrimer;
            if(setting.Value.IsRumahSakit && !string.IsNullOrEmpty(diagnosaPrimer))
            {
                // For hospitals the stored diagnosis holds a code and a label joined by " - ", so
                // only the part before the first " - " is kept. For example, "J06.9 - text"
                // becomes "J06.9".
                diagnosaPrimer = diagnosaPrimer.Split(" - ")[0];
            }
            // This check runs after normalization, so an empty diagnosis throws whether or not the
            // setting is a hospital.
            if (string.IsNullOrEmpty(diagnosaPrimer))
            {
                throw new ArgumentException("ICD / Diagnosa Primer Kosong");
            }
            var icd9 = await coreService.GetIcdByCode(diagnosaPrimer);
            // When the lookup returns an empty IcdCode, the Alias is sent as the code instead. The
            // log description below is built afterwards, so it uses this final value.
            if (string.IsNullOrEmpty(icd9.IcdCode))
                diagnosaPrimer = icd9.Alias;
            var desc = "ICD : " + diagnosaPrimer;
            var module = "condition";

            // An existing log entry for this case, description and "condition" module counts as
            // already sent. The method returns true without posting again.
            if((await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, desc, module)) != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {desc} module : {module}");
                return true;
            }

            dynamic patientSatuSehat = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // The patient id and name are taken from the first entry of the NIK search result.
            string patientSatuSehatId = patientSatuSehat.entry[0].resource.id;
            string patientSatuSehatName = patientSatuSehat.entry[0].resource.name[0].text;

            if(string.IsNullOrEmpty(encounterSatuSehatId))
            {
                // Runs only when the caller has no encounter id. The category is passed as its
                // enum name, and a failed registration throws instead of returning false.
                var send = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori.ToString(), createBy);
                if (!send)
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
                caseData = await coreService.GetKunjunganByCaseId(caseId);
            }
            // The encounter reference always comes from the case record, read again after an
            // encounter was registered above, not from the parameter.
            encounterSatuSehatId = caseData.EncounterSatusSehatId;
            // The template uses single-quoted JSON, which JObject.Parse accepts. The empty code,
            // display and reference fields are filled in below.
            var json = @"
        {
            'resourceType': 'Condition',
            'clinicalStatus': {
                'coding': [
                    {
                        'system': 'http://terminology.hl7.org/CodeSystem/condition-clinical',
                        'code': 'active',
                        'display': 'Active'
                    }
                ]
            },
            'category': [
                {
                    'coding': [
                        {
                            'system': 'http://terminology.hl7.org/CodeSystem/condition-category',
                            'code': 'encounter-diagnosis',
                            'display': 'Encounter Diagnosis'
                        }
                    ]
                }
            ],
            'code': {
                'coding': [
                    {
                        'system': 'http://hl7.org/fhir/sid/icd-10',
                        'code': '',
                        'display': ''
                    }
                ]
            },
            'subject': {
                'reference': '',
                'display': ''
            },
            'encounter': {
                'reference': '',
                'display': ''
            }
        }";

            var resourceName = "Condition";
            JObject rawjson = JObject.Parse(json);
            rawjson["code"]["coding"][0]["code"] = diagnosaPrimer ?? string.Empty;
            rawjson["code"]["coding"][0]["display"] = icd9.Descrption ?? string.Empty;
            rawjson["subject"]["reference"] = "Patient/" + patientSatuSehatId;
            rawjson["subject"]["display"] = patientSatuSehatName ?? string.Empty;
            rawjson["encounter"]["reference"] = "Encounter/" + encounterSatuSehatId;
            // The date text drops a " 00:00:00.000" suffix only if ToString produces exactly that
            // string. Otherwise the full text is kept.
            rawjson["encounter"]["display"] = "Kunjungan Pasien Pada tanggal " + caseData.IntakeDate.ToString().Replace(" 00:00:00.000", string.Empty);
            var jsonValue = JsonConvert.SerializeObject(rawjson, Helper.CamelCaseSetting());

            var response = await curlService.SendRequest(jsonValue, resourceName, nameof(SatuSehatService));
            // A null response is logged as FAILED with an empty resource id and returns false.
            if(response == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", resourceName, desc, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }
            var result = JsonConvert.DeserializeObject<dynamic>(response);
            // The created resource id is read from the response. An empty id is logged as FAILED
            // and makes the method return false.
            string id = result.id;

            if (!string.IsNullOrEmpty(id))
            {
                await coreService.CreateSatuSehatLog("SUCCESS", resourceName, desc, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return true;
            }
            else
            {
                await coreService.CreateSatuSehatLog("FAILED", resourceName, desc, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return false;
            }
        }
    }
}
