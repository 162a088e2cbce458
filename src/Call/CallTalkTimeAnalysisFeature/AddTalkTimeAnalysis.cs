/*
 * Appends a talk-time analysis to an existing call record. The record is found through the
 * repository's UpdateAsync by the request context's tenant and the command's CallRecordId, with
 * HASNotFound as the error code when no record matches.
 */
namespace cyvitix.services.call.CallTalkTimeAnalysisFeature
{
    public class AddTalkTimeAnalysisRequest
    {
        public TalkTimeAnalysis? CallTalkTimeAnalysis { get; set; }
    }

    public class AddTalkTimeAnalysisCommand : AddTalkTimeAnalysisRequest, IRequest<AddTalkTimeAnalysisResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class AddTalkTimeAnalysisResponse : Response<CallRecord>
    {
    }

    public class AddTalkTimeAnalysisHandler : IRequestHandler<AddTalkTimeAnalysisCommand, AddTalkTimeAnalysisResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public AddTalkTimeAnalysisHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<AddTalkTimeAnalysisResponse> Handle(AddTalkTimeAnalysisCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<AddTalkTimeAnalysisResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.HASNotFound, callRecord =>
                {
                    // A null analysis is rejected with a Functional error and nothing is added.
                    // Otherwise the analysis goes onto TalkTimeAnalyses and the callback returns
                    // null as its no-error result. Repeated commands append repeated entries,
                    // because nothing checks for duplicates.
                    if (request.CallTalkTimeAnalysis == null)
                    {
                        return Response.Fail<AddTalkTimeAnalysisResponse>(ErrorCodes.Functional, "The analysis is missing.");
                    }

                    callRecord.TalkTimeAnalyses.Add(request.CallTalkTimeAnalysis);
                    return null;
                });
    }
}
