using cyvitix.services.call.HoldCallFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.HoldCallFeature
{
    public class CallLegRequest
    {
        public string? CallRecordId { get; set; }
    }

    public class CallLegResponse : Response<CallRecord>
    {
    }

    public static class CallLegs
    {
        public static Task<CallLegResponse> RedirectOtherPartyAsync(this IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallTransferService callTransferService, string? tenantCode, string? callRecordId, Func<CallRecord, string> url, Action<CallRecord> update) =>
            callRecordRepository.UpdateWithCallAsync<CallLegResponse>(unitOfWork, tenantCode, callRecordId, ErrorCodes.ValidationError, async callRecord =>
            {
                if (string.IsNullOrEmpty(callRecord.ChildRemoteId))
                {
                    return Response.Fail<CallLegResponse>(ErrorCodes.ValidationError, "The call has no other party's leg yet.");
                }

                try
                {
                    await callTransferService.RedirectAsync(tenantCode, callRecord.ChildRemoteId, url(callRecord)).ConfigureAwait(false);
                }
                catch (global::Twilio.Exceptions.TwilioException exception)
                {
                    return Response.Fail<CallLegResponse>(ErrorCodes.UnknownError, exception.Message);
                }

                update(callRecord);
                return (CallLegResponse?)null;
            });
    }
}

namespace cyvitix.services.call.HoldCallFeature.CallHangup
{
    public class CallHangupRequest : CallLegRequest
    {
    }

    public class CallHangupCommand : CallLegRequest, IRequest<CallLegResponse>
    {
    }

    public class CallHangupHandler : IRequestHandler<CallHangupCommand, CallLegResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallTransferService _callTransferService;
        private readonly IRequestContext _requestContext;

        public CallHangupHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callTransferService = callTransferService;
            _requestContext = requestContext;
        }

        public Task<CallLegResponse> Handle(CallHangupCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateWithCallAsync<CallLegResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId, ErrorCodes.ValidationError,
                async callRecord =>
                {
                    try
                    {
                        await _callTransferService.HangUpAsync(_requestContext.TenantCode, callRecord.RemoteId!).ConfigureAwait(false);
                    }
                    catch (global::Twilio.Exceptions.TwilioException exception)
                    {
                        return Response.Fail<CallLegResponse>(ErrorCodes.UnknownError, exception.Message);
                    }

                    callRecord.Status = CallStatuses.Completed;
                    return (CallLegResponse?)null;
                });
    }
}

namespace cyvitix.services.call.HoldCallFeature.Hold
{
    public class CallHoldRequest : CallLegRequest
    {
    }

    public class CallHoldCommand : CallLegRequest, IRequest<CallLegResponse>
    {
    }

    public class CallHoldHandler : IRequestHandler<CallHoldCommand, CallLegResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallTransferService _callTransferService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;
        private readonly IRequestContext _requestContext;

        public CallHoldHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callTransferService = callTransferService;
            _callVoiceTwilioService = callVoiceTwilioService;
            _requestContext = requestContext;
        }

        public Task<CallLegResponse> Handle(CallHoldCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.RedirectOtherPartyAsync(_unitOfWork, _callTransferService, _requestContext.TenantCode, request.CallRecordId,
                callRecord => _callVoiceTwilioService.CallbackUrl("twilio/call/hold", new Dictionary<string, string?> { ["callRecordId"] = callRecord.Id }),
                callRecord => callRecord.IsOnHold = true);
    }
}

namespace cyvitix.services.call.HoldCallFeature.Resume
{
    public class CallResumeRequest : CallLegRequest
    {
    }

    public class CallResumeCommand : CallLegRequest, IRequest<CallLegResponse>
    {
    }

    public class CallReconnectHandler : IRequestHandler<CallResumeCommand, CallLegResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallTransferService _callTransferService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;
        private readonly IRequestContext _requestContext;

        public CallReconnectHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callTransferService = callTransferService;
            _callVoiceTwilioService = callVoiceTwilioService;
            _requestContext = requestContext;
        }

        public Task<CallLegResponse> Handle(CallResumeCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.RedirectOtherPartyAsync(_unitOfWork, _callTransferService, _requestContext.TenantCode, request.CallRecordId,
                callRecord => _callVoiceTwilioService.CallbackUrl("twilio/call/reconnect", new Dictionary<string, string?>
                {
                    ["userId"] = callRecord.UserId, ["tenantCode"] = callRecord.TenantCode, ["callRecordId"] = callRecord.Id
                }),
                callRecord => callRecord.IsOnHold = false);
    }
}
