/*
 * Decides where an incoming call goes: the team that takes it and the members who can be offered
 * it, or that the call should hang up. The team is chosen by route code first, then by explicit
 * team id, then by the router's route for the dialed number. If the call's record exists, it is
 * given the team and marked queued when no member is available.
 */
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallRouteFeature
{
    public class CallRouteRequest
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? CallSid { get; set; }
        public string? TenantCode { get; set; }
        public string? CorrelationToken { get; set; }
        public string? RouteCode { get; set; }
    }

    /// <summary>
    /// When either status equals "completed", routing ends with a hang-up.
    /// </summary>
    public class CallRouteQuery : CallRouteRequest, IRequest<CallRouteResponse>
    {
        public string? TeamId { get; set; }
        public string? ReconnectToTeamId { get; set; }
        public string? CallStatus { get; set; }
        public string? DialCallStatus { get; set; }
    }

    public class CallRoute
    {
        /// <summary>
        /// When HangUpCall is true, the handler leaves every other field at its default.
        /// </summary>
        public bool HangUpCall { get; set; }
        public string? TenantCode { get; set; }
        public string? TeamId { get; set; }
        public string? CallRecordId { get; set; }
        public string? From { get; set; }
        public List<string> AvailableUserIds { get; set; } = new();
    }

    public class CallRouteResponse : Response<CallRoute>
    {
    }

    public class CallRouteHandler : IRequestHandler<CallRouteQuery, CallRouteResponse>
    {
        private readonly IEntityRepository<Team> _teamRepository;
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallRouter _callRouter;
        private readonly ICalleeService _calleeService;

        public CallRouteHandler(IEntityRepository<Team> teamRepository, IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallRouter callRouter, ICalleeService calleeService)
        {
            _teamRepository = teamRepository;
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callRouter = callRouter;
            _calleeService = calleeService;
        }

        public async Task<CallRouteResponse> Handle(CallRouteQuery request, CancellationToken cancellationToken)
        {
            var tenantCode = request.TenantCode;
            // This check runs before any lookup, so a completed call or dial leg never reaches the
            // repositories.
            if (request.CallStatus == CallStatuses.Completed || request.DialCallStatus == CallStatuses.Completed)
            {
                return new CallRouteResponse { Data = new CallRoute { HangUpCall = true } };
            }

            Team? team;
            // A request carrying both RouteCode and TeamId uses RouteCode alone. If that RouteCode
            // matches no team, the call hangs up without falling back to TeamId.
            if (!string.IsNullOrEmpty(request.RouteCode))
            {
                team = await _teamRepository.GetFirstOrDefaultAsync(t =>
                    t.TenantCode == tenantCode && t.IsDeleted == false && t.RouteCode == request.RouteCode).ConfigureAwait(false);
            }
            else if (!string.IsNullOrEmpty(request.TeamId))
            {
                team = await _teamRepository.GetFirstOrDefaultAsync(t =>
                    t.TenantCode == tenantCode && t.IsDeleted == false && t.Id == request.TeamId).ConfigureAwait(false);
            }
            else
            {
                // A null route and a route without a team both lead to the hang-up below.
                team = (await _callRouter.GetRouteAsync(tenantCode, request.To).ConfigureAwait(false))?.Team;
            }

            if (team == null)
            {
                return new CallRouteResponse { Data = new CallRoute { HangUpCall = true } };
            }

            // When DialCallStatus is present, members are not queried. The empty list then also
            // marks the record as queued.
            var availableUsers = string.IsNullOrEmpty(request.DialCallStatus)
                ? await _calleeService.GetAvailableMembersAsync(team).ConfigureAwait(false)
                : new List<User>();
            var callRecord = await _callRecordRepository.GetFirstOrDefaultAsync(c =>
                c.TenantCode == tenantCode && c.IsDeleted == false && c.RemoteId == request.CallSid).ConfigureAwait(false);
            // A missing call record is not an error. Routing still returns the team, with
            // CallRecordId null.
            if (callRecord != null)
            {
                callRecord.TeamId = team.Id;
                // For example, a team with no available members sets the status to "queued" and
                // returns an empty AvailableUserIds.
                if (availableUsers.Count == 0)
                {
                    callRecord.Status = CallStatuses.Queued;
                }

                await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            return new CallRouteResponse
            {
                Data = new CallRoute
                {
                    TenantCode = tenantCode,
                    TeamId = team.Id,
                    CallRecordId = callRecord?.Id,
                    From = request.From,
                    AvailableUserIds = availableUsers.Select(u => u.Id).ToList()
                }
            };
        }
    }
}
