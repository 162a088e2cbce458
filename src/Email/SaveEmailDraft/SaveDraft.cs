/*
 * Creates or updates a draft e-mail for the caller's tenant. The handler loads the record by id
 * and refuses two cases: an id that finds nothing, and a record that is no longer a draft. With no
 * id it adds a fresh draft. It then overwrites every content field from the request and saves
 * once.
 */
namespace cyvitix.services.email.SaveEmailDraft
{
    public class SaveDraftRequest
    {
        public string? Id { get; set; }
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? FromAddress { get; set; }
        public List<string>? RecipientEmails { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
    }

    public class SaveDraftCommand : SaveDraftRequest, IRequest<SaveDraftResponse>
    {
    }

    public class SaveDraftResponse : Response<EmailRecord>
    {
    }

    public class SaveDraftHandler : IRequestHandler<SaveDraftCommand, SaveDraftResponse>
    {
        private readonly IEntityRepository<EmailRecord> _emailRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public SaveDraftHandler(IEntityRepository<EmailRecord> emailRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _emailRecordRepository = emailRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<SaveDraftResponse> Handle(SaveDraftCommand request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            var emailRecord = await _emailRecordRepository.FindByIdAsync(tenantCode, request.Id).ConfigureAwait(false);
            // A null id with no record means a new draft, but a non-null id that finds nothing is
            // an error rather than a silent create.
            if (emailRecord == null && request.Id != null)
            {
                return Response.Fail<SaveDraftResponse>(ErrorCodes.NotFoundError, $"E-mail {request.Id} was not found.");
            }

            // Comparing to false lets a null record through, which is the new-draft case, so only
            // an existing record that was already sent is rejected.
            if (emailRecord?.IsDraft == false)
            {
                return Response.Fail<SaveDraftResponse>(ErrorCodes.ValidationError, $"E-mail {request.Id} was already sent.");
            }

            // A new record starts with IsDraft true and the caller's tenant code, and is then
            // filled in below exactly like an existing one.
            emailRecord ??= await _emailRecordRepository.AddAsync(new EmailRecord { TenantCode = tenantCode, IsDraft = true }).ConfigureAwait(false);
            // A request without UserId falls back to the user in the request context.
            emailRecord.UserId = request.UserId ?? _requestContext.UserId;
            emailRecord.TeamId = request.TeamId;
            emailRecord.FromAddress = request.FromAddress;
            // Fields are replaced rather than merged, so omitted values become null, while a
            // missing recipient list becomes an empty list.
            emailRecord.Recipients = request.RecipientEmails ?? new List<string>();
            emailRecord.Subject = request.Subject;
            emailRecord.Body = request.Body;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new SaveDraftResponse { Data = emailRecord };
        }
    }
}
