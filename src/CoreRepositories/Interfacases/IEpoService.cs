/*
 * Purchase order access with parallel Umum and Farmasi members, or members chosen by a type
 * string: listing, header, lines, totals, quantity updates, approval, confirmation, stock and
 * average use, and an activity log.
 */
using CoreEntities.DTO.Epo;

namespace CoreRepositories.Interfacases;

public interface IEpoService
{
    /// <summary>
    /// isConfirm is required, and isApproved defaults to false in both list calls.
    /// </summary>
    Task<List<dynamic>> GetEpoUmum(string startDate, string endDate, string poNo, bool isConfirm, bool isApproved = false);
    Task<List<dynamic>> GetEpoFarmasi(string startDate, string endDate, string poNo, bool isConfirm, bool isApproved = false);
    Task<dynamic> GetEpoHeader(string noPo, string type);
    Task<List<dynamic>> GetEpoRincian(string noPo, string type, string kodeProduk = "");
    /// <summary>
    /// Returns one page of lines together with an integer.
    /// </summary>
    Task<(List<RincianModel>, int)> GetEpoRincianPagination(string noPo, string type, int page, int pageSize);
    Task<decimal> GetSumTotal(string noPo, string type);
    Task<bool> UpdatePoUmum(int quantity, string komentar, string noPO, string kodeProduk);
    Task<bool> UpdatePoFarmasi(int quantity, string komentar, string noPO, string kodeProduk);
    Task<bool> CreateLog(string action, string user, string ipAddress, string table, string activity);
    Task<List<dynamic>> GetEpoLog();
    /// <summary>
    /// The approval value is an int, not a bool.
    /// </summary>
    Task<bool> ApprovePo(string user, int approved, string poNo, string type);
    Task<bool> ConfirmPo(string user, string poNo, string type);
    /// <summary>
    /// Stock and average use come back as strings, not numbers.
    /// </summary>
    Task<string> GetStok(string tanggal, string depo, string kodeProduk, string poNo);
    Task<string> GetRataPemakaian(string tanggal, string kodeProduk, string poNo);
}
