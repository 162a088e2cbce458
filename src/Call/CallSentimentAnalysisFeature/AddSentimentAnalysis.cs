/*
 * Appends a sentiment analysis to an existing call record. The record is located through the
 * repository's UpdateAsync using the tenant from the request context and the command's
 * CallRecordId, with HASNotFound as the error code for an unknown record. The callback then adds
 * the analysis to the record's SentimentAnalyses list.
 */
namespace cyvitix.services.call.CallSentimentAnalysisFeature
{
    public class AddSentimentAnalysisRequest
    {
        public SentimentAnalysis? CallSentimentAnalysis { get; set; }
    }

    public class AddSentimentAnalysisCommand : AddSentimentAnalysisRequest, IRequest<AddSentimentAnalysisResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class AddSentimentAnalysisResponse : Response<CallRecord>
    {
    }

    public class AddSentimentAnalysisHandler : IRequestHandler<AddSentimentAnalysisCommand, AddSentimentAnalysisResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public AddSentimentAnalysisHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<AddSentimentAnalysisResponse> Handle(AddSentimentAnalysisCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<AddSentimentAnalysisResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.HASNotFound, callRecord =>
                {
                    // A missing analysis is rejected with a Functional error rather than adding a
                    // null entry; otherwise the callback returns null as its no-error result.
                    // Sending the same analysis twice adds it twice, because nothing checks for
                    // duplicates.
                    if (request.CallSentimentAnalysis == null)
                    {
                        return Response.Fail<AddSentimentAnalysisResponse>(ErrorCodes.Functional, "The analysis is missing.");
                    }

                    callRecord.SentimentAnalyses.Add(request.CallSentimentAnalysis);
                    return null;
                });
    }
}
