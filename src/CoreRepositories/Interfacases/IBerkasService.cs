/*
 * Looks up case files by case, patient and date range or by page, uploads PDFs for a case, and
 * queries signed documents by visit number.
 */
using Microsoft.AspNetCore.Http;

namespace CoreRepositories.Interfacases;

public interface IBerkasService
{
    Task<object> GetAllCases(string caseId, string patientCode, string tanggalAwal, string tanggalAkhir);
    Task<string> UploadProcess(IFormFileCollection pdfFiles, string caseId);
    Task<object> GetAllCasesPagination(string caseId, string patientCode, int page = 1, int pageSize = 10);
    Task<object> GetDocumentSign(string noKunjungan, string tanggalAwal, string tanggalAkhir);
    Task<object> GetDocumentSignDetail(string noKunjungan, string status = "");
}
