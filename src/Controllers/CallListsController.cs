/*
 * Exposes call-list endpoints under api/v1/calllist, and each one requires an authenticated
 * caller. Every action has the same shape: it copies route, query or body values into a MediatR
 * request and sends it through the injected mediator. On success it sets the response's
 * HttpStatusCode text to "OK" and returns 200. When the handler's response reports IsError,
 * ProcessError maps its first error code to a 500, 404, 400 or 401 reply. Only CreateCallList
 * reads the request context, and it does so to record the creator.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using cyvitix.services.call.CallListFeature.CreateCallList;
using cyvitix.services.call.CallListFeature.DeleteCallList;
using cyvitix.services.call.CallListFeature.GetCallListById;
using cyvitix.services.call.CallListFeature.GetCallLists;
using cyvitix.services.call.CallListFeature.SearchLists;
using cyvitix.services.call.CallListFeature.UpdateCallList;
using cyvitix.services.call.CallListFeature.UpdateCallListWithContacts;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Context;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.host.Controllers
{
    [Produces("application/json")]
    [Route("api/v1/calllist")]
    [Authorize]
    public class CallListsController : Controller
    {
        /// <summary>
        /// Sends each command or query to its handler; the controller holds no call-list logic
        /// itself.
        /// </summary>
        private readonly IMediator _mediator;
        /// <summary>
        /// Per-request caller identity; it supplies CreatorId when a list is created.
        /// </summary>
        private readonly IRequestContext _userContext;

        public CallListsController(IMediator mediator, IRequestContext userContext)
        {
            _mediator = mediator;
            _userContext = userContext;
        }

        /// <summary>
        /// The optional userId and the showAll flag go to the handler unchanged. A missing showAll
        /// binds as false and a missing userId as null, so any filtering by user happens in the
        /// handler.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(GetCallListsResponse), 200)]
        [ProducesResponseType(typeof(GetCallListsResponse), 404)]
        [ProducesResponseType(typeof(GetCallListsResponse), 400)]
        public async Task<IActionResult> GetCallLists([FromQuery] string? userId, [FromQuery] bool showAll)
        {
            IRequest<GetCallListsResponse> query = new GetCallListsQuery
            {
                UserId = userId, 
                ShowAll = showAll,
            };
            var result = await _mediator.Send(query).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            // The status is stored as the enum member's name, so the body carries the text "OK"
            // rather than the number 200.
            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// The id segment is taken as a raw string with no format check here. The handler's error
        /// code decides whether a bad id gives a 404 or a 400.
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(GetCallListByIdResponse), 200)]
        [ProducesResponseType(typeof(GetCallListByIdResponse), 404)]
        [ProducesResponseType(typeof(GetCallListByIdResponse), 400)]
        public async Task<IActionResult> GetCallListById([FromRoute] string id)
        {
            IRequest<GetCallListByIdResponse> query = new GetCallListByIdQuery
            {
                CallListId = id,
            };
            var result = await _mediator.Send(query).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Routing gives literal segments precedence over parameters, so GET api/v1/calllist/search
        /// reaches this action and not GetCallListById.
        /// </summary>
        [HttpGet("search")]
        [ProducesResponseType(typeof(SearchCallListResponse), 200)]
        [ProducesResponseType(typeof(SearchCallListResponse), 404)]
        [ProducesResponseType(typeof(SearchCallListResponse), 400)]
        public async Task<IActionResult> SearchCallLists([FromQuery] int pageSize = 25, [FromQuery] int pageOffset = 0, [FromQuery] string query = "", [FromQuery] string orderBy = "", [FromQuery] string order = "desc")
        {
            // Defaults apply to each missing query parameter. For example, ?query=abc gives
            // PageSize 25, PageOffset 0 and Order "desc". Values are not range-checked here, so a
            // zero or negative page size is left to the handler.
            IRequest<SearchCallListResponse> searchQuery = new SearchCallListQuery
            {
                Query = query,
                OrderBy = orderBy,
                Order = order,
                PageSize = pageSize,
                PageOffset = pageOffset,
            };
            var result = await _mediator.Send(searchQuery).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        [HttpPost]
        [ProducesResponseType(typeof(CreateCallListResponse), 200)]
        [ProducesResponseType(typeof(CreateCallListResponse), 404)]
        [ProducesResponseType(typeof(CreateCallListResponse), 400)]
        public async Task<IActionResult> CreateCallList([FromBody] CreateCallListRequest createCallListRequest)
        {
            // CreatorId comes from the authenticated request context, not from the request body.
            IRequest<CreateCallListResponse> command = new CreateCallListCommand
            {
                Name = createCallListRequest.Name,
                Filters = createCallListRequest.Filters,
                ContactIds = createCallListRequest.ContactIds,
                SelectAll = createCallListRequest.SelectAll,
                CreatorId = _userContext.UserId,
                CreatorName = ""
            };
            var result = await _mediator.Send(command).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        [HttpPut("{id}")]
        [ProducesResponseType(typeof(UpdateCallListResponse), 200)]
        [ProducesResponseType(typeof(UpdateCallListResponse), 404)]
        [ProducesResponseType(typeof(UpdateCallListResponse), 400)]
        public async Task<IActionResult> UpdateCallList(string id, [FromBody] UpdateCallListRequest updateCallListRequest)
        {
            // The id has no [FromRoute] attribute but still binds from the {id} route value, and
            // the body supplies the rest of the list.
            IRequest<UpdateCallListResponse> command = new UpdateCallListCommand
            {
                Id = id,
                Name = updateCallListRequest.Name,
                Filters = updateCallListRequest.Filters,
                ContactIds = updateCallListRequest.ContactIds,
                SelectAll = updateCallListRequest.SelectAll,
            };
            var result = await _mediator.Send(command).ConfigureAwait(false);
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        [HttpPut("{id}/contacts")]
        [ProducesResponseType(typeof(UpdateCallListWithContactsResponse), 200)]
        [ProducesResponseType(typeof(UpdateCallListWithContactsResponse), 404)]
        [ProducesResponseType(typeof(UpdateCallListWithContactsResponse), 400)]
        public async Task<IActionResult> UpdateCallListWithContacts(string id, [FromBody] UpdateCallListWithContactsRequest updateCallListRequest)
        {
            // Replace is forwarded unchanged; the handler decides how it alters the list's
            // contacts.
            IRequest<UpdateCallListWithContactsResponse> command = new UpdateCallListWithContactsCommand
            {
                Id = id,
                ContactIds = updateCallListRequest.ContactIds,
                Replace = updateCallListRequest.Replace
            };
            var result = await _mediator.Send(command).ConfigureAwait(false);
            
            if (result.IsError)
            {
                return ProcessError(result);
            }

            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        [HttpDelete]
        [ProducesResponseType(typeof(DeleteCallListResponse), 200)]
        [ProducesResponseType(typeof(DeleteCallListResponse), 404)]
        [ProducesResponseType(typeof(DeleteCallListResponse), 400)]
        public async Task<IActionResult> DeleteCallList([FromQuery] List<string> ids)
        {
            // ids binds from repeated query keys, so ?ids=a&ids=b gives a two-item list.
            IRequest<DeleteCallListResponse> command = new DeleteCallListCommand
            {
                Ids = ids,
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
        /// Chooses the HTTP result from the first error only. Any further errors stay in the body
        /// but do not affect the status. The code string is parsed by name, so "DataNotFound"
        /// selects the 404 branch.
        /// </summary>
        private IActionResult ProcessError<T>(Response<T> result)
        {
            // The TryParse result is ignored, so an unparseable code leaves errType at the enum's
            // default value for the comparisons below.
            Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errType);
            if (errType == ErrorCodes.InternalServerError)
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(500, result);

            }
            else if (errType == ErrorCodes.DataNotFound)
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                return NotFound(result);

            }
            else if (errType == ErrorCodes.BadRequest)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }
            else if (errType == ErrorCodes.Unauthenticated)
            {
                result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                // Unlike the other branches, this returns a bare 401 without the result, so the
                // status text just set is not sent.
                return this.Unauthorized();
            }
            // A code with no branch above falls back to a 400 with the body.
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);

        }
    }
}
