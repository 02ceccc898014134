/*
 * Sends a MedicationStatement for one visit to the Satu Sehat exchange and records the outcome in
 * the Satu Sehat log. It looks up the patient and practitioner by NIK and reads the visit record.
 * It then needs a logged "drug" entry for the case, and calls SendPharmacyDrug to create one if it
 * is missing. The statement embeds a contained Medication built from fixed values and points
 * medicationReference at that logged entry's SatuSehatId. Each outcome writes one log row under
 * module "drugstatement". A missing medication or a non-empty status returns a bool, and a null
 * response throws.
 */
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using System.Security.Cryptography;

namespace CoreRepositories.Services
{
    public partial class SatuSehatResourcesService : ISatuSehatResourcesService
    {
        public async Task<bool> SendPharmacyDrugStatement(string caseId, string createBy, string patientNik, string nakesNik)
        {
            string endpoint = "MedicationStatement";
            // The value is the class name, SatuSehatService, not the method name, and it is only
            // passed to SendRequest as its third argument.
            var currentMethodName = nameof(SatuSehatResourcesService);
            // Credential
            SatuSehatCredential credential = await coreService.GetCredentialSatuSehat(false);
            string organizationId = credential.OrganizationId;
            //GET Patient
            var patient = await GetPatientByNik(patientNik);
            // Only the first search match is used. An empty patient result, or an entry with no
            // name, throws here instead of returning false.
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;
            var practitioner = await GetPractitionerByNik(nakesNik);
            // The practitioner lookup indexes the first entry in the same way, so an unknown NIK
            // throws here as well.
            string practitionerId = practitioner.entry[0].resource.id;
            string practitionerName = practitioner.entry[0].resource.name[0].text;
            // For payload
            Case kunjungan = await coreService.GetKunjunganByCaseId(caseId);
            // IntakeDate is read later through .Value, so a visit with no intake date throws
            // InvalidOperationException while the payload is built.
            var tanggalKunjungan = kunjungan.IntakeDate;
            // Unlike the other Satu Sehat senders, this method does not register a missing
            // encounter first. An empty value here goes into context as "Encounter/".
            string encounterSatuSehatId = kunjungan.EncounterSatusSehatId;
            //GET MEDICATION
            var medication = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drug");
            // The medication log is read again only when SendPharmacyDrug reports true. A false
            // result leaves medication null and falls through to the failure branch below.
            if (medication == null)
            {
                var medicationSuccess = await SendPharmacyDrug(caseId, createBy);
                if (medicationSuccess)
                {
                    medication = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drug");
                }
            }
            if (medication == null)
            {
                // Every outcome logs under the description "DrugsStatement :" plus the case id and
                // module "drugstatement". No earlier log is checked, so each call that reaches the
                // request posts a new statement.
                await coreService.CreateSatuSehatLog("FAILED", endpoint, "DrugsStatement :" + caseId, string.Empty, string.Empty, string.Empty, "drugstatement", caseId, string.Empty, createBy);
                return false;
            }
            // The contained Medication carries the coding, form, ingredient and batch inline.
            // medicationReference below points at the separately sent Medication through its
            // logged SatuSehatId, not at this contained entry.
            JObject jsonMedicationStatement = new JObject()
            {
                ["resourceType"] = "MedicationStatement",
                ["contained"] = new JArray()
                {
                    new JObject()
                    {
                        ["code"] = new JObject()
                        {
                            ["coding"] = new JArray()
                            {
                                new JObject() {
                                    ["code"] = "93002313",
                                    ["display"] = "Paracetamol 500 mg Tablet (PAMOL)",
                                    ["system"] = "http://sys-ids.kemkes.go.id/kfa"
                                }
                            }
                        },
                        ["extension"] = new JArray()
                        {
                            new JObject() {
                                ["url"] = "https://fhir.kemkes.go.id/r4/StructureDefinition/MedicationType",
                                ["valueCodeableConcept"] = new JObject() {
                                    ["coding"] = new JArray()
                                    {
                                        new JObject() {
                                            ["code"] = "NC",
                                            ["display"] = "Non-compound",
                                            ["system"] = "http://terminology.kemkes.go.id/CodeSystem/medication-type"
                                        }
                                    }
                                },
                            }
                        },
                        ["form"] = new JObject()
                        {
                            ["coding"] = new JArray()
                            {
                                new JObject() {
                                    ["code"] = "BS066",
                                    ["display"] = "Tablet",
                                    ["system"] = "http://terminology.kemkes.go.id/CodeSystem/medication-form"
                                }
                            }
                        },
                        ["id"] = "2024070141486-med001",
                        ["identifier"] = new JArray()
                            {
                                new JObject()
                                {
                                    // The identifier system ends with the organization id from the
                                    // stored credential, so the credential must belong to the
                                    // sending organization.
                                    ["system"] = $"http://sys-ids.kemkes.go.id/medication/{organizationId}",
                                    ["use"] = "official",
                                    ["value"] = "2024070141486-med001"
                                }
                            },
                        ["ingredient"] = new JArray()
                        {
                            new JObject()
                            {
                                // The strength is a ratio of numerator to denominator, here 500 mg
                                // per 1 tablet.
                                ["isActive"] = true,
                                ["itemCodeableConcept"] = new JObject(){
                                    ["coding"] = new JArray()
                                    {
                                        new JObject() {
                                            ["code"] = "91000101",
                                            ["display"] = "Paracetamol",
                                            ["system"] = "http://sys-ids.kemkes.go.id/kfa"
                                        }
                                    }
                                },
                                ["strength"] = new JObject() {
                                    ["denominator"] = new JObject() {
                                        ["code"] = "TAB",
                                        ["system"] = "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm",
                                        ["unit"] = "Tablet",
                                        ["value"] = 1
                                    },
                                    ["numerator"] = new JObject() {
                                        ["code"] = "mg",
                                        ["system"] = "http://unitsofmeasure.org",
                                        ["value"] = 500
                                    }
                                }
                            }
                        },
                        ["batch"] = new JObject()
                        {
                            ["lotNumber"] = "1625042A",
                            ["expirationDate"] = Helper.ConvertToUtcDateFormat(tanggalKunjungan.Value)
                        },
                        ["meta"] = new JObject()
                            {
                                ["profile"] = new JArray(){
                                    "https://fhir.kemkes.go.id/r4/StructureDefinition/Medication"
                                }
                            },
                        ["resourceType"] = "Medication",
                        ["status"] = "active",
                    } 
                },
                ["status"] = "completed",
                ["category"] = new JObject()
                {
                    ["coding"] = new JArray()
                    {
                        new JObject() {
                            // The category, status and dosage are fixed, so every statement sent
                            // is the same apart from the patient, date, encounter and medication
                            // reference.
                            ["system"] = "http://terminology.hl7.org/CodeSystem/medication-statement-category",
                            ["code"] = "community",
                            ["display"] = "Community"
                        }
                    }
                },
                ["medicationReference"] = new JObject() {
                    ["reference"] = $"Medication/{medication.SatuSehatId}",
                    ["display"] = "Paracetamol 500 mg Tablet (PAMOL)"
                },
                ["subject"] = new JObject() {
                    ["reference"] = $"Patient/{patientId}",
                    ["display"] = patientName
                },
                ["dosage"] = new JArray()
                {
                    new JObject() {
                        // The repeat block means frequency 3 per period 1 of unit "d", which is
                        // three times a day. This matches the free-text dosage.
                        ["text"] = "Parasetamol 500 mg diminum 3x sehari",
                        ["timing"] = new JObject(){
                            ["repeat"] = new JObject() {
                                ["frequency"] = 3,
                                ["period"] = 1,
                                ["periodUnit"] = "d",
                            }
                        }
                    }
                },
                ["effectiveDateTime"] = Helper.ConvertToUtcDateFormat(tanggalKunjungan.Value),
                ["dateAsserted"] = Helper.ConvertToUtcDateFormat(tanggalKunjungan.Value),
                ["informationSource"] = new JObject() {
                    ["reference"] = $"Patient/{patientId}",
                    ["display"] = patientName
                },
                ["context"] = new JObject() {
                    ["reference"] = $"Encounter/{encounterSatuSehatId}"
                }
            };
            // Writes the indented JSON, including the patient name and ids, to standard output
            // before sending.
            Console.WriteLine(jsonMedicationStatement.ToString());

            // For real payload
            string payload = JsonConvert.SerializeObject(jsonMedicationStatement, Helper.CamelCaseSetting());
            // Posts the serialized statement to the "MedicationStatement" endpoint. A null result
            // is treated as no usable response.
            string result = await curlService.SendRequest(payload, endpoint, currentMethodName,"POST");
            // A null response is logged as FAILED and then throws ArgumentException. This differs
            // from the missing-medication path, which returns false, so callers must handle both.
            if (result == null)
            {
                await coreService.CreateSatuSehatLog(
                    "FAILED",
                    endpoint,
                    "DrugsStatement :" + caseId,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    "drugstatement",
                    caseId,
                    string.Empty,
                    createBy
                );
                throw new ArgumentException("Failed to get response");
            }

            // The body is parsed as dynamic JSON, so a non-JSON response throws here after the
            // request has already been sent.
            dynamic resultDictionary = JsonConvert.DeserializeObject<dynamic>(result);
            // Check Status
            string status = resultDictionary.status;
            // Save medication statement id
            string medicationStatementId = resultDictionary.id;
            // Success depends only on a non-empty status field, not on an id. For example,
            // {"status":"completed","id":"x1"} logs SUCCESS with "x1". A body with status but no
            // id still logs SUCCESS, with a null resource id.
            if (!string.IsNullOrEmpty(status))
            {
                await coreService.CreateSatuSehatLog(
                   "SUCCESS",
                   endpoint,
                   "DrugsStatement :" + caseId,
                   string.Empty,
                   string.Empty,
                   string.Empty,
                   "drugstatement",
                   caseId,
                   medicationStatementId,
                   createBy
                );
                return true;
            }
            else
            {
                // A response without a status, such as an error body that only has issue details,
                // is logged as FAILED with an empty resource id and returns false.
                await coreService.CreateSatuSehatLog(
                    "FAILED",
                    endpoint,
                    "DrugsStatement :" + caseId,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    "drugstatement",
                    caseId,
                    string.Empty,
                    createBy
                );
                return false;
            }
        }
    }
}
