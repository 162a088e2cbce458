/*
 * Closes a call record by writing the user's outcome, note and, when given, the call duration.
 * Everything happens through a single UpdateAsync delegate scoped to the tenant from the request
 * context.
 */
namespace cyvitix.services.call.CallFinalizeFeature
{
    public class CallFinalizeRequest
    {
        public string? CallOutcome { get; set; }
        public string? Note { get; set; }
        public int? CallDuration { get; set; }
    }

    public class CallFinalizeCommand : CallFinalizeRequest, IRequest<CallFinalizeResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class CallFinalizeResponse : Response<CallRecord>
    {
    }

    public class CallFinalizeHandler : IRequestHandler<CallFinalizeCommand, CallFinalizeResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CallFinalizeHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<CallFinalizeResponse> Handle(CallFinalizeCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<CallFinalizeResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.CallRecordNotFound, callRecord =>
                {
                    // Outcome and note are overwritten even when null, so omitting them clears the
                    // stored values.
                    callRecord.CallOutcome = request.CallOutcome;
                    callRecord.Note = request.Note;
                    // Duration is the one field that keeps its stored value when omitted. With 95
                    // stored seconds, a null CallDuration leaves 95, and a CallDuration of 120
                    // replaces it.
                    callRecord.DurationInSeconds = request.CallDuration ?? callRecord.DurationInSeconds;
                    return null;
                });
    }
}
