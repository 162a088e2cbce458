/*
 * Exposes one POST endpoint under api/v1/transcription that records a call transcription. The
 * action copies the body into a CallTranscriptionCommand, logs it as JSON, sends it through
 * MediatR and awaits a Response<CallRecord>. Failures go through ProcessErrorResult, which maps
 * the first error code to 500, 404, 400 or 401. On success, the action returns 200 with the status
 * text written into the body.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using cyvitix.services.call.CallTranscriptionFeature;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.host.Controllers;

[Produces("application/json")]
[Route("api/v1/transcription")]
[Authorize]
public class TranscriptionController : Controller
{
    private readonly IMediator _mediator;
    /// <summary>
    /// The logger is used only to write the outgoing command before it is dispatched.
    /// </summary>
    private readonly ILogger<TranscriptionController> _logger;

    public TranscriptionController(IMediator mediator, ILogger<TranscriptionController> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }
    

    [HttpPost]
    [ProducesResponseType(typeof(CallTranscriptionResponse), 200)]
    [ProducesResponseType(typeof(CallTranscriptionResponse), 400)]
    [ProducesResponseType(typeof(CallTranscriptionResponse), 401)]
    [ProducesResponseType(typeof(CallTranscriptionResponse), 404)]
    [ProducesResponseType(typeof(CallTranscriptionResponse), 500)]
    public async Task<IActionResult> AddCallTranscription(
        [FromBody] CallTranscriptionRequest callTranscriptionRequest)
    {
        // Every body field is copied one to one, so a field added to the request reaches the
        // handler only once it is also copied here.
        var command = new CallTranscriptionCommand
        {
            UserId = callTranscriptionRequest.UserId,
            RemoteId = callTranscriptionRequest.RemoteId,
            CallRecordId = callTranscriptionRequest.CallRecordId,
            RemoteTranscriptionUrl = callTranscriptionRequest.RemoteTranscriptionUrl,
            ServiceConfidence = callTranscriptionRequest.ServiceConfidence,
            ServiceEngine = callTranscriptionRequest.ServiceEngine,
            ServiceName = callTranscriptionRequest.ServiceName,
            TranscriptionLengthInMilliSeconds = callTranscriptionRequest.TranscriptionLengthInMilliSeconds,
            TranscriptionRemoteId = callTranscriptionRequest.TranscriptionRemoteId,
            TranscriptionUrl = callTranscriptionRequest.TranscriptionUrl,
            FileSizeInByte = callTranscriptionRequest.FileSizeInByte
        };
        
        // The command is serialized with Newtonsoft so its full contents appear in the log.
        // Ignoring reference loops makes the serializer skip a property that points back to an
        // object already being written, instead of throwing.
        _logger.LogInformation("Request object: " + JsonConvert.SerializeObject(command, new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        }));

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) return ProcessErrorResult(result);

        result.HttpStatusCode = System.Net.HttpStatusCode.OK.ToString();
       
        return Ok(result);
    }

    /// <summary>
    /// Mirrors SmsController.ProcessError but is typed to Response&lt;CallRecord&gt;, the result of
    /// the transcription command. Only Errors[0] is consulted, so the list must not be empty.
    /// </summary>
    private IActionResult ProcessErrorResult(Response<CallRecord> result)
    {
        Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errorCodes);
        if (errorCodes == ErrorCodes.InternalError)
        {
            result.HttpStatusCode = System.Net.HttpStatusCode.InternalServerError.ToString();
            return StatusCode(500, result);
        }

        if (errorCodes == ErrorCodes.NotFound)
        {
            result.HttpStatusCode = System.Net.HttpStatusCode.NotFound.ToString();
            return NotFound(result);
        }

        if (errorCodes == ErrorCodes.ValidationError)
        {
            result.HttpStatusCode = System.Net.HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }

        if (errorCodes == ErrorCodes.Unauthorized)
        {
            result.HttpStatusCode = System.Net.HttpStatusCode.Unauthorized.ToString();
            // Returns 401 without the response body.
            return Unauthorized();
        }

        // Codes not matched above, including the enum default left by a failed parse, end up as
        // 400.
        result.HttpStatusCode = System.Net.HttpStatusCode.BadRequest.ToString();
        return BadRequest(result);
    }
}
