/*
 * Picks one of the current tenant's phone numbers to present to a contact. A number whose postal
 * code matches the request is chosen first. If none matches, the first number sharing the contact
 * number's leading six characters is chosen. It fails with ValidationError when neither rule finds
 * a number.
 */
using CYVITIX.Service.Datastore.Postgres.Models.LocalNumbers;
using CYVITIX.Services.Calls.Services.PhoneNumber;

namespace cyvitix.services.call.LocalPresenceFeature.GetLocalPresenceNumber
{
    public class GetLocalPresenceQuery : IRequest<GetLocalPresenceResponse>
    {
        public string? ContactNumber { get; set; }
        public string? PostalCode { get; set; }
    }

    public class GetLocalPresenceResponse : Response<LocalNumber>
    {
    }

    public class GetLocalPresenceHandler : IRequestHandler<GetLocalPresenceQuery, GetLocalPresenceResponse>
    {
        /// <summary>
        /// The number of leading characters compared in the prefix fallback. For example, stored
        /// "+442071234567" and contact "+442079876543" share "+44207" and so match.
        /// </summary>
        private const int AreaPrefixLength = 6;
        private readonly IEntityRepository<PhoneNumber> _phoneNumberRepository;
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;
        private readonly IRequestContext _requestContext;

        public GetLocalPresenceHandler(IEntityRepository<PhoneNumber> phoneNumberRepository, IPhoneNumberFormatter phoneNumberFormatter,
            IRequestContext requestContext)
        {
            _phoneNumberRepository = phoneNumberRepository;
            _phoneNumberFormatter = phoneNumberFormatter;
            _requestContext = requestContext;
        }

        public async Task<GetLocalPresenceResponse> Handle(GetLocalPresenceQuery request, CancellationToken cancellationToken)
        {
            // The tenant comes from the request context, not the query. All active numbers for the
            // tenant are loaded and then filtered in memory.
            var numbers = await _phoneNumberRepository.GetAsync(p => p.TenantCode == _requestContext.TenantCode && p.IsDeleted == false)
                .ConfigureAwait(false);
            // Formatted with "GB" as the default region. A null result disables the prefix match.
            var contactNumber = _phoneNumberFormatter.FormatContactNumber(request.ContactNumber, "GB")?.Number;
            // The postal-code rule only applies when a postal code was supplied, and it ignores
            // case. Either rule takes the first match in the order the repository returned.
            // Numbers shorter than six characters never match by prefix.
            var match = numbers.FirstOrDefault(p => !string.IsNullOrEmpty(request.PostalCode)
                            && string.Equals(p.PostalCode, request.PostalCode, StringComparison.OrdinalIgnoreCase))
                        ?? numbers.FirstOrDefault(p => contactNumber?.Length >= AreaPrefixLength && p.Number?.Length >= AreaPrefixLength
                            && p.Number[..AreaPrefixLength] == contactNumber[..AreaPrefixLength]);
            return match == null
                ? Response.Fail<GetLocalPresenceResponse>(ErrorCodes.ValidationError, "No local number matches the contact.")
                : new GetLocalPresenceResponse { Data = new LocalNumber { Number = match.Number, PostalCode = match.PostalCode } };
        }
    }
}
