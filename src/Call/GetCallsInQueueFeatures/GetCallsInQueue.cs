/*
 * Counts the queued calls of one team in the current tenant. The team must exist and not be
 * deleted; otherwise the handler returns a validation error naming the team id. The count covers
 * non-deleted call records of that team whose Status equals CallStatuses.Queued, and it is
 * returned as the response data.
 */
namespace cyvitix.services.call.GetCallsInQueueFeatures
{
    public class GetCallsInQueueQuery : IRequest<GetCallsInQueueResponse>
    {
        public string? Id { get; set; }
    }

    public class GetCallsInQueueResponse : Response<int>
    {
    }

    public class GetCallsInQueueHandler : IRequestHandler<GetCallsInQueueQuery, GetCallsInQueueResponse>
    {
        private readonly IEntityRepository<Team> _teamRepository;
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IRequestContext _requestContext;

        public GetCallsInQueueHandler(IEntityRepository<Team> teamRepository, IEntityRepository<CallRecord> callRecordRepository,
            IRequestContext requestContext)
        {
            _teamRepository = teamRepository;
            _callRecordRepository = callRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<GetCallsInQueueResponse> Handle(GetCallsInQueueQuery request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            var team = await _teamRepository.GetFirstOrDefaultAsync(t =>
                t.Id == request.Id && t.TenantCode == tenantCode && t.IsDeleted == false).ConfigureAwait(false);
            if (team == null)
            {
                return Response.Fail<GetCallsInQueueResponse>(ErrorCodes.ValidationError, $"Team {request.Id} was not found.");
            }

            // The matching records are fetched and the Count of the result is returned. An empty
            // queue gives 0, not an error.
            var queued = await _callRecordRepository.GetAsync(c =>
                c.TenantCode == tenantCode && c.IsDeleted == false && c.TeamId == team.Id && c.Status == CallStatuses.Queued).ConfigureAwait(false);
            return new GetCallsInQueueResponse { Data = queued.Count };
        }
    }
}
