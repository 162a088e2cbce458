/*
 * Exposes the email HTTP endpoints under api/v1/email, each requiring an authenticated caller.
 * Every action copies its request fields into a command or query object, sends it through MediatR,
 * and turns the returned response into an HTTP result after writing the status name onto that
 * response. Send, SaveDraft and GetEmail answer any failure with 400. The context-switch and
 * template actions pass failures to ProcessError, which picks 500, 404, 400 or 401 from the first
 * error's code. The controller holds no state besides the injected mediator.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Responses.Base;
using cyvitix.services.email.EmailContextSwitchFeature;
using cyvitix.services.email.GetEmail;
using cyvitix.services.email.SaveEmailDraft;
using cyvitix.services.email.SendEmail;
using cyvitix.services.email.TemplateFeature.Create;
using cyvitix.services.email.TemplateFeature.Delete;
using cyvitix.services.email.TemplateFeature.GetAll;
using cyvitix.services.email.TemplateFeature.Update;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/v1/email")]
    [Authorize]
    public class EmailController : Controller
    {
        /// <summary>
        /// The only dependency: each command or query sent through it is handed by MediatR to the
        /// handler registered for that request type.
        /// </summary>
        private readonly IMediator _mediator;

        public EmailController(IMediator mediator)
        {
            this._mediator = mediator;
        }

        /// <summary>
        /// Binds the request from form data rather than a JSON body, unlike the draft and template
        /// endpoints. Every field, including the attachment, Cc, Bcc and body type, is copied
        /// one-to-one into the command.
        /// </summary>
        [HttpPost("send")]
        [ProducesResponseType(typeof(SendEmailResponse), 200)]
        [ProducesResponseType(typeof(SendEmailResponse), 400)]
        public async Task<IActionResult> Send([FromForm] SendEmailRequest request)
        {
            SendEmailCommand command = new SendEmailCommand()
            {
                Id = request.Id,
                TeamId = request.TeamId,
                Body = request.Body,
                Subject = request.Subject,
                FromAddress = request.FromAddress,
                Recipients = request.Recipients,
                UserId = request.UserId,
                Attachment = request.Attachment,
                RecipientsBcc = request.RecipientsBcc,
                RecipientsCc = request.RecipientsCc,
                BodyType = request.BodyType
            };

            SendEmailResponse result = await _mediator.Send(command).ConfigureAwait(false);

            // The error code is not inspected here, so a not-found or internal error from the send
            // handler is still reported as 400.
            if (result.IsError)
            {
                // HttpStatusCode.ToString() yields the enum name, so the body carries
                // "BadRequest", or "OK" on success, rather than 400 or 200.
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

                return BadRequest(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        [HttpPut("draft")]
        [ProducesResponseType(typeof(SaveDraftResponse), 200)]
        [ProducesResponseType(typeof(SaveDraftResponse), 400)]
        public async Task<IActionResult> SaveDraft([FromBody] SaveDraftRequest request)
        {
            // A draft carries only the ids, sender, subject, body and recipient list. The send
            // path's Cc, Bcc, attachment and body type have no counterpart in this command.
            SaveDraftCommand command = new SaveDraftCommand()
            {
                Id = request.Id,
                TeamId = request.TeamId,
                Body = request.Body,
                Subject = request.Subject,
                FromAddress = request.FromAddress,
                RecipientEmails = request.RecipientEmails,
                UserId = request.UserId
            };

            SaveDraftResponse result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

                return BadRequest(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        /// <summary>
        /// Also declares 404 and 500, because failures here go through ProcessError instead of the
        /// fixed 400 used by send, draft and get.
        /// </summary>
        [HttpPut("{emailId}/context")]
        [ProducesResponseType(typeof(EmailContextSwitchResponse), 200)]
        [ProducesResponseType(typeof(EmailContextSwitchResponse), 400)]
        [ProducesResponseType(typeof(EmailContextSwitchResponse), 404)]
        [ProducesResponseType(typeof(EmailContextSwitchResponse), 500)]
        public async Task<IActionResult> SwitchContext(string emailId, [FromBody] EmailContextSwitchRequest emailContextSwitchRequest)
        {
            // The route segment supplies EmailRecordId, while the body supplies only the new
            // activity context and its reference id.
            EmailContextSwitchCommand command = new EmailContextSwitchCommand()
            {
                EmailRecordId = emailId,
                ActivityContext = emailContextSwitchRequest.ActivityContext,
                ReferenceId = emailContextSwitchRequest.ReferenceId,
            };

            EmailContextSwitchResponse result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        [HttpGet("{emailId}")]
        [ProducesResponseType(typeof(GetEmailResponse), 200)]
        [ProducesResponseType(typeof(GetEmailResponse), 400)]
        public async Task<IActionResult> GetEmail(string emailId)
        {
            GetEmailQuery query = new GetEmailQuery()
            {
                Id = emailId,

            };

            GetEmailResponse result = await _mediator.Send(query).ConfigureAwait(false);

            if (result.IsError)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

                return BadRequest(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        /// <summary>
        /// pageSize and pageOffset default to 25 and 0 when absent from the query string and reach
        /// the handler unchanged. For example, ?pageSize=10&amp;pageOffset=20 gives PageSize 10 and
        /// PageOffSet 20.
        /// </summary>
        [HttpGet("template")]
        [ProducesResponseType(typeof(GetEmailTemplatesResponse), 200)]
        [ProducesResponseType(typeof(GetEmailTemplatesResponse), 400)]
        public async Task<IActionResult> GetEmailTemplates([FromQuery] int pageSize = 25, [FromQuery] int pageOffset = 0)
        {
            var query = new GetEmailTemplatesQuery
            {
                PageOffSet = pageOffset,
                PageSize = pageSize,
            };

            GetEmailTemplatesResponse result = await _mediator.Send(query).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        [HttpPost("template")]
        [ProducesResponseType(typeof(CreateEmailTemplateResponse), 200)]
        [ProducesResponseType(typeof(CreateEmailTemplateResponse), 400)]
        public async Task<IActionResult> CreateEmailTemplate([FromBody] CreateEmailTemplateRequest createEmailTemplateRequest)
        {
            var command = new CreateEmailTemplateCommand
            {
                Body = createEmailTemplateRequest.Body,
                BodyPlainText = createEmailTemplateRequest.BodyPlainText,
                Title = createEmailTemplateRequest.Title,
            };

            CreateEmailTemplateResponse result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        [HttpPut("template/{id}")]
        [ProducesResponseType(typeof(UpdateEmailTemplateResponse), 200)]
        [ProducesResponseType(typeof(UpdateEmailTemplateResponse), 400)]
        public async Task<IActionResult> UpdateEmailTemplate(string id, [FromBody] UpdateEmailTemplateRequest updateEmailTemplateRequest)
        {
            // The template id comes from the route, not the body, so PUT template/abc targets abc
            // whatever the body holds.
            var command = new UpdateEmailTemplateCommand
            {
                Id = id,
                Body = updateEmailTemplateRequest.Body,
                BodyPlainText = updateEmailTemplateRequest.BodyPlainText,
                Title = updateEmailTemplateRequest.Title,
            };

            UpdateEmailTemplateResponse result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        [HttpDelete("template")]
        [ProducesResponseType(typeof(DeleteEmailTemplatesResponse), 200)]
        [ProducesResponseType(typeof(DeleteEmailTemplatesResponse), 400)]
        public async Task<IActionResult> DeleteEmailTemplate([FromQuery] DeleteEmailTemplatesRequest deleteEmailTemplateRequest)
        {
            // The request object is bound from the query string rather than a body, and its Ids
            // are forwarded to the handler as they are.
            var command = new DeleteEmailTemplatesCommand
            {
                Ids = deleteEmailTemplateRequest.Ids,
            };

            DeleteEmailTemplatesResponse result = await _mediator.Send(command).ConfigureAwait(false);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        /// <summary>
        /// Maps a failed response to a result by its first error code: InternalError gives 500,
        /// NotFoundError 404, ValidationError 400, UnauthorizedRequest 401, and any other code 400.
        /// It reads Errors[0], so it expects at least one error whenever IsError is set.
        /// </summary>
        private IActionResult ProcessError<T>(Response<T> result)
        {
            // The TryParse result is ignored. A string naming no member leaves errorCode at the
            // enum's default value, which is then treated like whichever member has that value, or
            // falls to the final 400. Numeric strings also parse.
            Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errorCode);

            if (errorCode == ErrorCodes.InternalError)
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);
            }

            if (errorCode == ErrorCodes.NotFoundError)
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                return NotFound(result);
            }

            if (errorCode == ErrorCodes.ValidationError)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }

            if (errorCode == ErrorCodes.UnauthorizedRequest)
            {
                result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                // Unauthorized() sends a bare 401 with no body, so the status name set just above
                // never reaches the client.
                return Unauthorized();
            }

            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }
    }
}
