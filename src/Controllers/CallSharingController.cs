/*
 * Handles sharing of call details under api/v1/call. A signed-in user creates a share for a call
 * record, and the shared details are later fetched by hash, either by a signed-in user or through
 * a public route. Each action builds a MediatR command and sends it; when IsError is set,
 * ProcessError maps the first error code to 500, 400, 401 or 429. Caller identity is resolved per
 * request from the request services rather than injected through the constructor.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net;
using System.Threading.Tasks;
using cyvitix.services.call.ShareCallDetailsFeature.CreateSharingRequest;
using cyvitix.services.call.ShareCallDetailsFeature.GetSharedCallDetails;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Context;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/v1/call")]
    public class CallSharingController : Controller
    {
        private readonly IMediator _mediator;

        public CallSharingController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpPost("share")]
        [Produces("application/json")]
        [Authorize]
        [ProducesResponseType(typeof(CreateSharingRequestResponse), 200)]
        [ProducesResponseType(typeof(CreateSharingRequestResponse), 404)]
        [ProducesResponseType(typeof(CreateSharingRequestResponse), 400)]
        public async Task<IActionResult> ShareRequest([FromBody] CreateSharingRequest request)
        {
            // GetRequiredService throws rather than returning null when no IRequestContext is
            // registered. The user id comes from this context, not from the request body.
            var userContext = HttpContext.RequestServices.GetRequiredService<IRequestContext>();
            // Expiry date, password, public flag, url and name from the body are passed on without
            // validation here.
            IRequest<CreateSharingRequestResponse> createSharingRequestCommand = new CreateSharingRequestCommand
            {
                UserId = userContext.UserId,
                CallRecordId = request.CallRecordId,
                ExpiryDate = request.ExpiryDate,
                Password = request.Password,
                IsPublic = request.IsPublic,
                Url = request.Url,
                Name = request.Name
            };
            var result = await _mediator.Send(createSharingRequestCommand).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
        
        [HttpPost("share/{hash}")]
        [Produces("application/json")]
        [Authorize]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(string), 401)]
        public async Task<IActionResult> RequestSharedCallDetails(string hash, [FromBody] RequestSharedCallDetailsRequest request)
        {
            var userContext = HttpContext.RequestServices.GetRequiredService<IRequestContext>();
            // This is the authenticated path: the user id comes from the request context and
            // IsPublic is fixed to false. No password is forwarded, while the IpAddress from the
            // body is passed on.
            IRequest<RequestSharedCallDetailsResponse> getShareCallDetailsQuery = new RequestSharedCallDetailsCommand
            {
                Hash = hash,
                IpAddress = request.IpAddress,
                UserId = userContext.UserId,
                IsPublic = false,
            };
            var result = await _mediator.Send(getShareCallDetailsQuery).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
        
        [HttpPost("share/public/{hash}")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(typeof(string), 401)]
        public async Task<IActionResult> RequestPublicSharedCallDetails(string hash, [FromBody] RequestSharedCallDetailsRequest request)
        {
            // This route carries no [Authorize] attribute and sets IsPublic to true. Both UserId
            // and Password come from the request body, so the handler receives whatever identity
            // the client sends.
            IRequest<RequestSharedCallDetailsResponse> getShareCallDetailsQuery = new RequestSharedCallDetailsCommand
            {
                Hash = hash,
                IpAddress = request.IpAddress,
                UserId = request.UserId,
                IsPublic = true,
                Password = request.Password,
            };
            var result = await _mediator.Send(getShareCallDetailsQuery).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
        
        /// <summary>
        /// Follows the call-list controller's mapping, but with no DataNotFound branch and an added
        /// TooManyRequest branch. A DataNotFound code therefore ends in the fallback 400.
        /// </summary>
        private IActionResult ProcessError<T>(Response<T> result)
        {
            // Only the first error is inspected. The TryParse outcome is ignored, so an
            // unparseable code leaves errType at the enum's default value.
            Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errType);
            if (errType == ErrorCodes.InternalServerError)
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);

            }
            else if (errType == ErrorCodes.BadRequest)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }
            else if (errType == ErrorCodes.Unauthenticated)
            {
                result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                // Returns a bare 401 without the result body.
                return this.Unauthorized();
            }else if(errType == ErrorCodes.TooManyRequest)
            {
                // The status text is the literal "TooManyRequest", sent with status code 429.
                result.HttpStatusCode = "TooManyRequest";
                return StatusCode(429, result);
            }
            // Any code with no branch above, including DataNotFound, becomes a 400 with the body.
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);

        }
    }
}
