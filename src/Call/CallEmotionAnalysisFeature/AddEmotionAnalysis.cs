/*
 * Appends one emotion analysis result to a call record's list of analyses. The work runs inside
 * the repository's UpdateAsync delegate for the request's tenant. Unlike the other call record
 * updates in these files, this delegate can reject the request by returning a failure response
 * instead of null.
 */
namespace cyvitix.services.call.CallEmotionAnalysisFeature
{
    public class AddEmotionAnalysisRequest
    {
        public EmotionAnalysis? CallEmotionAnalysis { get; set; }
    }

    public class AddEmotionAnalysisCommand : AddEmotionAnalysisRequest, IRequest<AddEmotionAnalysisResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class AddEmotionAnalysisResponse : Response<CallRecord>
    {
    }

    public class AddEmotionAnalysisHandler : IRequestHandler<AddEmotionAnalysisCommand, AddEmotionAnalysisResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public AddEmotionAnalysisHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        /// <summary>
        /// A record that is not found is reported with HASNotFound rather than CallRecordNotFound.
        /// </summary>
        public Task<AddEmotionAnalysisResponse> Handle(AddEmotionAnalysisCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<AddEmotionAnalysisResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.HASNotFound, callRecord =>
                {
                    // A null analysis is turned away with a Functional error instead of adding a
                    // null entry to EmotionAnalyses.
                    if (request.CallEmotionAnalysis == null)
                    {
                        return Response.Fail<AddEmotionAnalysisResponse>(ErrorCodes.Functional, "The analysis is missing.");
                    }

                    // Entries are only appended, so sending the same analysis twice stores it
                    // twice.
                    callRecord.EmotionAnalyses.Add(request.CallEmotionAnalysis);
                    return null;
                });
    }
}
