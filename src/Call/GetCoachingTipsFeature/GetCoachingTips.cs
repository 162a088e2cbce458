/*
 * Returns the transcriptions of a call record in the current tenant, together with the coaching
 * tips they hold. The record is fetched by id with FindByIdAsync. A missing record fails with
 * ErrorCodes.CallRecordNotFound. Otherwise the record's Transcriptions list becomes the data
 * unfiltered, including transcriptions that have no tips.
 */
namespace cyvitix.services.call.GetCoachingTipsFeature
{
    public class GetCoachingTipsCommand : IRequest<GetCoachingTipsResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class GetCoachingTipsResponse : Response<List<Transcription>>
    {
    }

    public class GetCoachingTipsHandler : IRequestHandler<GetCoachingTipsCommand, GetCoachingTipsResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IRequestContext _requestContext;

        public GetCoachingTipsHandler(IEntityRepository<CallRecord> callRecordRepository, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<GetCoachingTipsResponse> Handle(GetCoachingTipsCommand request, CancellationToken cancellationToken)
        {
            var callRecord = await _callRecordRepository.FindByIdAsync(_requestContext.TenantCode, request.CallRecordId).ConfigureAwait(false);
            return callRecord == null
                ? Response.Fail<GetCoachingTipsResponse>(ErrorCodes.CallRecordNotFound, $"Call record {request.CallRecordId} was not found.")
                : new GetCoachingTipsResponse { Data = callRecord.Transcriptions };
        }
    }
}
