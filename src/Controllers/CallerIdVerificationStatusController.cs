/*
 * Receives a caller-ID verification status callback for a user and forwards it through MediatR as
 * a CallerIdVerificationStatusCommand carrying the user ID and call event. On success, the
 * handler's response is returned as 200 with its HttpStatusCode field set to OK. On failure,
 * ProcessError maps the first error code to an HTTP status.
 */
using System.Net;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using cyvitix.services.call.CallerIdVerificationStatusFeature;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.host.Controllers;

[Produces("application/json")]
[Route("api/v1/caller/verificationstatus")]
[Authorize]
public class CallerIdVerificationStatusController:Controller
{
    private readonly IMediator _mediator;
    public CallerIdVerificationStatusController(IMediator mediator)
    {
        _mediator = mediator;
    }

    /// <summary>
    /// Verification status back
    /// </summary>
    /// <remarks>
    /// Verification status back
    /// </remarks>
    /// <returns></returns>
    [HttpPost]
     [ProducesResponseType(typeof(CallerIdVerificationStatusResponse), 200)]
    [ProducesResponseType(typeof(CallerIdVerificationStatusResponse), 400)]
    [ProducesResponseType(typeof(CallerIdVerificationStatusResponse), 500)]
    public async Task<IActionResult> VerificationStatusBackAsync(
        [FromBody] CallerIdVerificationStatusRequest callerIdVerificationStatusRequest
    )
    {
        // The request's CallEvent is copied into CallProgressEvent. The controller does no
        // validation of its own before dispatching.
        var query = new CallerIdVerificationStatusCommand
        {
            UserId = callerIdVerificationStatusRequest.UserId,
            CallProgressEvent = callerIdVerificationStatusRequest.CallEvent
        };
        var result = await _mediator.Send(query).ConfigureAwait(false);

        if (result.IsError)
        {
            return await ProcessError(result).ConfigureAwait(false);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    /// <summary>
    /// Uses the same mapping as the feedback controller, except that UserNotFound, not
    /// CallRecordNotFound, gives 404. Only Errors[0] is read, so an error response needs at least
    /// one entry, and any code not listed falls through to 400.
    /// </summary>
    private async Task<IActionResult> ProcessError<T>(Response<T> result)
    {
        Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes error);

        if (error == ErrorCodes.UnknownError)
        {
            result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
            return StatusCode(StatusCodes.Status500InternalServerError, result);
        }

        if (error == ErrorCodes.UserNotFound)
        {
            result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }

        if (error == ErrorCodes.ArgumentError)
        {
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }

        if (error == ErrorCodes.Unauthorized)
        {
            result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
            // Unauthorized() sends an empty body, so the HttpStatusCode written into result never
            // reaches the caller.
            return Unauthorized();
        }

        result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
        return BadRequest(result);
    }
}
