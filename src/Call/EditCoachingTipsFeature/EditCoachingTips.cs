/*
 * Replaces the note of one coaching tip inside a transcription of a call record, for the current
 * tenant. The change happens in a callback passed to the repository's UpdateAsync helper along
 * with the record id and ErrorCodes.NotFound. The callback returns null after setting the note, or
 * a NotFound failure when no tip matched.
 */
namespace cyvitix.services.call.EditCoachingTipsFeature
{
    public class EditCoachingTipsRequest
    {
        public string? CallRecordId { get; set; }
        public string? TranscriptId { get; set; }
        public string? CoachingTipsId { get; set; }
        public string? NewTipsNote { get; set; }
    }

    public class EditCoachingTipsCommand : EditCoachingTipsRequest, IRequest<EditCoachingTipsResponse>
    {
    }

    public class EditCoachingTipsResponse : Response<CallRecord>
    {
    }

    public class EditCoachingTipsHandler : IRequestHandler<EditCoachingTipsCommand, EditCoachingTipsResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public EditCoachingTipsHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<EditCoachingTipsResponse> Handle(EditCoachingTipsCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<EditCoachingTipsResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.NotFound, callRecord =>
                {
                    // Only the first transcription with the given id, and the first tip with the
                    // given id inside it, are considered. A missing transcription short-circuits
                    // the ?. chain to null and is reported as a missing tip.
                    var coachingTip = callRecord.Transcriptions.FirstOrDefault(t => t.Id == request.TranscriptId)?
                        .CoachingTips.FirstOrDefault(c => c.Id == request.CoachingTipsId);
                    if (coachingTip == null)
                    {
                        return Response.Fail<EditCoachingTipsResponse>(ErrorCodes.NotFound, $"Coaching tip {request.CoachingTipsId} was not found.");
                    }

                    // The note is assigned exactly as supplied, with no check on the text. A null
                    // NewTipsNote is written as null.
                    coachingTip.Note = request.NewTipsNote;
                    return null;
                });
    }
}
