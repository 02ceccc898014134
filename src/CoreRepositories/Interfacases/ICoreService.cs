/*
 * Data access for the SatuSehat integration: credentials, rooms by activity class, visits, ICD
 * codes, examinations, configuration values, and reads and writes of the SatuSehat log.
 */
using CoreEntities.Model;

namespace CoreRepositories.Interfacases;

public interface ICoreService
{
    /// <summary>
    /// The returned credential is what ICurlService.GetAccessToken takes; isSetting defaults to
    /// false.
    /// </summary>
    Task<SatuSehatCredential> GetCredentialSatuSehat(bool isSetting = false);
    /// <summary>
    /// isEdit tells whether an existing credential is changed rather than a new one saved.
    /// </summary>
    Task<bool> SaveCredentialSatuSehat(SatuSehatCredential model, bool isEdit);
    /// <summary>
    /// Returns the Category, whose SatuSehatLocationId is the room's location.
    /// </summary>
    Task<Category> GetRuanganByActivityClass(string activityClass);
    Task<List<object>> GetListKunjungan(string dateRange, string status, string kategori);
    Task<Case> GetKunjunganByCaseId(string caseId);
    Task<Icd9> GetIcdByCode(string code);
    Task<dynamic> GetPemeriksaanFisikByCaseId(string caseId);
    Task<dynamic> GetPemeriksaanAnamnesisByCaseId(string caseId);
    /// <summary>
    /// Takes the same dateRange, status and kategori filters as GetListKunjungan, plus a module.
    /// </summary>
    Task<List<object>> GetListRiwayatPenyakit(string dateRange, string status, string kategori, string module);
    Task<dynamic> GetSystemConfigurationByKey(string key);
    /// <summary>
    /// Differs from GetSatuSehatLogByCaseIdModule only by also matching the description.
    /// </summary>
    Task<SatuSehatLog> GetSatuSehatLogByCaseIdDescModule(string caseId, string description, string module);
    Task<SatuSehatLog> GetSatuSehatLogByCaseIdModule(string caseId, string module);
    /// <summary>
    /// Takes the status, api, request and response text with module, case and SatuSehat id, so one
    /// call records a whole exchange.
    /// </summary>
    Task<bool> CreateSatuSehatLog(string status, string api, string description, string ipAddress, string request, string response, string module, string caseId, string satuSehatId, string createBy);
    /// <summary>
    /// UpdateCondition and UpdateObservation take identical parameter lists, keyed by keluhanId.
    /// </summary>
    Task UpdateCondition(string conditionId, string kfaIdentificationCode, string kfaDisplay, int keluhanId, string statusCode, string satuSehatId, string status, string api, string request, string response, string createBy);
    Task UpdateObservation(string conditionId, string kfaIdentificationCode, string kfaDisplay, int keluhanId, string statusCode, string satuSehatId, string status, string api, string request, string response, string createBy);
    Task<dynamic> GetListActivityDrugByCaseId(string caseId);
    /// <summary>
    /// All filters except module default to "".
    /// </summary>
    Task<dynamic> GetListErmPemeriksaan(string module, string dateRange = "", string status = "", string kategori = "");
}
