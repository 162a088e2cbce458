/*
 * Startup configuration steps that each take the service provider, most of them with a client
 * list, though only the Redis step has a body. That step resolves repositories from the provider,
 * loads non-deleted clients, tenant settings, licenses and users, and writes each set into Redis
 * through the cache service. Every async call is blocked on with GetAwaiter().GetResult(), so the
 * method runs synchronously on the calling thread, and an exception from any load or cache write
 * stops the remaining steps.
 */
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;

namespace cyvitix.services.host.Configuration
{
    public class ResourceConfigs
    {
        public static void SetupClientConfigStore(IServiceProvider serviceProvider, List<Client> clients)
        {
        }

        public static void SetupTenantDatabaseAndCollection(IServiceProvider serviceProvider, List<Client> clients)
        {
        }

        public static void SetupClientDBCustomStoredProcedures(IServiceProvider serviceProvider, List<Client> clients)
        {
        }

        public static void SetupSearchIndex(IServiceProvider serviceProvider, List<Client> clients)
        {
        }

        public static void SetupSettingsInRedisCache(IServiceProvider serviceProvider)
        {
            var clientRepo = serviceProvider.GetRequiredService<IEntityRepository<Client>>();

            // Soft-deleted clients are excluded; the same IsDeleted filter is applied to every
            // entity type loaded below.
            var clients = clientRepo.GetAsync(client => client.IsDeleted == false).GetAwaiter().GetResult();

            var redisCacheService = serviceProvider.GetRequiredService<IRedisCacheService>();

            if (clients != null && clients.Any())
                redisCacheService.CacheAsync(clients).GetAwaiter().GetResult();

            var tenantSettingsRepo = serviceProvider.GetRequiredService<IEntityRepository<TenantSettings>>();

            var distinctTenantCodes = clients?.Select(client => client.TenantCode).Distinct().ToArray();

            // The client codes only gate this step: with no clients nothing is cached here,
            // otherwise every non-deleted tenant setting is cached, not just those whose tenant
            // code appears in the list.
            if (distinctTenantCodes != null && distinctTenantCodes.Length > 0)
            {
                var tenantSettings = tenantSettingsRepo.GetAsync(tenantSetting => tenantSetting.IsDeleted == false).GetAwaiter().GetResult();
                if (tenantSettings != null && tenantSettings.Any())
                    redisCacheService.CacheAsync(tenantSettings).GetAwaiter().GetResult();
            }

            var licenseRepo = serviceProvider.GetRequiredService<IEntityRepository<License>>();
            var licenses = licenseRepo.GetAsync(li => li.IsDeleted == false).GetAwaiter().GetResult();

            foreach (var license in licenses)
            {
                // Licenses get an explicit key per tenant and license type, e.g. tenant code T1
                // and license type Standard give "T1.License:Standard".
                var licenseCacheKey = $"{license.TenantCode}.{typeof(License).Name}:{license.LicenseType}";
                redisCacheService.CacheWithKeyAsync(licenseCacheKey, license).GetAwaiter().GetResult();
            }

            var userRepo = serviceProvider.GetRequiredService<IEntityRepository<User>>();

            var users = userRepo.GetAsync(u => u.IsDeleted == false).GetAwaiter().GetResult();
            if (users != null && users.Any())
                redisCacheService.CacheAsync(users, null, true).GetAwaiter().GetResult();
        }
    }
}
