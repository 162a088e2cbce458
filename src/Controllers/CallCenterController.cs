/*
 * Exposes authorized JSON endpoints under api/v1/callcentre. Each endpoint turns an HTTP request
 * into a MediatR command or query, sends it, and turns the handler's response into an HTTP result.
 * Most actions follow one path: copy fields from the body, query string or route into the message,
 * await _mediator.Send, and pass an error response to ProcessError. On success they set
 * HttpStatusCode to "OK" and return 200 with the handler's own response object. The forward-option
 * lookups take tenant and user identity from the injected IRequestContext, not from the client.
 * GetCallForwardOptions is the only action that combines two queries and builds its own response.
 */
using cyvitix.services.call.AssignRemoteObjectFeature;
using cyvitix.services.call.CallForwardFeature;
using cyvitix.services.call.CallForwardTeamOptionsFeature;
using cyvitix.services.call.CallForwardUserOptionsFeature;
using cyvitix.services.call.CallInitiateFeature;
using CYVITIX.Service.Datastore.Postgres.Models.LocalNumbers;
using cyvitix.services.call.GetCallsInQueueFeatures;
using cyvitix.services.call.HoldCallFeature.CallHangup;
using cyvitix.services.call.HoldCallFeature.Hold;
using cyvitix.services.call.HoldCallFeature.Resume;
using cyvitix.services.call.HotTransfer.DialToNewAgent;
using cyvitix.services.call.HotTransfer.HoldContact;
using cyvitix.services.call.HotTransfer.ReconnectContactToConference;
using cyvitix.services.call.HotTransfer.UnholdContact;
using cyvitix.services.call.LocalPresenceFeature.GetLocalPresenceNumber;
using cyvitix.services.call.Models.Response;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models;
using cyvitix.services.core.Models.Responses.Base;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using cyvitix.services.core.Models.Context;

namespace cyvitix.services.host.Controllers
{
    /// <summary>
    /// The route prefix and Authorize apply to every action below, so each endpoint path is
    /// api/v1/callcentre plus its own template and needs an authenticated caller.
    /// </summary>
    [Produces("application/json")]
    [Route("api/v1/callcentre")]
    [Authorize]
    public class CallCenterController : Controller
    {
        /// <summary>
        /// The mediator dispatches each command or query to its handler; this controller holds no
        /// call logic of its own, only the mapping of requests to messages and of results to status
        /// codes.
        /// </summary>
        readonly IMediator _mediator;
        /// <summary>
        /// Supplies TenantCode and, for team lookups, UserId; these values are never read from
        /// query parameters.
        /// </summary>
        private IRequestContext _requestContext;

        public CallCenterController(IMediator mediator, IRequestContext requestContext)
        {
            _mediator = mediator;
            _requestContext = requestContext;
        }

        #region Call

        /// <summary>
        /// Initiate a call by UserId passing in phone number
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> InitiateCall([FromBody] CallInitiateRequest request)
        {
            // Fields are copied one to one with no checks here; any rejection by the handler comes
            // back inside result and is mapped by ProcessError.
            var command = new CallInitiateCommand
            {
                From = request.From,
                FromId = request.FromId,
                To = request.To,
                ToId = request.ToId,
                CampaignId = request.CampaignId,
                AssignedTeamId = request.AssignedTeamId,
                CallEventId = request.CallEventId,
                CallEventRemoteId = request.CallEventRemoteId,
                CallListId = request.CallListId,
                ContactDetails = request.ContactDetails
            };

            // ASP.NET Core has no synchronization context, so ConfigureAwait(false) does not
            // change where the rest of the action runs.
            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            // HttpStatusCode.OK.ToString() yields the enum name "OK", not "200"; every success
            // path stores the name in this form.
            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Assign remote object information to call
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/assignobject")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> AssignRemoteObjectToCall([FromBody] AssignRemoteObjectRequest request)
        {
            // Only the call identifier and the contact details are forwarded; the handler finds
            // the call by CallId.
            var command = new AssignRemoteObjectCommand
            {
                CallId = request.CallId,
                ContactDetails = request.ContactDetails
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }


        #endregion

        #region Call Center Operations

        /// <summary>
        /// Hangup a call
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/hangup")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> HangupCall([FromBody] CallHangupRequest request)
        {
            // The call is identified by its call record id, not by a provider call id.
            var command = new CallHangupCommand
            {
                CallRecordId = request.CallRecordId
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Hold a call
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/hold")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> HoldCall([FromBody] CallHoldRequest request)
        {
            // Same call record id shape as hangup; the hold state itself is handled by the command
            // handler.
            var command = new CallHoldCommand
            {
                CallRecordId = request.CallRecordId
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Resume a call
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/resume")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> ReconnectCall([FromBody] CallResumeRequest request)
        {
            // The action is named ReconnectCall but is routed as call/resume and sends
            // CallResumeCommand.
            var command = new CallResumeCommand
            {
                CallRecordId = request.CallRecordId
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
        
        /// <summary>
        /// Redirect call
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/forward")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> ForwardCall([FromBody] CallForwardRequest request)
        {
            // UserId, TeamId and PhoneNumber are all passed through as sent, so the handler
            // receives whatever combination of targets the client supplied, along with the call
            // direction.
            var command = new CallForwardCommand
            {
                UserId = request.UserId,
                TeamId = request.TeamId,
                PhoneNumber = request.PhoneNumber,
                CallRecordId = request.CallRecordId,
                CallDirection = request.CallDirection
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
        /// <summary>
        /// Get call forward options containing users and teams
        /// </summary>
        /// <param name="searchTerm"></param>
        /// <param name="includeUnavailableUser"></param>
        /// <param name="includeBusyUsers"></param>
        /// <param name="includeTeams"></param>
        /// <param name="includeBusyTeams"></param>
        /// <param name="includeUnavailableTeams"></param>
        /// <returns></returns>
        [HttpGet("call/forward/options")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> GetCallForwardOptions(
            [FromQuery] string searchTerm = "", 
            [FromQuery] bool includeUnavailableUser = false, 
            [FromQuery] bool includeBusyUsers = false,
            [FromQuery] bool includeTeams = false,
            [FromQuery] bool includeBusyTeams = false,
            [FromQuery] bool includeUnavailableTeams = false
            )
        {
            // Both lists start empty so that a failed or skipped lookup appears as an empty array
            // in the combined response rather than as null.
            var userOptions = new List<CallForwardUserOption>();
            var teamOptions = new List<CallForwardTeamOption>();

            // A null search term becomes an empty string and others are trimmed, e.g. "  ann "
            // becomes "ann"; the user-only endpoint below leaves a null term as null instead.
            var userQuery = new CallForwardUserOptionsQuery
            {
                TenantCode = _requestContext.TenantCode,
                SearchTerm = searchTerm?.Trim() ?? string.Empty,
                IncludeBusyUsers = includeBusyUsers,
                IncludeUnavailableUsers = includeUnavailableUser
            };

            // The user lookup runs on every request, whatever includeTeams says; its error is only
            // acted on after the team lookup.
            var userOptionsResult = await _mediator.Send(userQuery).ConfigureAwait(false);

            // On error userOptions stays empty here; whether the error is returned is decided
            // further down.
            if (!userOptionsResult.IsError)
            {
                userOptions = userOptionsResult.Data;
            }

            // Stays null when includeTeams is false.
            CallForwardTeamOptionsResponse? teamOptionsResult = null;
            // return both user options and team options
            if (includeTeams)
            {
                // Unlike the user query, the team query also carries the caller's own UserId from
                // the request context.
                var query = new CallForwardTeamOptionsQuery
                {
                    CurrentUserId = _requestContext.UserId,
                    TenantCode = _requestContext.TenantCode,
                    SearchTerm = searchTerm?.Trim() ?? string.Empty,
                    IncludeBusyTeams = includeBusyTeams,
                    IncludeUnavailableTeams = includeUnavailableTeams
                };

                teamOptionsResult = await _mediator.Send(query).ConfigureAwait(false);

                // A team error is swallowed here, leaving teamOptions empty.
                if (!teamOptionsResult.IsError)
                {
                    teamOptions = teamOptionsResult.Data;
                }
            }

            // The request fails when the user lookup fails and no team lookup succeeded. A team
            // error alone is never reported.
            if (userOptionsResult.IsError)
            {
                // Traced cases: includeTeams false with a user error returns that error;
                // includeTeams true with both lookups failing returns the user error; includeTeams
                // true with only the user lookup failing returns 200 with Users empty and the team
                // list filled.
                if (!includeTeams || teamOptionsResult?.IsError == true)
                {
                    return ProcessError(userOptionsResult);
                }
            }

            // A new response object is built, so only Data is filled; error details from either
            // handler result are not carried into it.
            var result = new CallForwardOptionsResponse
            {
                Data = new CallForwardOptions
                    {
                        Users = userOptions, Teams = teamOptions
                    }

            };

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// User-only variant: it returns the handler's response directly and reports its error,
        /// unlike the combined endpoint.
        /// </summary>
        [HttpGet("call/forward/options/user")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> GetCallForwardUserOptions(
            [FromQuery] string searchTerm = "",
            [FromQuery] bool includeBusyUsers = false,
            [FromQuery] bool includeUnavailableUser = false)
        {
            // searchTerm?.Trim() keeps a null term as null rather than turning it into an empty
            // string.
            var query = new CallForwardUserOptionsQuery
            {
                TenantCode = _requestContext.TenantCode,
                SearchTerm = searchTerm?.Trim(),
                IncludeBusyUsers = includeBusyUsers,
                IncludeUnavailableUsers = includeUnavailableUser
            };

            var result = await _mediator.Send(query).ConfigureAwait(false);

            if(result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Team-only variant, with the same pass-through error handling as the user-only endpoint.
        /// </summary>
        [HttpGet("call/forward/options/team")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> GetCallForwardTeamOptions(
            [FromQuery] string searchTerm = "",
            [FromQuery] bool includeBusyTeams = false,
            [FromQuery] bool includeUnavailableTeams = false)
        {
            // CurrentUserId comes from the request context, as in the combined endpoint's team
            // query.
            var query = new CallForwardTeamOptionsQuery
            {
                CurrentUserId = _requestContext.UserId,
                TenantCode = _requestContext.TenantCode,
                SearchTerm = searchTerm?.Trim(),
                IncludeBusyTeams = includeBusyTeams,
                IncludeUnavailableTeams = includeUnavailableTeams
            };

            var result = await _mediator.Send(query).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
        #endregion

        #region Hot Transfer Management

        /// <summary>
        /// Reconnect a contact to conference
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/conference/reconnect")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), 200)]
        [ProducesResponseType(typeof(string), 400)]
        public async Task<IActionResult> ReconnectContactToConference([FromBody] ReconnectContactToConferenceRequest request)
        {
            // Both the previous and the current call record id are sent, so the handler can tie
            // the contact's earlier call leg to the conference.
            var command = new ReconnectContactToConferenceCommand
            {
                PreviousCallRecordId = request.PreviousCallRecordId,
                CallRecordId = request.CallRecordId
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Dial to new agent
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/conference/dial")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(CallRecord), 200)]
        [ProducesResponseType(typeof(CallRecord), 400)]
        public async Task<IActionResult> DialToAgent([FromBody] DialToNewAgentRequest request)
        {
            // Both agents and both call record ids are supplied by the client; the new call record
            // id is not created here.
            var command = new DialToNewAgentCommand
            {
                NewAgentId = request.NewAgentId,
                InitiatorAgentId = request.InitiatorAgentId,
                CallRecordId = request.CallRecordId,
                NewCallRecordId = request.NewCallRecordId
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Unhold contact during conference call
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/conference/contact/un-hold")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [ProducesResponseType(typeof(bool), 400)]
        public async Task<IActionResult> UnholdConferenceContact([FromBody] UnholdContactRequest request)
        {
            // Only the call record id is needed to take the contact off hold during a conference.
            var command = new UnholdContactCommand
            {
                CallRecordId = request.CallRecordId
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Hold the contact before making a conference call
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/conference/contact/hold")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [ProducesResponseType(typeof(bool), 400)]
        public async Task<IActionResult> HoldConferenceContact([FromBody] HoldContactRequest request)
        {
            // Mirrors the un-hold endpoint with the same single call record id.
            var command = new HoldContactCommand
            {
                CallRecordId = request.CallRecordId
            };

            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        #endregion


        #region Local Presence Management

        /// <summary>
        /// Get a local presence number for a contact
        /// </summary>
        [HttpGet("local-number")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(GetLocalPresenceResponse), 200)]
        [ProducesResponseType(typeof(GetLocalPresenceResponse), 400)]
        [ProducesResponseType(typeof(GetLocalPresenceResponse), 500)]
        public async Task<IActionResult> GetLocalPresenceNumber([FromQuery] string postalCode, [FromQuery] string contactNumber)
        {
            // Although named command, this is a query; postal code and contact number are passed
            // through unchecked.
            var command = new GetLocalPresenceQuery
            {
                ContactNumber = contactNumber,
                PostalCode = postalCode
            };
            var result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        #endregion

        #region Calls Volume in Queue
        /// <summary>
        /// Gets the total number of calls that are queued against a team
        /// </summary>
        /// <param name="teamId"></param>
        /// <returns></returns>
        [HttpGet("queue/team/{teamId}")]
        [ProducesResponseType(typeof(GetCallsInQueueResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(GetCallsInQueueResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(GetCallsInQueueResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(GetCallsInQueueResponse), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetCallsInQueue(string teamId)
        {
            // teamId is bound from the {teamId} route segment and passed as the query's Id.
            var query = new GetCallsInQueueQuery { Id = teamId };

            var result = await _mediator.Send(query).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
        #endregion


        /// <summary>
        /// Maps a failed response to an HTTP result using only the first error's code; the result
        /// must hold at least one error. It also writes the matching status name into
        /// result.HttpStatusCode.
        /// </summary>
        private IActionResult ProcessError<T>(Response<T> result)
        {
            // The return value of TryParse is ignored. Codes are matched by enum name, so
            // "ValidationError" parses to ErrorCodes.ValidationError. An unparsable string leaves
            // errorCode at the enum's zero value, and the branches below are then checked against
            // that value.
            Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errorCode);

            // Unknown errors become 500 with the response body attached.
            if (errorCode == ErrorCodes.UnknownError)
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);
            }
            // Validation failures and the transfer rate limit both map to 400 with the body.
            if (errorCode == ErrorCodes.ValidationError || errorCode == ErrorCodes.CallsTransferRateLimitExceeded)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }
            // Unauthorized() sends 401 with no body, so the status name set on result is not
            // returned to the caller.
            if (errorCode == ErrorCodes.Unauthorised)
            {
                result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                return Unauthorized();
            }
            // Quota errors return 429 with the body. The status text is the literal
            // "TooManyRequest" because the HttpStatusCode enum is not used for this status.
            if (errorCode == ErrorCodes.QuotaExceeded)
            {
                result.HttpStatusCode = "TooManyRequest";
                return StatusCode(StatusCodes.Status429TooManyRequests, result);
            }

            // Any other error code falls through to 400 with the body.
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }
    }
}
