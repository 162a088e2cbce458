/*
 * Static hook that receives the service provider and a list of clients; its body is empty.
 */
using CYVITIX.Service.Datastore.Postgres.DomainModels;

namespace cyvitix.services.host.Configuration
{
    public static class FeatureConfigs
    {
        public static void SeedPlatformLicenses(IServiceProvider serviceProvider, List<Client> clients)
        {
        }
    }
}
