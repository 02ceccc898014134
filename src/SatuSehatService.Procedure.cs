/*
 * Posts a FHIR Procedure resource to the Satu Sehat API to record a procedure that was not done
 * for a case. It first checks the local Satu Sehat log and skips cases already logged. It then
 * looks up the patient and practitioner IDs by NIK and registers the encounter if none was given.
 * Finally it reads the case's encounter ID from the core store, builds and posts the JSON body,
 * and writes a SUCCESS or FAILED log row.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Threading.Tasks;
using CoreEntities.Tool;
using Microsoft.EntityFrameworkCore;
using System.Net.NetworkInformation;
using CoreRepositories.Interfacases;
using CoreEntities.Model;
using Dapper;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        public async Task<bool> SendProcedureDietSatuSehat(
         string caseId,
         string patientNik,
         string nakesNik,
         string encounterSatuSehatId,
         string createdDate,
         string createBy,
         string kategori
     )
        {
            // The description and module built here are used both as the lookup key for the
            // duplicate check and as the values written into each log row, so the check only
            // matches rows made with these same strings.
            string descriptionLog = "Procedure, Case ID:" + caseId;
            string module = "procedure";
            SatuSehatLog log = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);
            // Finding a row means the procedure is treated as already sent, and returning true
            // lets callers count it as a success without posting again.
            if (log != null)
            {
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                return true;
            }

            dynamic patient = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // gunakan id dari patient
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;

            // An empty encounter ID means the encounter is registered first. A false result stops
            // the method with an exception rather than posting a procedure without an encounter.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                var encounter = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                if (!encounter)
                {
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            dynamic practitioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            string nakesId = practitioner.entry[0].resource.id;
            string nakesName = practitioner.entry[0].resource.name[0].text;


            CoreEntities.Model.Case kunjungan = await coreService.GetKunjunganByCaseId(caseId);

            // The parameter is overwritten with the ID stored on the case record, so the encounter
            // reference always comes from the database. The incoming value only decides whether
            // the encounter is registered above.
            encounterSatuSehatId = kunjungan.EncounterSatusSehatId;

            SatuSehatCredential credential = await coreService.GetCredentialSatuSehat(false);

            string orgId = credential.OrganizationId;

            // The not-done status matches the note text added at the end.
            var postData = new JObject
            {
                ["resourceType"] = "Procedure",
                ["status"] = "not-done"
            };


            // Category, code, reason and body site are fixed codings that do not depend on the
            // inputs. Only the subject, encounter, period and performer change per call.
            postData["category"] = new JObject
            {
                ["coding"] = new JArray {
                     new JObject {
                            ["system"] = "http://snomed.info/sct",
                            ["code"] = "103693007",
                            ["display"] = "Diagnostic procedure"
                         }
                    },
                ["text"] = "Diagnostic procedure"
            };
            postData["code"] = new JObject
            {
                ["coding"] = new JArray
                {
                    new JObject
                    {
                        ["system"] = "http://hl7.org/fhir/sid/icd-9-cm",
                        ["code"] = "87.44",
                        ["display"] = "Routine chest x-ray, so described"
                    }
                }
            };
            postData["subject"] = new JObject
            {
                ["reference"] = "Patient/" + patientId,
                ["display"] = patientName
            };
            postData["encounter"] = new JObject
            {
                ["reference"] = "Encounter/" + encounterSatuSehatId,
                ["display"] = "Kunjungan " + patientName + " pada tanggal " + createdDate
            };
            // Start and end are the same instant, parsed from createdDate. An unparseable string
            // makes DateTime.Parse throw before anything is posted or logged.
            postData["performedPeriod"] = new JObject
            {
                ["start"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate)),
                ["end"] = Helper.ConvertToUtcDateFormat(DateTime.Parse(createdDate))
            };

            postData["performer"] = new JArray {
                new JObject {
                    ["actor"] = new JObject {
                        ["reference"] = "Practitioner/" + nakesId,
                        ["display"] = nakesName
                    }
                }
            };


            postData["reasonCode"] = new JArray {
                new JObject {
                    ["coding"] = new JArray {
                        new JObject {
                            ["system"] = "http://hl7.org/fhir/sid/icd-10",
                            ["code"] = "A15.0",
                            ["display"] = "Tuberculosis of lung, confirmed by sputum microscopy with or without culture"
                        }
                    }
                }
            };
            postData["bodySite"] = new JArray {
                new JObject {
                    ["coding"] = new JArray {
                        new JObject {
                            ["system"] = "http://snomed.info/sct",
                            ["code"] = "302551006",
                            ["display"] = "Entire Thorax"
                        }
                    }
                }
            };
            postData["note"] = new JArray {
                new JObject {
                    ["text"] = "Tidak Dilakukan"
                }
            };

            string endpoint = "Procedure";
            string requestBody = JsonConvert.SerializeObject(postData, Helper.CamelCaseSetting());
            string response = await curlService.SendRequest(requestBody, endpoint, nameof(SatuSehatService), "POST");

            // A null response counts as a failed request: a FAILED row with no Satu Sehat id is
            // logged and false is returned.
            if (response == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            // Menggunakan 'dynamic' untuk mengakses properti di objek json.
            dynamic json = JsonConvert.DeserializeObject(response);

            // A missing or empty id in the response is treated as a rejection and logged as
            // FAILED. A present id is stored with the SUCCESS row.
            string id = json.id;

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
