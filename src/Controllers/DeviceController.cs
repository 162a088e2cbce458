/*
 * Provides the api/v1/device controller, which gets a MediatR mediator through its constructor and
 * holds a ProcessError helper that turns a failed Response into an HTTP result. The helper uses
 * the same mapping as the client management controller's error handler: the first error's code
 * selects 500, 404, 400 or 401, and any other code gives 400.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.management.ClientManagementFeature.OnboardNewClient;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/v1/device")]
    public class DeviceController : Controller
    {
        private readonly IMediator _mediator;

        public DeviceController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Only the first error is read, so Errors must be non-empty. The matching status name,
        /// such as "NotFound", is written into result.HttpStatusCode before returning.
        /// </summary>
        private async Task<IActionResult> ProcessError<T>(cyvitix.services.core.Models.Responses.Base.Response<T> result)
        {
            Enum.TryParse<ErrorCodes>(result.Errors[0].ErrorCode, out ErrorCodes errorCode);

            if (errorCode == ErrorCodes.InternalServerError)
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(StatusCodes.Status500InternalServerError, result);
            }

            if (errorCode == ErrorCodes.DataNotFoundError)
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                return NotFound(result);
            }

            if (errorCode == ErrorCodes.ArgumentException)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }

            if (errorCode == ErrorCodes.Unauthorized)
            {
                result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                // The 401 is sent without a body.
                return Unauthorized();
            }

            // Unmatched or unparseable codes end here as 400.
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }
    }
}
