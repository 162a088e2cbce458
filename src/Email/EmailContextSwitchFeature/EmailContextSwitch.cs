/*
 * Reassigns an e-mail record's activity context and reference id. The handler looks the record up
 * by id within the caller's tenant, skipping soft-deleted rows, and returns a NotFoundError
 * failure when nothing matches. Otherwise it overwrites both fields, saves, and returns the
 * updated record as Data.
 */
namespace cyvitix.services.email.EmailContextSwitchFeature
{
    public class EmailContextSwitchRequest
    {
        public string? ActivityContext { get; set; }
        public string? ReferenceId { get; set; }
    }

    public class EmailContextSwitchCommand : EmailContextSwitchRequest, IRequest<EmailContextSwitchResponse>
    {
        public string? EmailRecordId { get; set; }
    }

    public class EmailContextSwitchResponse : Response<EmailRecord>
    {
    }

    public class EmailContextSwitchHandler : IRequestHandler<EmailContextSwitchCommand, EmailContextSwitchResponse>
    {
        private readonly IEntityRepository<EmailRecord> _emailRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public EmailContextSwitchHandler(IEntityRepository<EmailRecord> emailRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _emailRecordRepository = emailRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<EmailContextSwitchResponse> Handle(EmailContextSwitchCommand request, CancellationToken cancellationToken)
        {
            var emailRecord = await _emailRecordRepository.FindByIdAsync(_requestContext.TenantCode, request.EmailRecordId).ConfigureAwait(false);
            if (emailRecord == null)
            {
                return Response.Fail<EmailContextSwitchResponse>(ErrorCodes.NotFoundError, $"E-mail {request.EmailRecordId} was not found.");
            }

            // Both fields are replaced with the values sent, so a null in the command clears the
            // stored value.
            emailRecord.ActivityContext = request.ActivityContext;
            emailRecord.ReferenceId = request.ReferenceId;
            // The lookup left the record tracked, so saving the unit of work persists the two
            // changes, provided the repository and the unit of work share one context.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new EmailContextSwitchResponse { Data = emailRecord };
        }
    }
}
