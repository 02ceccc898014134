/*
 * Registers a visit with the Satu Sehat FHIR service as an Encounter and records the outcome
 * locally. PostEncounterAsync first checks the Satu Sehat log for an earlier send of the same case
 * and patient, and stops if one is found. Otherwise it resolves the patient and practitioner by
 * NIK, reads the case's encounter row, fetches its Location, builds the request and posts it. A
 * reply carrying both status and id is logged as SUCCESS and its id is written to the Cases row. A
 * missing reply, or one lacking either field, is logged as FAILED and yields false, while failed
 * lookups surface as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;
using CoreEntities.DTO;
using CoreEntities.Model;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Dapper.SqlMapper;
using Class = CoreEntities.DTO.Class;

namespace CoreRepositories.Services
{
    public partial class SatuSehatResourcesService : ISatuSehatResourcesService
    {
        public async Task<bool> PostEncounterAsync(string patientNik, string caseId, string createBy, string nakesNik, string type)
        {
            // desc and module form the key of the duplicate check and are reused in every log
            // entry below. A patient NIK of 123 gives the desc "NIK : 123" under module encounter.
            var desc = $"NIK : {patientNik}";
            var module = "encounter";

            var getLogEncounterBySatuSehat = await this.coreService.GetSatuSehatLogByCaseIdDescModule(caseId, desc, module);

            // A log row found for this key is treated as already sent: the method returns true
            // without building or posting anything.
            if (getLogEncounterBySatuSehat != null)
            {
                this.logger.LogWarning($"[Satu Sehat] Already Send To Satu Sehat caseId : {caseId} desc : {desc} module : {module}");
                return true;
            }

            var getCredential = await this.coreService.GetCredentialSatuSehat(false);

            // The organization id appears twice in the request: in the identifier system and as
            // the serviceProvider reference.
            var organizationId = getCredential.OrganizationId;

            var getPatient = await this.GetPatientByNik(patientNik);
            // Only the first search hit is used, with the text of its first name as the display.
            // GetPatientByNik throws when the search total is 0, so entry[0] is reached only after
            // a match was reported.
            string patientId = getPatient.entry[0].resource.id;
            string getPatientName = getPatient.entry[0].resource.name[0].text;

            var getPractitioner = await this.GetPractitionerByNik(nakesNik);
            // The practitioner follows the same rule as the patient: first hit only, with the text
            // of its first name as the display.
            string practitionerId = getPractitioner.entry[0].resource.id;
            string getPractitionerName = getPractitioner.entry[0].resource.name[0].text;

            dynamic encounter = await this.GetEncounter(patientNik, caseId, type);
            string code = encounter.codeClass;
            string display = encounter.displayClass;

            // A case whose room has no Location id stops here with an ArgumentException naming the
            // room (the ruangan column). This happens before any call to the Location endpoint.
            if (string.IsNullOrEmpty(encounter.locationId))
            {
                throw new ArgumentException(string.Format("Lokasi Ruangan / Category {0} belum didaftarkan", encounter.ruangan));
            }

            // The Location is read back from the service, so the reference and display use the id
            // and name the service holds rather than the local row.
            var locationResponse = await this.GetLocationById(encounter.locationId);

            string locationIdResponse = locationResponse.id;
            string locationNameResponse = locationResponse.name;

            string getDateStatusStart = encounter.statusHistoryStart;
            string getDateStatusEnd = encounter.statusHistoryEnd;

            // Both dates take statusHistoryStart and fall back to statusHistoryEnd when the start
            // is null or empty. With start empty and end set, period.start, the location period
            // and the status history all carry the end date.
            var dateEncouner = string.IsNullOrEmpty(getDateStatusStart) ? Helper.ConvertStringToDatetime(getDateStatusEnd) :
                Helper.ConvertStringToDatetime(getDateStatusStart);

            var dateStart = string.IsNullOrEmpty(getDateStatusStart) ? Helper.ConvertStringToDatetime(getDateStatusEnd) :
                Helper.ConvertStringToDatetime(getDateStatusStart);

            var requestEncounter = new EncounterRequest
            {
                resourceType = "Encounter",
                identifier = new List<Identifier>
                {
                    new Identifier
                    {
                        // The identifier is namespaced by the organization id, and its value is
                        // the patient id resolved above.
                        system = $"http://sys-ids.kemkes.go.id/encounter/{organizationId}",
                        value = patientId
                    }
                },
                status = "arrived",
                @class = new Class
                {
                    system = "http://terminology.hl7.org/CodeSystem/v3-ActCode",
                    code = code,
                    display = display
                },
                subject = new CoreEntities.DTO.Subject
                {
                    reference = $"Patient/{patientId}",
                    display = getPatientName,
                },
                participant = new List<Participant>
                {
                    new Participant
                    {
                        // The single participant is the practitioner, typed with the participant
                        // code and display taken from the encounter row.
                        type = new List<CoreEntities.DTO.Type>
                        {
                            new CoreEntities.DTO.Type
                            {
                                coding = new List<Coding>
                                {
                                    new Coding
                                    {
                                        system = "http://terminology.hl7.org/CodeSystem/v3-ParticipationType",
                                        code = encounter.codeClassParticipant,
                                        display = encounter.displayClassParticipant

                                    }
                                }
                            }
                        },
                        individual = new Individual
                        {
                            reference = $"Practitioner/{practitionerId}",
                            display = getPractitionerName
                        }
                    }
                },
                period = new CoreEntities.DTO.Period
                {
                    start = Helper.ConvertToUtcDateFormat(dateEncouner),
                },
                location = new List<CoreEntities.DTO.Location>
                {
                    new CoreEntities.DTO.Location
                    {
                        // The inner Location holds the reference and display, while the outer
                        // entry holds the period and the service-class extension.
                        location = new CoreEntities.DTO.Location
                        {
                            reference = $"Location/{locationIdResponse}",
                            display = locationNameResponse
                        },
                        period = new CoreEntities.DTO.Period
                        {
                            start = Helper.ConvertToUtcDateFormat(dateStart)
                        },
                        extension = new List<Extension>
                        {
                            new Extension
                            {
                                // The service class and the upgrade indicator are constant codes,
                                // the same for every case sent.
                                url = "https://fhir.kemkes.go.id/r4/StructureDefinition/ServiceClass",
                                extension = new List<Extension>
                                {
                                    new Extension
                                    {
                                        url = "value",
                                        valueCodeableConcept = new ValueCodeableConcept
                                        {
                                            coding = new List<Coding>
                                            {
                                                new Coding
                                                {
                                                    system = "http://terminology.kemkes.go.id/CodeSystem/locationServiceClass-Outpatient",
                                                    code = "reguler",
                                                    display = "Kelas Reguler"
                                                }
                                            }
                                        }
                                    },
                                    new Extension
                                    {
                                        url = "upgradeClassIndicator",
                                        valueCodeableConcept = new ValueCodeableConcept
                                        {
                                            coding = new List<Coding>
                                            {
                                                new Coding
                                                {
                                                    system = "http://terminology.kemkes.go.id/CodeSystem/locationUpgradeClass",
                                                    code = "kelas-tetap",
                                                    display = "Kelas Tetap Perawatan"
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                statusHistory = new List<StatusHistory>
                {
                    new StatusHistory
                    {
                        // The status-history entry takes its status from the row, while the
                        // top-level status is fixed at arrived.
                        status = encounter.status,
                        period = new CoreEntities.DTO.Period
                        {
                            start = Helper.ConvertToUtcDateFormat(dateStart)
                        }

                    }
                },
                serviceProvider = new CoreEntities.DTO.ServiceProvider
                {
                    reference = $"Organization/{organizationId}"
                }
            };

            var endpoint = "Encounter";
            var requestString = JsonConvert.SerializeObject(requestEncounter, Helper.CamelCaseSetting());
            var source = MethodInfo.GetCurrentMethod().DeclaringType.Name;

            var response = await this.curlService.SendRequest(requestString, endpoint, source, "POST");

            // A null reply is logged as FAILED with an empty resource id and returns false; the
            // Cases row is left untouched.
            if (response == null)
            {
                await this.coreService.CreateSatuSehatLog("FAILED", endpoint, $"{desc}", string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }

            var convertResponse = JsonConvert.DeserializeObject<dynamic>(response);

            // Missing fields in the parsed reply read as null here, which the check below treats
            // like empty strings.
            string getStatus = convertResponse.status;
            string getId = convertResponse.id;

            // Success needs both fields; a reply with only status or only id goes to the FAILED
            // branch.
            if (!string.IsNullOrEmpty(getStatus) && !string.IsNullOrEmpty(getId))
            {
                // The SUCCESS log is written before the Cases update. It uses the same caseId,
                // desc and module as the duplicate check at the top, and records the returned
                // encounter id.
                await this.coreService.CreateSatuSehatLog("SUCCESS", endpoint, $"{desc}", string.Empty, string.Empty, string.Empty, module, caseId, getId, createBy);

                // Stores the returned encounter id on the case and sets isSatuSehat. The id is
                // bound as a string and the flag as boolean 1.
                var queryUpdate = "UPDATE [Cases] set [encounterSatusSehatId] = @encounterSatusSehatId, [isSatuSehat] = @isSatuSehat where [Case ID] = @caseId";
                var parameter = new DynamicParameters();
                parameter.Add("caseId", caseId, DbType.String);
                parameter.Add("encounterSatusSehatId", getId, DbType.String);
                parameter.Add("isSatuSehat", 1, DbType.Boolean);

                await connection.ExecuteAsync(queryUpdate, parameter);

                return true;
            }
            else
            {
                // A parsed reply lacking status or id leaves the case unchanged and logs FAILED
                // with no resource id.
                await this.coreService.CreateSatuSehatLog("FAILED", endpoint, $"{desc}", string.Empty, string.Empty, string.Empty, module, caseId, string.Empty, createBy);
                return false;
            }
        }

    }
}
