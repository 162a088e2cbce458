using System.ComponentModel.DataAnnotations;
using System.Net;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using cyvitix.services.call.CallContactFeature;
using cyvitix.services.call.CallContextSwitchFeature;
using cyvitix.services.call.CallDetailsFeature;
using cyvitix.services.call.CallFinalizeFeature;
using cyvitix.services.call.CallOpenAISummaryFeature;
using cyvitix.services.call.GetCoachingTipsFeature;
using cyvitix.services.call.Models.Response;
using cyvitix.services.call.ShareCallRecordFeature;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.host.Controllers;

[Produces("application/json")]
[Route("api/v1/calldetails")]
[Authorize]
public class CallDetailsController : Controller
{

    private readonly IMediator _mediator;


    public CallDetailsController(IMediator mediator)
    {
        _mediator = mediator;

    }






    #region Call Record

    /// <summary>
    /// Gets a call record by its ID.
    /// </summary>
    /// <param name="callRecordId">The ID of the call record.</param>
    /// <param name="isConference">Whether the call is a conference call. (default is false)</param>
    /// <returns>The call record.</returns>
    [HttpGet("{callRecordId}")]
    [ProducesResponseType(typeof(CallDetailsResponse), 200)]
    [ProducesResponseType(typeof(CallDetailsResponse), 404)]
    [ProducesResponseType(typeof(CallDetailsResponse), 400)]
    public async Task<IActionResult> GetCallDetails(string callRecordId, bool isConference = false)
    {
        var query = new CallDetailsQuery
        {
            CallRecordId = callRecordId,
            IsConference = isConference,
        };

        var result = await _mediator.Send(query).ConfigureAwait(false);

        // The error check comes before the null-data check. A failed query is always answered with
        // 400, even when Data is also null. This endpoint does not go through ProcessError, so its
        // error codes are not mapped to 404, 401 or 500.
        if (result.IsError)
        {
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }

        // A successful query with no data means the call record does not exist, so the response is
        // 404.
        if (result.Data == null)
        {
            result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    /// <summary>
    /// Adds a contact to a call record.
    /// </summary>
    /// <param name="callRecordId">The ID of the call record.</param>
    /// <param name="addCallContactRequest">The request containing the contact ID to be added to the call record.</param>
    /// <returns>An IActionResult indicating the success of the operation.</returns>
    [HttpPost("{callRecordId}/contact")]
    [ProducesResponseType(typeof(AddCallContactResponse), 200)]
    [ProducesResponseType(typeof(AddCallContactResponse), 400)]
    [ProducesResponseType(typeof(AddCallContactResponse), 401)]
    [ProducesResponseType(typeof(AddCallContactResponse), 404)]
    [ProducesResponseType(typeof(AddCallContactResponse), 500)]
    public async Task<IActionResult> AddCallContact(
        string callRecordId,
        [FromBody] AddCallContactRequest addCallContactRequest
    )
    {
        // The contact ID and call outcome come from the body, while the call record ID comes from
        // the route.
        var command = new AddCallContactCommand {CallRecordId = callRecordId,
            ContactId = addCallContactRequest.ContactId ,
            CallOutcome = addCallContactRequest.CallOutcome
            };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) {
            return ProcessError(result);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);

    }

    /// <summary>
    /// Finalizes a call record by updating the call outcome, note, and call duration.
    /// </summary>
    /// <param name="callRecordId">The ID of the call record.</param>
    /// <param name="callFinalizeRequest">The request containing the call outcome, note, and call duration.</param>
    /// <returns>An IActionResult indicating the success of the operation.</returns>
    [HttpPut("{callRecordId}/finalize")]
    [ProducesResponseType(typeof(CallFinalizeResponse), 200)]
    [ProducesResponseType(typeof(CallFinalizeResponse), 400)]
    [ProducesResponseType(typeof(CallFinalizeResponse), 401)]
    [ProducesResponseType(typeof(CallFinalizeResponse), 404)]
    [ProducesResponseType(typeof(CallFinalizeResponse), 500)]
    public async Task<IActionResult> FinalizeCallRecord(
        string callRecordId,
        [FromBody] CallFinalizeRequest callFinalizeRequest
    )
    {
        var command = new CallFinalizeCommand
        {
            CallRecordId = callRecordId,
            CallOutcome = callFinalizeRequest.CallOutcome,
            Note = callFinalizeRequest.Note,
            CallDuration = callFinalizeRequest.CallDuration
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) {
            return ProcessError(result);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);

    }
    #endregion

    #region Call Analysis
    /// <summary>
    /// Creates an AI summary for a call record.
    /// </summary>
    /// <remarks>
    /// Creates an AI summary for a call record from its transcription.
    /// </remarks>
    /// <param name="request">The request containing the transcription</param>
    /// <param name="callRecordId">The callrecord id</param>
    /// <returns></returns>
    [HttpPost("{callRecordId}/callaisummary")]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 200)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 400)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 401)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 404)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 500)]
    public async Task<IActionResult> CreateCallAISummary(
        string callRecordId,
        [FromBody, Required] CallOpenAISummaryRequest request
    )
    {
        var command = new CallOpenAISummaryCommand
        {
           CallRecordId = callRecordId,
           Transcription = request.Transcription
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) {
            return ProcessError(result);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    /// <summary>
    /// Gets coaching tips for a given call record.
    /// </summary>
    /// <param name="callRecordId">The ID of the call record.</param>
    /// <returns>An IActionResult indicating the success of the operation.</returns>

    [HttpGet("getCoachingTips/{callRecordId}")]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 200)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 400)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 401)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 404)]
    [ProducesResponseType(typeof(CallOpenAISummaryResponse), 500)]
    public async Task<IActionResult> GetCoachingTips(string callRecordId)
    {
        var command = new GetCoachingTipsCommand
        {
           CallRecordId = callRecordId
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) {
            return ProcessError(result);
        }

        // The status name is written into the body as well as sent as the HTTP status, so clients
        // reading either one see the same value.
        result.HttpStatusCode = HttpStatusCode.OK.ToString();


        return Ok(result);
    }

    #endregion

    /// <summary>
    /// Updates the Call Activity context for a given call record.
    /// </summary>
    /// <param name="callRecordId">The ID of the call record.</param>
    /// <param name="callContextSwitchRequest">The request containing the Call Activity Context.</param>
    /// <returns>An IActionResult indicating the success of the operation.</returns>
    [HttpPut("{callRecordId}/context")]
    [ProducesResponseType(typeof(CallContextSwitchResponse), 200)]
    [ProducesResponseType(typeof(CallContextSwitchResponse), 400)]
    [ProducesResponseType(typeof(CallContextSwitchResponse), 404)]
    [ProducesResponseType(typeof(CallContextSwitchResponse), 500)]
    public async Task<IActionResult> SwitchContext(
        string callRecordId,
        [FromBody] CallContextSwitchRequest callContextSwitchRequest
    )
    {
        // ActivityContext and ReferenceId are sent together. The handler decides what the
        // reference points to for each context.
        var command = new CallContextSwitchCommand
        {
            CallRecordId = callRecordId,
            ActivityContext = callContextSwitchRequest.ActivityContext,
            ReferenceId = callContextSwitchRequest.ReferenceId
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) {
            return ProcessError(result);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);

    }

    /// <summary>
    /// Shares a call record with multiple users.
    /// </summary>
    /// <param name="callRecordId">The ID of the call record to share.</param>
    /// <param name="request">The request containing the user IDs to share the call record with.</param>
    /// <returns>A response indicating the success of the operation.</returns>

    [HttpPost("{callRecordId}/share")]
    [ProducesResponseType(typeof(ShareCallRecordResponse), 200)]
    [ProducesResponseType(typeof(ShareCallRecordResponse), 400)]
    [ProducesResponseType(typeof(ShareCallRecordResponse), 404)]
    [ProducesResponseType(typeof(ShareCallRecordResponse), 500)]
    public async Task<IActionResult> ShareCallRecordAsync(
        [FromRoute] string callRecordId,
        [FromBody,Required] ShareCallRecordRequest request
    )
    {
        var command = new ShareCallRecordCommand
        {
            CallRecordId = callRecordId,
            UserIds = request.UserIds
        };

        // UserIds are passed through unchanged. Any handling of duplicates or an empty list is
        // left to the handler.
        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError)
        {
           return ProcessError(result);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);
    }




    /// <summary>
    /// Maps the first error code of a failed result to an HTTP status and stamps that status name
    /// on the result before returning it. Only Errors[0] is consulted, so callers must pass a
    /// result that holds at least one error. Later errors never affect the status.
    /// </summary>
    private ActionResult ProcessError<T>(Response<T> result)
    {
        // The code is matched by enum member name, case-sensitively. If the string does not parse,
        // error keeps default(ErrorCodes) and is compared against the checks below as that value.
        Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes error);

        // The checks run in order and the first match wins. A new error code that needs its own
        // status must be added above the Data fallback.
        if (error == ErrorCodes.UnknownError)
        {
            result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
            return StatusCode(StatusCodes.Status500InternalServerError, result);
        }

        if (error == ErrorCodes.CallRecordNotFound)
        {
            result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }

        // Both kinds of missing record produce 404, so a client cannot tell them apart by status
        // alone.
        if (error == ErrorCodes.CallAIAnalysisRecordNotFound)
        {
            result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }

        if (error == ErrorCodes.ArgumentError)
        {
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }

        // Only the status name is set on the result here. The result itself is not sent, so a 401
        // from this path has no body.
        if (error == ErrorCodes.Unauthorized)
        {
            result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
            return Unauthorized();
        }

        // For an error code not listed above, the status depends on whether the handler still
        // returned data. Without data the response is 404; with data it is 200, even though
        // IsError was true.
        if (result.Data is null)
        {
            result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);
    }
}
