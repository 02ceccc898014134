/*
 * SatuSehat resource operations: patient and practitioner lookup by NIK, locations, sending room
 * locations, pharmacy medication resources and encounters, and posting an organization.
 */
using CoreEntities.DTO;

namespace CoreRepositories.Interfacases;

public interface ISatuSehatResourcesService
{
    /// <summary>
    /// The four lookups return dynamic results with no fixed shape.
    /// </summary>
    Task<dynamic> GetPatientByNik(string nik);
    Task<dynamic> GetPractitionerByNik(string nik);
    Task<dynamic> GetLocationByOrgId(string orgId);
    Task<dynamic> GetLocationById(string Id);
    Task<bool> SendRoomLocation(string activityClass, string createBy);
    Task<bool> SendPharmacyDrug(string caseId, string createBy);
    Task<bool> SendPharmacyDrugRequest(string caseId, string createBy, string patientNik, string nakesNik);
    Task<bool> SendPharmacyDrugStatement(string caseId, string createBy, string patientNik, string nakesNik);
    /// <summary>
    /// SendPharmacyDrugDispense puts createBy second, while SendPharmacyDrugDispenses puts it
    /// fourth; all the arguments are strings, so a swap compiles without error.
    /// </summary>
    Task<bool> SendPharmacyDrugDispense(string caseId, string createBy, string patientNik, string nakesNik, string type);
    Task<bool> SendPharmacyDrugDispenses(string caseId, string patientNik, string nakesNik, string createBy, string type);
    Task<List<object>> GetMedication(string kodeKunjungan);
    Task<object> GetMedicationRequest(string kodeKunjungan);
    /// <summary>
    /// The two encounter senders order their arguments differently: SendEncounterToSatuSehat starts
    /// with caseId, PostEncounterAsync starts with patientNik and puts createBy before nakesNik.
    /// </summary>
    Task<bool> SendEncounterToSatuSehat(string caseId, string patientNik, string nakesNik, string type, string createBy);
    Task<object> GetEncounter(string patientNik, string kodeKunjungan, string type);
    Task<bool> PostEncounterAsync(string patientNik, string caseId, string createBy, string nakesNik, string type);
    /// <summary>
    /// Takes raw request JSON and returns the parsed SatuSehatResourceResponse.
    /// </summary>
    Task<SatuSehatResourceResponse> SendRequestOrganization_Asyc(string requestJson);
}
