/*
 * Re-runs call routing for an existing call. It looks up the call record, then sends a
 * CallRouteQuery for the same tenant, team and caller, using the record's remote id as the call
 * SID.
 */
using cyvitix.services.call.CallRouteFeature;

namespace cyvitix.services.call.CallAllTeamMembersFeature
{
    public class CallAllTeamMembersCommand : IRequest<CallRouteResponse>
    {
        public string? TenantCode { get; set; }
        public string? CorrelationToken { get; set; }
        public string? TeamId { get; set; }
        public string? CallRecordId { get; set; }
        public string? From { get; set; }
    }

    public class CallAllTeamMembersHandler : IRequestHandler<CallAllTeamMembersCommand, CallRouteResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IMediator _mediator;

        public CallAllTeamMembersHandler(IEntityRepository<CallRecord> callRecordRepository, IMediator mediator)
        {
            _callRecordRepository = callRecordRepository;
            _mediator = mediator;
        }

        public async Task<CallRouteResponse> Handle(CallAllTeamMembersCommand request, CancellationToken cancellationToken)
        {
            // The record is looked up by tenant and id. If none is found, CallSid is sent as null
            // instead of the handler failing here.
            var callRecord = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.CallRecordId).ConfigureAwait(false);
            // The routing result is returned unchanged, and the same cancellation token is passed
            // along.
            return await _mediator.Send(new CallRouteQuery
            {
                TenantCode = request.TenantCode,
                CorrelationToken = request.CorrelationToken,
                TeamId = request.TeamId,
                CallSid = callRecord?.RemoteId,
                From = request.From
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
