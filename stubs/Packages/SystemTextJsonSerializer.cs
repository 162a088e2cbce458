// Stand-in for the StackExchange.Redis.Extensions.System.Text.Json package, which no registry here
// serves: the serializer over System.Text.Json and the AddStackExchangeRedisExtensions registration
// that the host calls.
using System.Text.Json;
using StackExchange.Redis.Extensions.Core;
using StackExchange.Redis.Extensions.Core.Abstractions;
using StackExchange.Redis.Extensions.Core.Configuration;
using StackExchange.Redis.Extensions.Core.Implementations;

namespace StackExchange.Redis.Extensions.System.Text.Json
{
    public class SystemTextJsonSerializer : ISerializer
    {
        public byte[] Serialize<T>(T? item) => JsonSerializer.SerializeToUtf8Bytes(item);

        public T? Deserialize<T>(byte[] serializedObject) => JsonSerializer.Deserialize<T>(serializedObject);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class RedisExtensionsServiceCollectionExtensions
    {
        public static IServiceCollection AddStackExchangeRedisExtensions<T>(this IServiceCollection services, RedisConfiguration redisConfiguration)
            where T : class, ISerializer
        {
            services.AddSingleton<ISerializer, T>();
            services.AddSingleton<IRedisClientFactory>(provider => new RedisClientFactory(
                new[] { redisConfiguration }, provider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>(), provider.GetRequiredService<ISerializer>()));
            services.AddSingleton(provider => provider.GetRequiredService<IRedisClientFactory>().GetDefaultRedisClient());
            services.AddSingleton(provider => provider.GetRequiredService<IRedisClientFactory>().GetDefaultRedisDatabase());
            return services;
        }
    }
}
