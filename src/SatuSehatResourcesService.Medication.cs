/*
 * Builds a fixed FHIR Medication resource, posts it to the Satu Sehat service and logs the outcome
 * against the case. SendPharmacyDrug assembles the body as a dynamic JObject tree. The coded
 * product, form, four ingredients and medication-type extension are constants; only the
 * organization id and the case id with the current time vary between calls. The body is serialized
 * and sent through the curl service. Each outcome writes a Satu Sehat log entry under module drug,
 * with desc "Drugs :" followed by the case id.
 */
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using System.Dynamic;
using System.Reflection;

namespace CoreRepositories.Services
{
    public partial class SatuSehatResourcesService : ISatuSehatResourcesService
    {
        /// <summary>
        /// Posts one Medication per call with no lookup of earlier log entries, so calling twice
        /// for one case sends two Medication bodies with different identifiers, unless both calls
        /// fall in the same second.
        /// </summary>
        public async Task<bool> SendPharmacyDrug(string caseId, string createBy)
        {
            // endpoint serves both as the relative URL of the POST and as the endpoint recorded in
            // each log entry.
            string endpoint = "Medication";
            // The class name, not the method name, is what the curl service receives as the
            // request source.
            string currentMethodName = nameof(SatuSehatResourcesService);
            // The credential is fetched without an argument here, unlike the encounter sender, and
            // only its OrganizationId is used.
            var Cred = await coreService.GetCredentialSatuSehat();

            string organizationId = Cred.OrganizationId;

            // A dynamic JObject lets the body be built by member assignment: each assigned name
            // becomes a JSON property, and each JObject or JArray becomes a nested object or
            // array.
            dynamic medication = new JObject();
            medication.resourceType = "Medication";

            #region meta
            // meta is created before profile is assigned on it. Reading a member that was never
            // set gives null, so setting profile on a missing meta would fail at run time.
            medication.meta = new JObject();
            medication.meta.profile = new JArray
                                                {
                                                    "https://fhir.kemkes.go.id/r4/StructureDefinition/Medication"
                                                };
            #endregion

            #region identifier
            // The identifier value joins "MED-", the case id, "-" and the local time as
            // yyyyMMddHHmmss. Case C1 thus gives MED-C1- followed by 14 digits from year to
            // second, and two sends of one case within a second produce the same value.
            medication.identifier = new JArray
                                            {
                                                    new JObject
                                                    {
                                                        { "system", $"http://sys-ids.kemkes.go.id/medication/"+organizationId },
                                                        { "use", "official" },
                                                        { "value", "MED-"+caseId+"-"+DateTime.Now.ToString("yyyyMMddHHmmss") }
                                                    }
                                            };
            #endregion

            #region code
            // The product coding is constant: every call reports the same code and display,
            // whatever the case contains. The display names the four-ingredient film-coated tablet
            // whose parts are listed under ingredient.
            medication.code = new JObject
            {
                { "coding", new JArray
                    {
                        new JObject
                        {
                            { "system", "http://sys-ids.kemkes.go.id/kfa" },
                            { "code", "93001019" },
                            { "display", "Obat Anti Tuberculosis / Rifampicin 150 mg / Isoniazid 75 mg / Pyrazinamide 400 mg / Ethambutol 275 mg Kaplet Salut Selaput (KIMIA FARMA)" }
                        }
                    }
                }
            };
            #endregion

            // Status and manufacturer are also fixed, and the manufacturer reference points at the
            // sending organization from the credential.
            medication.status = "active";
            medication.manufacturer = new JObject
                {
                    { "reference", "Organization/"+organizationId }
                };

            #region form
            // The dose-form coding is constant, and its display matches the form named at the end
            // of the product display above.
            medication.form = new JObject
            {
                { "coding", new JArray
                    {
                        new JObject
                        {
                            { "system", "http://terminology.kemkes.go.id/CodeSystem/medication-form" },
                            { "code", "BS023" },
                            { "display", "Kaplet Salut Selaput" },
                        }
                    }
                }
            };
            #endregion

            #region ingredient

            // Lists four ingredients in the order they appear in the product display, each marked
            // active. Each strength is a numerator in mg over a denominator of 1 TAB: 150, 75, 400
            // and 275 mg. Changing a dose means editing its numerator and keeping the product
            // display text in step, since nothing in the code links the two.
            medication.ingredient = new JArray{
                                        // 1
                                        new JObject
                                        {
                                            { "itemCodeableConcept", new JObject
                                                    {
                                                        { "coding", new JArray
                                                                {
                                                                    new JObject
                                                                    {
                                                                        { "system", "http://sys-ids.kemkes.go.id/kfa" },
                                                                        { "code", "91000330" },
                                                                        { "display", "Rifampin" }
                                                                    }
                                                                }
                                                        }
                                                    }
                                            },
                                            { "isActive", true },
                                            { "strength", new JObject
                                                    {
                                                        { "numerator", new JObject
                                                                {
                                                                    { "value", 150 },
                                                                    { "system", "http://unitsofmeasure.org" },
                                                                    { "code", "mg" }
                                                                }
                                                        },
                                                        { "denominator", new JObject
                                                                {
                                                                    { "value", 1 },
                                                                    { "system", "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm" },
                                                                    { "code", "TAB" }
                                                                }
                                                        }
                                                    }
                                            }
                                        }
                                        ,
                                        //2
                                        new JObject
                                        {
                                            { "itemCodeableConcept", new JObject
                                                {
                                                    { "coding", new JArray
                                                        {
                                                            new JObject
                                                            {
                                                                { "system", "http://sys-ids.kemkes.go.id/kfa" },
                                                                { "code", "91000328" },
                                                                { "display", "Isoniazid" }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        ,
                                            { "isActive", true },
                                            { "strength", new JObject
                                                {
                                                    { "numerator", new JObject
                                                        {
                                                            { "value", 75 },
                                                            { "system", "http://unitsofmeasure.org" },
                                                            { "code", "mg" }
                                                        }
                                                    },
                                                    { "denominator", new JObject
                                                        {
                                                            { "value", 1 },
                                                            { "system", "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm" },
                                                            { "code", "TAB" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        //3
                                        new JObject
                                        {
                                            { "itemCodeableConcept", new JObject
                                                {
                                                    { "coding", new JArray
                                                        {
                                                            new JObject
                                                            {
                                                                { "system", "http://sys-ids.kemkes.go.id/kfa" },
                                                                { "code", "91000329" },
                                                                { "display", "Pyrazinamide" }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        ,
                                            { "isActive", true },
                                            { "strength", new JObject
                                                {
                                                    { "numerator", new JObject
                                                        {
                                                            { "value", 400 },
                                                            { "system", "http://unitsofmeasure.org" },
                                                            { "code", "mg" }
                                                        }
                                                    },
                                                    { "denominator", new JObject
                                                        {
                                                            { "value", 1 },
                                                            { "system", "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm" },
                                                            { "code", "TAB" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        //4
                                        new JObject
                                        {
                                            { "itemCodeableConcept", new JObject
                                                {
                                                    { "coding", new JArray
                                                        {
                                                            new JObject
                                                            {
                                                                { "system", "http://sys-ids.kemkes.go.id/kfa" },
                                                                { "code", "91000288" },
                                                                { "display", "Ethambutol" }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        ,
                                            { "isActive", true },
                                            { "strength", new JObject
                                                {
                                                    { "numerator", new JObject
                                                        {
                                                            { "value", 275 },
                                                            { "system", "http://unitsofmeasure.org" },
                                                            { "code", "mg" }
                                                        }
                                                    },
                                                    { "denominator", new JObject
                                                        {
                                                            { "value", 1 },
                                                            { "system", "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm" },
                                                            { "code", "TAB" }
                                                        }
                                                    }
                                                }
                                            }
                                        }



            };
            #endregion

            #region extension
            // A single extension marks the medication type with code NC, displayed as
            // Non-compound; it is the same for every call.
            medication.extension = new JArray
            {
                new JObject
                {
                    { "url", "https://fhir.kemkes.go.id/r4/StructureDefinition/MedicationType" },
                    { "valueCodeableConcept", new JObject
                        {
                            {
                                "coding", new JArray
                                {
                                    new JObject
                                    {
                                        { "system", "http://terminology.kemkes.go.id/CodeSystem/medication-type" },
                                        { "code", "NC" },
                                        { "display", "Non-compound" }
                                    }
                                }
                            }
                        }
                    }
                }
            };

            #endregion

            // send to SS
            Console.WriteLine(medication.ToString());
            // Serializes the dynamic tree into the JSON text sent as the request body.
            string bodySatuSehat = JsonConvert.SerializeObject(medication, CoreEntities.Tool.Helper.CamelCaseSetting());
            // Sent as a POST to the Medication endpoint; the reply text is parsed below only when
            // it is not null.
            string curlResponse = await curlService.SendRequest(bodySatuSehat, endpoint, currentMethodName, "POST");
            // A null reply is logged as FAILED with an empty resource id and then thrown as
            // ArgumentException, so callers get an exception here instead of false.
            if (curlResponse == null)
            {
                await coreService.CreateSatuSehatLog("FAILED", endpoint, "Drugs :" + caseId, string.Empty, string.Empty, string.Empty, "drug", caseId, string.Empty, createBy);
                throw new ArgumentException("Failed to get response");
            }

            // Only status and id are read from the reply. A field the reply lacks reads as null
            // into these strings rather than throwing.
            dynamic curlJson = JsonConvert.DeserializeObject<dynamic>(curlResponse);
            string responseSatuSehatStatus = curlJson.status;
            string responseSatuSehatId = curlJson.id;

            // Success needs only a non-empty status. The id is logged as it came, so a reply with
            // a status but no id still logs SUCCESS, with no resource id.
            if (!string.IsNullOrEmpty(responseSatuSehatStatus))
            {
                await coreService.CreateSatuSehatLog("SUCCESS", endpoint, "Drugs :" + caseId, string.Empty, string.Empty, string.Empty, "drug", caseId, responseSatuSehatId, createBy);
                return true;
            }
            else
            {
                // Any parsed reply without a status, whatever other fields it carries, is logged
                // as FAILED with an empty resource id and gives false.
                await coreService.CreateSatuSehatLog("FAILED", endpoint, "Drugs :" + caseId, string.Empty, string.Empty, string.Empty, "drug", caseId, string.Empty, createBy);
                return false;
            }

        }


    }
}
