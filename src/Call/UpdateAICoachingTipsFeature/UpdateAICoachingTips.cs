/*
 * Writes an AI summary and coaching tips into one transcription of a call record in the caller's
 * tenant. The handler goes through the repository's UpdateAsync with a callback that finds the
 * transcription by id inside the record and overwrites its fields. The callback returns a failure
 * response when no transcription matches the id.
 */
namespace cyvitix.services.call.UpdateAICoachingTipsFeature
{
    public class UpdateAICoachingTipsRequest
    {
        public string? CallRecordId { get; set; }
        public string? TranscriptId { get; set; }
        public string? Summary { get; set; }
        public List<string>? CoachingTips { get; set; }
        public string? SelectedText { get; set; }
    }

    public class UpdateAICoachingTipsCommand : UpdateAICoachingTipsRequest, IRequest<UpdateAICoachingTipsResponse>
    {
    }

    public class UpdateAICoachingTipsResponse : Response<CallRecord>
    {
    }

    public class UpdateAICoachingTipsHandler : IRequestHandler<UpdateAICoachingTipsCommand, UpdateAICoachingTipsResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public UpdateAICoachingTipsHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<UpdateAICoachingTipsResponse> Handle(UpdateAICoachingTipsCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<UpdateAICoachingTipsResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.NotFound, callRecord =>
                {
                    // The first transcription whose Id equals TranscriptId is used; a null
                    // TranscriptId matches only a transcription with a null Id.
                    var transcription = callRecord.Transcriptions.FirstOrDefault(t => t.Id == request.TranscriptId);
                    if (transcription == null)
                    {
                        return Response.Fail<UpdateAICoachingTipsResponse>(ErrorCodes.NotFound, $"Transcription {request.TranscriptId} was not found.");
                    }

                    // Both values replace what was stored: a null Summary clears it, and the tips
                    // list is rebuilt rather than appended to.
                    transcription.Summary = request.Summary;
                    // A null list becomes empty and clears all tips. Every tip gets the same
                    // SelectedText, so notes ["a", "b"] with SelectedText "x" give two tips, each
                    // with SelectedText "x".
                    transcription.CoachingTips = (request.CoachingTips ?? new List<string>())
                        .Select(note => new CoachingTip { Note = note, SelectedText = request.SelectedText }).ToList();
                    return null;
                });
    }
}
