/*
 * Sends a case's clinical notes, one row per keluhan, to the SatuSehat FHIR service as Condition
 * and Observation resources. SendRiwayatPenyakitToSatuSehat either runs the condition or
 * observation sender inline or schedules both as Hangfire jobs. Each sender reads keluhan rows
 * still at statusmeresume 0 and parses their JSON form. It looks up the patient and practitioner
 * by NIK and a SNOMED code from a local mapping table, then builds and posts the resource. It
 * records the response through coreService and marks the row with a non-zero status so later runs
 * skip it. All SQL goes through one connection opened in the constructor.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;
using System.Data;
using Hangfire;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Linq.Expressions;
using System.Collections.Immutable;
using System.Net.Http;

using System;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        /// <summary>
        /// Created once in the constructor and shared by every Dapper query in this class,
        /// including the lookups at the bottom and the status updates.
        /// </summary>
        IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly IOptions<SatuSehatSettings> satuSehatSetting;
        private readonly ILogger<SatuSehatService> logger;
        private readonly ISatuSehatResourcesService satuSehatResourcesService;
        private readonly ICurlService curlService;
        private readonly ICoreService coreService;
        private readonly IOptions<SatuSehatSettingUISettings> setting;
        private readonly IBackgroundJobClient backgroundJobClient;

        /// <summary>
        /// All dependencies come from the DI container. Hangfire also builds this class again for
        /// each scheduled job it runs through ISatuSehatService.
        /// </summary>
        public SatuSehatService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, IOptions<SatuSehatSettings> satuSehatSetting, ILogger<SatuSehatService> logger, ISatuSehatResourcesService satuSehatResourcesService, ICurlService curlService, ICoreService coreService, IOptions<SatuSehatSettingUISettings> setting, IBackgroundJobClient backgroundJobClient)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            // Only the connection is created here. Dapper opens and closes it as needed when it is
            // closed, so no explicit Open call appears in this class.
            connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.satuSehatSetting = satuSehatSetting;
            this.logger = logger;
            this.satuSehatResourcesService = satuSehatResourcesService;
            this.curlService = curlService;
            this.coreService = coreService;
            this.setting = setting;
            this.backgroundJobClient = backgroundJobClient;
        }

        #region Resume Medis
        /// <summary>
        /// moduleType picks between two inline paths and a deferred path. The i parameter is only
        /// used in the deferred path, to space out scheduled jobs.
        /// </summary>
        public async Task<bool> SendRiwayatPenyakitToSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string kategori, string moduleType, string createBy, int i)
        {
            // The comparison is exact and case-sensitive. Values such as "Condition" fall through
            // to the scheduling branch.
            if (moduleType == "condition")
            {
                return await SendConditionSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy);
            }
            else if (moduleType == "observation")
            {
                return await SendObservationSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy);
            }
            else
            {
                // The delay is 3*i seconds, so with i = 2 both jobs are scheduled 6 seconds out.
                // Hangfire runs the two as separate jobs with no set order between them. Each job
                // reads the rows that are still at statusmeresume 0 when it actually runs.
                backgroundJobClient.Schedule<ISatuSehatService>(x => x.SendConditionSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy), TimeSpan.FromSeconds(3 * i));
                backgroundJobClient.Schedule<ISatuSehatService>(x => x.SendObservationSatuSehat(caseId, patientNik, nakesNik, encounterSatuSehatId, kategori, createBy), TimeSpan.FromSeconds(3 * i));
                // Returns as soon as the jobs are queued. It reports only that scheduling
                // happened, not whether anything was sent.
                return true;
            }
        }

        #region Condition
        public async Task<bool> SendConditionSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string kategori, string createBy)
        {
            #region Condition
            Console.WriteLine("Send Start Condition ");
            string paramsCategory = "";
            int statusCode = 0;
            string fhirCategory = "";
            // kategori sets three values used below. For example, Diagnosis reads subject type
            // diagnosa, marks sent rows with status 10 and sends category encounter-diagnosis.
            // Anamnesis uses three subject types and status 9, and Utama uses status 11.
            if (kategori == "Anamnesis")
            {
                paramsCategory = "keluhan,penyakit,alergi";
                statusCode = 9;
                fhirCategory = "complaint";

            }
            else if (kategori == "Diagnosis")
            {
                paramsCategory = "diagnosa";
                statusCode = 10;
                fhirCategory = "encounter-diagnosis";

            }
            else if (kategori == "Utama")
            {
                paramsCategory = "diagnosatambahan";
                statusCode = 11;
                fhirCategory = "complaint";

            }
            else
            {
                // An unknown kategori is only logged. The method does not return here, so it goes
                // on with the initial values of the three variables.
                logger.LogError($"{LogCategory.Processing}:: Invalid category");
            }

            // Dapper expands "in @subyekTipe" into one parameter per array element. For Anamnesis,
            // the split gives three values: keluhan, penyakit and alergi.
            var sqlKeluhan = $@"
            select k.id as idkeluhan,k.tanggal as tanggalkeluhan,k.waktu as waktukeluhan,k.keluhan as subject,k.caseid as encounterId,kor.* from keluhan k
            left outer join keluhanobjekrelasi kor on kor.keluhanid = k.id 
            left outer join diagnosa db on db.id = kor.objekid
                where k.caseId=@caseId  and k.subyektipe in @subyekTipe and k.statusmeresume=0 and ekstensi<>'[DELETED]' order by k.updatedate desc";
            // Only rows still at statusmeresume 0 are picked up, newest update first. A row that
            // fails below keeps 0 and is picked up again on a later run. The join gives a row per
            // relation, so each keluhan is kept once.
            var keluhans = connection.Query<RiwayatPenyakitForResume>(sqlKeluhan, new { caseId, subyekTipe = paramsCategory.Split(',') }).DistinctBy(k => k.IdKeluhan).ToList();
            // Turns false only in the catch block below. Rows skipped by the continue statements
            // leave it true.
            var allSent = true;

            foreach (var keluhan in keluhans)
            {
                try
                {
                    // Subject holds the keluhan column as JSON. Text that does not parse throws,
                    // and the catch block below handles it.
                    JToken subyek = JObject.Parse(keluhan.Subject);

                    // Each category keeps its data under a different top-level key: generic,
                    // patologiAnatomi or utama. A row without that key is skipped, keeps status 0
                    // and does not affect the return value.
                    if (paramsCategory == "keluhan,penyakit,alergi")
                    {
                        subyek = subyek["generic"];
                        if (subyek == null)
                        {
                            continue; // skip the keluhan
                        }
                    }
                    else if(paramsCategory == "diagnosa")
                    {
                        subyek = subyek["patologiAnatomi"];
                        if (subyek == null)
                        {
                            continue; // skip the keluhan
                        }
                    }
                    else
                    {
                        subyek = subyek["utama"];
                        if (subyek == null)
                        {
                            continue; // skip the keluhan
                        }
                    }

                    // Both lookups call SatuSehat again for every row. A failed lookup fails only
                    // the current row.
                    var pasien = await GetPasienSatuSehatProcess(patientNik);
                    logger.LogDebug(@$"{LogCategory.Processing}:: Success get Patient IHS: {pasien.Id} -> {pasien.IhsNumber}");

                    var nakes = await GetNakesSatuSehatProcess(nakesNik);
                    logger.LogDebug(@$"{LogCategory.Processing}:: Success get  Practitoner IHS: {nakes.Id} -> {nakes.IhsNumber}");

                    // selected_diagnosis holds an ICD-10 code and a name joined by "-#-". For
                    // example, "X1-#-Some name" gives kode "X1". A value without the separator
                    // throws on index 1, and the row goes to the catch block.
                    string selectedDiagnosis = subyek["selected_diagnosis"].ToString();
                    string[] diagnosisArr = selectedDiagnosis.Split("-#-");
                    string kode = diagnosisArr[0];
                    string diagnosis = diagnosisArr[1];
                    // Matches the ICD-10 code exactly in SnomedIcd10. When no row matches, Dapper
                    // returns the default tuple, so the SNOMED code and display are serialized as
                    // null.
                    var snomedCodeData = await GetSnomedCodeFromICD10(kode);

                    // This full form, with clinicalStatus, onsetDateTime and recordedDate, is sent
                    // only for the diagnosa category. It is typed as object so that the shorter
                    // anonymous type below can replace it.
                    object conditionRequestObject = new
                    {
                        resourceType = "Condition",
                        identifier = new[]
                        {
                    new
                    {
                        // The identifier value is the local keluhan id, which links the remote
                        // resource back to this row.
                        system = $"{satuSehatSetting.Value.BaseUrlFhir}/assembly/ORGANIZATION_ID",
                        value = keluhan.IdKeluhan.ToString(),
                    }
                },
                        clinicalStatus = new CodeableConcept
                        {
                            coding = new[]
                            {
                        new ICoding
                        {
                            system = "http://terminology.hl7.org/CodeSystem/condition-clinical",
                            code = "active",
                            display = "Active"
                        }
                    }
                        },
                        category = new[]
                        {
                    new CodeableConcept
                    {
                        coding = new[]
                        {
                            new ICoding
                            {
                                // Only code changes with kategori. The display text is the same
                                // literal for every category.
                                system = "http://terminology.hl7.org/CodeSystem/condition-category",
                                code = fhirCategory,
                                display = "complaint"
                            }
                        }
                    }
                },
                        code = new CodeableConcept
                        {
                            coding = new[]
                            {
                        new ICoding
                        {
                            // The coding is the SNOMED pair from the mapping table. The text is
                            // the ICD-10 code in lower case, for example "X1" becomes "x1".
                            system = "http://snomed.info/sct",
                            code = snomedCodeData.Item1,
                            display = snomedCodeData.Item2
                        }
                    },
                            text = kode.ToLower()
                        },
                        subject = new
                        {
                            reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Patient/{pasien.Id}",
                            display = pasien.IhsNumber
                        },
                        encounter = new
                        {
                            reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Encounter/{encounterSatuSehatId}"
                        },
                        onsetDateTime = Helper.ConvertToUtcDateFormat(keluhan.TanggalKeluhan.Date + keluhan.WaktuKeluhan.TimeOfDay),
                        recordedDate = Helper.ConvertToUtcDateFormat(keluhan.TanggalKeluhan.Date + keluhan.WaktuKeluhan.TimeOfDay),
                        recorder = new
                        {
                            reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Practitioner/{nakes.Id}"
                        },
                        asserter = new
                        {
                            reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Patient/{pasien.Id}",
                            display = pasien.PatientName
                        }
                    };
                    // Every category other than diagnosa sends this shorter Condition. It has the
                    // same identifier, category, code, subject, encounter, recorder and asserter,
                    // but no clinicalStatus and no onset or recorded dates.
                    if (paramsCategory != "diagnosa")
                    {
                        conditionRequestObject = new
                        {
                            resourceType = "Condition",
                            identifier = new[]
                            {
                        new
                        {
                            system = $"{satuSehatSetting.Value.BaseUrlFhir}/assembly/ORGANIZATION_ID",
                            value = keluhan.IdKeluhan.ToString(),
                        }
                    },
                            category = new[]
                            {
                        new CodeableConcept
                        {
                            coding = new[]
                            {
                                new ICoding
                                {
                                    system = "http://terminology.hl7.org/CodeSystem/condition-category",
                                    code = fhirCategory,
                                    display = "complaint"
                                }
                            }
                        }
                    },
                            code = new CodeableConcept
                            {
                                coding = new[]
                                {
                            new ICoding
                            {
                                system = "http://snomed.info/sct",
                                code = snomedCodeData.Item1,
                                display = snomedCodeData.Item2
                            }
                        },
                                text = kode.ToLower()
                            },
                            subject = new
                            {
                                reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Patient/{pasien.Id}",
                                display = pasien.IhsNumber
                            },
                            encounter = new
                            {
                                reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Encounter/{encounterSatuSehatId}"
                            },
                            recorder = new
                            {
                                reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Practitioner/{nakes.Id}"
                            },
                            asserter = new
                            {
                                reference = $"{satuSehatSetting.Value.BaseUrlFhir}/Patient/{pasien.Id}",
                                display = pasien.PatientName
                            }
                        };
                    }

                    string requestString = JsonConvert.SerializeObject(conditionRequestObject);

                    // Posts the serialized Condition. The response object supplies the id, the
                    // HTTP status and the message that are stored next.
                    var condition = await satuSehatResourcesService.SendRequestOrganization_Asyc(requestString);
                    logger.LogDebug(@$"{LogCategory.Processing}:: Condition: {condition.ConditionId}");

                    // Stores the returned id, status, request and response against the keluhan id,
                    // with the result text "Success" and the endpoint label. It runs before the
                    // status update, so the row is marked sent only after both the send and this
                    // record succeed.
                    await coreService.UpdateCondition(condition.ConditionId, condition.KfaIdentificationCode, condition.KfaDisplay, keluhan.IdKeluhan, condition.StatusCode, condition.ConditionId, "Success", "api/SatuSehat/Condition", requestString, condition.ResponseMessage, createBy);

                    logger.LogInformation($"{LogCategory.Processing}:: Success Send Condition");

                    var sqlUpdateKeluhan = @"
                        UPDATE keluhan SET statusmeresume = @statusCode where id=@idKeluhan;
                        UPDATE keluhanobjekrelasi SET statusmeresume = @statusCode where keluhanid=@idKeluhan";
                    // Writes the category's status to the keluhan row and to all its relation
                    // rows, for example 10 for Diagnosis. Because the value is non-zero, neither
                    // sender's query will select the row again.
                    await connection.ExecuteAsync(sqlUpdateKeluhan, new { statusCode = statusCode, idKeluhan = keluhan.IdKeluhan });

                    #region Observation
                    // Looks up the anamnesa row whose id equals the keluhan id. The left join adds
                    // the IHS number of the practitioner whose NIK matches compositorprintname.
                    // That number is null when no practitioner matches.
                    var getAnamnesaById = @"
                        select a.*,p.ihsnumber as compositionihs from anamnesas a
                        left outer join practitioner p on p.nik  = a.compositorprintname 
                        where id=@idKeluhan";
                    // This step and everything after it run after the status update. A failure
                    // from here on makes the method return false, but the row has already left
                    // status 0.
                    var anamnesa = await dbTaltenexContext.QueryFirstOrDefaultAsync<AnamnesaForResume>(getAnamnesaById, new { idKeluhan = keluhan.IdKeluhan });

                    // This is the anamnesis Observation, coded as LOINC 21813-8. It lists two
                    // performers, the treating practitioner and the composer, and carries the
                    // anamnesa subject and objective text. Unlike the Condition, its references
                    // are relative paths without the FHIR base URL.
                    var observationRequestObject = new
                    {
                        resourceType = "Observation",
                        status = "final",
                        category = new[]
                        {
                             new CodeableConcept
                                {
                                    coding = new[]
                                    {
                            new ICoding
                            {
                                system = "http://terminology.hl7.org/CodeSystem/observation-category",
                                code = "exam"
                            }
                        }
                                }
                        },
                        code = new
                        {
                            coding = new[]
                            {
                        new
                        {
                            system = "http://loinc.org",
                            code = "21813-8",
                            display = "Physician history and physical examination note"
                        }
                    }
                        },
                        subject = new
                        {
                            reference = $"Patient/{pasien.Id}"
                        },
                        encounter = new
                        {
                            reference = $"Encounter/{encounterSatuSehatId}"
                        },
                        effectiveDateTime = Helper.ConvertToUtcDateFormat(anamnesa.Tanggal.Date + anamnesa.Waktu.TimeOfDay),
                        performer = new[]
                        {
                new {
                    reference = $"Practitioner/{nakes.Id}"
                },
                new
                {
                    reference = $"Practitioner/{anamnesa.Compositionihs}"
                }
            },
                        valueString = anamnesa.Subject,
                        comment = anamnesa.Objective
                    };
                    string requestStringObservation = JsonConvert.SerializeObject(observationRequestObject);

                    // Sends the Observation and records the response against the same keluhan id,
                    // using the helper at the bottom of the class.
                    await ObservationSatuSehat(keluhan.IdKeluhan, requestStringObservation, createBy);
                    #endregion

                }
                catch (Exception ex)
                {
                    // Failures are written only to the console, not to the logger, and the loop
                    // moves on to the next row; the method then returns false.
                    Console.WriteLine($"Error occurred: {ex.Message}");
                    allSent = false;
                    continue;  // skip the keluhan if an error occurs
                }
            }

            // This is reached even when rows failed or were skipped. It returns false when a row
            // failed with an error, and true otherwise (skipped rows included).
            logger.LogInformation($"{LogCategory.Processing}:: No more to send");
            #endregion
            return allSent;
        }
        #endregion

        #region Observation
        /// <summary>
        /// Sends screening-form Observations for all five subject types of the case. Its query does
        /// not depend on kategori. Rows are marked with status 8.
        /// </summary>
        public async Task<bool> SendObservationSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string kategori, string createBy)
        {
            #region Observation
            Console.WriteLine("Send Start Observation ");

            var sqlKeluhan = $@"
            select k.id as idkeluhan,k.tanggal as tanggalkeluhan,k.waktu as waktukeluhan,k.keluhan as subject,k.caseid as encounterId,kor.* from keluhan k
            left outer join keluhanobjekrelasi kor on kor.keluhanid = k.id 
            left outer join diagnosa db on db.id = kor.objekid
                where k.caseId=@caseId  and k.subyektipe in ('keluhan','penyakit','alergi','diagnosa','diagnosatambahan') and k.statusmeresume=0 and ekstensi<>'[DELETED]' order by k.updatedate desc";
            // This query has no list parameter. The subject types are fixed in the SQL, and only
            // rows still at statusmeresume 0 are read.
            var keluhans = connection.Query<RiwayatPenyakitForResume>(sqlKeluhan, new { caseId }).DistinctBy(k => k.IdKeluhan).ToList();

            foreach (var keluhan in keluhans)
            {
                try
                {
                    // The patient and practitioner are looked up before the form is parsed, so
                    // these calls run even for rows that are skipped later.
                    var pasien = await GetPasienSatuSehatProcess(patientNik);

                    var nakes = await GetNakesSatuSehatProcess(nakesNik);

                    var jObject = Newtonsoft.Json.Linq.JObject.Parse(keluhan.Subject);
                    // An empty object stays in place when no marker below matches. The key check
                    // then skips the row.
                    var subyek = new Newtonsoft.Json.Linq.JObject();

                    // The branch is chosen by searching the raw JSON text for a form title, and
                    // the first match wins. Text containing both the suicide screen title and
                    // assessmentHipertensi takes this first branch.
                    if (keluhan.Subject.Contains("Risiko Bunuh Diri Incheon Suicide Risk Screen") || keluhan.Subject.Contains("Hasil Thumb Sucking Habit Screening"))
                    {
                        // The form sits two levels down, under simpleToComplex.form. If either
                        // level is missing or is not an object, the row fails or stays null, and
                        // either way the catch block handles it.
                        subyek = jObject["simpleToComplex"]["form"] as Newtonsoft.Json.Linq.JObject;
                    }
                    else if (keluhan.Subject.Contains("Risiko Jatuh Asesmen Awal Keperawatan Rawat Jalan"))
                    {
                        subyek = jObject["assessmentAwalKeperawatan"] as Newtonsoft.Json.Linq.JObject;
                    }
                    else if (keluhan.Subject.Contains("Management Nyeri Pasien Risiko Jatuh, Risiko Bunuh Diri, Thumb Sucking Habit"))
                    {
                        subyek = jObject["managementAwal"] as Newtonsoft.Json.Linq.JObject;
                    }
                    else if (keluhan.Subject.Contains("assessmentHipertensi"))
                    {
                        subyek = jObject["assessmentHipertensi"] as Newtonsoft.Json.Linq.JObject;
                    }


                    string snomedCode = "";
                    string snomedDisplay = "";

                    // Every branch requires both skin_8 and appendix15_1 before the row is sent.
                    // This holds even for the branches that read appendix15_5 and appendix15_6
                    // instead. A null subyek throws here and is caught.
                    if (!subyek.ContainsKey("skin_8") || !subyek.ContainsKey("appendix15_1"))
                    {
                        continue; // skip the keluhan
                    }

                    // Each branch sets a status label, an interpretation and a measured result,
                    // for example risiko-jatuh with appendix15_5 and appendix15_6. All three
                    // values must match one row of SnomedObservation exactly. When none matches,
                    // the code and display come back null.
                    string interpretation = "";
                    string hasilukur = "";
                    var status = "";
                    if (keluhan.Subject.Contains("Risiko Bunuh Diri Incheon Suicide Risk Screen") || keluhan.Subject.Contains("Hasil Thumb Sucking Habit Screening"))
                    {
                        status = "risiko-bunuh-diri";
                        interpretation = subyek["appendix15_1"].ToString();
                        hasilukur = subyek["skin_8"].ToString();
                    }
                    else if (keluhan.Subject.Contains("Risiko Jatuh Asesmen Awal Keperawatan Rawat Jalan"))
                    {
                        status = "risiko-jatuh";
                        interpretation = subyek["appendix15_5"].ToString();
                        hasilukur = subyek["appendix15_6"].ToString();
                    }
                    else if (keluhan.Subject.Contains("Management Nyeri Pasien Risiko Jatuh, Risiko Bunuh Diri, Thumb Sucking Habit"))
                    {
                        status = "risiko-bunuh-diri";
                        interpretation = subyek["appendix15_5"].ToString();
                        hasilukur = subyek["appendix15_6"].ToString();
                    }
                    else if (keluhan.Subject.Contains("assessmentHipertensi"))
                    {
                        status = "hipertensi";
                        interpretation = subyek["appendix15_1"].ToString();
                        hasilukur = subyek["skin_8"].ToString();
                    }

                    (snomedCode, snomedDisplay) = await GetSnomedCodeFromJsonAsync(status, interpretation, hasilukur);



                    #region Observation
                    // The category, the LOINC code 80930-3, the code text and the IND
                    // interpretation are the same for every branch. Only the SNOMED value, its
                    // text and valueString change with the form.
                    var observationRequestObject = new
                    {
                        resourceType = "Observation",
                        identifier = new[]
                        {
                    new
                    {
                        system = $"{satuSehatSetting.Value.BaseUrlFhir}/assembly/ORGANIZATION_ID",
                        value = keluhan.IdKeluhan.ToString(),
                    }
                },
                        status = "final",
                        category = new[]
                        {
                    new CodeableConcept
                    {
                        coding = new[]
                        {
                            new ICoding
                            {
                                system = "http://terminology.hl7.org/CodeSystem/observation-category",
                                code = "imaging",
                                display = "Imaging"
                            }
                        }
                    }
                },
                        code = new
                        {
                            coding = new[]
                            {
                        new
                        {
                            system = "http://loinc.org",
                            code = "80930-3",
                            display = "Nursing Psychiatric Suicide screen panel - Patient"
                        }
                    },
                            text = "Screening Risiko Bunuh Diri"
                        },
                        subject = new
                        {
                            reference = $"Patient/{pasien.Id}"
                        },
                        encounter = new
                        {
                            reference = $"Encounter/{encounterSatuSehatId}"
                        },
                        effectiveDateTime = Helper.ConvertToUtcDateFormat(keluhan.TanggalKeluhan.Date + keluhan.WaktuKeluhan.TimeOfDay),
                        issued = Helper.ConvertToUtcDateFormat(keluhan.TanggalKeluhan.Date + keluhan.WaktuKeluhan.TimeOfDay),
                        performer = new[]
                        {
                    new
                    {
                        reference = $"Practitioner/{nakes.Id}"
                    }
                },
                        valueCodeableConcept = new
                        {
                            coding = new[]
                            {
                        new
                        {
                            // Filled from the SnomedObservation lookup. Its text is the raw
                            // interpretation taken from the form.
                            system = "http://snomed.info/sct",
                            code = snomedCode,
                            display = snomedDisplay
                        }
                    },
                            text = interpretation
                        },
                        interpretation = new[]
                        {
                    new
                    {
                        coding = new[]
                        {
                            new
                            {
                                system = "http://terminology.hl7.org/CodeSystem/v3-ObservationInterpretation",
                                code = "IND",
                                display = "Indeterminate"
                            }
                        }
                    }
                },
                        valueString = hasilukur
                    };
                    string requestStringObservation = JsonConvert.SerializeObject(observationRequestObject);

                    // Sent through the same resource call that the Condition path uses.
                    var observation = await satuSehatResourcesService.SendRequestOrganization_Asyc(requestStringObservation);

                    // Stored like the Condition, but with the two KFA arguments passed as null.
                    await coreService.UpdateObservation(observation.ConditionId, null, null, keluhan.IdKeluhan, observation.StatusCode, observation.ConditionId, "Success", "api/SatuSehat/Observation", requestStringObservation, observation.ResponseMessage, createBy);
                    #endregion

                    logger.LogInformation($"{LogCategory.Processing}:: Success Send Observation");

                    // Status 8 marks rows sent by this method. The value is fixed whatever
                    // kategori is.
                    var sqlUpdateKeluhan = @"
                        UPDATE keluhan SET statusmeresume = 8 where id=@idKeluhan;
                        UPDATE keluhanobjekrelasi SET statusmeresume = 8 where keluhanid=@idKeluhan";
                    await connection.ExecuteAsync(sqlUpdateKeluhan, new { idKeluhan = keluhan.IdKeluhan });
                }
                catch (Exception ex)
                {
                    // Errors are only written to the console, and the row keeps status 0 for a
                    // later run. No failure flag is kept here, so the method returns true even
                    // when rows failed.
                    Console.WriteLine($"Error occurred: {ex.Message}");
                    continue;  // skip the keluhan if an error occurs
                }
            }



            logger.LogInformation($"{LogCategory.Processing}:: No more to send");
            #endregion

            return true;
        }
        #endregion
        #endregion

        #region Lookups
        /// <summary>The patient's SatuSehat id (its IHS number) and name, by NIK.</summary>
        private async Task<(string Id, string IhsNumber, string PatientName)> GetPasienSatuSehatProcess(string nik)
        {
            // The search result is read by dynamic binding from the first entry. A response with a
            // different shape throws at run time, and the per-row catch block of the caller
            // handles it.
            dynamic patient = await satuSehatResourcesService.GetPatientByNik(nik);
            // The resource id fills both Id and IhsNumber. The name is the text of the first name
            // entry.
            return ((string)patient.entry[0].resource.id, (string)patient.entry[0].resource.id, (string)patient.entry[0].resource.name[0].text);
        }

        /// <summary>The practitioner's SatuSehat id (its IHS number), by NIK.</summary>
        private async Task<(string Id, string IhsNumber)> GetNakesSatuSehatProcess(string nik)
        {
            dynamic practitioner = await satuSehatResourcesService.GetPractitionerByNik(nik);
            // As with the patient, the first entry's resource id is returned in both positions.
            return ((string)practitioner.entry[0].resource.id, (string)practitioner.entry[0].resource.id);
        }

        /// <summary>The SNOMED code and display mapped to an ICD-10 code (table SnomedIcd10).</summary>
        private Task<(string, string)> GetSnomedCodeFromICD10(string icd10)
            => connection.QueryFirstOrDefaultAsync<(string, string)>("select [snomedCode], [snomedDisplay] from [SnomedIcd10] where [icd10] = @icd10", new { icd10 });

        /// <summary>The SNOMED code and display mapped to a form's status, interpretation and result (table SnomedObservation).</summary>
        private Task<(string code, string display)> GetSnomedCodeFromJsonAsync(string status, string interpretation, string hasilukur)
            => connection.QueryFirstOrDefaultAsync<(string code, string display)>("select [snomedCode], [snomedDisplay] from [SnomedObservation] where [status] = @status and [interpretation] = @interpretation and [hasilukur] = @hasilukur", new { status, interpretation, hasilukur });

        /// <summary>Sends the Observation of a keluhan row and logs it.</summary>
        private async Task ObservationSatuSehat(int idKeluhan, string requestString, string createBy)
        {
            var observation = await satuSehatResourcesService.SendRequestOrganization_Asyc(requestString);
            // Records the response with the same arguments as the inline Observation path, with
            // null KFA fields and "Success".
            await coreService.UpdateObservation(observation.ConditionId, null, null, idKeluhan, observation.StatusCode, observation.ConditionId, "Success", "api/SatuSehat/Observation", requestString, observation.ResponseMessage, createBy);
        }
        #endregion

    }
}
