/*
 * Sends the visit's body temperature, read from the anamnesis record, to Satu Sehat as a
 * vital-signs Observation and logs the outcome. A log keyed on the case, the text "Suhu :" plus
 * the stored value, and the module "observation" stops a repeat post. The patient, the encounter
 * if it is missing, the practitioner and the case record are resolved first, in that order. The
 * case record supplies both the intake date and the encounter id, so it is read after any
 * encounter registration.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService 
    {
        public async Task<bool> SendObservationSuhu(string caseId, string patientNik, string encounterSatuSehatId, string nakesNik, string kategori, string createBy)
        {
            dynamic pemeriksaan = await coreService.GetPemeriksaanAnamnesisByCaseId(caseId);
            // The duplicate key includes the raw temperature text, so a case whose stored
            // temperature changes no longer matches the earlier log and is posted again.
            string suhu = "Suhu :" + pemeriksaan.suhu;
            string module = "observation";
            SatuSehatLog satuSehatLog = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, suhu, module);

            if (satuSehatLog != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {suhu} module : {module}");
                return true;
            }


            dynamic resourcesPatient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // The first patient match for the NIK is used, and an empty entry list throws here
            // instead of returning false.
            string patientSatuSehatId  = resourcesPatient.entry[0].resource.id;
            string patientName = resourcesPatient.entry[0].resource.name[0].text;

            // The encounter is registered only when no id was passed in. A failed registration
            // throws rather than writing a FAILED log.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                var encounterSent = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                if (!encounterSent)
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            dynamic resourcesPractitioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string practitionerSatuSehatId = resourcesPractitioner.entry[0].resource.id;
            string practitionerName = resourcesPractitioner.entry[0].resource.name[0].text;

            Case kunjunganData = await coreService.GetKunjunganByCaseId(caseId);
            DateTime? date = kunjunganData.IntakeDate;
            // The passed-in id is replaced by the case record's id, so an encounter registered
            // above is the one referenced.
            encounterSatuSehatId = kunjunganData.EncounterSatusSehatId;
            // The names go in as JSON strings and the temperature as a number (a comma decimal is
            // read as a point; an empty value gives null), so neither can break the body below.
            decimal? suhuValue = decimal.TryParse(((string)pemeriksaan.suhu)?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedSuhu) ? parsedSuhu : null;
            
            // The body is written with single quotes and braces doubled for interpolation. Both
            // effectiveDateTime and issued take the intake date, and when that date is null both
            // become empty strings. A temperature that cannot be parsed is sent as a JSON null
            // value.
            string body = $@"
        {{
            'resourceType': 'Observation',
            'status': 'final',
            'category': [
                {{
                    'coding': [
                        {{
                            'system': 'http://terminology.hl7.org/CodeSystem/observation-category',
                            'code': 'vital-signs',
                            'display': 'Vital Signs'
                        }}
                    ]
                }}
            ],
            'code': {{
                'coding': [
                    {{
                        'system': 'http://loinc.org',
                        'code': '8310-5',
                        'display': 'Body temperature'
                    }}
                ]
            }},
            'subject': {{
                'reference': 'Patient/{patientSatuSehatId}',
                'display': {JsonConvert.ToString(patientName)}
            }},
            'encounter': {{
                'reference': 'Encounter/{encounterSatuSehatId}'
            }},
            'effectiveDateTime': '{(date != null ? Helper.ConvertToUtcDateFormat((DateTime)date) : null)}',
            'issued': '{(date != null ? Helper.ConvertToUtcDateFormat((DateTime)date) : null)}',
            'performer': [
                {{
                    'reference': 'Practitioner/{practitionerSatuSehatId}',
                    'display': {JsonConvert.ToString(practitionerName)}
                }}
            ],
            'valueQuantity': {{
                'value': {JsonConvert.SerializeObject(suhuValue)},
                'unit': 'Cel',
                'system': 'http://unitsofmeasure.org',
                'code': 'Cel'
            }}
        }}"; 

            string endpoint = "Observation";
            // Parsing and reserializing turns the single-quoted text into standard JSON with the
            // camel-case setting before it is posted.
            var data= JsonConvert.DeserializeObject<dynamic>(body);   
            var jsonData = JsonConvert.SerializeObject(data, Helper.CamelCaseSetting());
            var content = await curlService.SendRequest(jsonData, endpoint, nameof(SatuSehatService));
            // A missing response is logged as FAILED with an empty resource id, using the same
            // desc as the duplicate check.
            if(content == null){
                await coreService.CreateSatuSehatLog("FAILED", endpoint, suhu, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }
            else{
                dynamic jsonObject = JsonConvert.DeserializeObject<dynamic>(content);
                string id = jsonObject.id;
                // Only a response carrying a non-empty id counts as success, and only this branch
                // stores that id with the log.
                if (!string.IsNullOrEmpty(id))
                {
                    await coreService.CreateSatuSehatLog("SUCCESS", endpoint, suhu, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                    return true;
                }else{
                    await coreService.CreateSatuSehatLog("FAILED", endpoint, suhu, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                    return false;
                }
            }
        }
    }
}
