/*
 * Builds a case's account statement and an invoice's payment receipt as bytes.
 */
namespace CoreRepositories.Interfacases;

public interface IReportClinicService
{
    Task<byte[]> GetAccountStatement(string caseId);
    Task<byte[]> GetPaymentReceipt(string invoiceId);
}
