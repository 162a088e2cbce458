/*
 * Serves one read endpoint under api/v1/messages that fetches a message by id through MediatR and
 * requires an authenticated caller. A success returns 200 with the handler's response. Failures go
 * through a local ProcessError, which also sends AssignTeamNotLinked to 404 and treats a failure
 * with no data as 404 before the 400 fallback.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.sms.aws.GetMessageById;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/v1/messages")]
    [Authorize]
    public class MessagesController : Controller
    {
        private readonly IMediator _mediator;

        public MessagesController(IMediator mediator)
        {
            this._mediator = mediator;
        }

        [HttpGet("{id}")]
        [ProducesResponseType(typeof(GetMessageByIdResponse), 200)]
        [ProducesResponseType(typeof(GetMessageByIdResponse), 400)]
        [ProducesResponseType(typeof(GetMessageByIdResponse), 404)]
        [ProducesResponseType(typeof(GetMessageByIdResponse), 500)]
        public async Task<IActionResult> GetMessageByIdAsync([FromRoute] string id)
        {
            // The route id is passed through unchanged, with no format check before the handler.
            GetMessageByIdQuery queryByIdCommand = new GetMessageByIdQuery()
            {
                Id = id
            };

            GetMessageByIdResponse result = await _mediator.Send(queryByIdCommand);

            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(result);
        }

        /// <summary>
        /// The checks run in order and the first match wins, so a validation error with null Data
        /// still yields 400. Only codes that match none of the named ones reach the Data test.
        /// </summary>
        private ActionResult ProcessError<T>(cyvitix.services.core.Models.Responses.Base.Response<T> result)
        {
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

            // A team-not-linked error is reported as 404, the same as a missing message.
            if (errorCode == ErrorCodes.AssignTeamNotLinked)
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
                return Unauthorized();
            }

            if (result.Data == null)
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                return NotFound(result);
            }

            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }
    }
}
