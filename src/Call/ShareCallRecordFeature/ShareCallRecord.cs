/*
 * Adds users to the ids a call record is shared with, inside the caller's tenant, through the
 * repository's UpdateAsync. UpdateAsync receives the unit of work, the record id, the error code
 * for a missing record and a callback that edits the record or returns a failure.
 */
namespace cyvitix.services.call.ShareCallRecordFeature
{
    public class ShareCallRecordRequest
    {
        public List<string>? UserIds { get; set; }
    }

    public class ShareCallRecordCommand : ShareCallRecordRequest, IRequest<ShareCallRecordResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class ShareCallRecordResponse : Response<CallRecord>
    {
    }

    public class ShareCallRecordHandler : IRequestHandler<ShareCallRecordCommand, ShareCallRecordResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public ShareCallRecordHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<ShareCallRecordResponse> Handle(ShareCallRecordCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<ShareCallRecordResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.CallRecordNotFound, callRecord =>
                {
                    // An absent or empty list is rejected from inside the callback, before the
                    // record is changed.
                    if (request.UserIds is not { Count: > 0 })
                    {
                        return Response.Fail<ShareCallRecordResponse>(ErrorCodes.ArgumentError, "No user ids to share with.");
                    }

                    // Union drops duplicates and keeps existing ids first: existing [a, b] plus
                    // request [b, c] gives [a, b, c], so repeating a share adds nothing.
                    callRecord.SharedWithUserIds = callRecord.SharedWithUserIds.Union(request.UserIds).ToList();
                    return null;
                });
    }
}
