/*
 * Ties a call to an activity by writing an activity context and a reference id onto a call record
 * of the request's tenant. The handler is a single UpdateAsync call, and its delegate copies both
 * fields from the command.
 */
namespace cyvitix.services.call.CallContextSwitchFeature
{
    public class CallContextSwitchRequest
    {
        public string? ActivityContext { get; set; }
        public string? ReferenceId { get; set; }
    }

    public class CallContextSwitchCommand : CallContextSwitchRequest, IRequest<CallContextSwitchResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class CallContextSwitchResponse : Response<CallRecord>
    {
    }

    public class CallContextSwitchHandler : IRequestHandler<CallContextSwitchCommand, CallContextSwitchResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CallContextSwitchHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        /// <summary>
        /// A call record id that is not found for the tenant reports CallRecordNotFound.
        /// </summary>
        public Task<CallContextSwitchResponse> Handle(CallContextSwitchCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<CallContextSwitchResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.CallRecordNotFound, callRecord =>
                {
                    // Both fields are copied as given, with no merge with earlier values, so a
                    // null in the command clears what was stored before.
                    callRecord.ActivityContext = request.ActivityContext;
                    callRecord.ReferenceId = request.ReferenceId;
                    return null;
                });
    }
}
