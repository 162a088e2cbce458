/*
 * Declares a Redis message client interface and an implementation, both without members.
 */
namespace CYVITIX.Services.Messaging.Services
{
    public interface IRedisMessageClient
    {
    }

    public class RedisMessageClient : IRedisMessageClient
    {
    }
}
