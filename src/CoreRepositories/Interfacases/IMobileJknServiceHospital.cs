/*
 * Hospital variant of the Mobile JKN queue: status by poli, date, doctor and practice hours;
 * remaining queue and antrian lookup by booking code; take, cancel and check-in; operation
 * schedules; patient creation; and request logging.
 */
using CoreEntities.DTO.MobielJkn;

namespace CoreRepositories.Interfacases;

public interface IMobileJknServiceHospital
{
    Task<BpjsId> GetCredentialMobileJkn(string username, string password);
    /// <summary>
    /// Returns a single JknResponse, where the non-hospital variant returns a list.
    /// </summary>
    Task<JknResponse> GetStatusAntrean(string kodePoli, string tanggalPeriksa, int kodeDokter, string jamPraktek);
    Task<CoreEntities.Model.Patient> GetPatientByNoKartu(string noKartu);
    Task<JknResponse> CreateTakeAntrean(JknRequest request);
    Task<JknResponse> GetSisaAntrean(string kodebooking);
    Task<dynamic> GetBpjsAntrianByKodeBooking(string kodebooking);
    Task<bool> BatalAntrean(JknRequest request);
    Task<bool> CheckIn(JknRequest request);
    Task<bool> CreateNewPatient(JknPatienRequest request);
    Task<List<JknResponse>> GetJadwalOperasiRs(JknRequest request);
    Task<List<JknResponse>> GetJadwalOperasiPasien(JknRequest request);
    /// <summary>
    /// Stores the request and response text with the method, module, URL and header of a call.
    /// </summary>
    Task CreateLog(string request, string response, string method, string module, string url, string header);
    Task<List<BpjsAntrian>> GetBpjsAntrianByKodePoliTanggalPeriksa(string kodePoli, string tglPeriksa);
    Task<int> GetKuotaAntrian(string kodepoli);
}
