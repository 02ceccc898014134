/*
 * Doctor lookup, and update of a doctor's signing email, keyword and PIN.
 */
namespace CoreRepositories.Interfacases;

public interface IDoctorService
{
    Task<object> GetAllDoctor(string doctorId);
    Task<bool> UpdateDoctor(string doctorId, string emailSign, string keywordSign, string pinSign);
}
