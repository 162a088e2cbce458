/*
 * Picks the TwiML to return after a dial attempt. It hangs up if the dialled leg completed,
 * redirects to the diverting flow if the call's user has a diverting number, and otherwise records
 * a voicemail. VoicemailRequest carries the fields of the Twilio callback, and VoicemailCommand
 * adds the tenant, correlation token and call record id. Only the voicemail branch changes and
 * saves the call record, and it reads the tenant's greeting from the tenant cache after saving.
 */
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.Services;
using cyvitix.services.call.VoicemailCallFeature.Twilio.CallStatusCallBack;

namespace cyvitix.services.call.VoicemailCallFeature.Twilio.CallStatusCallBack
{
    public class VoicemailRequest
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? AccountSid { get; set; }
        public string? Direction { get; set; }
        public string? CallSid { get; set; }
        public string? DialCallSid { get; set; }
        public string? DialCallStatus { get; set; }
    }
}

namespace cyvitix.services.call.VoicemailCallFeature
{
    public class VoicemailCommand : VoicemailRequest, IRequest<VoicemailResponse>
    {
        public string? TenantCode { get; set; }
        public string? CorrelationToken { get; set; }
        public string? CallRecordId { get; set; }
    }

    public class VoicemailResponse : Response<string>
    {
    }

    public class VoicemailHandler : IRequestHandler<VoicemailCommand, VoicemailResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IEntityRepository<User> _userRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ITenantCacheService _tenantCacheService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public VoicemailHandler(IEntityRepository<CallRecord> callRecordRepository, IEntityRepository<User> userRepository, IUnitOfWork unitOfWork,
            ITenantCacheService tenantCacheService, ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRecordRepository = callRecordRepository;
            _userRepository = userRepository;
            _unitOfWork = unitOfWork;
            _tenantCacheService = tenantCacheService;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<VoicemailResponse> Handle(VoicemailCommand request, CancellationToken cancellationToken)
        {
            // When the dialled leg reports Completed, hang-up TwiML is returned without loading or
            // changing the call record.
            if (request.DialCallStatus == CallStatuses.Completed)
            {
                return new VoicemailResponse { Data = await _callVoiceTwilioService.GetHangUpTwimlAsync().ConfigureAwait(false) };
            }

            var callRecord = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<VoicemailResponse>(ErrorCodes.DataNotFound, $"Call record {request.CallRecordId} was not found.");
            }

            // The user is the one the call record is assigned to, scoped to the command's tenant
            // and not deleted. When none is found, user is null and the voicemail branch is taken.
            var user = await _userRepository.GetFirstOrDefaultAsync(u =>
                u.Id == callRecord.UserId && u.TenantCode == request.TenantCode && u.IsDeleted == false).ConfigureAwait(false);
            // A diverting number takes priority over voicemail. The call is redirected with a POST
            // to the "twilio/calldiverting" callback carrying the ids the next step needs, and the
            // record's status is left unchanged.
            if (!string.IsNullOrEmpty(user?.DivertingNumber))
            {
                // global:: is required because inside this namespace the name Twilio resolves to
                // the VoicemailCallFeature.Twilio namespace declared above, not to the Twilio
                // library.
                return new VoicemailResponse
                {
                    Data = _callVoiceTwilioService.Redirect(_callVoiceTwilioService.CallbackUrl("twilio/calldiverting", new Dictionary<string, string?>
                    {
                        ["tenantCode"] = request.TenantCode, ["userId"] = user.Id, ["correlationToken"] = request.CorrelationToken,
                        ["callSid"] = request.CallSid, ["callRecordId"] = callRecord.Id, ["from"] = request.From,
                        ["divertingNumber"] = user.DivertingNumber
                    }), global::Twilio.Http.HttpMethod.Post)
                };
            }

            // The Voicemail status is committed before the tenant settings are read, so a failure
            // while loading settings comes after the status change is saved.
            callRecord.Status = CallStatuses.Voicemail;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // When no settings are found, the greeting passed on is null.
            var tenantSettings = await _tenantCacheService.GetTenantSettingsAsync(request.TenantCode).ConfigureAwait(false);
            return new VoicemailResponse
            {
                Data = _callVoiceTwilioService.RecordVoicemail(tenantSettings?.VoicemailGreeting, _callVoiceTwilioService.RecordingStatusCallbackUrl(callRecord))
            };
        }
    }
}
