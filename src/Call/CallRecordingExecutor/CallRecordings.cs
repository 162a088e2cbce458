/*
 * Handles call recordings in three steps: reacting to a recording status callback, storing
 * recording details on a call record, and finding a recording by its remote id. The executor
 * handler reads the tenant from its own command. When a call marked as voicemail finishes
 * recording, it emails the owner, then maps the callback fields into a CallRecordingRequest.
 * CallRecordingHandler creates or updates a Recording entry on a call record.
 * GetCallRecordingHandler looks the recording up again. CallRecordingRequest uses Duration and a
 * string RecordingService, while CallRecordingCommand uses DurationInSeconds and a
 * RecordingService value. Moving data from one to the other means mapping those fields.
 */
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.CallRecordingFeature.AddRecordingDetailsFeature;
using cyvitix.services.email.Services;

namespace cyvitix.services.call.CallRecordingFeature.AddRecordingDetailsFeature
{
    /// <summary>
    /// This is the shape the executor produces. Duration receives the seconds value from
    /// RecordingDuration.
    /// </summary>
    public class CallRecordingRequest
    {
        public string? CallRecordId { get; set; }
        public string? CallRemoteId { get; set; }
        public string? RecordingRemoteId { get; set; }
        public int Duration { get; set; }
        public int RecordingChannels { get; set; }
        public string? RemoteRecordingUrl { get; set; }
        public string? RecordingStatus { get; set; }
        public string? RecordingService { get; set; }
    }

    /// <summary>
    /// CallRecordingHandler reads this command. Every field here is copied onto the matching
    /// Recording entry.
    /// </summary>
    public class CallRecordingCommand : IRequest<CallRecordingResponse>
    {
        public string? CallRecordId { get; set; }
        public string? CallRemoteId { get; set; }
        public string? RecordingRemoteId { get; set; }
        public int DurationInSeconds { get; set; }
        public int RecordingChannels { get; set; }
        public string? RemoteRecordingUrl { get; set; }
        public string? RecordingStatus { get; set; }
        public RecordingService RecordingService { get; set; }
    }

    public class CallRecordingResponse : Response<CallRecord>
    {
        public CallRecordingResponse()
        {
        }

        /// <summary>
        /// Passes the given error to the base Response so a failed response can be built directly.
        /// </summary>
        public CallRecordingResponse(Error error) : base(error)
        {
        }
    }

    public class CallRecordingHandler : IRequestHandler<CallRecordingCommand, CallRecordingResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CallRecordingHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<CallRecordingResponse> Handle(CallRecordingCommand request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            // The record is found by internal id first. If that finds nothing, the handler takes
            // the first non-deleted record in the tenant whose RemoteId equals the call's remote
            // id, so a request that only knows the call's remote id still resolves.
            var callRecord = await _callRecordRepository.FindByIdAsync(tenantCode, request.CallRecordId).ConfigureAwait(false)
                ?? await _callRecordRepository.GetFirstOrDefaultAsync(c =>
                    c.TenantCode == tenantCode && c.IsDeleted == false && c.RemoteId == request.CallRemoteId).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<CallRecordingResponse>(ErrorCodes.RECORD_NOT_FOUND, $"Call record {request.CallRecordId} was not found.");
            }

            // Recordings are keyed by RecordingRemoteId. A repeat event for the same recording
            // updates it in place; for example, an in-progress event followed by a completed event
            // leaves one entry.
            var recording = callRecord.Recordings.FirstOrDefault(r => r.RecordingRemoteId == request.RecordingRemoteId);
            if (recording == null)
            {
                recording = new Recording { RecordingRemoteId = request.RecordingRemoteId };
                callRecord.Recordings.Add(recording);
            }

            // Every field is overwritten, including with nulls or zeros from the command.
            recording.RemoteRecordingUrl = request.RemoteRecordingUrl;
            recording.DurationInSeconds = request.DurationInSeconds;
            recording.RecordingChannels = request.RecordingChannels;
            recording.RecordingStatus = request.RecordingStatus;
            recording.RecordingService = request.RecordingService;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CallRecordingResponse { Data = callRecord };
        }
    }
}

namespace cyvitix.services.call.CallRecordingExecutor
{
    /// <summary>
    /// Property names match the parameters the provider posts with a recording status callback, so
    /// the payload binds without renaming.
    /// </summary>
    public class CallRecordingExecutorRequest
    {
        public string? AccountSid { get; set; }
        public string? CallSid { get; set; }
        public int RecordingChannels { get; set; }
        public int RecordingDuration { get; set; }
        public string? RecordingSid { get; set; }
        public string? RecordingSource { get; set; }
        public string? RecordingStatus { get; set; }
        public string? RecordingUrl { get; set; }
        public string? RecordingStartTime { get; set; }
    }

    /// <summary>
    /// These four names match the query keys that RecordingStatusCallbackUrl adds, so the callback
    /// carries its own tenant and record context.
    /// </summary>
    public class CallRecordingExecutorCommand : CallRecordingExecutorRequest, IRequest<CallRecordingExecutorResponse>
    {
        public string? TenantCode { get; set; }
        public string? CallRecordId { get; set; }
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
    }

    public class CallRecordingExecutorResponse : Response<CallRecordingRequest>
    {
    }

    public class CallRecordingExecutorHandler : IRequestHandler<CallRecordingExecutorCommand, CallRecordingExecutorResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IEntityRepository<User> _userRepository;
        private readonly IEmailService _emailService;
        private readonly ITenantCacheService _tenantCacheService;
        private readonly ILogger<CallRecordingExecutorHandler> _logger;

        public CallRecordingExecutorHandler(IEntityRepository<CallRecord> callRecordRepository, IEntityRepository<User> userRepository,
            IEmailService emailService, ITenantCacheService tenantCacheService, ILogger<CallRecordingExecutorHandler> logger)
        {
            _callRecordRepository = callRecordRepository;
            _userRepository = userRepository;
            _emailService = emailService;
            _tenantCacheService = tenantCacheService;
            _logger = logger;
        }

        public async Task<CallRecordingExecutorResponse> Handle(CallRecordingExecutorCommand request, CancellationToken cancellationToken)
        {
            // The command's TenantCode is used here, not a request context, because the callback
            // supplies the tenant itself.
            var callRecord = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<CallRecordingExecutorResponse>(ErrorCodes.RECORD_NOT_FOUND, $"Call record {request.CallRecordId} was not found.");
            }

            // Email goes out only when the call is marked voicemail and this event's
            // RecordingStatus equals "completed". Exact string equality is used.
            if (callRecord.Status == CallStatuses.Voicemail && request.RecordingStatus == CallStatuses.Completed)
            {
                // The user id from the callback wins; the call record's owner is the fallback.
                var userId = request.UserId ?? callRecord.UserId;
                var user = await _userRepository.GetFirstOrDefaultAsync(u => u.Id == userId && u.TenantCode == request.TenantCode && u.IsDeleted == false)
                    .ConfigureAwait(false);
                // No email is sent when the user is missing, deleted, or has no address.
                if (user?.Email != null)
                {
                    try
                    {
                        var tenantSettings = await _tenantCacheService.GetTenantSettingsAsync(request.TenantCode).ConfigureAwait(false);
                        await _emailService.SendVoicemailNotificationAsync(user.Email, callRecord.From, request.RecordingUrl, tenantSettings).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is HttpRequestException or MailKit.ServiceNotConnectedException or System.Net.Sockets.SocketException
                                                          or InvalidOperationException)
                    {
                        // The listed send failures are logged and swallowed, so a notification
                        // problem does not fail the callback. Any other exception still
                        // propagates.
                        _logger.LogError(exception, "Voicemail notification for call record {CallRecordId} failed", callRecord.Id);
                    }
                }
            }

            // The mapped data is returned whether or not an email went out. RecordingService is
            // not set here.
            return new CallRecordingExecutorResponse
            {
                Data = new CallRecordingRequest
                {
                    CallRecordId = callRecord.Id,
                    CallRemoteId = request.CallSid,
                    RecordingRemoteId = request.RecordingSid,
                    Duration = request.RecordingDuration,
                    RecordingChannels = request.RecordingChannels,
                    RemoteRecordingUrl = request.RecordingUrl,
                    RecordingStatus = request.RecordingStatus
                }
            };
        }
    }
}

namespace cyvitix.services.call.CallRecordingFeature.GetRecordingDetailsFeature
{
    public class GetCallRecordingQuery : IRequest<GetCallRecordingResponse>
    {
        public string? RemoteId { get; set; }
    }

    public class CallRecordingDetails
    {
        public Recording? Recording { get; set; }
        public CallRecord? CallRecord { get; set; }
    }

    public class GetCallRecordingResponse : Response<CallRecordingDetails>
    {
    }

    public class GetCallRecordingHandler : IRequestHandler<GetCallRecordingQuery, GetCallRecordingResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IRequestContext _requestContext;

        public GetCallRecordingHandler(IEntityRepository<CallRecord> callRecordRepository, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<GetCallRecordingResponse> Handle(GetCallRecordingQuery request, CancellationToken cancellationToken)
        {
            // Loads the tenant's non-deleted call records, then picks the first one with a
            // recording whose RecordingRemoteId equals the requested id.
            var callRecords = await _callRecordRepository.GetAsync(c => c.TenantCode == _requestContext.TenantCode && c.IsDeleted == false)
                .ConfigureAwait(false);
            var callRecord = callRecords.FirstOrDefault(c => c.Recordings.Any(r => r.RecordingRemoteId == request.RemoteId));
            return callRecord == null
                ? Response.Fail<GetCallRecordingResponse>(ErrorCodes.RECORD_NOT_FOUND, $"Recording {request.RemoteId} was not found.")
                : new GetCallRecordingResponse
                {
                    Data = new CallRecordingDetails
                    {
                        Recording = callRecord.Recordings.First(r => r.RecordingRemoteId == request.RemoteId), CallRecord = callRecord
                    }
                };
        }
    }
}
