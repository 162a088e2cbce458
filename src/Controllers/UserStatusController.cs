/*
 * Handles a PUT that updates a user's availability through MediatR and, when the user becomes
 * available, triggers a dequeue of waiting calls for that user. The route userId and the body
 * fields are copied into the update command, and the updated user returned in its Data is passed
 * on to the dequeue query.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using cyvitix.services.call.CallWaitingDequeueFeature;
using cyvitix.services.call.UpdateAvailabilityStatusFeature;
using static Microsoft.AspNetCore.Http.StatusCodes;

namespace cyvitix.services.host.Controllers
{
    [Route(@"api/v1/userstatus")]
    [ApiController]
    public class UserStatusController : ControllerBase
    {
        private readonly IMediator _mediator;

        public UserStatusController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpPut("{userId}/availabilityStatus")]
        [ProducesResponseType(typeof(UpdateAvailabilityStatusResponse), Status200OK)]
        [ProducesResponseType(typeof(UpdateAvailabilityStatusResponse), Status400BadRequest)]
        [ProducesResponseType(typeof(UpdateAvailabilityStatusResponse), Status404NotFound)]
        public async Task<IActionResult> UpdateUserAvailabilityStatus([FromRoute] string userId, 
            [FromBody] UpdateUserAvailabilityStatusRequest request,
            CancellationToken cancellationToken = default)
        {
            var query = new UpdateAvailabilityStatusCommand
            {
                UserId = userId,
                Available = request.Available,
                UserStatusId = request.UserStatusId,
                AwayFromDesk = request.AwayFromDesk,
                ConnectedCallId = request.ConnectedCallId
            };
            var result = await _mediator.Send(query).ConfigureAwait(false);

            // Dequeue runs only after a successful update that marks the user available; its
            // result is not inspected, so the response reflects only the status update.
            if (request.Available && !result.IsError)
            {
                var callWaitingDequeueQuery = new CallWaitingDequeueQuery() { UserId = userId, User = result.Data };
                await _mediator.Send(callWaitingDequeueQuery).ConfigureAwait(false);
            }

            // Any update error, whatever its code, maps to 400 with the result as the body.
            if (result.IsError)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }
            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }
    }
}
