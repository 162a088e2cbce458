/*
 * Starts an outbound call. The handler checks that a tenant and a number to dial are given, and
 * reuses the call record named by CallRecordId or adds a new one for the tenant. It overwrites the
 * record's parties, campaign links and team, marks it as an outbound call with status "initiated",
 * and saves it. It then returns the string the Twilio voice service builds for dialling To from
 * From, with a status callback URL derived from the saved record.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallVoiceFeature
{
    public class CallVoiceRequest
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? FromId { get; set; }
        public string? ToId { get; set; }
        public string? CorrelationToken { get; set; }
        public string? CallSid { get; set; }
        public string? CallRecordId { get; set; }
        public string? CampaignId { get; set; }
        public string? CallEventId { get; set; }
        public string? CallListId { get; set; }
        public string? AssignedTeamId { get; set; }
        public bool IsConference { get; set; }
        public string? ToAgentId { get; set; }
        public string? PreviousCallRecordId { get; set; }
    }

    public class CallVoiceCommand : CallVoiceRequest, IRequest<CallVoiceResponse>
    {
        public string? TenantCode { get; set; }
    }

    public class CallVoiceResponse : Response<string>
    {
    }

    public class CallVoiceCommandHandler : IRequestHandler<CallVoiceCommand, CallVoiceResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public CallVoiceCommandHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<CallVoiceResponse> Handle(CallVoiceCommand request, CancellationToken cancellationToken)
        {
            // Empty strings count as missing, the same as null. From is not checked here.
            if (string.IsNullOrEmpty(request.TenantCode) || string.IsNullOrEmpty(request.To))
            {
                return Response.Fail<CallVoiceResponse>(ErrorCodes.ValidationError, "Tenant code and number to dial are required.");
            }

            // A null or unknown CallRecordId leads to a new record that carries only the tenant
            // code until the assignments below fill it in.
            var callRecord = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.CallRecordId).ConfigureAwait(false)
                ?? await _callRecordRepository.AddAsync(new CallRecord { TenantCode = request.TenantCode }).ConfigureAwait(false);
            // These assignments replace every listed field, so reusing an existing record resets
            // its status to "initiated" and overwrites earlier values, including with nulls.
            callRecord.RemoteId = request.CallSid;
            callRecord.From = request.From;
            callRecord.To = request.To;
            callRecord.UserId = request.FromId;
            callRecord.ContactId = request.ToId;
            callRecord.CampaignId = request.CampaignId;
            callRecord.CallEventId = request.CallEventId;
            callRecord.CallListId = request.CallListId;
            callRecord.AssignedTeamId = request.AssignedTeamId;
            callRecord.CallType = CallType.Outbound;
            callRecord.Status = "initiated";
            // The save happens before the callback URL is built, so the record it is derived from
            // is already persisted when the dial response is created.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            return new CallVoiceResponse
            {
                Data = _callVoiceTwilioService.DialNumber(request.To, request.From, _callVoiceTwilioService.StatusCallbackUrl(callRecord))
            };
        }
    }
}
