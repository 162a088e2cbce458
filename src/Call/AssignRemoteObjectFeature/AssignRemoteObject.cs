/*
 * Links a call record to a contact. It finds the contact within the tenant by remote id or phone
 * number, and creates the contact if none matches. The phone number is normalised first, so
 * lookups and new contacts use the same form. The call record update then only sets the contact
 * id.
 */
using CYVITIX.Services.Calls.Services.PhoneNumber;
using cyvitix.services.call.Models;

namespace cyvitix.services.call.AssignRemoteObjectFeature
{
    public class AssignRemoteObjectRequest
    {
        public string? CallId { get; set; }
        public ContactDetails? ContactDetails { get; set; }
    }

    public class AssignRemoteObjectCommand : AssignRemoteObjectRequest, IRequest<AssignRemoteObjectResponse>
    {
    }

    public class AssignRemoteObjectResponse : Response<CallRecord>
    {
    }

    public class AssignRemoteObjectHandler : IRequestHandler<AssignRemoteObjectCommand, AssignRemoteObjectResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IEntityRepository<Contact> _contactRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;
        private readonly IRequestContext _requestContext;

        public AssignRemoteObjectHandler(IEntityRepository<CallRecord> callRecordRepository, IEntityRepository<Contact> contactRepository,
            IUnitOfWork unitOfWork, IPhoneNumberFormatter phoneNumberFormatter, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _contactRepository = contactRepository;
            _unitOfWork = unitOfWork;
            _phoneNumberFormatter = phoneNumberFormatter;
            _requestContext = requestContext;
        }

        public async Task<AssignRemoteObjectResponse> Handle(AssignRemoteObjectCommand request, CancellationToken cancellationToken)
        {
            var details = request.ContactDetails;
            // At least one of remote id or phone number must be non-empty; otherwise a validation
            // failure is returned before any storage is touched.
            if (details == null || (string.IsNullOrEmpty(details.RemoteId) && string.IsNullOrEmpty(details.PhoneNumber)))
            {
                return Response.Fail<AssignRemoteObjectResponse>(ErrorCodes.ValidationError, "The contact details need a remote id or a phone number.");
            }

            var tenantCode = _requestContext.TenantCode;
            // Numbers are parsed with GB as the default region; when the formatter returns
            // nothing, the raw input is used instead.
            var number = _phoneNumberFormatter.FormatContactNumber(details.PhoneNumber, "GB")?.Number ?? details.PhoneNumber;
            // A non-null remote id selects the remote-id match, and the phone number is then
            // ignored. An empty but non-null remote id also takes this branch. Only when no
            // contact matches is a new one added with the given details.
            var contact = await _contactRepository.GetFirstOrDefaultAsync(c => c.TenantCode == tenantCode && c.IsDeleted == false
                    && (details.RemoteId != null ? c.RemoteId == details.RemoteId : c.PhoneNumber == number)).ConfigureAwait(false)
                ?? await _contactRepository.AddAsync(new Contact
                {
                    TenantCode = tenantCode, RemoteId = details.RemoteId, Name = details.Name, PhoneNumber = number, Email = details.Email
                }).ConfigureAwait(false);

            // The contact is resolved before the update, so the delegate only has to assign its
            // id. The tenant code and CallId are passed to pick the record.
            return await _callRecordRepository.UpdateAsync<AssignRemoteObjectResponse>(_unitOfWork, tenantCode, request.CallId,
                ErrorCodes.ValidationError, callRecord =>
                {
                    callRecord.ContactId = contact.Id;
                    return null;
                }).ConfigureAwait(false);
        }
    }
}
