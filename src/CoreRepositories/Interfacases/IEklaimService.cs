/*
 * Claim and report services for a case: INA-CBG and case lists, an activity log, ICD diagnosis and
 * procedure search, and the claim steps keyed by SEP number. Most methods generate PDF reports as
 * a MemoryStream, many returned in tuples with signing data. The sign argument is a string; only
 * CetakSuratOperasi gives it a default, "N".
 */
namespace CoreRepositories.Interfacases;

public interface IEklaimService
{
    /// <summary>
    /// resume and isList select the kind of result; all filters default to "".
    /// </summary>
    Task<dynamic> GetListInacbg(bool resume, bool isList, string caseId = "", string noPasien = "", string kategori = "", string tanggalAwal = "", string tanggalAkhir = "", string statusGrouper = "");
    Task<dynamic> GetListCases(bool isList, string caseId = "", string noPasien = "", string kategori = "", string tanggalAwal = "", string tanggalAkhir = "", string doctorId = "");
    Task<bool> CreateLog(string action, string user, string ipAddress, string table, string activity);
    Task<List<dynamic>> GetEpoLog();
    Task<List<dynamic>> SearchProcedure(string keyword);
    Task<List<dynamic>> SearchDiagnosa(string keyword);
    /// <summary>
    /// The Idrg searches are separate from SearchDiagnosa and SearchProcedure and return lists in
    /// the same way.
    /// </summary>
    Task<List<dynamic>> SearchDiagnosaIdrg(string keyword);
    Task<List<dynamic>> SearchProcedureIdrg(string keyword);
    /// <summary>
    /// Returns a single string, unlike the list searches.
    /// </summary>
    Task<string> SearchDiagnosaItem(string keyword);
    /// <summary>
    /// FillClaim, Grouping1 and Send_Final all take the SEP number and report success as a bool.
    /// </summary>
    Task<bool> FillClaim(string noSep, dynamic data);
    Task<bool> Grouping1(string noSep, string noKunjungan, string diagnosa, string prosedur);
    Task<bool> Send_Final(string noSep, string empId, string caseId);
    /// <summary>
    /// The tuple elements have no names, so callers must rely on their position.
    /// </summary>
    Task<(MemoryStream, string, string, string, string)> GenerateSuratKontrolV2(string caseId, string sign);
    Task<MemoryStream> GenerateSepPdf(string caseId, string sign);
    Task<MemoryStream> GenerateStatementReport(string caseId, string sign, string transactionIdParam = "");
    Task<MemoryStream> GenerateTransferPasien(string caseId, string sign);
    /// <summary>
    /// noLab is optional and defaults to null.
    /// </summary>
    Task<(MemoryStream stream, string content, string appName, string docterName, string pinName)> CetakAnatomiPatholgy(string caseId, string sign, string noLab = null);
    Task<MemoryStream> HistoriKunjunganReport(string caseId, string patientCode);
    /// <summary>
    /// transactionIdParam has no default here, unlike GenerateLaboratoriumReport.
    /// </summary>
    Task<(MemoryStream stream, string digitalSignData, string signName, string signEmail, string pin)> GetLaboratoriumReport(string caseId, string sign, string transactionIdParam);
    Task<(MemoryStream memoryStream, string jenisOperasi, string doctorName, string doctorSip, string kesimpulan)> CetakSuratOperasi(string caseId, string sign = "N");
    /// <summary>
    /// Both radiology methods return the signer list alongside the PDF, but take transactionIdParam
    /// and sign in opposite order.
    /// </summary>
    Task<(MemoryStream, List<CoreEntities.DTO.Sertisign.SertisignDto>)> RadiologiReport(string caseId, string transactionIdParam, string sign);
    Task<(MemoryStream, List<CoreEntities.DTO.Sertisign.SertisignDto>)> GenerateRadiologiReport(string caseId, string sign, string transactionIdParam = "");
    /// <summary>
    /// isUseSign has no default here, unlike the resume generators.
    /// </summary>
    Task<(MemoryStream pdf, List<CoreEntities.DTO.Sertisign.SertisignDto> listSertisign)> GetLaporanKlaimIndkes(string norm, string caseId, string kategori, string sign, bool isUseSign);
    Task<(MemoryStream, string, string, string, string)> CetakResumeMedisRajalInap(string caseId, string sign, string kategori, bool isUseSign = true);
    /// <summary>
    /// caseId is an int here, where every other method takes a string.
    /// </summary>
    Task<(MemoryStream memoryStream, string authorization, string doctorName, string email, string signingKeyword)> GetSuratPengantarRuangInapPdf(int caseId, string sign = "N");
    /// <summary>
    /// V1 and V2 share the same signature and tuple names, so callers can swap one for the other.
    /// </summary>
    Task<(MemoryStream stream, string namaPasien, string noRm, string noBPJS, string noSEP)> GenerateResumeJalanorInapPdfV1(string caseId, string sign, string kategori = "", bool isUseSign = true);
    Task<(MemoryStream stream, string namaPasien, string noRm, string noBPJS, string noSEP)> GenerateResumeJalanorInapPdfV2(string caseId, string sign, string kategori = "", bool isUseSign = true);
    Task<(MemoryStream, string, string, string, string)> GenerateLaboratoriumReport(string caseId, string sign, string transactionIdParam = "");
    /// <summary>
    /// Same tuple shape as GenerateOperasiPdf: stream, file path, code, message and SEP date.
    /// </summary>
    Task<(MemoryStream stream, string filePath, string code, string message, string tglSep)> GenerateSpriPdf(string caseId, string sign);
    Task<(MemoryStream stream, string filePath, string code, string message, string tglSep)> GenerateOperasiPdf(string caseId, string sign);
}
