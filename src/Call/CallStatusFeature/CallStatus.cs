/*
 * Keeps call records in step with call-progress callbacks. CallStatusHandler finds the record,
 * records a child leg and sets the status. On a live status it stamps the start time and links the
 * user; on an end status it stamps the end time, works out the duration and unlinks the user. It
 * then saves once. ConferenceCallStatusHandler applies conference events to a record found by id:
 * it copies the conference sid and name, tracks the other participant's leg and hold state, and
 * marks the record completed when the conference ends.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using CYVITIX.Service.Datastore.Postgres.Models.Call;

namespace cyvitix.services.call.CallStatusFeature
{
    public class SkipFunctionRequest : CallProgressEvent
    {
        public string? ErrorCode { get; set; }
    }

    public class CallStatusRequest
    {
        public string? UserId { get; set; }
        public string? ContactId { get; set; }
        public string? CallType { get; set; }
        public CallProgressEvent CallEvent { get; set; } = new();
        public bool CallWasOnHold { get; set; }
        public string? CallRemoteId { get; set; }
        public string? CallRecordId { get; set; }
    }

    public class CallStatusCommand : IRequest<CallStatusResponse>
    {
        public string? TenantCode { get; set; }
        public string? UserId { get; set; }
        public string? ContactId { get; set; }
        public CallType CallType { get; set; }
        public CallProgressEvent CallProgressEvent { get; set; } = new();
        public bool CallWasOnHold { get; set; }
        public string? CallRemoteId { get; set; }
        public string? CallRecordId { get; set; }
    }

    public class CallStatusResponse : Response<CallRecord>
    {
        public CallStatusResponse()
        {
        }

        public CallStatusResponse(Error error) : base(error)
        {
        }
    }

    public class CallStatusHandler : IRequestHandler<CallStatusCommand, CallStatusResponse>
    {
        /// <summary>
        /// Statuses that count as a connected call. Matching is exact and case-sensitive, so any
        /// other value, such as "ringing", only updates Status.
        /// </summary>
        private static readonly string[] LiveStatuses = { "in-progress", "answered" };
        /// <summary>
        /// Statuses that close the call and trigger the end time, the duration and unlinking the
        /// user.
        /// </summary>
        private static readonly string[] EndStatuses = { "completed", "busy", "failed", "no-answer", "canceled" };
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IEntityRepository<User> _userRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ITimeProvider _timeProvider;
        private readonly IRequestContext _requestContext;

        public CallStatusHandler(IEntityRepository<CallRecord> callRecordRepository, IEntityRepository<User> userRepository, IUnitOfWork unitOfWork,
            ITimeProvider timeProvider, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _userRepository = userRepository;
            _unitOfWork = unitOfWork;
            _timeProvider = timeProvider;
            _requestContext = requestContext;
        }

        public async Task<CallStatusResponse> Handle(CallStatusCommand request, CancellationToken cancellationToken)
        {
            // A tenant given on the command takes precedence over the one in the request context.
            var tenantCode = request.TenantCode ?? _requestContext.TenantCode;
            var progress = request.CallProgressEvent;
            // Looks up by CallRecordId first. If that finds nothing, it takes the first
            // non-deleted record in the tenant whose RemoteId equals the event's CallSid or its
            // ParentCallSid, so events from a child leg still reach the parent's record.
            var callRecord = await _callRecordRepository.FindByIdAsync(tenantCode, request.CallRecordId).ConfigureAwait(false)
                ?? await _callRecordRepository.GetFirstOrDefaultAsync(c => c.TenantCode == tenantCode && c.IsDeleted == false
                    && (c.RemoteId == progress.CallSid || c.RemoteId == progress.ParentCallSid)).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<CallStatusResponse>(ErrorCodes.NotFound, $"No call record for call {progress.CallSid}.");
            }

            // When the event belongs to a child leg (it has a parent sid and its CallSid is not
            // the record's own RemoteId), that leg's sid is kept as ChildRemoteId. Later child
            // events overwrite it.
            if (!string.IsNullOrEmpty(progress.ParentCallSid) && progress.CallSid != callRecord.RemoteId)
            {
                callRecord.ChildRemoteId = progress.CallSid;
            }

            callRecord.Status = progress.CallStatus;
            var live = LiveStatuses.Contains(progress.CallStatus);
            var ended = EndStatuses.Contains(progress.CallStatus);
            var userId = request.UserId ?? callRecord.UserId;
            // The user id comes from the command, or else from the record, and the user is loaded
            // only for live or end statuses. The user may be null, in which case only the record
            // changes.
            var user = live || ended
                ? await _userRepository.GetFirstOrDefaultAsync(u => u.Id == userId && u.TenantCode == tenantCode && u.IsDeleted == false).ConfigureAwait(false)
                : null;
            if (live)
            {
                // ??= keeps the first start time, so repeated "answered" and "in-progress" events
                // do not move it.
                callRecord.StartTime ??= _timeProvider.UtcNow;
                if (user != null)
                {
                    user.ConnectedCallId = callRecord.Id;
                }
            }
            else if (ended)
            {
                callRecord.EndTime = _timeProvider.UtcNow;
                // Uses the provider's CallDuration when it is positive; otherwise it takes end
                // minus start, truncated to whole seconds. Example: a start of 10:00:00.0 and an
                // end of 10:02:30.8 give 150. With no start time the difference is end minus end,
                // which gives 0.
                callRecord.DurationInSeconds = progress.CallDuration > 0
                    ? progress.CallDuration
                    : (int)(callRecord.EndTime - (callRecord.StartTime ?? callRecord.EndTime)).Value.TotalSeconds;
                // Unlinks the user only if it still points at this call, so a link to a different
                // call is left intact.
                if (user?.ConnectedCallId == callRecord.Id)
                {
                    user.ConnectedCallId = null;
                }
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CallStatusResponse { Data = callRecord };
        }
    }
}

namespace cyvitix.services.call.ConferenceCallStatusFeature
{
    public class ConferenceCallStatusRequest
    {
        public string? UserId { get; set; }
        public string? ContactId { get; set; }
        public string? CallType { get; set; }
        public ConferenceCallProgressEvent CallEvent { get; set; } = new();
        public bool CallWasOnHold { get; set; }
        public string? CallRemoteId { get; set; }
        public string? CallRecordId { get; set; }
        public string? CallForwardChainReference { get; set; }
    }

    public class ConferenceCallStatusCommand : IRequest<ConferenceCallStatusResponse>
    {
        public string? UserId { get; set; }
        public string? ContactId { get; set; }
        public CallType CallType { get; set; }
        public ConferenceCallProgressEvent CallProgressEvent { get; set; } = new();
        public bool CallWasOnHold { get; set; }
        public string? CallRemoteId { get; set; }
        public string? CallRecordId { get; set; }
        public string? CallForwardChainReference { get; set; }
    }

    public class ConferenceCallStatusResponse : Response<CallRecord>
    {
    }

    public class ConferenceCallStatusHandler : IRequestHandler<ConferenceCallStatusCommand, ConferenceCallStatusResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public ConferenceCallStatusHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Uses only the tenant from the request context. The record is found by CallRecordId
        /// through UpdateAsync, with NotFound as the error code.
        /// </summary>
        public async Task<ConferenceCallStatusResponse> Handle(ConferenceCallStatusCommand request, CancellationToken cancellationToken)
        {
            var progress = request.CallProgressEvent;
            return await _callRecordRepository.UpdateAsync<ConferenceCallStatusResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.NotFound, callRecord =>
                {
                    // A null value in the event keeps what the record already holds.
                    callRecord.ConferenceSid = progress.ConferenceSid ?? callRecord.ConferenceSid;
                    callRecord.ConferenceName = progress.FriendlyName ?? callRecord.ConferenceName;
                    // True only for a participant leg that is neither the record's own RemoteId
                    // nor the command's CallRemoteId.
                    var otherParty = progress.CallSid != null && progress.CallSid != callRecord.RemoteId && progress.CallSid != request.CallRemoteId;
                    switch (progress.StatusCallbackEvent)
                    {
                        case "participant-join" when otherParty:
                            callRecord.ChildRemoteId = progress.CallSid;
                            break;
                        // The when guard covers both hold patterns, so hold changes on this call's
                        // own legs are ignored. Any event not listed here only updates the sid and
                        // name.
                        case "participant-hold" or "participant-unhold" when otherParty:
                            callRecord.IsOnHold = progress.Hold;
                            break;
                        case "conference-end":
                            callRecord.Status = CallStatuses.Completed;
                            break;
                    }

                    return null;
                }).ConfigureAwait(false);
        }
    }
}
