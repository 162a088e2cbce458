/*
 * Exposes an authorized external GET endpoint that resolves tenant details for an organisation id.
 * The id is wrapped in a query and sent through MediatR, and the handler's response object is
 * returned as the body, with its HttpStatusCode field set to the name of the chosen status. On
 * error, the code of the first error picks the HTTP result.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.management.ClientManagementFeature.GetTenantDetailsByOrgId;
using static Microsoft.AspNetCore.Http.StatusCodes;

namespace cyvitix.services.host.Controllers.External
{
    [Route(@"external/api/v1/client")]
    [Produces("application/json")]
    [Authorize]
    public class ClientController : Controller
    {
        private readonly IMediator _mediator;

        public ClientController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet("{organisationId}")]
        [ProducesResponseType(typeof(GetTenantDetailsByOrgIdResponse), Status200OK)]
        [ProducesResponseType(typeof(GetTenantDetailsByOrgIdResponse), Status400BadRequest)]
        [ProducesResponseType(typeof(GetTenantDetailsByOrgIdResponse), Status500InternalServerError)]
        [ProducesResponseType(typeof(GetTenantDetailsByOrgIdResponse), Status401Unauthorized)]
        public async Task<IActionResult> GetTenantCode(string organisationId)
        {
            var request = new GetTenantDetailsByOrgIdQuery
            {
                OrganisationId = organisationId,
            };
            var response = await _mediator.Send(request).ConfigureAwait(false);
            if (response.IsError)
            {
                // Only the first error decides the status; if its code does not parse as an
                // ErrorCodes name or number, errorCode is left at the enum's zero value and is
                // switched on as that value.
                Enum.TryParse(response.Errors[0].ErrorCode, out ErrorCodes errorCode);
                switch (errorCode)
                {
                    case ErrorCodes.Exception:
                        // HttpStatusCode is stored as the enum name, e.g. "InternalServerError",
                        // not the number 500.
                        response.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                        return StatusCode(Status500InternalServerError, response);

                    case ErrorCodes.NotFound:
                        response.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                        return NotFound(response);

                    case ErrorCodes.Validation:
                        response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                        return BadRequest(response);

                    case ErrorCodes.Unauthorized:
                        response.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                        // Returns a bare 401 without the response body, so the field set above is
                        // not sent to the caller.
                        return Unauthorized();

                    default:
                        response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                        return BadRequest(response);
                }
            }

            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }
    }
}
