namespace CoreRepositories.Interfacases;

public interface IEklaimService
{
    Task<dynamic> GetListInacbg(bool resume, bool isList, string caseId = "", string noPasien = "", string kategori = "", string tanggalAwal = "", string tanggalAkhir = "", string statusGrouper = "");
    Task<dynamic> GetListCases(bool isList, string caseId = "", string noPasien = "", string kategori = "", string tanggalAwal = "", string tanggalAkhir = "", string doctorId = "");
    Task<bool> CreateLog(string action, string user, string ipAddress, string table, string activity);
    Task<List<dynamic>> GetEpoLog();
    Task<List<dynamic>> SearchProcedure(string keyword);
    Task<List<dynamic>> SearchDiagnosa(string keyword);
    Task<List<dynamic>> SearchDiagnosaIdrg(string keyword);
    Task<List<dynamic>> SearchProcedureIdrg(string keyword);
    Task<string> SearchDiagnosaItem(string keyword);
    Task<bool> FillClaim(string noSep, dynamic data);
    Task<bool> Grouping1(string noSep, string noKunjungan, string diagnosa, string prosedur);
    Task<bool> Send_Final(string noSep, string empId, string caseId);
}
