/*
 * Sends one prescription-review QuestionnaireResponse for a case to Satu Sehat, at most once per
 * case. A log lookup comes first, then the patient and practitioner are resolved by NIK, and an
 * encounter is sent when none was passed in. The case record then supplies the authored date and
 * the encounter reference. A fixed answer set is built in which only question 3.3 varies, taken
 * from alergiObat. The body is posted, and the outcome is written as a SUCCESS log holding the
 * returned resource id or as a FAILED log. The method returns true when the case was already sent
 * or the post gave back an id, returns false otherwise, and throws when the encounter step fails.
 */
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        /// <summary>
        /// kategori is used only for the encounter step, and createBy goes to that step and to
        /// every log written here; caseId keys both the duplicate check and the logs.
        /// </summary>
        public async Task<bool> SendQuestionareSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, bool alergiObat, string createBy, string kategori)
        {
            // The description embeds the case id, and the same string is used for the lookup and
            // for every log below. Changing its text means earlier sends no longer match, so those
            // cases would be posted again.
            var descriptionLog = "Questionnaire Pengkajian Resep, Case ID:" + caseId;
            // Part of the same lookup key as the description, so it must stay identical in the
            // lookup and in the log calls.
            var module = "questionnaire";
            // A SUCCESS log found for this case, description and module ends the call with true and
            // posts nothing. The FAILED logs written below use the same description and module, but
            // the lookup skips them, so a failed send is retried.
            var logsSatuSehat = await coreService.GetSatuSehatLogByCaseIdDescModule(caseId, descriptionLog, module);
            if (logsSatuSehat != null)
            {
                // Logged at warning level only; the caller cannot tell this case apart from a
                // fresh successful send, because both return true.
                logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {descriptionLog} module : {module}");
                // Nothing is resolved or posted on this path, and no new log row is written.
                return true;
            }

            // The patient's Satu Sehat id fills both subject and source below, and the name fills
            // the subject display.
            var patientResponse = await satuSehatResourcesService.GetPatientByNik(patientNik);
            // The first entry of the search result is taken as the patient; any further entries
            // are ignored.
            string patientId = patientResponse.entry[0].resource.id;
            // Uses the text form of the first name entry as the display value.
            string patientName = patientResponse.entry[0].resource.name[0].text;

            // Only a null or empty encounter id triggers a send. Any non-empty value skips this
            // block without being checked against Satu Sehat.
            if (string.IsNullOrEmpty(encounterSatuSehatId))
            {
                // The encounter is created from the same case, NIKs and kategori before the case
                // record is read at the step that loads the visit.
                var sendEncounter = await satuSehatResourcesService.SendEncounterToSatuSehat(caseId, patientNik, nakesNik, kategori, createBy);
                if (!sendEncounter)
                {
                    // Thrown rather than logged, so no FAILED row is written and nothing is
                    // posted. The caller sees an exception instead of false.
                    throw new ArgumentException("Kunjungan Pasien ini belum terdaftar pada satu sehat");
                }
            }

            // The practitioner is resolved after the encounter step, so a failed encounter send
            // stops the call before this lookup.
            var practioner = await satuSehatResourcesService.GetPractitionerByNik(nakesNik);
            // The first entry's id becomes the author reference, in the form "Practitioner/" + id.
            string nakesId = practioner.entry[0].resource.id;
            // Display name for the author, again taken from the first name entry.
            string nakesName = practioner.entry[0].resource.name[0].text;

            // Read after the encounter step so that the values below come from the stored case
            // record.
            Case kunjungan = await coreService.GetKunjunganByCaseId(caseId);
            // A null IntakeDate leaves "authored" null; otherwise the date is passed through
            // Helper.ConvertToUtcDateFormat.
            DateTime? tanggalResepSelesai = kunjungan.IntakeDate;
            // The parameter is overwritten here, so the encounter reference in the body always
            // comes from the case record. The passed value only decided whether the encounter step
            // ran.
            encounterSatuSehatId = kunjungan.EncounterSatusSehatId;

            // The body holds three groups, linkId 1, 2 and 3, with nested questions 1.1–1.4,
            // 2.1–2.4 and 3.1–3.5. Every coded answer (1.x, 2.x and 3.1) uses the same system,
            // code and display. Questions 3.2, 3.4 and 3.5 are always false, and 3.3 carries
            // alergiObat; for example, alergiObat = true yields "valueBoolean": true for 3.3
            // alone.
            JObject root = new JObject
            {
                { "resourceType", "QuestionnaireResponse" },
                { "questionnaire", "https://fhir.kemkes.go.id/Questionnaire/Q0007" },
                { "status", "completed" },
                {
                    "subject",
                    new JObject {
                        { "reference", "Patient/" + patientId },
                        { "display", patientName }
                    }
                },
                {
                    "encounter",
                    new JObject {
                        { "reference", "Encounter/" + encounterSatuSehatId }
                    }
                },
                { "authored", tanggalResepSelesai != null ? Helper.ConvertToUtcDateFormat(tanggalResepSelesai.GetValueOrDefault()) : null},
                {
                    "author",
                    new JObject {
                        { "reference", "Practitioner/" + nakesId },
                        { "display", nakesName }
                    }
                },
                {
                    "source",
                    new JObject {
                        { "reference", "Patient/" + patientId }
                    }
                },
                {
                    "item",
                    new JArray {
                        new JObject {
                            { "linkId", "1" },
                            { "text", "Persyaratan Administrasi" },
                            {
                                "item",
                                new JArray {
                                    new JObject {
                                        { "linkId", "1.1" },
                                        { "text", "Apakah nama, umur, jenis kelamin, berat badan dan tinggi badan pasien sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "1.2" },
                                        { "text", "Apakah nama, nomor ijin, alamat dan paraf dokter sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "1.3" },
                                        { "text", "Apakah tanggal resep sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "1.4" },
                                        { "text", "Apakah ruangan/unit asal resep sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    }
                                }
                            }
                        },
                        new JObject {
                            { "linkId", "2" },
                            { "text", "Persyaratan Farmasetik" },
                            {
                                "item",
                                new JArray {
                                    new JObject {
                                        { "linkId", "2.1" },
                                        { "text", "Apakah nama obat, bentuk dan kekuatan sediaan sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "2.2" },
                                        { "text", "Apakah dosis dan jumlah obat sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "2.3" },
                                        { "text", "Apakah stabilitas obat sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "2.4" },
                                        { "text", "Apakah aturan dan cara penggunaan obat sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    }
                                }
                            }
                        },
                        new JObject {
                            { "linkId", "3" },
                            { "text", "Persyaratan Klinis" },
                            {
                                "item",
                                new JArray {
                                    new JObject {
                                        { "linkId", "3.1" },
                                        { "text", "Apakah ketepatan indikasi, dosis, dan waktu penggunaan obat sudah sesuai?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    {
                                                        "valueCoding",
                                                        new JObject {
                                                            { "system", "http://terminology.kemkes.go.id/CodeSystem/clinical-term" },
                                                            { "code", "OV000052" },
                                                            { "display", "Sesuai" }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "3.2" },
                                        { "text", "Apakah terdapat duplikasi pengobatan?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    { "valueBoolean", false }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "3.3" },
                                        { "text", "Apakah terdapat alergi dan reaksi obat yang tidak dikehendaki (ROTD)?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    { "valueBoolean", alergiObat }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "3.4" },
                                        { "text", "Apakah terdapat kontraindikasi pengobatan?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    { "valueBoolean", false }
                                                }
                                            }
                                        },
                                    },
                                    new JObject {
                                        { "linkId", "3.5" },
                                        { "text", "Apakah terdapat dampak interaksi obat?" },
                                        {
                                            "answer",
                                            new JArray {
                                                new JObject {
                                                    { "valueBoolean", false }
                                                }
                                            }
                                        },
                                    },
                                }
                            }
                        }
                    }
                }
            };

            // The same value is the request path and the endpoint recorded in every log written
            // below.
            string endpoint = "QuestionnaireResponse";
            // The keys are already written in their FHIR form in the JObject, and the serializer
            // settings come from Helper.CamelCaseSetting.
            var requestBody = JsonConvert.SerializeObject(root, Helper.CamelCaseSetting());
            // Posted with the service name as the caller label. A null result is treated as no
            // response at all.
            string respons = await curlService.SendRequest(requestBody, endpoint, nameof(SatuSehatService), "POST");
            if (respons == null)
            {
                // A missing response is logged as FAILED with an empty resource id and reported as
                // false, not thrown. The lookup at the top reads SUCCESS logs only, so the next call
                // for this case sends again.
                await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            // The response is parsed dynamically, so only the presence of an "id" member is
            // checked and no other field is read.
            dynamic data = JsonConvert.DeserializeObject<dynamic>(respons);
            // A missing "id" member yields null here, which the next check treats the same as an
            // empty id.
            string id = data.id;
            // A response that arrived but carries no id counts as a failure, not a success.
            if (!string.IsNullOrEmpty(id))
            {
                // Stores the returned resource id with SUCCESS; this is the row the duplicate
                // check at the top of the method matches.
                await coreService.CreateSatuSehatLog("SUCCESS", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, id, createBy);
                return true;
            }
            // The same FAILED entry as the no-response path, with an empty resource id, so a later
            // call for this case posts again.
            await coreService.CreateSatuSehatLog("FAILED", endpoint, descriptionLog, string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);

            // Reached only when a response came back without an id; the caller gets false, as it
            // does when no response arrived.
            return false;
        }
    }
}
