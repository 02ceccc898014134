/*
 * Queue operations for patients without JKN: taking a queue returns a JknResponse, while status
 * and list calls return NonJknResponse rows keyed by norm and mobile user id.
 */
using CoreEntities.DTO.MobielJkn;

namespace CoreRepositories.Interfacases;

public interface IMobileNonJknService
{
    Task<JknResponse> CreateTakeAntrean(NonJknRequest request);
    Task<List<NonJknResponse>> GetStatusAntrean(string kodePoli, string tanggalPeriksa, string norm, string idUserMobile);
    Task<List<NonJknResponse>> GetListAntrean(string norm, string idUserMobile);
    Task<bool> BatalAntrean(NonJknRequest request);
}
