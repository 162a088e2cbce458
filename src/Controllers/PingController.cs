/*
 * Answers GET at api/ping, which carries no Authorize attribute, with a small JSON object so
 * callers can see that the host responds.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using cyvitix.services.core.Models.Configuration;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/ping")]
    public class PingController : Controller
    {
        private readonly TwilioConfiguration _twilioConfiguration;

        public PingController(IOptions<TwilioConfiguration> twilioConfiguration)
        {
            _twilioConfiguration = twilioConfiguration.Value;
        }

        /// <summary>
        /// The version value is the current UTC time, so it changes on every call rather than
        /// naming a build.
        /// </summary>
        [HttpGet]
        public IActionResult Ping() => Ok(new
        {
            name = "version",
            version = DateTime.UtcNow,
        });
    }
}
