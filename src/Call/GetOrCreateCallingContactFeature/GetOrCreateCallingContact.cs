/*
 * Finds the contact for a phone number in the given tenant and creates one when none exists. The
 * lookup goes through the contact resolve service. Only on a miss is the number formatted and a
 * new Contact added and saved, with that number as both its phone number and its name. The tenant
 * code is taken from the query itself rather than from a request context.
 */
using CYVITIX.Services.Calls.Services.PhoneNumber;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.GetOrCreateCallingContactFeature
{
    public class GetOrCreateCallingContactQuery : IRequest<GetOrCreateCallingContactResponse>
    {
        public string? TenantCode { get; set; }
        public string? PhoneNumber { get; set; }
    }

    public class GetOrCreateCallingContactResponse : Response<Contact>
    {
    }

    public class GetOrCreateCallingContactHandler : IRequestHandler<GetOrCreateCallingContactQuery, GetOrCreateCallingContactResponse>
    {
        private readonly IContactResolveService _contactResolveService;
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;
        private readonly IEntityRepository<Contact> _contactRepository;
        private readonly IUnitOfWork _unitOfWork;

        public GetOrCreateCallingContactHandler(IContactResolveService contactResolveService, IPhoneNumberFormatter phoneNumberFormatter,
            IEntityRepository<Contact> contactRepository, IUnitOfWork unitOfWork)
        {
            _contactResolveService = contactResolveService;
            _phoneNumberFormatter = phoneNumberFormatter;
            _contactRepository = contactRepository;
            _unitOfWork = unitOfWork;
        }

        public async Task<GetOrCreateCallingContactResponse> Handle(GetOrCreateCallingContactQuery request, CancellationToken cancellationToken)
        {
            var contact = await _contactResolveService.FindByPhoneNumberAsync(request.TenantCode, request.PhoneNumber).ConfigureAwait(false);
            if (contact == null)
            {
                // The number is formatted with GB as the region. When the formatter returns null,
                // the raw input is stored instead, so a number it cannot handle is still saved as
                // typed.
                var number = _phoneNumberFormatter.FormatContactNumber(request.PhoneNumber, "GB")?.Number ?? request.PhoneNumber;
                contact = await _contactRepository.AddAsync(new Contact { TenantCode = request.TenantCode, PhoneNumber = number, Name = number })
                    .ConfigureAwait(false);
                // Only the create path writes. An existing contact is returned without any save.
                await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateCallingContactResponse { Data = contact };
        }
    }
}
