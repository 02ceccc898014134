/*
 * Sends a visit's clinical resources to SatuSehat: condition, observation, questionnaire, care
 * plan, allergy, clinical impression, diet, service request, specimen, diagnostic report, episode
 * of care, imaging, immunization and consultation. Each send takes the case, the patient and
 * practitioner NIKs and the SatuSehat encounter id, and returns a bool. The remaining members list
 * logs, rooms, pharmacy cases and medication.
 */
using CoreEntities.Model;
using CoreEntities.Tool;

namespace CoreRepositories.Interfacases;

public interface ISatuSehatService
{
    /// <summary>
    /// Adds a moduleType and an int i to the usual arguments.
    /// </summary>
    Task<bool> SendRiwayatPenyakitToSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string kategori, string moduleType, string createBy, int i);
    /// <summary>
    /// Condition and observation sends take identical parameter lists.
    /// </summary>
    Task<bool> SendConditionSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string kategori, string createBy);
    Task<bool> SendObservationSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string kategori, string createBy);
    /// <summary>
    /// alergiObat is a bool here but a string in SendAlergyIntoleranceSatuSehat.
    /// </summary>
    Task<bool> SendQuestionareSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, bool alergiObat, string createBy, string kategori);
    /// <summary>
    /// createdDate is passed as a string, as in the later sends.
    /// </summary>
    Task<bool> SendCareplanSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string tindaklanjut, string createdDate, string createBy, string kategori);
    /// <summary>
    /// Takes a general alergi string plus separate food, air and drug allergy strings.
    /// </summary>
    Task<bool> SendAlergyIntoleranceSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string alergi, string createdDate, string createBy, string kategori, string alergiMakan, string alergiUdara, string alergiObat);
    /// <summary>
    /// Takes the primary diagnosis and the main complaint text.
    /// </summary>
    Task<bool> SendClinicalImpressionSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string diagnosaPrimer, string createdDate, string createBy, string kategori, string keluhanUtama);
    Task<bool> SendResumeDietSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    Task<bool> SendProcedureDietSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    Task<bool> SendServiceRequestSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    Task<bool> SendSpecimenSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    Task<bool> SendDiagnosticReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    Task<bool> SendEpisodeOfCaresReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    Task<bool> SendImagingStudyReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    Task<bool> SendImmunizationReportSatuSehat(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, string createdDate, string createBy, string kategori);
    /// <summary>
    /// kategori is the Kategori enum here, where the other sends take a string.
    /// </summary>
    Task<bool> KirimKonsultasiMedisRanapSatuSehatAsync(string caseId, string patientNik, string nakesNik, string encounterSatuSehatId, Kategori kategori, string createBy);
    /// <summary>
    /// These two calls put encounterSatuSehatId before nakesNik, the reverse of the other sends;
    /// all are strings, so a swap compiles.
    /// </summary>
    Task<bool> StoreCaseSatuSehatDataAsync(string caseId, string patientNik, string encounterSatuSehatId, string nakesNik, string kategori, string createBy);
    Task<bool> SendObservationSuhu(string caseId, string patientNik, string encounterSatuSehatId, string nakesNik, string kategori, string createBy);
    Task<List<SatuSehatLog>> GetListSatuSehatLog();
    Task<List<Category>> GetListRuangan();
    Task<object> GetListPharmacy();
    /// <summary>
    /// Every filter defaults to "".
    /// </summary>
    Task<object> GetListCasesModuleDrug(string dateRange = "", string status = "", string kategori = "", string module = "");
    /// <summary>
    /// These share their names with ISatuSehatResourcesService but return object rather than a
    /// list.
    /// </summary>
    Task<object> GetMedication(string kodeKunjungan);
    Task<object> GetMedicationRequest(string kodeKunjungan);
}
