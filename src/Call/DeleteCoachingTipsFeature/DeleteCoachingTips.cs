/*
 * Removes one coaching tip from one transcription of a call record in the current tenant. It calls
 * the repository's UpdateAsync helper with the tenant, the record id, ErrorCodes.NotFound and a
 * callback that edits the loaded record. The callback returns null when at least one tip was
 * removed and a NotFound failure otherwise.
 */
namespace cyvitix.services.call.DeleteCoachingTipsFeature
{
    public class DeleteCoachingTipsCommand : IRequest<DeleteCoachingTipsResponse>
    {
        public string? CallRecordId { get; set; }
        public string? TranscriptId { get; set; }
        public string? CoachingTipsId { get; set; }
    }

    public class DeleteCoachingTipsResponse : Response<CallRecord>
    {
    }

    public class DeleteCoachingTipsHandler : IRequestHandler<DeleteCoachingTipsCommand, DeleteCoachingTipsResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public DeleteCoachingTipsHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<DeleteCoachingTipsResponse> Handle(DeleteCoachingTipsCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<DeleteCoachingTipsResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.NotFound, callRecord =>
                {
                    // A missing transcription makes the ?. chain yield null and ?? turns that into
                    // 0, so it fails exactly like a missing tip. If two tips share the id,
                    // RemoveAll returns 2 and both are removed.
                    var removed = callRecord.Transcriptions.FirstOrDefault(t => t.Id == request.TranscriptId)?
                        .CoachingTips.RemoveAll(c => c.Id == request.CoachingTipsId) ?? 0;
                    return removed == 0
                        ? Response.Fail<DeleteCoachingTipsResponse>(ErrorCodes.NotFound, $"Coaching tip {request.CoachingTipsId} was not found.")
                        : null;
                });
    }
}
