/*
 * Sends an e-mail through the e-mail service and records it for the caller's tenant. The handler
 * checks the sender and recipients, loads the record by id or adds a new one, copies the whole
 * request onto it and clears the draft flag. It then sends using the tenant's cached settings.
 * SaveChangesAsync is reached only after a successful send, together with the remote id the
 * service returned.
 */
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.email.Services;

namespace cyvitix.services.email.SendEmail
{
    public class SendEmailRequest
    {
        public string? Id { get; set; }
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? FromAddress { get; set; }
        public List<string> Recipients { get; set; } = new();
        public List<string> RecipientsCc { get; set; } = new();
        public List<string> RecipientsBcc { get; set; } = new();
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public string? BodyType { get; set; }
        public IFormFile? Attachment { get; set; }
    }

    public class SendEmailCommand : SendEmailRequest, IRequest<SendEmailResponse>
    {
    }

    public class SendEmailResponse : Response<EmailRecord>
    {
    }

    public class SendEmailHandler : IRequestHandler<SendEmailCommand, SendEmailResponse>
    {
        private readonly IEntityRepository<EmailRecord> _emailRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IEmailService _emailService;
        private readonly ITenantCacheService _tenantCacheService;
        private readonly IRequestContext _requestContext;

        public SendEmailHandler(IEntityRepository<EmailRecord> emailRecordRepository, IUnitOfWork unitOfWork, IEmailService emailService,
            ITenantCacheService tenantCacheService, IRequestContext requestContext)
        {
            _emailRecordRepository = emailRecordRepository;
            _unitOfWork = unitOfWork;
            _emailService = emailService;
            _tenantCacheService = tenantCacheService;
            _requestContext = requestContext;
        }

        public async Task<SendEmailResponse> Handle(SendEmailCommand request, CancellationToken cancellationToken)
        {
            // Only the To list and the sender are required, so Cc, Bcc, subject and body may all
            // be empty.
            if (request.Recipients.Count == 0 || string.IsNullOrEmpty(request.FromAddress))
            {
                return Response.Fail<SendEmailResponse>(ErrorCodes.ValidationError, "A sender and at least one recipient are required.");
            }

            var tenantCode = _requestContext.TenantCode;
            // Unlike draft saving, an id that finds no record does not fail here; a new record is
            // added, just as for a null id.
            var emailRecord = await _emailRecordRepository.FindByIdAsync(tenantCode, request.Id).ConfigureAwait(false)
                ?? await _emailRecordRepository.AddAsync(new EmailRecord { TenantCode = tenantCode }).ConfigureAwait(false);
            emailRecord.UserId = request.UserId ?? _requestContext.UserId;
            emailRecord.TeamId = request.TeamId;
            emailRecord.FromAddress = request.FromAddress;
            // The request's lists are assigned by reference, so the record holds the same list
            // instances the request carried.
            emailRecord.Recipients = request.Recipients;
            emailRecord.RecipientsCc = request.RecipientsCc;
            emailRecord.RecipientsBcc = request.RecipientsBcc;
            emailRecord.Subject = request.Subject;
            emailRecord.Body = request.Body;
            emailRecord.BodyType = request.BodyType;
            // This is set before the send, but the SaveChangesAsync call below is skipped whenever
            // the send throws one of the caught exceptions.
            emailRecord.IsDraft = false;
            try
            {
                // Settings are read inside the try, so exceptions of the listed types from either
                // the settings lookup or the send become an InternalError response.
                var tenantSettings = await _tenantCacheService.GetTenantSettingsAsync(tenantCode).ConfigureAwait(false);
                // Whatever identifier the e-mail service returns is stored as RemoteId on the
                // record.
                emailRecord.RemoteId = await _emailService.SendEmailAsync(emailRecord, request.Attachment, tenantSettings).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or IOException
                                                  or MailKit.Net.Smtp.SmtpCommandException or MailKit.Security.AuthenticationException
                                                  or System.Net.Sockets.SocketException or MimeKit.ParseException)
            {
                // The exception message becomes the error text; exception types outside the
                // filter's list are not caught and propagate to the caller.
                return Response.Fail<SendEmailResponse>(ErrorCodes.InternalError, exception.Message);
            }

            // Edits and RemoteId are saved together, and only on this successful path.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new SendEmailResponse { Data = emailRecord };
        }
    }
}
