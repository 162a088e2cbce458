/*
 * Exposes an authorized endpoint that records a feedback topic against a call record. The topic
 * type text is checked against TopicType before anything is dispatched. A valid request becomes an
 * AddCallTopicCommand sent through MediatR, and the handler's response is returned with its
 * HttpStatusCode field set to the status chosen. Failed responses go through ProcessError, which
 * maps the first error code to 500, 404, 400 or 401 and otherwise falls back to 400.
 */
using System.Net;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.CallFeedbackFeature.AddCallTopic;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.host.Controllers;

[Produces("application/json")]
[Route("api/v1/feedback")]
[Authorize]
public class CallFeedbackController:Controller
{
    private readonly IMediator _mediator;
    public CallFeedbackController(IMediator mediator)
    {
        _mediator = mediator;
    }

    /// <summary>
    /// Add Call Topic
    /// </summary>
    /// <remarks>
    /// Add a feedback topic for a Call
    /// </remarks>
    /// <returns></returns>
    [HttpPost("{callRecordId}/topic")]
    [ProducesResponseType(typeof(AddCallTopicResponse), 200)]
    [ProducesResponseType(typeof(AddCallTopicResponse), 400)]
    [ProducesResponseType(typeof(AddCallTopicResponse), 404)]
    [ProducesResponseType(typeof(AddCallTopicResponse), 500)]
    public async Task<IActionResult> AddCallTopic(
        string callRecordId,
     [FromBody] AddCallTopicRequest request)
    {



        // Parsing ignores case. Enum.TryParse also accepts any integer text, so "99" yields
        // (TopicType)99. IsDefined then rejects it because no member has that value, and the
        // caller gets 400 without the handler being reached.
        if (!Enum.TryParse<TopicType>(request.Type, true, out var topicType) || !Enum.IsDefined(topicType))
        {
            var invalidArgument = new AddCallTopicResponse(new Error
            {
                Title = "Argument Exception.",
                Details = "Topic type is invalid.",
                ErrorCode = ErrorCodes.ArgumentError.ToString()
            });

            return BadRequest(invalidArgument);
        }


        // The raw Type string, not the parsed topicType, is passed on, so the handler receives the
        // text exactly as the caller sent it.
        var command = new AddCallTopicCommand
        {
            Description = request.Description,
            Id = request.Id,
            Type = request.Type,
            CallRecordId = callRecordId
        };
        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError)
        {
            return await ProcessError(result).ConfigureAwait(false);
        }
        result.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(result);
    }




    /// <summary>
    /// Only the first entry of Errors is read, so a response flagged IsError must carry at least
    /// one error. A code that fails to parse leaves error at the enum's zero value. Any code not
    /// matched below ends as 400.
    /// </summary>
    private async Task<IActionResult> ProcessError<T>(Response<T> result)
    {
        Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes error);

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

        if (error == ErrorCodes.ArgumentError)
        {
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }

        if (error == ErrorCodes.Unauthorized)
        {
            result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
            return Unauthorized();
        }



        result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
        return BadRequest(result);
    }
}
