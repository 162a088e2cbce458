/*
 * Produces the TwiML for the step after a dial attempt on a call. It hangs up when the dial
 * completed or no target number is given. Otherwise it dials To from From, with a status callback
 * URL built from the call record. The Twilio service builds all of the markup; the handler only
 * chooses the branch and loads the call record that the dial branch needs.
 */
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallDivertingFeature
{
    public class CallDivertingRequest
    {
        public string? DialCallStatus { get; set; }
        public string? CallStatus { get; set; }
    }

    public class CallDivertingCommand : CallDivertingRequest, IRequest<CallDivertingResponse>
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? TenantCode { get; set; }
        public string? UserId { get; set; }
        public string? CallSid { get; set; }
        public string? CallRecordId { get; set; }
        public string? CorrelationToken { get; set; }
    }

    public class CallDivertingResponse : Response<string>
    {
    }

    public class CallDivertingHandler : IRequestHandler<CallDivertingCommand, CallDivertingResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public CallDivertingHandler(IEntityRepository<CallRecord> callRecordRepository, ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRecordRepository = callRecordRepository;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<CallDivertingResponse> Handle(CallDivertingCommand request, CancellationToken cancellationToken)
        {
            // This is checked before the record lookup, so a completed dial or an empty To hangs
            // up even when the call record id is unknown or missing.
            if (request.DialCallStatus == CallStatuses.Completed || string.IsNullOrEmpty(request.To))
            {
                return new CallDivertingResponse { Data = await _callVoiceTwilioService.GetHangUpTwimlAsync().ConfigureAwait(false) };
            }

            var callRecord = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                // Only the dial branch can fail. It returns a DataNotFound error response with no
                // TwiML in Data.
                return Response.Fail<CallDivertingResponse>(ErrorCodes.DataNotFound, $"Call record {request.CallRecordId} was not found.");
            }

            return new CallDivertingResponse
            {
                Data = _callVoiceTwilioService.DialNumber(request.To, request.From, _callVoiceTwilioService.StatusCallbackUrl(callRecord))
            };
        }
    }
}
