/*
 * Stores a finished transcription against a call record. The handler finds the record by the
 * request context's tenant and the command's CallRecordId through the repository's UpdateAsync,
 * giving NotFound when none matches. It then appends one Transcription built from the request
 * fields.
 */
namespace cyvitix.services.call.CallTranscriptionFeature
{
    /// <summary>
    /// Length is given in milliseconds and file size in bytes, and both are copied as given without
    /// range checks. CallRecordId only selects the record and is not stored in the transcription.
    /// </summary>
    public class CallTranscriptionRequest
    {
        public string? UserId { get; set; }
        public string? RemoteId { get; set; }
        public string? CallRecordId { get; set; }
        public string? RemoteTranscriptionUrl { get; set; }
        public double ServiceConfidence { get; set; }
        public string? ServiceEngine { get; set; }
        public string? ServiceName { get; set; }
        public long TranscriptionLengthInMilliSeconds { get; set; }
        public string? TranscriptionRemoteId { get; set; }
        public string? TranscriptionUrl { get; set; }
        public long FileSizeInByte { get; set; }
    }

    public class CallTranscriptionCommand : CallTranscriptionRequest, IRequest<CallTranscriptionResponse>
    {
    }

    public class CallTranscriptionResponse : Response<CallRecord>
    {
    }

    public class CallTranscriptionHandler : IRequestHandler<CallTranscriptionCommand, CallTranscriptionResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CallTranscriptionHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<CallTranscriptionResponse> Handle(CallTranscriptionCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<CallTranscriptionResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.NotFound, callRecord =>
                {
                    // Every call appends a new entry, so a repeated callback for the same
                    // TranscriptionRemoteId produces two transcriptions. Nothing here checks for
                    // duplicates or null values.
                    callRecord.Transcriptions.Add(new Transcription
                    {
                        UserId = request.UserId,
                        RemoteId = request.RemoteId,
                        RemoteTranscriptionUrl = request.RemoteTranscriptionUrl,
                        ServiceConfidence = request.ServiceConfidence,
                        ServiceEngine = request.ServiceEngine,
                        ServiceName = request.ServiceName,
                        TranscriptionLengthInMilliSeconds = request.TranscriptionLengthInMilliSeconds,
                        TranscriptionRemoteId = request.TranscriptionRemoteId,
                        TranscriptionUrl = request.TranscriptionUrl,
                        FileSizeInByte = request.FileSizeInByte
                    });
                    // Returning null is the callback's no-error result, as in the other
                    // UpdateAsync callbacks.
                    return null;
                });
    }
}
