/*
 * Sends SMS through Amazon SNS and keeps a tenant-scoped record of each message, using mediator
 * request and handler pairs. The SNS client is built once per service instance from bound options
 * and targets either a region or an explicit service URL. The send handler picks the number from
 * the request or a contact and the text from the request or a named template. It then publishes,
 * stores an SmsRecord holding the returned SNS message id, and answers with an activities query.
 * The other handlers find records by id or by that remote id, re-tag a record's activity context,
 * and page, create, update and soft-delete templates, all filtered by the request context's tenant
 * code.
 */
using BasicAWSCredentials = Amazon.Runtime.BasicAWSCredentials;
using AmazonServiceException = Amazon.Runtime.AmazonServiceException;
using Amazon.SimpleNotificationService;
using Amazon.SimpleNotificationService.Model;
using Microsoft.Extensions.Options;
using cyvitix.services.activities.GetActivitiesFeature;
using cyvitix.services.sms.aws.GetSmsTemplatesFeature;
using cyvitix.services.sms.aws.Models.Configuration;
using cyvitix.services.sms.aws.Services;
using cyvitix.services.sms.aws.SmsTemplatesFeature.Create;

namespace cyvitix.services.sms.aws.Models.Configuration
{
    /// <summary>
    /// Both values go straight into BasicAWSCredentials when the SNS service is constructed.
    /// </summary>
    public class AwsCredentialsConfiguration
    {
        public string? AccessKey { get; set; }
        public string? SecretKey { get; set; }
    }

    /// <summary>
    /// When ServiceUrl is null or empty, Region selects the endpoint. Otherwise ServiceUrl is the
    /// endpoint and Region only names the signing region.
    /// </summary>
    public class AwsServiceConfiguration
    {
        public string? Region { get; set; }
        public string? ServiceUrl { get; set; }
    }
}

namespace cyvitix.services.sms.aws.Services
{
    /// <summary>
    /// Returns the SNS message id of the published SMS, which the send handler stores as the
    /// record's RemoteId.
    /// </summary>
    public interface ISMSMessagingAwsService
    {
        Task<string> SendSmsAsync(string phoneNumber, string message);
    }

    public class SMSMessagingAwsService : ISMSMessagingAwsService
    {
        /// <summary>
        /// Built once in the constructor and reused for every send made through this instance.
        /// </summary>
        private readonly AmazonSimpleNotificationServiceClient _client;

        public SMSMessagingAwsService(IOptions<AwsCredentialsConfiguration> credentials, IOptions<AwsServiceConfiguration> service)
        {
            // Example: with ServiceUrl empty and Region "eu-west-1", the endpoint comes from that
            // region name. With ServiceUrl set, that URL is used and the region only signs
            // requests.
            var config = string.IsNullOrEmpty(service.Value.ServiceUrl)
                ? new AmazonSimpleNotificationServiceConfig { RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(service.Value.Region) }
                : new AmazonSimpleNotificationServiceConfig { ServiceURL = service.Value.ServiceUrl, AuthenticationRegion = service.Value.Region };
            _client = new AmazonSimpleNotificationServiceClient(new BasicAWSCredentials(credentials.Value.AccessKey, credentials.Value.SecretKey), config);
        }

        /// <summary>
        /// Publishing with PhoneNumber and no topic sends a direct SMS. SNS exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public async Task<string> SendSmsAsync(string phoneNumber, string message) =>
            (await _client.PublishAsync(new PublishRequest { PhoneNumber = phoneNumber, Message = message }).ConfigureAwait(false)).MessageId;
    }
}

namespace cyvitix.services.sms.aws.SendSmsToContactFeature
{
    /// <summary>
    /// ContactId is optional, Number overrides the contact's phone, and Message overrides the
    /// template looked up by TemplateTitle.
    /// </summary>
    public class SendSmsToContactRequest
    {
        public string? ContactId { get; set; }
        public string? Number { get; set; }
        public string? Message { get; set; }
        public string? TemplateTitle { get; set; }
        public string? TeamId { get; set; }
    }

    public class SendSmsToContactCommand : SendSmsToContactRequest, IRequest<GetActivitiesResponse>
    {
    }

    /// <summary>
    /// Resolves recipient and text, sends through SNS, records the send, then returns the contact's
    /// activities.
    /// </summary>
    public class SendSmsToContactHandler : IRequestHandler<SendSmsToContactCommand, GetActivitiesResponse>
    {
        private readonly IEntityRepository<Contact> _contactRepository;
        private readonly IEntityRepository<SmsTemplate> _smsTemplateRepository;
        private readonly IEntityRepository<SmsRecord> _smsRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ISMSMessagingAwsService _smsMessagingAwsService;
        private readonly IMediator _mediator;
        private readonly IRequestContext _requestContext;

        public SendSmsToContactHandler(IEntityRepository<Contact> contactRepository, IEntityRepository<SmsTemplate> smsTemplateRepository,
            IEntityRepository<SmsRecord> smsRecordRepository, IUnitOfWork unitOfWork, ISMSMessagingAwsService smsMessagingAwsService, IMediator mediator,
            IRequestContext requestContext)
        {
            _contactRepository = contactRepository;
            _smsTemplateRepository = smsTemplateRepository;
            _smsRecordRepository = smsRecordRepository;
            _unitOfWork = unitOfWork;
            _smsMessagingAwsService = smsMessagingAwsService;
            _mediator = mediator;
            _requestContext = requestContext;
        }

        public async Task<GetActivitiesResponse> Handle(SendSmsToContactCommand request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            // The lookup runs even when ContactId is null; the check below decides whether a
            // missing contact is an error.
            var contact = await _contactRepository.FindByIdAsync(tenantCode, request.ContactId).ConfigureAwait(false);
            // Only an id that was given but not found fails. A null ContactId continues with no
            // contact, so Number must then be supplied.
            if (request.ContactId != null && contact == null)
            {
                return Response.Fail<GetActivitiesResponse>(ErrorCodes.NotFound, $"Contact {request.ContactId} was not found.");
            }

            // Example: Number "123" wins over the contact's phone. With Number null and no contact
            // or no phone, the send fails with ValidationError.
            var number = request.Number ?? contact?.PhoneNumber;
            if (string.IsNullOrEmpty(number))
            {
                return Response.Fail<GetActivitiesResponse>(ErrorCodes.ValidationError, "There is no number to send the message to.");
            }

            var message = request.Message;
            // A null or empty Message falls back to the tenant's non-deleted template whose Title
            // equals TemplateTitle.
            if (string.IsNullOrEmpty(message))
            {
                var template = await _smsTemplateRepository.GetFirstOrDefaultAsync(t =>
                    t.TenantCode == tenantCode && t.IsDeleted == false && t.Title == request.TemplateTitle).ConfigureAwait(false);
                if (template == null)
                {
                    return Response.Fail<GetActivitiesResponse>(ErrorCodes.NotFound, $"Template {request.TemplateTitle} was not found.");
                }

                // PlainBodyText is preferred over Body. Both may be null, and the null-forgiving
                // operator below only silences the compiler.
                message = template.PlainBodyText ?? template.Body;
            }

            string messageId;
            // Only AmazonServiceException is turned into an InternalError response; any other
            // exception propagates to the global handler as a 500. Either way no record is stored.
            try
            {
                messageId = await _smsMessagingAwsService.SendSmsAsync(number, message!).ConfigureAwait(false);
            }
            catch (AmazonServiceException exception)
            {
                return Response.Fail<GetActivitiesResponse>(ErrorCodes.InternalError, exception.Message);
            }

            // Stored only after SNS accepted the message; RemoteId is what GetMessageById searches
            // on.
            await _smsRecordRepository.AddAsync(new SmsRecord
            {
                TenantCode = tenantCode, ContactId = contact?.Id, UserId = _requestContext.UserId, TeamId = request.TeamId, Number = number,
                Message = message, RemoteId = messageId
            }).ConfigureAwait(false);
            // Commits the added record. The SMS has already been sent by now, so a failure here
            // leaves a sent message without a record.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The response comes from the activities query filtered by contact id and number, not
            // from the saved record.
            return await _mediator.Send(new GetActivitiesQuery { ContactId = contact?.Id, Number = number }, cancellationToken).ConfigureAwait(false);
        }
    }
}

namespace cyvitix.services.sms.aws.GetSMSById
{
    /// <summary>
    /// Id is the stored record's own id, not the SNS message id.
    /// </summary>
    public class GetSmsByIdQuery : IRequest<GetSmsByIdResponse>
    {
        public string? Id { get; set; }
    }

    public class GetSmsByIdResponse : Response<SmsRecord>
    {
    }

    public class GetSmsByIdHandler : IRequestHandler<GetSmsByIdQuery, GetSmsByIdResponse>
    {
        private readonly IEntityRepository<SmsRecord> _smsRecordRepository;
        private readonly IRequestContext _requestContext;

        public GetSmsByIdHandler(IEntityRepository<SmsRecord> smsRecordRepository, IRequestContext requestContext)
        {
            _smsRecordRepository = smsRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<GetSmsByIdResponse> Handle(GetSmsByIdQuery request, CancellationToken cancellationToken)
        {
            // Looked up within the caller's tenant, so a record of another tenant yields NotFound.
            var smsRecord = await _smsRecordRepository.FindByIdAsync(_requestContext.TenantCode, request.Id).ConfigureAwait(false);
            return smsRecord == null
                ? Response.Fail<GetSmsByIdResponse>(ErrorCodes.NotFound, $"SMS {request.Id} was not found.")
                : new GetSmsByIdResponse { Data = smsRecord };
        }
    }
}

namespace cyvitix.services.sms.aws.GetMessageById
{
    /// <summary>
    /// Id is the SNS message id saved as RemoteId.
    /// </summary>
    public class GetMessageByIdQuery : IRequest<GetMessageByIdResponse>
    {
        public string? Id { get; set; }
    }

    public class GetMessageByIdResponse : Response<SmsRecord>
    {
    }

    public class GetMessageByIdHandler : IRequestHandler<GetMessageByIdQuery, GetMessageByIdResponse>
    {
        private readonly IEntityRepository<SmsRecord> _smsRecordRepository;
        private readonly IRequestContext _requestContext;

        public GetMessageByIdHandler(IEntityRepository<SmsRecord> smsRecordRepository, IRequestContext requestContext)
        {
            _smsRecordRepository = smsRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<GetMessageByIdResponse> Handle(GetMessageByIdQuery request, CancellationToken cancellationToken)
        {
            // Matches RemoteId within the tenant and skips soft-deleted records, returning the
            // first match. A miss fails with ErrorCodes.NotFoundError.
            var smsRecord = await _smsRecordRepository.GetFirstOrDefaultAsync(s =>
                s.RemoteId == request.Id && s.TenantCode == _requestContext.TenantCode && s.IsDeleted == false).ConfigureAwait(false);
            return smsRecord == null
                ? Response.Fail<GetMessageByIdResponse>(ErrorCodes.NotFoundError, $"Message {request.Id} was not found.")
                : new GetMessageByIdResponse { Data = smsRecord };
        }
    }
}

namespace cyvitix.services.sms.aws.SmsContextSwitchFeature
{
    /// <summary>
    /// The two values written onto an existing SmsRecord.
    /// </summary>
    public class SmsContextSwitchRequest
    {
        public string? ActivityContext { get; set; }
        public string? ReferenceId { get; set; }
    }

    public class SmsContextSwitchCommand : SmsContextSwitchRequest, IRequest<SmsContextSwitchResponse>
    {
        /// <summary>
        /// The target record id sits only on the command, not on the request type it extends.
        /// </summary>
        public string? SmsRecordId { get; set; }
    }

    public class SmsContextSwitchResponse : Response<SmsRecord>
    {
    }

    public class SmsContextSwitchHandler : IRequestHandler<SmsContextSwitchCommand, SmsContextSwitchResponse>
    {
        private readonly IEntityRepository<SmsRecord> _smsRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public SmsContextSwitchHandler(IEntityRepository<SmsRecord> smsRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _smsRecordRepository = smsRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Loads the record within the tenant and overwrites both fields, including with null. It
        /// then saves through the unit of work and returns the changed record.
        /// </summary>
        public async Task<SmsContextSwitchResponse> Handle(SmsContextSwitchCommand request, CancellationToken cancellationToken)
        {
            var smsRecord = await _smsRecordRepository.FindByIdAsync(_requestContext.TenantCode, request.SmsRecordId).ConfigureAwait(false);
            if (smsRecord == null)
            {
                return Response.Fail<SmsContextSwitchResponse>(ErrorCodes.NotFound, $"SMS {request.SmsRecordId} was not found.");
            }

            smsRecord.ActivityContext = request.ActivityContext;
            smsRecord.ReferenceId = request.ReferenceId;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new SmsContextSwitchResponse { Data = smsRecord };
        }
    }
}

namespace cyvitix.services.sms.aws.GetSmsTemplatesFeature
{
    /// <summary>
    /// Shared result type for template listing, declared apart from the query that returns it.
    /// </summary>
    public class GetSmsTemplatesResponse : Response<List<SmsTemplate>>
    {
    }
}

namespace cyvitix.services.sms.aws.SmsTemplatesFeature.GetAll
{
    public class GetSmsTemplatesQuery : IRequest<GetSmsTemplatesResponse>
    {
        /// <summary>
        /// Passed to the repository as given once it is zero or more.
        /// </summary>
        public int PageOffset { get; set; }
        public int PageSize { get; set; }
    }

    public class GetSmsTemplatesHandler : IRequestHandler<GetSmsTemplatesQuery, GetSmsTemplatesResponse>
    {
        private readonly IEntityRepository<SmsTemplate> _smsTemplateRepository;
        private readonly IRequestContext _requestContext;

        public GetSmsTemplatesHandler(IEntityRepository<SmsTemplate> smsTemplateRepository, IRequestContext requestContext)
        {
            _smsTemplateRepository = smsTemplateRepository;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Example: PageSize 0 or PageOffset -1 fails with ValidationError. PageSize 20 and
        /// PageOffset 40 call GetPageAsync(tenant, 20, 40), size before offset.
        /// </summary>
        public async Task<GetSmsTemplatesResponse> Handle(GetSmsTemplatesQuery request, CancellationToken cancellationToken) =>
            request.PageSize <= 0 || request.PageOffset < 0
                ? Response.Fail<GetSmsTemplatesResponse>(ErrorCodes.ValidationError, "Page size must be positive and page offset not negative.")
                : new GetSmsTemplatesResponse
                {
                    Data = await _smsTemplateRepository.GetPageAsync(_requestContext.TenantCode, request.PageSize, request.PageOffset).ConfigureAwait(false)
                };
    }
}

namespace cyvitix.services.sms.aws.SmsTemplatesFeature.Create
{
    /// <summary>
    /// Body and PlainBodyText may both be null; when sending from a template, PlainBodyText is
    /// preferred.
    /// </summary>
    public class CreateSmsTemplateRequest
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? PlainBodyText { get; set; }
    }

    public class CreateSmsTemplateCommand : CreateSmsTemplateRequest, IRequest<CreateSmsTemplateResponse>
    {
    }

    public class CreateSmsTemplateResponse : Response<SmsTemplate>
    {
    }

    public class CreateSmsTemplateHandler : IRequestHandler<CreateSmsTemplateCommand, CreateSmsTemplateResponse>
    {
        private readonly IEntityRepository<SmsTemplate> _smsTemplateRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CreateSmsTemplateHandler(IEntityRepository<SmsTemplate> smsTemplateRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _smsTemplateRepository = smsTemplateRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Only a null, empty or whitespace title is rejected. Titles are not checked for
        /// duplicates, and the send handler uses the first non-deleted template whose title
        /// matches.
        /// </summary>
        public async Task<CreateSmsTemplateResponse> Handle(CreateSmsTemplateCommand request, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(request.Title))
            {
                return Response.Fail<CreateSmsTemplateResponse>(ErrorCodes.ValidationError, "A template needs a title.");
            }

            var smsTemplate = await _smsTemplateRepository.AddAsync(new SmsTemplate
            {
                TenantCode = _requestContext.TenantCode, Title = request.Title, Body = request.Body, PlainBodyText = request.PlainBodyText
            }).ConfigureAwait(false);
            // The added template is persisted only by this save, after AddAsync returns it.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CreateSmsTemplateResponse { Data = smsTemplate };
        }
    }
}

namespace cyvitix.services.sms.aws.SmsTemplatesFeature.Update
{
    public class UpdateSmsTemplateRequest : CreateSmsTemplateRequest
    {
    }

    /// <summary>
    /// Id names the template to change and belongs to the command only.
    /// </summary>
    public class UpdateSmsTemplateCommand : UpdateSmsTemplateRequest, IRequest<UpdateSmsTemplateResponse>
    {
        public string? Id { get; set; }
    }

    public class UpdateSmsTemplateResponse : Response<SmsTemplate>
    {
    }

    public class UpdateSmsTemplateHandler : IRequestHandler<UpdateSmsTemplateCommand, UpdateSmsTemplateResponse>
    {
        private readonly IEntityRepository<SmsTemplate> _smsTemplateRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public UpdateSmsTemplateHandler(IEntityRepository<SmsTemplate> smsTemplateRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _smsTemplateRepository = smsTemplateRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<UpdateSmsTemplateResponse> Handle(UpdateSmsTemplateCommand request, CancellationToken cancellationToken)
        {
            var smsTemplate = await _smsTemplateRepository.FindByIdAsync(_requestContext.TenantCode, request.Id).ConfigureAwait(false);
            if (smsTemplate == null)
            {
                return Response.Fail<UpdateSmsTemplateResponse>(ErrorCodes.NotFound, $"Template {request.Id} was not found.");
            }

            // A null Title keeps the old one, while any non-null title, even blank, replaces it.
            smsTemplate.Title = request.Title ?? smsTemplate.Title;
            // Body and PlainBodyText are always overwritten, so omitting them clears them.
            smsTemplate.Body = request.Body;
            smsTemplate.PlainBodyText = request.PlainBodyText;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new UpdateSmsTemplateResponse { Data = smsTemplate };
        }
    }
}

namespace cyvitix.services.sms.aws.SmsTemplatesFeature.Delete
{
    public class DeleteSmsTemplatesRequest
    {
        /// <summary>
        /// Defaults to an empty list, so a missing Ids field arrives as empty rather than null.
        /// </summary>
        public List<string> Ids { get; set; } = new();
    }

    public class DeleteSmsTemplatesCommand : DeleteSmsTemplatesRequest, IRequest<DeleteSmsTemplatesResponse>
    {
    }

    public class DeleteSmsTemplatesResponse : Response<List<string>>
    {
    }

    public class DeleteSmsTemplatesHandler : IRequestHandler<DeleteSmsTemplatesCommand, DeleteSmsTemplatesResponse>
    {
        private readonly IEntityRepository<SmsTemplate> _smsTemplateRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public DeleteSmsTemplatesHandler(IEntityRepository<SmsTemplate> smsTemplateRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _smsTemplateRepository = smsTemplateRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<DeleteSmsTemplatesResponse> Handle(DeleteSmsTemplatesCommand request, CancellationToken cancellationToken)
        {
            // Marking is delegated to the repository, which is given the unit of work and the
            // tenant code.
            var deleted = await _smsTemplateRepository.MarkDeletedAsync(_unitOfWork, _requestContext.TenantCode, request.Ids).ConfigureAwait(false);
            // Zero returned entries gives NotFound. Any nonzero count succeeds, even when fewer
            // entries come back than Ids requested.
            return deleted.Count == 0
                ? Response.Fail<DeleteSmsTemplatesResponse>(ErrorCodes.NotFound, "None of the templates was found.")
                : new DeleteSmsTemplatesResponse { Data = deleted };
        }
    }
}
