/*
 * Exposes call recording endpoints that turn HTTP input into mediator commands or queries and turn
 * failed mediator responses into HTTP status codes. AddCallRecording checks the recording service
 * name, then sends one save command. SaveCallRecordingStatus takes form-posted status fields,
 * sends an executor command, then builds a save command from the executor's result data. The GET
 * endpoint sends a lookup query by remote id. On success each endpoint sets the response's
 * HttpStatusCode text to "OK" before returning 200, and every failure is routed through
 * ProcessError.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using cyvitix.services.call.CallRecordingExecutor;
using cyvitix.services.call.CallRecordingFeature.AddRecordingDetailsFeature;
using cyvitix.services.call.CallRecordingFeature.GetRecordingDetailsFeature;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models;
using cyvitix.services.core.Models.Context;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/v1/recording")]
    [Authorize]
    public class RecordingController : Controller
    {
        #region HttpVerbs
        [HttpPost]
        [ProducesResponseType(typeof(CallRecordingResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(CallRecordingResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(CallRecordingResponse), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(CallRecordingResponse), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(CallRecordingResponse), (int)HttpStatusCode.InternalServerError)]
        public async Task<IActionResult> AddCallRecording([FromBody] CallRecordingRequest callRecordingRequest)
        {
            // The parse ignores case, so "twilio" matches the TWILIO member. A null or unmatched
            // name makes TryParse return false, and the request is rejected here before any
            // command is sent.
            if (!Enum.TryParse(callRecordingRequest.RecordingService, true, out RecordingService recordingServiceEnum))
            {
                var responseError = new CallRecordingResponse(new Error()
                {
                    Title = "Argument Exception.",
                    Details = "RecordingService is invalid.",
                    ErrorCode = ErrorCodes.ARG_EXCEPTION.ToString()
                });

                return BadRequest(responseError);
            }

            var command = new CallRecordingCommand
            {
                CallRecordId = callRecordingRequest.CallRecordId,
                CallRemoteId = callRecordingRequest.CallRemoteId,
                RecordingRemoteId = callRecordingRequest.RecordingRemoteId,
                DurationInSeconds = callRecordingRequest.Duration,
                RecordingChannels = callRecordingRequest.RecordingChannels,
                RemoteRecordingUrl = callRecordingRequest.RemoteRecordingUrl,
                RecordingStatus = callRecordingRequest.RecordingStatus,
                RecordingService = recordingServiceEnum
            };

            // The handler reports failure through IsError on the returned response rather than by
            // throwing, so that flag is checked before the success path runs.
            var response = await _mediator.Send(command).ConfigureAwait(false);

            if (response.IsError)
            {
                return ProcessError(response);
            }

            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize, so this endpoint accepts
        /// unauthenticated posts. Identifiers come from the query string and recording fields come
        /// from the form body.
        /// </summary>
        [AllowAnonymous, HttpPost("status")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> SaveCallRecordingStatus([FromQuery] string tenantCode, [FromQuery] string callRecordId, [FromQuery] string userId, [FromQuery] string teamId, [FromForm] CallRecordingExecutorRequest request)
        {
            // TenantCode is read from the injected request context, not from the tenantCode query
            // value.
            var callRecordingExecutorCommand = new CallRecordingExecutorCommand()
            {
                TenantCode = _requestContext.TenantCode,
                CallRecordId = callRecordId,
                UserId = userId,
                TeamId = teamId,
                AccountSid = request.AccountSid,
                CallSid = request.CallSid,
                RecordingChannels = request.RecordingChannels,
                RecordingDuration = request.RecordingDuration,
                RecordingSid = request.RecordingSid,
                RecordingSource = request.RecordingSource,
                RecordingStatus = request.RecordingStatus,
                RecordingUrl = request.RecordingUrl,
                RecordingStartTime = request.RecordingStartTime
            };

            // The executor step must succeed before anything is saved, because its Data supplies
            // every field of the save command below.
            var executorResponse = await _mediator.Send(callRecordingExecutorCommand).ConfigureAwait(false);

            if (executorResponse.IsError)
            {
                return ProcessError(executorResponse);
            }


            // The service is fixed to TWILIO here instead of being parsed from input as
            // AddCallRecording does.
            var saveCommand = new CallRecordingCommand()
            {
                CallRecordId = executorResponse.Data.CallRecordId,
                CallRemoteId = executorResponse.Data.CallRemoteId,
                RecordingRemoteId = executorResponse.Data.RecordingRemoteId,
                DurationInSeconds = executorResponse.Data.Duration,
                RecordingChannels = executorResponse.Data.RecordingChannels,
                RemoteRecordingUrl = executorResponse.Data.RemoteRecordingUrl,
                RecordingStatus = executorResponse.Data.RecordingStatus,
                RecordingService = RecordingService.TWILIO
            };

            // A failure at this second step is returned on its own, even though the executor step
            // has already completed.
            var saveResponse = await _mediator.Send(saveCommand).ConfigureAwait(false);
            if (saveResponse.IsError)
            {
                return ProcessError(saveResponse);
            }
            saveResponse.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(saveResponse);
        }
        #endregion Http Verbs

        #region GET
        [HttpGet("{remoteId}")]
        [ProducesResponseType(typeof(GetCallRecordingResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(GetCallRecordingResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(GetCallRecordingResponse), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(GetCallRecordingResponse), (int)HttpStatusCode.InternalServerError)]
        public async Task<IActionResult> GetCallRecordByRecordingRemoteId(string remoteId)
        {
            var query = new GetCallRecordingQuery { RemoteId = remoteId };

            var response = await _mediator.Send(query).ConfigureAwait(false);

            if (response.IsError)
            {
                return ProcessError(response);
            }

            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }

        #endregion GET

        #region Private Methods
        /// <summary>
        /// Maps a failed response to a status code using only the first error, so Errors must hold
        /// at least one entry. The TryParse result is ignored and, unlike the earlier parse, is
        /// case-sensitive. Checks run in a fixed order: FATAL_EXCEPTION or RECORD_CREATION gives
        /// 500, RECORD_NOT_FOUND gives 404, ARG_EXCEPTION gives 400, UNAUTHORISED gives 401. Any
        /// other code falls through to the Data check.
        /// </summary>
        private IActionResult ProcessError<T>(Response<T> result)
        {
            Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errorCodesEnum);

            if (errorCodesEnum == ErrorCodes.FATAL_EXCEPTION || errorCodesEnum == ErrorCodes.RECORD_CREATION)
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode((int)HttpStatusCode.InternalServerError, result);
            }

            if (errorCodesEnum == ErrorCodes.RECORD_NOT_FOUND)
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                return NotFound(result);
            }

            if (errorCodesEnum == ErrorCodes.ARG_EXCEPTION)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);

            }

            if (errorCodesEnum == ErrorCodes.UNAUTHORISED)
            {
                result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                // Unlike the other branches, this returns 401 with no body, so the result object
                // with its updated status text is not sent.
                return Unauthorized();
            }

            // For a code not matched above, a null Data payload is reported as 404. If Data is
            // present, the error falls through to 400 below.
            if (result.Data == null)
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                return NotFound(result);
            }

            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }
        #endregion Private Methods

        #region Constructor
        /// <summary>
        /// Both dependencies are supplied by dependency injection. The mediator dispatches every
        /// command and query, and the request context provides the tenant code for the status
        /// endpoint.
        /// </summary>
        public RecordingController(IMediator mediator, IRequestContext requestContext)
        {
            _mediator = mediator;
            _requestContext = requestContext;
        }
        #endregion Constructor
        #region Private Variables
        private readonly IMediator _mediator;
        private readonly IRequestContext _requestContext;
        #endregion Private Variables
    }
}
