/*
 * Hands the oldest waiting queued call to an agent who has become free. The handler checks that
 * the user is available and not busy, then collects the ids of the teams the user belongs to. It
 * takes the earliest-created queued call for any of those teams and asks the Twilio queue service
 * to dequeue it to the agent, with a reconnect callback URL. Only after that does it mark the
 * record "dequeued", assign the user and save.
 */
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallWaitingDequeueFeature
{
    public class CallWaitingDequeueQuery : IRequest<CallWaitingDequeueResponse>
    {
        public string? UserId { get; set; }
        public User? User { get; set; }
    }

    public class CallWaitingDequeueResponse : Response<CallRecord?>
    {
    }

    public class CallWaitingDequeueHandler : IRequestHandler<CallWaitingDequeueQuery, CallWaitingDequeueResponse>
    {
        private readonly IEntityRepository<Team> _teamRepository;
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICalleeService _calleeService;
        private readonly ICallQueueTwilioService _callQueueTwilioService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public CallWaitingDequeueHandler(IEntityRepository<Team> teamRepository, IEntityRepository<CallRecord> callRecordRepository,
            IUnitOfWork unitOfWork, ICalleeService calleeService, ICallQueueTwilioService callQueueTwilioService,
            ICallVoiceTwilioService callVoiceTwilioService)
        {
            _teamRepository = teamRepository;
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _calleeService = calleeService;
            _callQueueTwilioService = callQueueTwilioService;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<CallWaitingDequeueResponse> Handle(CallWaitingDequeueQuery request, CancellationToken cancellationToken)
        {
            var user = request.User;
            // A missing, unavailable or busy user gets an empty response, with no Data and no
            // error.
            if (user == null || !_calleeService.IsAvailable(user) || _calleeService.IsBusy(user))
            {
                return new CallWaitingDequeueResponse();
            }

            var teamIds = (await _teamRepository.GetAsync(t =>
                t.TenantCode == user.TenantCode && t.IsDeleted == false && t.UserIds.Contains(user.Id)).ConfigureAwait(false)).Select(t => t.Id).ToList();
            var queued = await _callRecordRepository.GetAsync(c => c.TenantCode == user.TenantCode && c.IsDeleted == false
                && c.Status == CallStatuses.Queued && c.TeamId != null && teamIds.Contains(c.TeamId)).ConfigureAwait(false);
            // Only the single earliest record by CreatedAt is considered. If it has no RemoteId
            // the response is empty and later queued calls are not tried. If the user is in no
            // team, teamIds is empty and nothing matches.
            var oldest = queued.OrderBy(c => c.CreatedAt).FirstOrDefault();
            if (oldest?.RemoteId == null)
            {
                return new CallWaitingDequeueResponse();
            }

            try
            {
                // The reconnect URL carries the user id, the tenant code and the call record id as
                // parameters.
                await _callQueueTwilioService.DequeueToAgentAsync(user.TenantCode, oldest.RemoteId, _callVoiceTwilioService.CallbackUrl(
                    "twilio/call/reconnect",
                    new Dictionary<string, string?> { ["userId"] = user.Id, ["tenantCode"] = user.TenantCode, ["callRecordId"] = oldest.Id })).ConfigureAwait(false);
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                // A Twilio failure returns SystemError with the exception message before the
                // record is touched, so the call stays Queued.
                return Response.Fail<CallWaitingDequeueResponse>(ErrorCodes.SystemError, exception.Message);
            }

            oldest.Status = "dequeued";
            oldest.UserId = user.Id;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CallWaitingDequeueResponse { Data = oldest };
        }
    }
}
