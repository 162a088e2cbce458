/*
 * Caches tenant-scoped entities in Redis as a read-through layer over the entity repositories.
 * RedisCacheService builds keys of the form "{tenant}.{TypeName}", optionally followed by ":{Id}",
 * writes them with a default expiry from RedisTimeToLiveConfiguration, and on a miss in
 * GetOrLoadAsync loads the tenant's first non-deleted entity from the repository and stores it.
 * ClientCacheService and TenantCacheService each pass their own repository to GetOrLoadAsync, so
 * client and tenant-settings reads use the same key that CacheAsync writes when keyById is false.
 */
using Microsoft.Extensions.Options;
using StackExchange.Redis.Extensions.Core.Abstractions;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;
using cyvitix.services.core.Models.Configuration;

namespace CYVITIX.Service.Datastore.Postgres.Services.Cache
{
    public interface IRedisCacheService
    {
        Task CacheAsync<T>(IEnumerable<T> entities, TimeSpan? expiry = null, bool keyById = false) where T : BaseEntity;

        Task CacheWithKeyAsync<T>(string key, T value, TimeSpan? expiry = null);

        Task<T?> GetAsync<T>(string key);

        Task<T?> GetOrLoadAsync<T>(string? tenantCode, IEntityRepository<T> repository) where T : BaseEntity;
    }

    public class RedisCacheService : IRedisCacheService
    {
        private readonly IRedisDatabase _redisDatabase;
        private readonly RedisTimeToLiveConfiguration _timeToLive;

        public RedisCacheService(IRedisDatabase redisDatabase, IOptions<RedisTimeToLiveConfiguration> timeToLive)
        {
            _redisDatabase = redisDatabase;
            _timeToLive = timeToLive.Value;
        }

        /// <summary>
        /// With keyById false, every entity of one tenant and type writes the same key, such as
        /// "T1.Client", so the last entity in the sequence is the one left; with keyById true, each
        /// gets "T1.Client:{Id}". Writes run one at a time in sequence order.
        /// </summary>
        public async Task CacheAsync<T>(IEnumerable<T> entities, TimeSpan? expiry = null, bool keyById = false) where T : BaseEntity
        {
            foreach (var entity in entities)
            {
                var key = keyById ? $"{entity.TenantCode}.{typeof(T).Name}:{entity.Id}" : $"{entity.TenantCode}.{typeof(T).Name}";
                await CacheWithKeyAsync(key, entity, expiry).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A null expiry falls back to DefaultInMinutes, so with the default setting entries are
        /// stored for one hour.
        /// </summary>
        public Task CacheWithKeyAsync<T>(string key, T value, TimeSpan? expiry = null) =>
            _redisDatabase.AddAsync(key, value, expiry ?? TimeSpan.FromMinutes(_timeToLive.DefaultInMinutes));

        public Task<T?> GetAsync<T>(string key) => _redisDatabase.GetAsync<T>(key)!;

        /// <summary>
        /// A null tenant code interpolates as empty, giving keys like ".Client", and the repository
        /// then matches rows whose TenantCode is null. Only found entities are stored, so a tenant
        /// with no row goes to the database on every call.
        /// </summary>
        public async Task<T?> GetOrLoadAsync<T>(string? tenantCode, IEntityRepository<T> repository) where T : BaseEntity
        {
            var key = $"{tenantCode}.{typeof(T).Name}";
            var entity = await GetAsync<T>(key).ConfigureAwait(false);
            if (entity != null)
            {
                return entity;
            }

            entity = await repository.GetFirstOrDefaultByTenantCodeAsync(tenantCode, CancellationToken.None).ConfigureAwait(false);
            if (entity != null)
            {
                await CacheWithKeyAsync(key, entity).ConfigureAwait(false);
            }

            return entity;
        }
    }

    public interface IClientCacheService
    {
        Task<Client?> GetClientAsync(string? tenantCode);
    }

    public class ClientCacheService : IClientCacheService
    {
        private readonly IRedisCacheService _redisCacheService;
        private readonly IEntityRepository<Client> _clientRepository;

        public ClientCacheService(IRedisCacheService redisCacheService, IEntityRepository<Client> clientRepository)
        {
            _redisCacheService = redisCacheService;
            _clientRepository = clientRepository;
        }

        /// <summary>
        /// Client reads therefore come from the key "{tenant}.Client", the same key a CacheAsync
        /// call with keyById false would overwrite.
        /// </summary>
        public Task<Client?> GetClientAsync(string? tenantCode) => _redisCacheService.GetOrLoadAsync(tenantCode, _clientRepository);
    }

    public interface ITenantCacheService
    {
        Task<TenantSettings?> GetTenantSettingsAsync(string? tenantCode);
    }

    public class TenantCacheService : ITenantCacheService
    {
        private readonly IRedisCacheService _redisCacheService;
        private readonly IEntityRepository<TenantSettings> _tenantSettingsRepository;

        public TenantCacheService(IRedisCacheService redisCacheService, IEntityRepository<TenantSettings> tenantSettingsRepository)
        {
            _redisCacheService = redisCacheService;
            _tenantSettingsRepository = tenantSettingsRepository;
        }

        public Task<TenantSettings?> GetTenantSettingsAsync(string? tenantCode) =>
            _redisCacheService.GetOrLoadAsync(tenantCode, _tenantSettingsRepository);
    }

    public interface IUserCacheService
    {
    }

    public class UserCacheService : IUserCacheService
    {
    }
}
