using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Net;
using Microsoft.AspNetCore.Http;
using cyvitix.services.core.Models.Configuration;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Responses.Base;
using cyvitix.services.call.EditCoachingTipsFeature;
using cyvitix.services.call.DeleteCoachingTipsFeature;
using cyvitix.services.call.UpdateAICoachingTipsFeature;
using ConferenceCallStatusFeature = cyvitix.services.call.ConferenceCallStatusFeature;
using CallStatusFeature = cyvitix.services.call.CallStatusFeature;
using cyvitix.services.host.Helpers;

namespace cyvitix.services.host.Controllers;

/// <summary>
/// The skip endpoints under this base path are reached without a bearer token, while the remaining
/// actions carry Authorize.
/// </summary>
[Route("api/v1/callstatus")]
[Produces("application/json")]
public class CallStatusCallbackController : Controller
{
    private readonly IMediator _mediator;
    private readonly TwilioConfiguration _twilioConfig;

    public CallStatusCallbackController(IMediator mediator, IOptions<TwilioConfiguration> twilioConfig)
    {
        _mediator = mediator;
        // IOptions<T>.Value is read once here. Configuration changes made after the options are
        // first built are not picked up through this interface.
        _twilioConfig = twilioConfig.Value;
    }

    /// <summary>
    /// This will be used as a callback endpoint by Twilio to update the call status
    /// NO BEARER TOKEN IS REQUIRED: TwilioSignatureFilter CHECKS THE TWILIO SIGNATURE WITH THE TENANT'S ACCOUNT TOKEN
    /// THIS IS FOR SKIP FUNCTION ONLY AS THIS WILL NOT HAVE LISTENING ENDPOINTS
    /// </summary>
    /// <param name="callStatusRequest"></param>
    /// <returns></returns>
    [HttpPost("skipFunction")]
    [TypeFilter(typeof(TwilioSignatureFilter))]
    [ProducesResponseType(typeof(CallStatusFeature.CallStatusResponse), 200)]
    [ProducesResponseType(typeof(CallStatusFeature.CallStatusResponse), 400)]
    [ProducesResponseType(typeof(CallStatusFeature.CallStatusResponse), 500)]
    public async Task<IActionResult> CallbackTwilioAsync(
                                    [FromQuery] string userId,
                                    [FromQuery] string contactId,
                                    [FromQuery] string callRecordId,
                                    [FromForm] CallStatusFeature.SkipFunctionRequest callStatusRequest)
    {
        HttpRequest httpCallBackrequest = HttpContext.Request;

        // Twilio posts the callback to a URL built by this service, so tenant and correlation
        // values travel in the query string and are copied into request headers below.
        string? tenantCode = httpCallBackrequest.Query["X-TENANT-CODE"];
        // The correlation token also comes from the query, since the callback has no header of its
        // own for it.
        string? correlationToken = httpCallBackrequest.Query["X-Correlation-Token"];
        string? callbackStatusType = httpCallBackrequest.Query["CallbackStatusType"];
        // CallType arrives as text and is parsed into the enum further down.
        string? callTypeParam = httpCallBackrequest.Query["CallType"];
        // CallRemoteId is passed to the command as received and may be null when the query omits
        // it.
        string? callRemoteId = httpCallBackrequest.Query["CallRemoteId"];
        // This endpoint always reports the call as not on hold, since the skip-function callback
        // carries no hold flag.
        bool callWasOnHold = false;


        // Twilio's ErrorCode is swapped for the configured message only when the key exists in
        // ErrorValues. An empty code or one not in the map keeps the message Twilio sent, or an
        // empty string if none was sent.
        if (!string.IsNullOrEmpty(callStatusRequest.ErrorCode) && _twilioConfig.ErrorValues.TryGetValue(callStatusRequest.ErrorCode, out var errorMessageValue))
        {
            callStatusRequest.ErrorMessage = errorMessageValue;
        }

        // The parse result is ignored. A missing or unrecognised CallType query value leaves
        // addCallType at the enum's zero value, and the command is still sent. Enum.TryParse also
        // accepts numeric strings such as "1".
        Enum.TryParse(callTypeParam, out CYVITIX.Service.Datastore.Postgres.Enums.CallType addCallType);

        // Every string field is coalesced to string.Empty, so the handler never receives null text
        // from this endpoint. CallDuration, SequenceNumber and SipResponseCode are passed through
        // as bound from the form.
        CallStatusFeature.CallStatusCommand command = new()
        {
            UserId = userId,
            ContactId = contactId,
            CallType = addCallType,
            CallProgressEvent = new()
            {
                AccountSid = callStatusRequest.AccountSid ?? string.Empty,
                CallbackSource = callStatusRequest.CallbackSource ?? string.Empty,
                CallDuration = callStatusRequest.CallDuration,
                CalledCity = callStatusRequest.CalledCity ?? string.Empty,
                CalledCountry = callStatusRequest.CalledCountry ?? string.Empty,
                CalledState = callStatusRequest.CalledState ?? string.Empty,
                CalledZip = callStatusRequest.CalledZip ?? string.Empty,
                CallerCity = callStatusRequest.CallerCity ?? string.Empty,
                CallerCountry = callStatusRequest.CallerCountry ?? string.Empty,
                CallerState = callStatusRequest.CallerState ?? string.Empty,
                CallerZip = callStatusRequest.CallerZip ?? string.Empty,
                CallSid = callStatusRequest.CallSid ?? string.Empty,
                CallStatus = callStatusRequest.CallStatus ?? string.Empty,
                Direction = callStatusRequest.Direction ?? string.Empty,
                From = callStatusRequest.From ?? string.Empty,
                FromCity = callStatusRequest.FromCity ?? string.Empty,
                FromCountry = callStatusRequest.FromCountry ?? string.Empty,
                FromState = callStatusRequest.FromState ?? string.Empty,
                FromZip = callStatusRequest.FromZip ?? string.Empty,
                ParentCallSid = callStatusRequest.ParentCallSid ?? string.Empty,
                SequenceNumber = callStatusRequest.SequenceNumber,
                Timestamp = callStatusRequest.Timestamp ?? string.Empty,
                To = callStatusRequest.To ?? string.Empty,
                ToCity = callStatusRequest.ToCity ?? string.Empty,
                ToCountry = callStatusRequest.ToCountry ?? string.Empty,
                ToState = callStatusRequest.ToState ?? string.Empty,
                ToZip = callStatusRequest.ToZip ?? string.Empty,
                Called = callStatusRequest.Called ?? string.Empty,
                ErrorMessage = callStatusRequest.ErrorMessage ?? string.Empty,
                SipResponseCode = callStatusRequest.SipResponseCode
            },
            CallWasOnHold = callWasOnHold,
            CallRemoteId = callRemoteId,
            CallRecordId = callRecordId
        };

        // FyI. The header is based on check in - cyvitix.services.host.API.Middleware.HeaderValidationMiddleware for identifying
        // tenant specific to the user
        httpCallBackrequest.Headers.Add("X-TENANT-CODE", tenantCode);

        // Please note this is being updated for skipping function request
        // this should not be applied for a service that has authenticatioin^
        httpCallBackrequest.Headers.Add("X-Correlation-Token", correlationToken);
        
        // The tenant and correlation headers are added before this send, so anything reading them
        // from the request during handling finds them.
        var result = await _mediator.Send(command).ConfigureAwait(false);

        // Any error carrying ServerException gives 500. Every other error, including validation
        // failures, gives 400. ServerException.ToString() yields the member name, so the
        // comparison is by name.
        if (result.IsError)
        {
            // this is added as the only error we have so far is "an error has occured, please try again or
            // contact system administrator"...
            // hence the work around is to check just in case we have a new error
            if (result.Errors.Any(e => ErrorCodes.ServerException.ToString().Equals(e.ErrorCode)))
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);
            }
            else
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }
        }

        // HttpStatusCode.ToString() gives the member name, not the number. OK becomes "OK" and
        // InternalServerError becomes "InternalServerError", so clients see text such as "OK"
        // rather than "200".
        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok(result);
    }

    /// <summary>
    /// This will be used as a callback endpoint by Twilio to update the conference call status
    /// NO BEARER TOKEN IS REQUIRED: TwilioSignatureFilter CHECKS THE TWILIO SIGNATURE WITH THE TENANT'S ACCOUNT TOKEN
    /// THIS IS FOR SKIP FUNCTION ONLY AS THIS WILL NOT HAVE LISTENING ENDPOINTS
    /// </summary>
    /// <param name="userId">userId when executing conference call</param>
    /// <param name="callbackStatusType">this is set as part of statusCallbackEvent in twilio when sending message to indicate what type of event to be triggered for a conference</param>
    /// <param name="callRemoteId">It is set as part of twiml builder so that it can be part of call progress event to track for a call. (applicable for user to user call)</param>
    /// <param name="callType">The call type e.g. General, User</param>
    /// <param name="callRecordId">The call record id that relates to the conference call</param>
    /// <param name="callWasOnHold">if the call was on hold or not (applicable for user ot user call transfer)</param>
    /// <param name="callForwardChainReference">could be empty or has the value of previous conference friendly name. We'll be using this to indicate tha the call was forwarded and keep track of the chain of till the original forwarded call</param>
    /// <param name="conferenceCallProgressEvent">The form function equivalent of body function. This is required as we are using x-www-form-urlencoded to pass the event data and <see cref="ConferenceCallStatusFeature.ConferenceCallStatusRequest"/> is not used.</param>
    /// <returns></returns>
    [HttpPost("skipConferenceFunction")]
    [TypeFilter(typeof(TwilioSignatureFilter))]
    [ProducesResponseType(typeof(ConferenceCallStatusFeature.ConferenceCallStatusResponse), 200)]
    [ProducesResponseType(typeof(ConferenceCallStatusFeature.ConferenceCallStatusResponse), 400)]
    [ProducesResponseType(typeof(ConferenceCallStatusFeature.ConferenceCallStatusResponse), 500)]
    public async Task<IActionResult> ConferenceCallbackAsync(
                                [FromQuery] string userId,
                                [FromQuery] string callbackStatusType,
                                [FromQuery] string callRemoteId,
                                [FromQuery] string callType,
                                [FromQuery] string callRecordId,
                                [FromQuery] bool callWasOnHold,
                                [FromQuery] string callForwardChainReference,
                                [FromForm] CYVITIX.Service.Datastore.Postgres.Models.Call.ConferenceCallProgressEvent conferenceCallProgressEvent)
    {
        // Query values are read from the raw request because these keys contain dashes and are not
        // bound as action parameters.
        HttpRequest httpCallBackrequest = HttpContext.Request;

        string? tenantCode = httpCallBackrequest.Query["X-TENANT-CODE"];
        string? correlationToken = httpCallBackrequest.Query["X-Correlation-Token"];

        // As in the other skip endpoint, an unparsable callType falls back to the enum's zero
        // value instead of rejecting the request.
        Enum.TryParse(callType, out CYVITIX.Service.Datastore.Postgres.Enums.CallType addCallType);

        // The form-bound event goes to the handler unchanged, with no null coalescing. Fields
        // Twilio omits arrive as whatever the binder leaves, not as empty strings.
        ConferenceCallStatusFeature.ConferenceCallStatusCommand command = new()
        {
            UserId = userId,
            CallType = addCallType,
            CallProgressEvent = conferenceCallProgressEvent,
            CallWasOnHold = callWasOnHold,
            CallRemoteId = callRemoteId,
            CallRecordId = callRecordId,
            CallForwardChainReference = callForwardChainReference
        };

        // FyI. The header is based on check in - cyvitix.services.host.API.Middleware.HeaderValidationMiddleware for identifying
        // tenant specific to the user
        httpCallBackrequest.Headers.Add("X-TENANT-CODE", tenantCode);

        // Please note this is being updated for skipping function request
        // this should not be applied for a service that has authenticatioin^
        httpCallBackrequest.Headers.Add("X-Correlation-Token", correlationToken);


        var result = await _mediator.Send(command).ConfigureAwait(false);

        // Same mapping as the skip call endpoint: ServerException anywhere in the list gives 500,
        // otherwise 400.
        if (result.IsError)
        {
            // this is added as the only error we have so far is "an error has occured, please try again or
            // contact system administrator"...
            // hence the work around is to check just in case we have a new error
            if (result.Errors.Any(e => e.ErrorCode == ErrorCodes.ServerException.ToString()))
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);
            }
            else
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }

        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok(result);
    }

    /// <summary>
    /// This will be used as a callback endpoint by Twilio to update the call status
    /// </summary>
    /// <param name="callStatusRequest"></param>
    /// <returns></returns>
    [Authorize]
    [HttpPost]
    [ProducesResponseType(typeof(CallStatusFeature.CallStatusResponse), 200)]
    [ProducesResponseType(typeof(CallStatusFeature.CallStatusResponse), 400)]
    [ProducesResponseType(typeof(CallStatusFeature.CallStatusResponse), 500)]
    public async Task<IActionResult> CallbackAsync(
                                    [FromBody] CallStatusFeature.CallStatusRequest callStatusRequest)
    {


        // The authenticated endpoints reject an unknown or null call type with 400 before anything
        // is dispatched, unlike the skip endpoints, which fall back to a default.
        bool parsedToCallType = Enum.TryParse(callStatusRequest.CallType, out CYVITIX.Service.Datastore.Postgres.Enums.CallType callType);
        if (!parsedToCallType)
        {
            var badRequest = new CallStatusFeature.CallStatusResponse(new core.Models.Error()
            {
                Title = "Argument Exception.",
                Details = "Call type is invalid.",
                ErrorCode = ErrorCodes.ArgumentException.ToString(),
            });

            return BadRequest(badRequest);
        }

        // Fields are copied as given, without coalescing. Null values in CallEvent reach the
        // handler as null.
        CallStatusFeature.CallStatusCommand command = new()
        {
            UserId = callStatusRequest.UserId,
            ContactId = callStatusRequest.ContactId,
            CallType = callType,
            CallProgressEvent = new()
                {
                    AccountSid = callStatusRequest.CallEvent.AccountSid,
                    CallbackSource = callStatusRequest.CallEvent.CallbackSource,
                    CallDuration = callStatusRequest.CallEvent.CallDuration,
                    CalledCity = callStatusRequest.CallEvent.CalledCity,
                    CalledCountry = callStatusRequest.CallEvent.CalledCountry,
                    CalledState = callStatusRequest.CallEvent.CalledState,
                    CalledZip = callStatusRequest.CallEvent.CalledZip,
                    CallerCity = callStatusRequest.CallEvent.CallerCity,
                    CallerCountry = callStatusRequest.CallEvent.CallerCountry,
                    CallerState = callStatusRequest.CallEvent.CallerState,
                    CallerZip = callStatusRequest.CallEvent.CallerZip,
                    CallSid = callStatusRequest.CallEvent.CallSid,
                    CallStatus = callStatusRequest.CallEvent.CallStatus,
                    Direction = callStatusRequest.CallEvent.Direction,
                    From = callStatusRequest.CallEvent.From,
                    FromCity = callStatusRequest.CallEvent.FromCity,
                    FromCountry = callStatusRequest.CallEvent.FromCountry,
                    FromState = callStatusRequest.CallEvent.FromState,
                    FromZip = callStatusRequest.CallEvent.FromZip,
                    ParentCallSid = callStatusRequest.CallEvent.ParentCallSid,
                    SequenceNumber = callStatusRequest.CallEvent.SequenceNumber,
                    Timestamp = callStatusRequest.CallEvent.Timestamp,
                    To = callStatusRequest.CallEvent.To,
                    ToCity = callStatusRequest.CallEvent.ToCity,
                    ToCountry = callStatusRequest.CallEvent.ToCountry,
                    ToState = callStatusRequest.CallEvent.ToState,
                    ToZip = callStatusRequest.CallEvent.ToZip
                },
            CallWasOnHold = callStatusRequest.CallWasOnHold,
            CallRemoteId = callStatusRequest.CallRemoteId,
            CallRecordId = callStatusRequest.CallRecordId
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        // Same two-way mapping as the skip endpoints. Only ServerException gives 500.
        if (result.IsError)
        {
            // this is added as the only error we have so far is "an error has occured, please try again or
            // contact system administrator"...
            // hence the work around is to check just in case we have a new error
            if (result.Errors.Any(e => ErrorCodes.ServerException.ToString().Equals(e.ErrorCode)))
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);
            }
            else
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }

        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok(result);
    }

    /// <summary>
    /// This will be used as a callback endpoint by Twilio to update the conference call status
    /// </summary>
    /// <param name="conferenceCallStatusRequest">The call status response for a conference</param>
    /// <returns></returns>
    [Authorize]
    [HttpPost("conference")]
    [ProducesResponseType(typeof(ConferenceCallStatusFeature.ConferenceCallStatusResponse), 200)]
    [ProducesResponseType(typeof(ConferenceCallStatusFeature.ConferenceCallStatusResponse), 400)]
    [ProducesResponseType(typeof(ConferenceCallStatusFeature.ConferenceCallStatusResponse), 500)]
    public async Task<IActionResult> ConferenceCallbackAsync(
                                    [FromBody] ConferenceCallStatusFeature.ConferenceCallStatusRequest conferenceCallStatusRequest)
    {

        var parsedToCallType = Enum.TryParse(conferenceCallStatusRequest.CallType, out CYVITIX.Service.Datastore.Postgres.Enums.CallType callType);
        
        if (!parsedToCallType)
        {
            var badRequest = new CallStatusFeature.CallStatusResponse(new core.Models.Error()
            {
                Title = "Argument Exception.",
                Details = "Call type is invalid.",
                ErrorCode = ErrorCodes.ArgumentException.ToString(),
            });

            return BadRequest(badRequest);
        }

        // This path carries ContactId from the body. The skip conference endpoint has no contact
        // id to pass.
        ConferenceCallStatusFeature.ConferenceCallStatusCommand command = new()
        {
            UserId = conferenceCallStatusRequest.UserId,
            ContactId = conferenceCallStatusRequest.ContactId,
            CallType = callType,
            CallProgressEvent = new CYVITIX.Service.Datastore.Postgres.Models.Call.ConferenceCallProgressEvent
            {
                AccountSid = conferenceCallStatusRequest.CallEvent.AccountSid,
                CallSid = conferenceCallStatusRequest.CallEvent.CallSid,
                CallSidEndingConference = conferenceCallStatusRequest.CallEvent.CallSidEndingConference,
                Coaching = conferenceCallStatusRequest.CallEvent.Coaching,
                ConferenceSid = conferenceCallStatusRequest.CallEvent.ConferenceSid,
                EndConferenceOnExit = conferenceCallStatusRequest.CallEvent.EndConferenceOnExit,
                FriendlyName = conferenceCallStatusRequest.CallEvent.FriendlyName,
                Hold = conferenceCallStatusRequest.CallEvent.Hold,
                Muted = conferenceCallStatusRequest.CallEvent.Muted,
                ParticipantLabel = conferenceCallStatusRequest.CallEvent.ParticipantLabel,
                Reason = conferenceCallStatusRequest.CallEvent.Reason,
                ReasonConferenceEnded = conferenceCallStatusRequest.CallEvent.ReasonConferenceEnded,
                SequenceNumber = conferenceCallStatusRequest.CallEvent.SequenceNumber,
                StartConferenceOnEnter = conferenceCallStatusRequest.CallEvent.StartConferenceOnEnter,
                StatusCallbackEvent = conferenceCallStatusRequest.CallEvent.StatusCallbackEvent,
                Timestamp = conferenceCallStatusRequest.CallEvent.Timestamp
            },
            CallWasOnHold = conferenceCallStatusRequest.CallWasOnHold,
            CallRemoteId = conferenceCallStatusRequest.CallRemoteId,
            CallRecordId = conferenceCallStatusRequest.CallRecordId,
            CallForwardChainReference = conferenceCallStatusRequest.CallForwardChainReference
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        // ServerException anywhere in the error list wins over other codes and gives 500.
        if (result.IsError)
        {
            // this is added as the only error we have so far is "an error has occured, please try again or
            // contact system administrator"...
            // hence the work around is to check just in case we have a new error
            if (result.Errors.Any(e => e.ErrorCode == ErrorCodes.ServerException.ToString()))
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);
            }
            else
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }

        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok(result);
    }

    /// <summary>
    /// Update AI Coaching Tips
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [Authorize]
    [HttpPut("updateSummaryAndTips")]
    [ProducesResponseType(typeof(UpdateAICoachingTipsResponse), 200)]
    [ProducesResponseType(typeof(UpdateAICoachingTipsResponse), 400)]
    [ProducesResponseType(typeof(UpdateAICoachingTipsResponse), 401)]
    [ProducesResponseType(typeof(UpdateAICoachingTipsResponse), 404)]
    [ProducesResponseType(typeof(UpdateAICoachingTipsResponse), 500)]
    public async Task<IActionResult> CoachingTips([FromBody] UpdateAICoachingTipsRequest request)
    {
        // The request is mapped field by field into the command, and validation of these values is
        // left to the handler.
        var command = new UpdateAICoachingTipsCommand
        {
            CallRecordId = request.CallRecordId,
            Summary = request.Summary,
            CoachingTips = request.CoachingTips,
            TranscriptId = request.TranscriptId,
            SelectedText = request.SelectedText
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError)
        {
            // The coaching endpoints use the finer mapping in ProcessError, which can also give
            // 404 and 401, unlike the call status endpoints.
            return await ProcessError(result).ConfigureAwait(false);
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok(result);
    }

    /// <summary>
    /// Edit AI Coaching Tips
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [Authorize]
    [HttpPut("EditCoachingTips")]
    [ProducesResponseType(typeof(EditCoachingTipsResponse), 200)]
    [ProducesResponseType(typeof(EditCoachingTipsResponse), 400)]
    [ProducesResponseType(typeof(EditCoachingTipsResponse), 401)]
    [ProducesResponseType(typeof(EditCoachingTipsResponse), 404)]
    [ProducesResponseType(typeof(EditCoachingTipsResponse), 500)]
    public async Task<IActionResult> EditCoachingTips([FromBody] EditCoachingTipsRequest request)
    {
        // Only these four fields are forwarded, so any other value in the request is dropped here.
        var command = new EditCoachingTipsCommand
        {
            CallRecordId = request.CallRecordId,
            CoachingTipsId = request.CoachingTipsId,
            TranscriptId = request.TranscriptId,
            NewTipsNote = request.NewTipsNote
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
    /// Delete AI Coaching Tips
    /// </summary>
    /// <param name="callRecordId">id of the call</param>
    /// <param name="transcriptId">id of the transcript</param>
    /// <param name="coachingTipsId">id of the coaching tips</param>
    /// <returns></returns>
    [Authorize]
    [HttpDelete("{callRecordId}/{transcriptId}/{coachingTipsId}")]
    public async Task<IActionResult> DeleteCoachingTips(
        string? callRecordId,
        string? transcriptId,
        string? coachingTipsId)
    {
        // All three route segments are required by the template, so a request missing one does not
        // reach this action.
        var command = new DeleteCoachingTipsCommand { 
            CallRecordId = callRecordId,
            TranscriptId = transcriptId,
            CoachingTipsId = coachingTipsId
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
    /// This will process errors
    /// </summary>
    /// <returns>an action result</returns>
    private async Task<IActionResult> ProcessError<T>(Response<T> result)
    {
        // Only the first error decides the status code. Callers reach this only when IsError is
        // set. An unparsable code leaves errorCode at the enum's zero value, which is then
        // compared like any other code.
        _ = Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errorCode);

        // CreateAiConfigFailed is treated as a server failure alongside ServerException, so both
        // give 500.
        if (errorCode == ErrorCodes.ServerException || errorCode == ErrorCodes.CreateAiConfigFailed)
        {
            result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
            return StatusCode(500, result);
        }
        else if (errorCode == ErrorCodes.NotFound)
        {
            result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }
        else if (errorCode == ErrorCodes.ArgumentException)
        {
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }
        else if (errorCode == ErrorCodes.UnauthorizedAccessException)
        {
            result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
            // Unauthorized() sends no body, so the status text set on result never reaches the
            // caller.
            return Unauthorized();
        }
        else if (result.Data == null)
        {
            result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }
        result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

        return BadRequest(result);
    }
}
