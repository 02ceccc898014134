/*
 * Login and password change operations: the V2 login returns a user with NIK, and the header login
 * returns only a user name.
 */
using CoreEntities.Model;

namespace CoreRepositories.Interfacases;

public interface IAccountService
{
    Task<UserV2> LoginUserV2(string username, string password, bool isMandatoryNik = true);
    Task<UserHeader> LoginUserHeader(string username, string password);
    Task<bool> ChangePasswordUserHeader(string username, string password);
}
