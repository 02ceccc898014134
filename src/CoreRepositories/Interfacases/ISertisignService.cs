/*
 * Declares the contract for sending documents out for electronic signing and tracking each request
 * in a DocumentSign table, where most calls take a connection name that selects the database to
 * use.
 */
using Microsoft.AspNetCore.Http;

namespace CoreRepositories.Interfacases;

public interface ISertisignService
{
    /// <summary>
    /// The implementation returns the service's raw response body on success, or a message starting
    /// with "Error:" or "Exception:" otherwise.
    /// </summary>
    Task<string>RequestTtd(string dbconnection,List<IFormFile> dokumenList, object signerArray, long caseId, string description, string flag);
    Task<bool> CreateDocumentSign(string dbconnection,long caseId, string reference, string status, string desc,
        string flag);
    Task<object> GetDocumenSignByCaseId(string dbconnection,long caseId,string flag);
    Task<object> GetDocumenSignByReference(string dbconnection,string reference);
    Task<bool> UpdateDocumentSign(string dbconnection, string reference, string status, string path, string vendorUrl, DateTime notificationDate, string folderName, string fileName);
    Task<bool> DownloadPdfAsync(string rskode, string fileUrl, string folderName, string fileName);
    Task<string> GetCredential(string dbconnection, string configName);
    
}
