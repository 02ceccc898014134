/*
 * Mobile JKN queue operations: credential check, queue status and remaining queue, taking and
 * cancelling a queue, patient creation and lookup, BPJS antrian records by card, poli and date,
 * and the quota per poli.
 */
using CoreEntities.DTO.MobielJkn;
using CoreEntities.Model;

namespace CoreRepositories.Interfacases;

public interface IMobileJknService
{
    Task<BpjsId> GetCredentialMobileJkn(string username, string password);
    Task<List<JknResponse>> GetStatusAntrean(string kodePoli, string tanggalPeriksa);
    /// <summary>
    /// The remaining queue is looked up by JKN card number, poli and date, unlike the hospital
    /// variant, which uses a booking code.
    /// </summary>
    Task<JknResponse> GetSisaAntrean(string nomorKartuJkn, string kodePoli, string tanggalPeriksa);
    Task<JknResponse> CreateTakeAntrean(JknRequest request);
    Task<bool> BatalAntrean(JknRequest request);
    Task<bool> CreateNewPatient(JknPatienRequest request);
    Task<Patient> GetPatientByNoKartu(string noKartu);
    Task<Patient> GetPatientByNoRm(string noRm);
    Task<dynamic> GetCasesByCaseId(string caseId);
    /// <summary>
    /// Typed and dynamic variants with the same three keys.
    /// </summary>
    Task<BpjsAntrian> GetBpjsAntrianByNoKartuKodePoliTanggalPeriksa(string noKartu, string kodePoli, string tglPeriksa);
    Task<dynamic> GetBpjsAntrianByNoKartuKodePoliTanggalPeriksaDynamic(string noKartu, string kodePoli, string tglPeriksa);
    Task<List<BpjsAntrian>> GetBpjsAntrianByKodePoliTanggalPeriksa(string kodePoli, string tglPeriksa);
    Task<int> GetKuotaAntrian(string kodepoli);
}
