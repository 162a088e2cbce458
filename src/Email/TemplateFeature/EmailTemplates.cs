/*
 * Provides paged listing, creation, update and soft deletion of e-mail templates, each scoped to
 * the tenant code from the request context. Every handler follows the same shape: validate the
 * request, call the template repository, and for writes commit through the unit of work before
 * returning the template or the ids. The update request reuses the create request's title and body
 * fields and adds only the id on its command.
 */
using cyvitix.services.email.TemplateFeature.Create;

namespace cyvitix.services.email.TemplateFeature.GetAll
{
    public class GetEmailTemplatesQuery : IRequest<GetEmailTemplatesResponse>
    {
        /// <summary>
        /// Passed to GetPageAsync as the offset argument and must be zero or more.
        /// </summary>
        public int PageOffSet { get; set; }
        /// <summary>
        /// Must be at least one, because zero or negative values are rejected before the repository
        /// is called.
        /// </summary>
        public int PageSize { get; set; }
    }

    public class GetEmailTemplatesResponse : Response<List<EmailTemplate>>
    {
    }

    public class GetEmailTemplatesHandler : IRequestHandler<GetEmailTemplatesQuery, GetEmailTemplatesResponse>
    {
        private readonly IEntityRepository<EmailTemplate> _emailTemplateRepository;
        private readonly IRequestContext _requestContext;

        public GetEmailTemplatesHandler(IEntityRepository<EmailTemplate> emailTemplateRepository, IRequestContext requestContext)
        {
            _emailTemplateRepository = emailTemplateRepository;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Both checks run before any data access. For example, PageSize 0 or PageOffSet -1 returns
        /// a ValidationError, while PageSize 20 with PageOffSet 0 calls GetPageAsync with size 20
        /// and offset 0 for the caller's tenant.
        /// </summary>
        public async Task<GetEmailTemplatesResponse> Handle(GetEmailTemplatesQuery request, CancellationToken cancellationToken) =>
            request.PageSize <= 0 || request.PageOffSet < 0
                ? Response.Fail<GetEmailTemplatesResponse>(ErrorCodes.ValidationError, "Page size must be positive and page offset not negative.")
                : new GetEmailTemplatesResponse
                {
                    Data = await _emailTemplateRepository.GetPageAsync(_requestContext.TenantCode, request.PageSize, request.PageOffSet).ConfigureAwait(false)
                };
    }
}

namespace cyvitix.services.email.TemplateFeature.Create
{
    public class CreateEmailTemplateRequest
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? BodyPlainText { get; set; }
    }

    public class CreateEmailTemplateCommand : CreateEmailTemplateRequest, IRequest<CreateEmailTemplateResponse>
    {
    }

    public class CreateEmailTemplateResponse : Response<EmailTemplate>
    {
    }

    public class CreateEmailTemplateHandler : IRequestHandler<CreateEmailTemplateCommand, CreateEmailTemplateResponse>
    {
        private readonly IEntityRepository<EmailTemplate> _emailTemplateRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CreateEmailTemplateHandler(IEntityRepository<EmailTemplate> emailTemplateRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _emailTemplateRepository = emailTemplateRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<CreateEmailTemplateResponse> Handle(CreateEmailTemplateCommand request, CancellationToken cancellationToken)
        {
            // Whitespace-only titles count as missing, while both body fields are optional and are
            // stored as given, including null.
            if (string.IsNullOrWhiteSpace(request.Title))
            {
                return Response.Fail<CreateEmailTemplateResponse>(ErrorCodes.ValidationError, "A template needs a title.");
            }

            // The request carries no tenant of its own; the new template is stamped with the
            // tenant code from the request context.
            var emailTemplate = await _emailTemplateRepository.AddAsync(new EmailTemplate
            {
                TenantCode = _requestContext.TenantCode, Title = request.Title, Body = request.Body, BodyPlainText = request.BodyPlainText
            }).ConfigureAwait(false);
            // The template returned by AddAsync is the one sent back, after SaveChangesAsync has
            // run.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CreateEmailTemplateResponse { Data = emailTemplate };
        }
    }
}

namespace cyvitix.services.email.TemplateFeature.Update
{
    /// <summary>
    /// Adds nothing to the create request, because the id travels on the command instead.
    /// </summary>
    public class UpdateEmailTemplateRequest : CreateEmailTemplateRequest
    {
    }

    public class UpdateEmailTemplateCommand : UpdateEmailTemplateRequest, IRequest<UpdateEmailTemplateResponse>
    {
        public string? Id { get; set; }
    }

    public class UpdateEmailTemplateResponse : Response<EmailTemplate>
    {
    }

    public class UpdateEmailTemplateHandler : IRequestHandler<UpdateEmailTemplateCommand, UpdateEmailTemplateResponse>
    {
        private readonly IEntityRepository<EmailTemplate> _emailTemplateRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public UpdateEmailTemplateHandler(IEntityRepository<EmailTemplate> emailTemplateRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _emailTemplateRepository = emailTemplateRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<UpdateEmailTemplateResponse> Handle(UpdateEmailTemplateCommand request, CancellationToken cancellationToken)
        {
            // Looks the template up under the caller's tenant, and a null result ends the call
            // with NotFoundError before any field changes.
            var emailTemplate = await _emailTemplateRepository.FindByIdAsync(_requestContext.TenantCode, request.Id).ConfigureAwait(false);
            if (emailTemplate == null)
            {
                return Response.Fail<UpdateEmailTemplateResponse>(ErrorCodes.NotFoundError, $"Template {request.Id} was not found.");
            }

            // Title is merged: a null title keeps the current one, but an empty string replaces
            // it, since only null is coalesced.
            emailTemplate.Title = request.Title ?? emailTemplate.Title;
            // Body and BodyPlainText are replaced outright, so leaving them out of an update
            // clears them to null.
            emailTemplate.Body = request.Body;
            emailTemplate.BodyPlainText = request.BodyPlainText;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new UpdateEmailTemplateResponse { Data = emailTemplate };
        }
    }
}

namespace cyvitix.services.email.TemplateFeature.Delete
{
    public class DeleteEmailTemplatesRequest
    {
        /// <summary>
        /// Defaults to an empty list when the caller does not set it.
        /// </summary>
        public List<string> Ids { get; set; } = new();
    }

    public class DeleteEmailTemplatesCommand : DeleteEmailTemplatesRequest, IRequest<DeleteEmailTemplatesResponse>
    {
    }

    public class DeleteEmailTemplatesResponse : Response<List<string>>
    {
    }

    public class DeleteEmailTemplateHandler : IRequestHandler<DeleteEmailTemplatesCommand, DeleteEmailTemplatesResponse>
    {
        private readonly IEntityRepository<EmailTemplate> _emailTemplateRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public DeleteEmailTemplateHandler(IEntityRepository<EmailTemplate> emailTemplateRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _emailTemplateRepository = emailTemplateRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<DeleteEmailTemplatesResponse> Handle(DeleteEmailTemplatesCommand request, CancellationToken cancellationToken)
        {
            // MarkDeletedAsync receives the unit of work and the tenant code and returns a list of
            // ids; this handler does not call SaveChangesAsync itself.
            var deleted = await _emailTemplateRepository.MarkDeletedAsync(_unitOfWork, _requestContext.TenantCode, request.Ids).ConfigureAwait(false);
            // Only an empty result fails, so any non-empty list is returned as success even when
            // it holds fewer ids than were requested.
            return deleted.Count == 0
                ? Response.Fail<DeleteEmailTemplatesResponse>(ErrorCodes.NotFoundError, "None of the templates was found.")
                : new DeleteEmailTemplatesResponse { Data = deleted };
        }
    }
}
