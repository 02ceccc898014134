/*
 * Sends a message, with media URL, type and name, to one recipient and reports success.
 */
namespace CoreRepositories.Interfacases;

public interface IPiwapiService
{
    Task<bool> SendMessage(string sendTo, string mediaUrl, string type, string mediaName, string message);
}
