/*
 * Answers route-definition requests at api/v1/callrouter/definition. It copies the posted call
 * details (from, to, call sid, tenant code, correlation token and route code) into a MediatR query
 * and returns the handler's response. The class has no [Authorize] attribute and no error-code
 * mapping, so any failed result becomes a 400 with the body.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Threading.Tasks;
using cyvitix.services.call.CallRouteFeature;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/v1/callrouter")]
    public class CallRouter : Controller
    {
        private readonly IMediator _mediator;

        public CallRouter(IMediator mediator)
        {
            _mediator = mediator;

        }

        [HttpPost("definition")]
        [ProducesResponseType(typeof(CallRouteResponse), 200)]
        [ProducesResponseType(typeof(CallRouteResponse), 400)]
        public async Task<IActionResult> GetRouteDefinition([FromBody] CallRouteRequest callRouteRequest)
        {
            IRequest<CallRouteResponse> callRouteQuery = new CallRouteQuery
            {
                From = callRouteRequest.From,
                To = callRouteRequest.To,
                CallSid = callRouteRequest.CallSid,
                TenantCode = callRouteRequest.TenantCode,
                CorrelationToken = callRouteRequest.CorrelationToken,
                RouteCode = callRouteRequest.RouteCode,
            };
            var result = await _mediator.Send(callRouteQuery).ConfigureAwait(false);
            if (result.IsError)
            {
                // Every error code, including server-side ones, is reported here as 400.
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
    }
}
