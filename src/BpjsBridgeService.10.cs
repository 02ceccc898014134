using CoreRepositories.Interfacases;

namespace CoreRepositories.Services
{
    public partial class BpjsBridgeService : IBpjsBridgeService
    {
    }
}
