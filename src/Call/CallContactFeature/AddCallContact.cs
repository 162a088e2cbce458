/*
 * Links an existing contact to a call record and stores the call's outcome on it. The contact is
 * checked first, within the tenant from the request context and skipping soft-deleted rows. Only
 * after that does the handler hand the call record change to the repository's UpdateAsync, so an
 * unknown contact fails before the call record is ever looked up.
 */
namespace cyvitix.services.call.CallContactFeature
{
    public class AddCallContactRequest
    {
        public string? ContactId { get; set; }
        public string? CallOutcome { get; set; }
    }

    public class AddCallContactCommand : AddCallContactRequest, IRequest<AddCallContactResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class AddCallContactResponse : Response<CallRecord>
    {
    }

    public class AddCallContactHandler : IRequestHandler<AddCallContactCommand, AddCallContactResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IEntityRepository<Contact> _contactRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public AddCallContactHandler(IEntityRepository<CallRecord> callRecordRepository, IEntityRepository<Contact> contactRepository,
            IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _contactRepository = contactRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<AddCallContactResponse> Handle(AddCallContactCommand request, CancellationToken cancellationToken)
        {
            // The tenant is read once and used for both the contact lookup and the call record
            // update, so the contact and the call record must belong to the same tenant.
            var tenantCode = _requestContext.TenantCode;
            var contact = await _contactRepository.GetFirstOrDefaultAsync(c =>
                c.Id == request.ContactId && c.TenantCode == tenantCode && c.IsDeleted == false).ConfigureAwait(false);
            if (contact == null)
            {
                // This fails with ArgumentError rather than the call record's not-found code,
                // which tells the caller that the contact id, not the call record id, was the
                // problem.
                return Response.Fail<AddCallContactResponse>(ErrorCodes.ArgumentError, $"Contact {request.ContactId} was not found.");
            }

            return await _callRecordRepository.UpdateAsync<AddCallContactResponse>(_unitOfWork, tenantCode, request.CallRecordId,
                ErrorCodes.CallRecordNotFound, callRecord =>
                {
                    // The id is taken from the loaded contact rather than from the request.
                    // CallOutcome is overwritten even when the request leaves it null. Null is the
                    // no-failure result of the delegate; AddEmotionAnalysis shows the other case,
                    // a Fail response.
                    callRecord.ContactId = contact.Id;
                    callRecord.CallOutcome = request.CallOutcome;
                    return null;
                }).ConfigureAwait(false);
        }
    }
}
