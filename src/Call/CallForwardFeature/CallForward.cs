using cyvitix.services.call.HoldCallFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallForwardFeature
{
    public class CallForwardRequest
    {
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? PhoneNumber { get; set; }
        public string? CallRecordId { get; set; }
        public string? CallDirection { get; set; }
    }

    public class CallForwardCommand : CallForwardRequest, IRequest<CallLegResponse>
    {
    }

    public class CallForwardHandler : IRequestHandler<CallForwardCommand, CallLegResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallTransferService _callTransferService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;
        private readonly IRequestContext _requestContext;

        public CallForwardHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callTransferService = callTransferService;
            _callVoiceTwilioService = callVoiceTwilioService;
            _requestContext = requestContext;
        }

        public Task<CallLegResponse> Handle(CallForwardCommand request, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(request.UserId) && string.IsNullOrEmpty(request.TeamId) && string.IsNullOrEmpty(request.PhoneNumber))
            {
                return Task.FromResult(Response.Fail<CallLegResponse>(ErrorCodes.ValidationError, "A user, team or phone number to forward to is required."));
            }

            return _callRecordRepository.RedirectOtherPartyAsync(_unitOfWork, _callTransferService, _requestContext.TenantCode, request.CallRecordId,
                callRecord => _callVoiceTwilioService.CallbackUrl("twilio/call/reconnect", new Dictionary<string, string?>
                {
                    ["userId"] = request.UserId, ["teamId"] = request.TeamId, ["phoneNumber"] = request.PhoneNumber,
                    ["callDirection"] = request.CallDirection, ["tenantCode"] = callRecord.TenantCode, ["callRecordId"] = callRecord.Id,
                    ["callWasForwarded"] = "True"
                }),
                callRecord => callRecord.IsOnHold = false);
        }
    }
}
