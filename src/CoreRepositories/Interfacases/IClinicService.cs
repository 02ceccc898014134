/*
 * Clinic lookups by case and invoice id; the two list methods default their id filter to "".
 */
namespace CoreRepositories.Interfacases;

public interface IClinicService
{
    Task<dynamic> GetTransactionDetail(string caseId);
    Task<dynamic> GetCaseId(string caseId);
    Task<dynamic> GetPaymentByInvoiceId(string invoiceId);
    Task<dynamic> GetMedicalProcedure(string caseId);
    Task<object> GetListCases(string caseId = "");
    Task<List<object>> GetListPayment(string invoiceId = "");
}
