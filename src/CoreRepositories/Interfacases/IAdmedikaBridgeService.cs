/*
 * Calls keyed by customer and service id that return raw string responses.
 */
namespace CoreRepositories.Interfacases;

public interface IAdmedikaBridgeService
{
    Task<string> HelloWorld(string customerId, string serviceId);
    Task<string> GeneralRequest(string customerId, string serviceId, bool IsCustomerHost = false, string bodyParam = "");
}
