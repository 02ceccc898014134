/*
 * Reports one outpatient medication dispense for a visit case to a FHIR service as a
 * MedicationDispense resource. It first resolves the patient, practitioner, encounter and room
 * location. It then makes sure the Medication and MedicationRequest for the same case are already
 * logged, sending them when they are missing. Lookups go through coreService and the HTTP POST
 * goes through curlService. Every outcome that does not throw is written to the log under the
 * module "drugdispense", and the method returns whether the service answered with a status.
 */
using CoreEntities.DBContext;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using static System.Net.Mime.MediaTypeNames;
using static System.Net.WebRequestMethods;

namespace CoreRepositories.Services
{
    public partial class SatuSehatResourcesService : ISatuSehatResourcesService
    {
        /// <summary>
        /// Returns false when the medication or request prerequisites cannot be obtained, or when
        /// the response lacks a status. It throws when the encounter is missing, when the room has
        /// no location id, or when no response arrives.
        /// </summary>
        public async Task<bool> SendPharmacyDrugDispenses(string caseId, string patientNik, string nakesNik, string createBy, string type)
        {
            string resource = "MedicationDispense";
            string methodName = nameof(SatuSehatResourcesService);
            // The organization id from the credential is placed into both identifier system URLs
            // below, so the prescription identifiers are scoped to this organization.
            var credential = await coreService.GetCredentialSatuSehat(false);
            var organizationId = credential.OrganizationId;
            // Takes the first entry of each search result without checking it; the method assumes
            // the NIK lookups match at least one Patient and one Practitioner.
            dynamic patient = await GetPatientByNik(patientNik);
            string patientId = patient.entry[0].resource.id;
            string patientName = patient.entry[0].resource.name[0].text;

            dynamic practitioner = await GetPractitionerByNik(nakesNik);
            string practitionerId = practitioner.entry[0].resource.id;
            string practitionerName = practitioner.entry[0].resource.name[0].text;

            // This encounter record is used only for its location id and room name; the encounter
            // reference in the payload comes from the case record read further down.
            dynamic encounter = await GetEncounter(patientNik, caseId, type);
            if (encounter == null)
            {
                throw new ArgumentException("data dari SP_SATU_SEHAT_ENCOUNTER_CREATE null caseId " + caseId);
            }
            // A room without a registered location id stops the dispense before anything is sent
            // or logged.
            if (String.IsNullOrEmpty(encounter.locationId))
            {
                throw new ArgumentException(String.Format("Lokasi Ruangan / Category {0} belum didaftarkan", encounter.ruangan));
            }
            dynamic location = await GetLocationById(encounter.locationId);
            string locationId = location.id;
            string locationName = location.name;

            // The log table records which resources were already created remotely for a case,
            // keyed by module name; a "drug" entry carries the remote Medication id used in
            // medicationReference.
            SatuSehatLog medicationLog = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drug");
            // if the medication is not registered at satu sehat yet
            if (medicationLog == null)
            {
                // The log is read again only when the send reports success, so a failed send
                // leaves medicationLog null and the check further down handles it.
                if (await SendPharmacyDrug(caseId, createBy))
                {
                    medicationLog = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drug");
                }
            }

            // Calling SendPharmacyDrugRequest can itself send the Medication, but it runs after
            // the drug check above, so in this flow it normally finds the "drug" log already
            // present.
            SatuSehatLog medicationRequestLog = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drugrequest");
            // if the medication request is not registered at satu sehat yet
            if (medicationRequestLog == null)
            {
                if (await SendPharmacyDrugRequest(caseId, createBy, patientNik, nakesNik))
                {
                    medicationRequestLog = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drugrequest");
                }
            }
            // Either prerequisite still missing means the dispense cannot reference its Medication
            // or authorizing MedicationRequest, so a FAILED entry is logged and nothing is posted.
            if (medicationLog == null || medicationRequestLog == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", resource, "DrugsDispense :" + caseId, string.Empty, string.Empty, string.Empty, "drugdispense", caseId, string.Empty, createBy);
                return false;
            }

            // The encounter id comes from the case record; if the case has no encounter id stored,
            // the reference becomes "Encounter/" with nothing after it.
            Case kunjungan = await coreService.GetKunjunganByCaseId(caseId);
            string encounterId = kunjungan.EncounterSatusSehatId;

            // The payload follows the FHIR MedicationDispense shape: it links the Medication and
            // MedicationRequest ids from the logs, plus the patient, practitioner, location and
            // encounter ids resolved above.
            JObject medicationDispense = new JObject
            {
                ["resourceType"] = "MedicationDispense",
                ["identifier"] = new JArray()
                {
                    new JObject()
                    {
                        // These are the same two identifiers that SendPharmacyDrugRequest puts on
                        // the MedicationRequest, so both resources share them; for caseId "C10"
                        // the values are "C10" and "C10-1".
                        ["system"] = "http://sys-ids.kemkes.go.id/prescription/"+organizationId,
                        ["use"] = "official",
                        ["value"] = caseId
                    },
                    new JObject()
                    {
                        ["system"] = "http://sys-ids.kemkes.go.id/prescription-item/"+organizationId,
                        ["use"] = "official",
                        ["value"] = caseId + "-1"
                    }
                },
                ["status"] = "completed",
                ["category"] = new JObject()
                {
                    ["coding"] = new JArray()
                    {
                        new JObject()
                        {
                            ["system"] = "http://terminology.hl7.org/fhir/CodeSystem/medicationdispense-category",
                            ["code"] = "outpatient",
                            ["display"] = "Outpatient"
                        }
                    }
                },
                ["medicationReference"] = new JObject
                {
                    ["reference"] = "Medication/"+medicationLog.SatuSehatId,
                    ["display"] = "Obat Anti Tuberculosis / Rifampicin 150 mg / Isoniazid 75 mg / Pyrazinamide 400 mg / Ethambutol 275 mg Kaplet Salut Selaput (KIMIA FARMA)"
                },
                ["subject"] = new JObject
                {
                    ["reference"] = "Patient/"+patientId,
                    ["display"] = patientName
                },
                ["context"] = new JObject
                {
                    ["reference"] = "Encounter/"+encounterId
                },

                ["performer"] = new JArray()
                {
                    new JObject
                    {
                        ["actor"] = new JObject
                        {
                            ["reference"] = "Practitioner/"+practitionerId,
                            ["display"] = practitionerName
                        }
                    }
                },
                ["location"] = new JObject
                {
                    ["reference"] = "Location/"+locationId,
                    ["display"] = locationName
                },

                ["authorizingPrescription"] = new JArray()
                {
                    new JObject
                    {
                        // The MedicationRequest id taken from the "drugrequest" log links this
                        // dispense to its prescription.
                        ["reference"] = "MedicationRequest/"+medicationRequestLog.SatuSehatId
                    }
                },
                ["quantity"] = new JObject
                {
                    ["system"] = "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm",
                    ["code"] = "TAB",
                    ["value"] = 120
                },
                ["daysSupply"] = new JObject
                {
                    ["value"] = 30,
                    ["unit"] = "Day",
                    ["system"] = "http://unitsofmeasure.org",
                    ["code"] = "d"
                },
                ["whenPrepared"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"),
                ["whenHandedOver"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK"),
                ["dosageInstruction"] = new JArray()
                {
                    new JObject
                    {
                        // The fixed dose of 4 tablets once a day matches the totals above: 4 × 30
                        // days supply = 120 tablets in quantity.
                        ["sequence"] = 1,
                        ["text"] = "Diminum 4 tablet sekali dalam sehari",
                        ["timing"] = new JObject
                        {
                            ["repeat"] = new JObject
                            {
                                ["frequency"] = 1,
                                ["period"] = 1,
                                ["periodUnit"] = "d"
                            }
                        },
                        ["doseAndRate"] = new JArray()
                        {
                            new JObject
                            {
                                ["type"] = new JObject
                                {
                                    ["coding"] = new JArray()
                                    {
                                        new JObject()
                                        {
                                            ["system"] = "http://terminology.hl7.org/CodeSystem/dose-rate-type",
                                            ["code"] = "ordered",
                                            ["display"] = "Ordered"
                                        }
                                    }
                                },
                                ["doseQuantity"] = new JObject
                                {
                                    ["value"] = 4,
                                    ["unit"] = "TAB",
                                    ["system"] = "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm",
                                    ["code"] = "TAB"
                                }
                            }

                        }
                    }
                }
            };
            // Writes the indented payload to standard output before sending it.
            Console.WriteLine(medicationDispense.ToString());
            // The JObject is re-serialized with the helper's camel-case settings before the POST,
            // and this string is the body actually sent.
            var dataJson = JsonConvert.SerializeObject(medicationDispense, Helper.CamelCaseSetting());

            // nameof(SatuSehatResourcesService) yields the class name, not this method's name, so
            // that is what curlService receives as the method label.
            string response = await curlService.SendRequest(dataJson, resource, methodName, "POST");

            // A null response is logged as FAILED and then thrown, unlike a response without a
            // status, which returns false.
            if (response == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", resource, "DrugsDispense :" + caseId, string.Empty, string.Empty, string.Empty, "drugdispense", caseId, string.Empty, createBy);
                throw new ArgumentException("Failed to get response");
            }
            // Only "status" and "id" are read from the response; a reply without "status", such as
            // an error body, counts as failure.
            var result = JsonConvert.DeserializeObject<dynamic>(response);
            string status = result.status;
            string satuSehatId = result.id;

            // On success the remote id is stored with the "drugdispense" log entry.
            if (!String.IsNullOrEmpty(status))
            {
                await coreService.CreateSatuSehatLog("SUCCESS", resource, "DrugsDispense :" + caseId, string.Empty, string.Empty, string.Empty, "drugdispense", caseId, satuSehatId, createBy);
                return true;
            }
            else
            {
                await coreService.CreateSatuSehatLog("FAILED", resource, "DrugsDispense :" + caseId, string.Empty, string.Empty, string.Empty, "drugdispense", caseId, string.Empty, createBy);
                return false;
            }
        }
    }
}
