/*
 * Handles a callback that carries Twilio queue results for a call. It stores the queue wait time
 * and the queue result on the call record, saves, and answers with an empty TwiML voice response.
 * The tenant and the record id come from the command itself, not from a request context, so they
 * must be present in the callback.
 */
namespace cyvitix.services.call.CallDequeuedFeature
{
    /// <summary>
    /// The field names match the parameters Twilio posts for a queued call, so they can bind
    /// directly. The handler reads only QueueTime and QueueResult.
    /// </summary>
    public class CallDequeuedRequest
    {
        public string? Called { get; set; }
        public string? Caller { get; set; }
        public string? Direction { get; set; }
        public string? From { get; set; }
        public string? To { get; set; }
        public string? AccountSid { get; set; }
        public string? CallSid { get; set; }
        public string? CallStatus { get; set; }
        public string? QueueResult { get; set; }
        public string? QueueSid { get; set; }
        public int? QueueTime { get; set; }
    }

    public class CallDequeuedCommand : CallDequeuedRequest, IRequest<CallDequeuedResponse>
    {
        public string? CallRecordId { get; set; }
        public string? TenantCode { get; set; }
    }

    public class CallDequeuedResponse : Response<string>
    {
    }

    public class CallDequeuedHandler : IRequestHandler<CallDequeuedCommand, CallDequeuedResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;

        public CallDequeuedHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
        }

        public async Task<CallDequeuedResponse> Handle(CallDequeuedCommand request, CancellationToken cancellationToken)
        {
            var callRecord = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<CallDequeuedResponse>(ErrorCodes.DataNotFound, $"Call record {request.CallRecordId} was not found.");
            }

            callRecord.QueueTime = request.QueueTime;
            // The queue result, not CallStatus, becomes the record's Status. A later status write
            // would replace it.
            callRecord.Status = request.QueueResult;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // A VoiceResponse with no verbs serializes to an empty TwiML Response document, which
            // gives Twilio no further instructions for this call.
            return new CallDequeuedResponse { Data = new Twilio.TwiML.VoiceResponse().ToString() };
        }
    }
}
