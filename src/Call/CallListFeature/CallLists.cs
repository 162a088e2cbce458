/*
 * Handles the call list lifecycle: creation, field updates, contact changes, lookup, listing,
 * paged search and soft deletion. Every handler scopes its work to the tenant from the request
 * context, and the queries built here skip rows marked IsDeleted. Writing handlers change the
 * loaded or added entity in memory and then persist it with the unit of work's SaveChangesAsync,
 * returning that same entity.
 */
namespace cyvitix.services.call.CallListFeature.GetCallListById
{
    public class GetCallListByIdQuery : IRequest<GetCallListByIdResponse>
    {
        public string? CallListId { get; set; }
    }

    public class GetCallListByIdResponse : Response<CallList>
    {
    }

    public class GetCallListByIdHandler : IRequestHandler<GetCallListByIdQuery, GetCallListByIdResponse>
    {
        private readonly IEntityRepository<CallList> _callListRepository;
        private readonly IRequestContext _requestContext;

        public GetCallListByIdHandler(IEntityRepository<CallList> callListRepository, IRequestContext requestContext)
        {
            _callListRepository = callListRepository;
            _requestContext = requestContext;
        }

        public async Task<GetCallListByIdResponse> Handle(GetCallListByIdQuery request, CancellationToken cancellationToken)
        {
            // A missing list is a DataNotFound failure, not an empty success.
            var callList = await _callListRepository.FindByIdAsync(_requestContext.TenantCode, request.CallListId).ConfigureAwait(false);
            return callList == null
                ? Response.Fail<GetCallListByIdResponse>(ErrorCodes.DataNotFound, $"Call list {request.CallListId} was not found.")
                : new GetCallListByIdResponse { Data = callList };
        }
    }
}

namespace cyvitix.services.call.CallListFeature.GetCallLists
{
    public class GetCallListsQuery : IRequest<GetCallListsResponse>
    {
        public string? UserId { get; set; }
        public bool ShowAll { get; set; }
    }

    public class GetCallListsResponse : Response<List<CallList>>
    {
    }

    public class GetCallListsHandler : IRequestHandler<GetCallListsQuery, GetCallListsResponse>
    {
        private readonly IEntityRepository<CallList> _callListRepository;
        private readonly IRequestContext _requestContext;

        public GetCallListsHandler(IEntityRepository<CallList> callListRepository, IRequestContext requestContext)
        {
            _callListRepository = callListRepository;
            _requestContext = requestContext;
        }

        public async Task<GetCallListsResponse> Handle(GetCallListsQuery request, CancellationToken cancellationToken)
        {
            // With no UserId in the query, the signed-in user is used. ShowAll drops the creator
            // filter so that all of the tenant's lists come back, newest first.
            var creatorId = request.UserId ?? _requestContext.UserId;
            var callLists = await _callListRepository.GetAsync(c => c.TenantCode == _requestContext.TenantCode && c.IsDeleted == false
                && (request.ShowAll || c.CreatorId == creatorId)).ConfigureAwait(false);
            return new GetCallListsResponse { Data = callLists.OrderByDescending(c => c.CreatedAt).ToList() };
        }
    }
}

namespace cyvitix.services.call.CallListFeature.SearchLists
{
    public class SearchCallListQuery : IRequest<SearchCallListResponse>
    {
        public string? Query { get; set; }
        public string? OrderBy { get; set; }
        public string? Order { get; set; }
        public int PageSize { get; set; }
        public int PageOffset { get; set; }
    }

    public class SearchCallListResponse : Response<List<CallList>>
    {
    }

    public class SearchCallListHandler : IRequestHandler<SearchCallListQuery, SearchCallListResponse>
    {
        private readonly IEntityRepository<CallList> _callListRepository;
        private readonly IRequestContext _requestContext;

        public SearchCallListHandler(IEntityRepository<CallList> callListRepository, IRequestContext requestContext)
        {
            _callListRepository = callListRepository;
            _requestContext = requestContext;
        }

        public async Task<SearchCallListResponse> Handle(SearchCallListQuery request, CancellationToken cancellationToken)
        {
            // PageOffset counts pages, not rows. A size of zero or less, or a negative offset, is
            // refused before any query runs.
            if (request.PageSize <= 0 || request.PageOffset < 0)
            {
                return Response.Fail<SearchCallListResponse>(ErrorCodes.BadRequest, "Page size must be positive and page offset not negative.");
            }

            var query = request.Query ?? string.Empty;
            // The tenant's lists are loaded and then filtered by name in memory, ignoring case. A
            // null name counts as empty and so matches only an empty query.
            var matches = (await _callListRepository.GetAsync(c => c.TenantCode == _requestContext.TenantCode && c.IsDeleted == false)
                .ConfigureAwait(false)).Where(c => (c.Name ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase));
            // Only "name", in any case, sorts by name. Any other OrderBy, including null, sorts by
            // CreatedAt.
            Func<CallList, object?> key = string.Equals(request.OrderBy, "name", StringComparison.OrdinalIgnoreCase) ? c => c.Name : c => c.CreatedAt;
            // Only "asc", in any case, sorts ascending. Anything else, including null, sorts
            // descending.
            var ordered = string.Equals(request.Order, "asc", StringComparison.OrdinalIgnoreCase) ? matches.OrderBy(key) : matches.OrderByDescending(key);
            // PageOffset 2 with PageSize 20 skips 40 lists and returns up to the next 20.
            return new SearchCallListResponse { Data = ordered.Skip(request.PageOffset * request.PageSize).Take(request.PageSize).ToList() };
        }
    }
}

namespace cyvitix.services.call.CallListFeature.CreateCallList
{
    public class CreateCallListRequest
    {
        public string? Name { get; set; }
        public List<string>? Filters { get; set; }
        public List<string>? ContactIds { get; set; }
        public bool SelectAll { get; set; }
    }

    public class CreateCallListCommand : CreateCallListRequest, IRequest<CreateCallListResponse>
    {
        public string? CreatorId { get; set; }
        public string? CreatorName { get; set; }
    }

    public class CreateCallListResponse : Response<CallList>
    {
    }

    public class CreateCallListHandler : IRequestHandler<CreateCallListCommand, CreateCallListResponse>
    {
        private readonly IEntityRepository<CallList> _callListRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CreateCallListHandler(IEntityRepository<CallList> callListRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callListRepository = callListRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<CreateCallListResponse> Handle(CreateCallListCommand request, CancellationToken cancellationToken)
        {
            // Names that are null, empty or only whitespace are refused.
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Response.Fail<CreateCallListResponse>(ErrorCodes.BadRequest, "A call list needs a name.");
            }

            // Null filter and contact lists become empty lists, so the new list never holds null
            // collections. The creator fields come from the command, not from the request context.
            var callList = await _callListRepository.AddAsync(new CallList
            {
                TenantCode = _requestContext.TenantCode,
                Name = request.Name,
                Filters = request.Filters ?? new List<string>(),
                ContactIds = request.ContactIds ?? new List<string>(),
                SelectAll = request.SelectAll,
                CreatorId = request.CreatorId,
                CreatorName = request.CreatorName
            }).ConfigureAwait(false);
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CreateCallListResponse { Data = callList };
        }
    }
}

namespace cyvitix.services.call.CallListFeature.UpdateCallList
{
    /// <summary>
    /// Updating binds the same body as creating, and the list id comes on the command.
    /// </summary>
    public class UpdateCallListRequest : CreateCallList.CreateCallListRequest
    {
    }

    public class UpdateCallListCommand : UpdateCallListRequest, IRequest<UpdateCallListResponse>
    {
        public string? Id { get; set; }
    }

    public class UpdateCallListResponse : Response<CallList>
    {
    }

    public class UpdateCallListHandler : IRequestHandler<UpdateCallListCommand, UpdateCallListResponse>
    {
        private readonly IEntityRepository<CallList> _callListRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public UpdateCallListHandler(IEntityRepository<CallList> callListRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callListRepository = callListRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<UpdateCallListResponse> Handle(UpdateCallListCommand request, CancellationToken cancellationToken)
        {
            var callList = await _callListRepository.FindByIdAsync(_requestContext.TenantCode, request.Id).ConfigureAwait(false);
            if (callList == null)
            {
                return Response.Fail<UpdateCallListResponse>(ErrorCodes.DataNotFound, $"Call list {request.Id} was not found.");
            }

            // Name, Filters and ContactIds keep their stored values only when the request sends
            // null. An empty or whitespace name is not refused here, unlike on create.
            callList.Name = request.Name ?? callList.Name;
            callList.Filters = request.Filters ?? callList.Filters;
            callList.ContactIds = request.ContactIds ?? callList.ContactIds;
            // SelectAll is a plain bool, so it is always overwritten, and a body that omits it
            // sets false.
            callList.SelectAll = request.SelectAll;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new UpdateCallListResponse { Data = callList };
        }
    }
}

namespace cyvitix.services.call.CallListFeature.UpdateCallListWithContacts
{
    public class UpdateCallListWithContactsRequest
    {
        public List<string>? ContactIds { get; set; }
        public bool Replace { get; set; }
    }

    public class UpdateCallListWithContactsCommand : UpdateCallListWithContactsRequest, IRequest<UpdateCallListWithContactsResponse>
    {
        public string? Id { get; set; }
    }

    public class UpdateCallListWithContactsResponse : Response<CallList>
    {
    }

    public class UpdateCallListWithContactsHandler : IRequestHandler<UpdateCallListWithContactsCommand, UpdateCallListWithContactsResponse>
    {
        private readonly IEntityRepository<CallList> _callListRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public UpdateCallListWithContactsHandler(IEntityRepository<CallList> callListRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callListRepository = callListRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<UpdateCallListWithContactsResponse> Handle(UpdateCallListWithContactsCommand request, CancellationToken cancellationToken)
        {
            var callList = await _callListRepository.FindByIdAsync(_requestContext.TenantCode, request.Id).ConfigureAwait(false);
            if (callList == null)
            {
                return Response.Fail<UpdateCallListWithContactsResponse>(ErrorCodes.DataNotFound, $"Call list {request.Id} was not found.");
            }

            // Replace swaps in the sent ids, so Replace with no ids empties the list. Otherwise
            // Union adds new ids and drops duplicates: stored [a, b] with sent [b, c] gives [a, b,
            // c].
            var contactIds = request.ContactIds ?? new List<string>();
            callList.ContactIds = request.Replace ? contactIds : callList.ContactIds.Union(contactIds).ToList();
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new UpdateCallListWithContactsResponse { Data = callList };
        }
    }
}

namespace cyvitix.services.call.CallListFeature.DeleteCallList
{
    public class DeleteCallListCommand : IRequest<DeleteCallListResponse>
    {
        /// <summary>
        /// Starts as an empty list so that a body without Ids still gives a list. An empty list
        /// matches nothing and ends in DataNotFound.
        /// </summary>
        public List<string> Ids { get; set; } = new();
    }

    public class DeleteCallListResponse : Response<List<string>>
    {
    }

    public class DeleteCallListHandler : IRequestHandler<DeleteCallListCommand, DeleteCallListResponse>
    {
        private readonly IEntityRepository<CallList> _callListRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public DeleteCallListHandler(IEntityRepository<CallList> callListRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callListRepository = callListRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<DeleteCallListResponse> Handle(DeleteCallListCommand request, CancellationToken cancellationToken)
        {
            // Ids that are unknown, belong to another tenant or are already deleted are skipped
            // without error. The handler fails only when none of them match.
            var callLists = await _callListRepository.GetAsync(c =>
                c.TenantCode == _requestContext.TenantCode && c.IsDeleted == false && request.Ids.Contains(c.Id)).ConfigureAwait(false);
            if (callLists.Count == 0)
            {
                return Response.Fail<DeleteCallListResponse>(ErrorCodes.DataNotFound, "None of the call lists was found.");
            }

            // Deletion is soft: the rows stay and only IsDeleted is set. The response lists just
            // the ids actually deleted, so asking for [x, y] when only x exists returns [x].
            callLists.ForEach(c => c.IsDeleted = true);
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new DeleteCallListResponse { Data = callLists.Select(c => c.Id).ToList() };
        }
    }
}
