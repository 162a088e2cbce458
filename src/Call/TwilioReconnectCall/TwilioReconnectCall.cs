/*
 * Builds the TwiML that reconnects a held call to a user, a team or an external number. The
 * handler loads the call record from the command's tenant, requires at least one target and clears
 * the hold flag. For forwarded calls it moves the record's owner. It saves, and only then builds
 * the TwiML through ICallVoiceTwilioService. The returned Data is the TwiML string, not a call
 * record.
 */
using cyvitix.services.call.Services;

namespace cyvitix.services.call.TwilioReconnectCall
{
    public class TwilioReconnectCallRequest
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? CallSid { get; set; }
    }

    public class TwilioReconnectCallCommand : TwilioReconnectCallRequest, IRequest<TwilioReconnectCallResponse>
    {
        public string? TenantCode { get; set; }
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? ExternalPhoneNumber { get; set; }
        public string? CallDirection { get; set; }
        public string? RemoteId { get; set; }
        public string? ContactId { get; set; }
        public string? AccountId { get; set; }
        public string? CallRecordId { get; set; }
        public bool CallWasForwarded { get; set; }
    }

    public class TwilioReconnectCallResponse : Response<string>
    {
    }

    public class TwilioReconnectCallHandler : IRequestHandler<TwilioReconnectCallCommand, TwilioReconnectCallResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public TwilioReconnectCallHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<TwilioReconnectCallResponse> Handle(TwilioReconnectCallCommand request, CancellationToken cancellationToken)
        {
            var callRecord = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<TwilioReconnectCallResponse>(ErrorCodes.DataNotFound, $"Call record {request.CallRecordId} was not found.");
            }

            // At least one target must be non-empty. This guarantees ExternalPhoneNumber is set
            // when the final branch below is reached, which the ! there relies on.
            if (string.IsNullOrEmpty(request.UserId) && string.IsNullOrEmpty(request.TeamId) && string.IsNullOrEmpty(request.ExternalPhoneNumber))
            {
                return Response.Fail<TwilioReconnectCallResponse>(ErrorCodes.ValidationError, "A user, team or phone number to reconnect to is required.");
            }

            callRecord.IsOnHold = false;
            // Only forwarded calls change owner. The ?? keeps the current UserId or TeamId when
            // the request's value is null, so forwarding to a team alone leaves the previous user
            // on the record.
            if (request.CallWasForwarded)
            {
                callRecord.UserId = request.UserId ?? callRecord.UserId;
                callRecord.TeamId = request.TeamId ?? callRecord.TeamId;
            }

            // The hold flag and owner changes are committed before any TwiML is built.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The record's From wins as caller id; the request's From is used only when the record
            // has none.
            var callerId = callRecord.From ?? request.From;
            string twiml;
            // Targets are chosen in the order user, team, external number, so a request with both
            // UserId and TeamId dials the user and ignores the team.
            if (!string.IsNullOrEmpty(request.UserId))
            {
                twiml = _callVoiceTwilioService.DialClient(request.UserId, callerId, null, _callVoiceTwilioService.StatusCallbackUrl(callRecord));
            }
            else if (!string.IsNullOrEmpty(request.TeamId))
            {
                // The team path dials nothing itself. It redirects the call with a GET to the
                // "twilio/call/route" callback, passing tenant, team, call sid and caller id as
                // parameters.
                twiml = _callVoiceTwilioService.Redirect(_callVoiceTwilioService.CallbackUrl("twilio/call/route", new Dictionary<string, string?>
                {
                    ["tenantCode"] = request.TenantCode, ["reconnectToTeamId"] = request.TeamId, ["callSid"] = request.CallSid, ["from"] = callerId
                }), Twilio.Http.HttpMethod.Get);
            }
            else
            {
                twiml = _callVoiceTwilioService.DialNumber(request.ExternalPhoneNumber!, callerId, _callVoiceTwilioService.StatusCallbackUrl(callRecord));
            }

            return new TwilioReconnectCallResponse { Data = twiml };
        }
    }
}
