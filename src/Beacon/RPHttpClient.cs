/*
 * Holds an empty interface, its implementation and a client name constant.
 */
namespace cyvitix.beacon
{
    public interface IRPHttpClient
    {
    }

    public class RPHttpClient : IRPHttpClient
    {
        public const string BeaconClientName = "Beacon";
    }
}
