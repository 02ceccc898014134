/*
 * Sends a FHIR MedicationRequest (prescription) for a case's outpatient medication. Before
 * building it, the method resolves the patient and practitioner by NIK and makes sure the case has
 * a remote encounter, sending one if needed. It also makes sure the Medication is logged, sending
 * it if needed. It posts through curlService and records the outcome under the log module
 * "drugrequest". The dispense flow reads that log entry to get the id it puts in
 * authorizingPrescription.
 */
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using static System.Net.WebRequestMethods;

namespace CoreRepositories.Services
{
	public partial class SatuSehatResourcesService : ISatuSehatResourcesService
	{
		/// <summary>
		/// Returns true only when the service answers with a status. It returns false when the
		/// Medication cannot be obtained or the status is empty, and it throws when no encounter
		/// can be registered or no response arrives.
		/// </summary>
		public async Task<bool> SendPharmacyDrugRequest(string caseId, string createBy, string patientNik, string nakesNik)
		{
			//membuat endpoint
			string endpoint = "MedicationRequest";
			// This is the class name rather than the method name; it is passed to curlService as
			// the caller label.
			string currentMethodName = nameof(SatuSehatResourcesService);

			// Dapakan organizationId dari credential
			SatuSehatCredential ssCredentialData = await coreService.GetCredentialSatuSehat(false);
			// The organization id scopes both identifier systems and is also the Organization
			// named as the dispense performer.
			string organizationId = ssCredentialData.OrganizationId;

			// Uses the first search entry directly, so each NIK must match at least one Patient
			// and one Practitioner.
			var patientData = await GetPatientByNik(patientNik);
			string patientId = patientData.entry[0].resource.id;
			string patientName = patientData.entry[0].resource.name[0].text;

			var nakesData = await GetPractitionerByNik(nakesNik);
			string nakesId = nakesData.entry[0].resource.id;
			string nakesName = nakesData.entry[0].resource.name[0].text;

			//generateKunjungan
			var caseResult = await coreService.GetKunjunganByCaseId(caseId);
			// An empty encounter id means the visit has not been registered remotely yet; the
			// case's category is forwarded to the encounter send in that case.
			string encounterSatuSehatId = caseResult.EncounterSatusSehatId!;
			if (string.IsNullOrEmpty(encounterSatuSehatId))
			{
				string category = caseResult.Category;

				var statusSatuSehat = await SendEncounterToSatuSehat(caseId, patientNik, nakesNik, category, createBy);
				// Without an encounter the request cannot reference its visit, so a failed
				// encounter send aborts with an exception instead of a logged failure.
				if (!statusSatuSehat)
				{
					throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
				}
			}

			// The case is re-read so the encounter id is taken after any encounter send above, not
			// from the earlier copy.
			caseResult = await coreService.GetKunjunganByCaseId(caseId);
			encounterSatuSehatId = caseResult.EncounterSatusSehatId!;

			//Mengecek medication
			SatuSehatLog medication = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drug")!;
			if (medication == null)
			{
				// A missing "drug" log entry triggers sending the Medication, and the log is
				// re-read only if that send reports success.
				var sendDrugSatuSehat = await SendPharmacyDrug(caseId, createBy);
				if (sendDrugSatuSehat)
				{
					medication = await coreService.GetSatuSehatLogByCaseIdModule(caseId, "drug")!;
				}
			}
			// If the Medication still has no log entry, the request cannot reference it, so FAILED
			// is logged and nothing is posted.
			if (medication == null)
			{
				await coreService.CreateSatuSehatLog("FAILED", endpoint, $"DrugsRequest :{caseId}", string.Empty, string.Empty, string.Empty, "drugrequest", caseId, string.Empty, createBy);
				return false;
			}

			var medicationRequest = new JObject
			{
				["resourceType"] = "MedicationRequest",
				["identifier"] = new JArray
				{
					new JObject
					{
						// For caseId "C10" the identifiers are "C10" and "C10-1"; the dispense
						// uses the same pair.
						["system"] = $"http://sys-ids.kemkes.go.id/prescription/{organizationId}",
						["use"] = "official",
						["value"] = caseId
					},
					new JObject
					{
						["system"] = $"http://sys-ids.kemkes.go.id/prescription-item/{organizationId}",
						["use"] = "official",
						["value"] = caseId + "-1"
					}
				},
				["status"] = "completed",
				["intent"] = "order",
				["category"] = new JArray
				{
					new JObject{
						["coding"] = new JArray{
							new JObject{
								["system"] = "http://terminology.hl7.org/CodeSystem/medicationrequest-category",
								["code"] = "outpatient",
								["display"] = "Outpatient"
							}
						}
					}
				},
				["priority"] = "routine",
				["medicationReference"] = new JObject
				{
					["reference"] = $"Medication/{medication.SatuSehatId}",
					["display"] = "Obat Anti Tuberculosis / Rifampicin 150 mg / Isoniazid 75 mg / Pyrazinamide 400 mg / Ethambutol 275 mg Kaplet Salut Selaput (KIMIA FARMA)"
				},
				["subject"] = new JObject
				{
					["reference"] = $"Patient/{patientId}",
					["display"] = patientName
				},
				["encounter"] = new JObject
				{
					["reference"] = $"Encounter/{encounterSatuSehatId}"

				},
				["authoredOn"] = $"{DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK")}",
				["requester"] = new JObject
				{
					["reference"] = $"Practitioner/{nakesId}",
					["display"] = nakesName
				},
				["reasonCode"] = new JArray
				{
					new JObject{
						// The reason is fixed to one ICD-10 code, whatever the case's actual
						// diagnosis.
						["coding"] = new JArray{
							new JObject
							{
								["system"] = "http://hl7.org/fhir/sid/icd-10",
								["code"] = "A15.0",
								["display"] = "Tuberculosis of lung, confirmed by sputum microscopy with or without culture"
							}
						}
					}
				},
				["courseOfTherapyType"] = new JObject
				{
					["coding"] = new JArray{
						new JObject{
							["system"] = "http://terminology.hl7.org/CodeSystem/medicationrequest-course-of-therapy",
							["code"] = "continuous",
							["display"] = "Continuing long term therapy"
						}
					}
				},
				["dosageInstruction"] = new JArray
				{
					new JObject{
						// Dose and timing give 4 tablets once per day, which agrees with the
						// dispense request below: 30 days × 4 = 120 tablets.
						["sequence"] = 1,
						["text"] = "4 tablet per hari",
						["additionalInstruction"] = new JArray{
							new JObject{
								["text"] = "Diminum setiap hari",
							}
						},
						["patientInstruction"] = "4 tablet perhari, diminum setiap hari tanpa jeda sampai prose pengobatan berakhir",
						["timing"] = new JObject{
							["repeat"] = new JObject{
								["frequency"] = 1,
								["period"] = 1,
								["periodUnit"] = "d"
							}
						},
						["route"] = new JObject{
							["coding"] = new JArray{
								new JObject{
									["system"] = "http://www.whocc.no/atc",
									["code"] = "O",
									["display"] = "Oral"
								}
							}
						},
						["doseAndRate"] = new JArray{
							new JObject{
								["type"] = new JObject{
									["coding"] = new JArray{
										new JObject{
											["system"] = "http://terminology.hl7.org/CodeSystem/dose-rate-type",
											["code"] = "ordered",
											["display"] = "Ordered"
										}
									}
								},
								["doseQuantity"] = new JObject{
									["value"] = 4,
									["unit"] = "TAB",
									["system"] = "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm",
									["code"] = "TAB"
								}
							}
						}

					}


				},
				["dispenseRequest"] = new JObject
				{
					["dispenseInterval"] = new JObject
					{
						["value"] = 1,
						["unit"] = "days",
						["system"] = "http://unitsofmeasure.org",
						["code"] = "d"
					},
					["validityPeriod"] = new JObject{
						["start"] = $"{DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK")}",
						["end"] = $"{DateTime.Now.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssK")}"
					},
					["numberOfRepeatsAllowed"] = 0,
					["quantity"] = new JObject
					{
						["value"] = 120,
						["unit"] = "TAB",
						["system"] = "http://terminology.hl7.org/CodeSystem/v3-orderableDrugForm",
						["code"] = "TAB"
					},
					["expectedSupplyDuration"] = new JObject
					{
						["value"] = 30,
						["unit"] = "days",
						["system"] = "http://unitsofmeasure.org",
						["code"] = "d"
					},
					["performer"] = new JObject
					{
						["reference"] = $"Organization/{organizationId}"
					}
				}
			};

			Console.WriteLine(medicationRequest.ToString());

			// The request is re-serialized with the helper's camel-case settings, and this string
			// is the body actually posted.
			var medicationRequestString = JsonConvert.SerializeObject(medicationRequest, Helper.CamelCaseSetting());

			var responseString = await curlService.SendRequest(medicationRequestString, endpoint, currentMethodName, "POST");

			// A null response is logged as FAILED and then thrown, so the caller sees an exception
			// rather than false.
			if (responseString == null)
			{
				await coreService.CreateSatuSehatLog("FAILED", endpoint, $"DrugsRequest :{caseId}", string.Empty, string.Empty, string.Empty, "drugrequest", caseId, string.Empty, createBy);
				throw new ArgumentException("Failed to get response");
			}
			else
			{
				var responseObject = JsonConvert.DeserializeObject<dynamic>(responseString);
				// Only "status" and "id" are read; a reply without a status, such as an error
				// body, is logged as FAILED and returns false.
				string status = responseObject.status;
				string idSatuSehat = responseObject.id;

				if (!string.IsNullOrEmpty(status))
				{

					// The remote id is stored with this "drugrequest" entry;
					// SendPharmacyDrugDispenses looks up this module to fill
					// authorizingPrescription.
					await coreService.CreateSatuSehatLog("SUCCESS", endpoint, $"DrugsRequest :{caseId}", string.Empty, string.Empty, string.Empty, "drugrequest", caseId, idSatuSehat, createBy);
					return true;
				}
				else
				{
					await coreService.CreateSatuSehatLog("FAILED", endpoint, $"DrugsRequest :{caseId}", string.Empty, string.Empty, string.Empty, "drugrequest", caseId, string.Empty, createBy);
					return false;
				}
			}

		}
	}
}
