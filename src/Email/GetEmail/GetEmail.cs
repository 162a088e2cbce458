/*
 * Looks up one e-mail record by id within the caller's tenant and returns it, or returns a
 * NotFoundError response when the repository finds nothing for that tenant and id.
 */
namespace cyvitix.services.email.GetEmail
{
    public class GetEmailQuery : IRequest<GetEmailResponse>
    {
        public string? Id { get; set; }
    }

    public class GetEmailResponse : Response<EmailRecord>
    {
    }

    public class GetEmailHandler : IRequestHandler<GetEmailQuery, GetEmailResponse>
    {
        private readonly IEntityRepository<EmailRecord> _emailRecordRepository;
        private readonly IRequestContext _requestContext;

        public GetEmailHandler(IEntityRepository<EmailRecord> emailRecordRepository, IRequestContext requestContext)
        {
            _emailRecordRepository = emailRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<GetEmailResponse> Handle(GetEmailQuery request, CancellationToken cancellationToken)
        {
            // The tenant code comes from the request context rather than from the query, so the
            // caller supplies only the id.
            var emailRecord = await _emailRecordRepository.FindByIdAsync(_requestContext.TenantCode, request.Id).ConfigureAwait(false);
            return emailRecord == null
                ? Response.Fail<GetEmailResponse>(ErrorCodes.NotFoundError, $"E-mail {request.Id} was not found.")
                : new GetEmailResponse { Data = emailRecord };
        }
    }
}
