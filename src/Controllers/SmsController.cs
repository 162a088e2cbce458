/*
 * Exposes HTTP endpoints under api/v1/sms for sending an SMS to a contact, reading an SMS by id,
 * moving an SMS record to another activity context, and listing, creating, updating and deleting
 * SMS templates. Each action copies its route, query or body values into a MediatR command or
 * query, sends it through the shared mediator and awaits the handler's response. If the response
 * reports an error, ProcessError turns the first error code into a 500, 404, 400 or 401 result;
 * otherwise the response is returned with 200. The class-level Authorize attribute makes every
 * route require an authenticated caller.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using cyvitix.services.activities.GetActivitiesFeature;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Responses.Base;
using cyvitix.services.sms.aws.GetSMSById;
using cyvitix.services.sms.aws.GetSmsTemplatesFeature;
using cyvitix.services.sms.aws.SendSmsToContactFeature;
using cyvitix.services.sms.aws.SmsContextSwitchFeature;
using cyvitix.services.sms.aws.SmsTemplatesFeature.Create;
using cyvitix.services.sms.aws.SmsTemplatesFeature.Delete;
using cyvitix.services.sms.aws.SmsTemplatesFeature.Update;
using SmsTemplatesFeature = cyvitix.services.sms.aws.SmsTemplatesFeature;

namespace cyvitix.services.host.Controllers;

[Produces("application/json")]
[Route("api/v1/sms")]
[Authorize]
public class SmsController : Controller
{
    /// <summary>
    /// This is the controller's only dependency, and the handlers it dispatches to do all the work,
    /// so the controller keeps no other state between calls.
    /// </summary>
    private readonly IMediator _mediator;

    public SmsController(IMediator mediator)
    {
        _mediator = mediator;
    }

    [HttpPost]
    [ProducesResponseType(typeof(GetActivitiesResponse), 200)]
    [ProducesResponseType(typeof(GetActivitiesResponse), 400)]
    [ProducesResponseType(typeof(GetActivitiesResponse), 404)]
    [ProducesResponseType(typeof(GetActivitiesResponse), 500)]
    public async Task<IActionResult> SendSmsMessage([FromBody] SendSmsToContactRequest request)
    {
        // The body is copied field by field rather than forwarded as-is, so the handler sees only
        // these five values; any new request field must also be copied here.
        var command = new SendSmsToContactCommand
        {
            ContactId = request.ContactId,
            Number = request.Number,
            Message = request.Message,
            TemplateTitle = request.TemplateTitle,
            TeamId = request.TeamId
        };

        // ConfigureAwait(false) lets the continuation resume on any thread, because nothing after
        // the await needs the original context.
        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) return ProcessError(result);

        return Ok(result);
    }

    [HttpGet("{smsId}")]
    [ProducesResponseType(typeof(GetSmsByIdResponse), 200)]
    [ProducesResponseType(typeof(GetSmsByIdResponse), 400)]
    public async Task<IActionResult> GetSMS(string smsId)
    {
        var query = new GetSmsByIdQuery
        {
            Id = smsId
        };

        var result = await _mediator.Send(query).ConfigureAwait(false);

        if (result.IsError) return ProcessError(result);

        return Ok(result);
    }

    [HttpPut("{smsId}/context")]
    [ProducesResponseType(typeof(SmsContextSwitchResponse), 200)]
    [ProducesResponseType(typeof(SmsContextSwitchResponse), 400)]
    [ProducesResponseType(typeof(SmsContextSwitchResponse), 404)]
    [ProducesResponseType(typeof(SmsContextSwitchResponse), 500)]
    public async Task<IActionResult> SwitchContext(string smsId,
        [FromBody] SmsContextSwitchRequest smsContextSwitchRequest)
    {
        var command = new SmsContextSwitchCommand
        {
            SmsRecordId = smsId,
            ActivityContext = smsContextSwitchRequest.ActivityContext,
            ReferenceId = smsContextSwitchRequest.ReferenceId
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) return ProcessError(result);

        // The success path writes the status text into the response body, so the JSON carries "OK"
        // alongside the 200 status code.
        result.HttpStatusCode = System.Net.HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    [HttpGet("template")]
    [ProducesResponseType(typeof(GetSmsTemplatesResponse), 200)]
    [ProducesResponseType(typeof(GetSmsTemplatesResponse), 400)]
    public async Task<IActionResult> GetSmsTemplates([FromQuery] int pageSize = 25,[FromQuery] int pageOffset = 0)
    {
        // When the query string omits the paging values, they default to 25 items from offset 0.
        // For example, ?pageSize=10&pageOffset=20 produces PageSize 10 and PageOffset 20, passed
        // on unchecked.
        var query = new SmsTemplatesFeature.GetAll.GetSmsTemplatesQuery{PageOffset = pageOffset, PageSize = pageSize};
        var result = await _mediator.Send(query).ConfigureAwait(false);

        if (result.IsError) return ProcessError(result);

        result.HttpStatusCode = System.Net.HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    [HttpPost("template")]
    [ProducesResponseType(typeof(CreateSmsTemplateResponse), 200)]
    [ProducesResponseType(typeof(CreateSmsTemplateResponse), 400)]
    public async Task<IActionResult> CreateSmsTemplate([FromBody] CreateSmsTemplateRequest createSmsTemplateRequest)
    {
        var command = new CreateSmsTemplateCommand
        {
            Body = createSmsTemplateRequest.Body,
            PlainBodyText = createSmsTemplateRequest.PlainBodyText,
            Title = createSmsTemplateRequest.Title
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);

        if (result.IsError) return ProcessError(result);

        result.HttpStatusCode = System.Net.HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    [HttpPut("template/{id}")]
    [ProducesResponseType(typeof(UpdateSmsTemplateResponse), 200)]
    [ProducesResponseType(typeof(UpdateSmsTemplateResponse), 400)]
    public async Task<IActionResult> UpdateSmsTemplate(string id, [FromBody] UpdateSmsTemplateRequest updateSmsTemplateRequest)
    {
        // The template id comes only from the route, and the body supplies the new title and both
        // body texts.
        var command = new UpdateSmsTemplateCommand {
            Id = id,
            Body = updateSmsTemplateRequest.Body,
            PlainBodyText = updateSmsTemplateRequest.PlainBodyText,
            Title = updateSmsTemplateRequest.Title
        };

        var result = await _mediator.Send(command).ConfigureAwait(false);
        
        if (result.IsError) return ProcessError(result);

        result.HttpStatusCode = System.Net.HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    [HttpDelete("template")]
    [ProducesResponseType(typeof(UpdateSmsTemplateResponse), 200)]
    [ProducesResponseType(typeof(UpdateSmsTemplateResponse), 400)]
    public async Task<IActionResult> DeleteSmsTemplate([FromQuery] DeleteSmsTemplatesRequest deleteSmsTemplateRequest)
    {
        // The request model is bound from the query string, and its Ids are passed to the command
        // unchanged.
        var command = new DeleteSmsTemplatesCommand { Ids = deleteSmsTemplateRequest.Ids };
        
        var result = await _mediator.Send(command).ConfigureAwait(false);
        
        if (result.IsError) return ProcessError(result);

        result.HttpStatusCode = System.Net.HttpStatusCode.OK.ToString();
        return Ok(result);
    }

    /// <summary>
    /// Maps a failed response to an HTTP result using only the first entry in Errors, so Errors
    /// must hold at least one item. The code string is parsed by name into ErrorCodes; for example,
    /// "NotFound" yields a 404 carrying the response. InternalError gives 500, ValidationError
    /// gives 400 and Unauthorized gives 401. A string that fails to parse leaves errorCodes at the
    /// enum's default value, which then goes through the same checks.
    /// </summary>
    private IActionResult ProcessError<T>(Response<T> result)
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
            // Unlike the other branches, this returns a bare 401 with no body, so the
            // HttpStatusCode set just above never reaches the client.
            return Unauthorized();
        }

        // Any code not matched above is reported as 400 with the response body.
        result.HttpStatusCode = System.Net.HttpStatusCode.BadRequest.ToString();
        return BadRequest(result);
    }
}
