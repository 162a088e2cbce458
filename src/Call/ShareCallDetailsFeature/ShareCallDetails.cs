/*
 * Creates and resolves link-style shares of a call record. CreateSharingRequestHandler checks that
 * the call record exists in the caller's tenant and that the expiry is in the future. It then
 * stores a CallShare keyed by a random hex Hash, with an optional hashed password.
 * RequestSharedCallDetailsHandler later finds the share by that Hash and rejects missing, expired
 * or wrongly public requests. On public requests it checks the password against a counter of
 * failed tries, then returns the shared CallRecord from the share's own tenant. The two handlers
 * share only the stored CallShare row, so the Hash and PasswordHash written on creation are what
 * the reader matches.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;

namespace cyvitix.services.call.ShareCallDetailsFeature.CreateSharingRequest
{
    public class CreateSharingRequest
    {
        public string? CallRecordId { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string? Password { get; set; }
        public bool IsPublic { get; set; }
        public string? Url { get; set; }
        public string? Name { get; set; }
    }

    public class CreateSharingRequestCommand : CreateSharingRequest, IRequest<CreateSharingRequestResponse>
    {
        public string? UserId { get; set; }
    }

    public class CreateSharingRequestResponse : Response<CallShare>
    {
    }

    public class CreateSharingRequestHandler : IRequestHandler<CreateSharingRequestCommand, CreateSharingRequestResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IEntityRepository<CallShare> _callShareRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;
        private readonly ITimeProvider _timeProvider;

        public CreateSharingRequestHandler(IEntityRepository<CallRecord> callRecordRepository, IEntityRepository<CallShare> callShareRepository,
            IUnitOfWork unitOfWork, IRequestContext requestContext, ITimeProvider timeProvider)
        {
            _callRecordRepository = callRecordRepository;
            _callShareRepository = callShareRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
            _timeProvider = timeProvider;
        }

        public async Task<CreateSharingRequestResponse> Handle(CreateSharingRequestCommand request, CancellationToken cancellationToken)
        {
            // The lookup is scoped to the tenant of the current request, so a record from another
            // tenant is treated as missing. The expiry check uses <=, so an expiry exactly equal
            // to the current time is refused.
            var callRecord = await _callRecordRepository.FindByIdAsync(_requestContext.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null || request.ExpiryDate <= _timeProvider.UtcNow)
            {
                return Response.Fail<CreateSharingRequestResponse>(ErrorCodes.BadRequest, "An existing call record and a future expiry date are required.");
            }

            // Hash is 16 random bytes from the cryptographic generator written as 32 lowercase hex
            // characters, and it is the only key the reading handler uses to find the share.
            // TenantCode is copied from the record, and ExpiryDate is stored in UTC;
            // ToUniversalTime treats a DateTime of Unspecified kind as local time.
            var callShare = new CallShare
            {
                TenantCode = callRecord.TenantCode,
                Hash = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                CallRecordId = callRecord.Id,
                UserId = request.UserId,
                Name = request.Name,
                Url = request.Url,
                ExpiryDate = request.ExpiryDate.ToUniversalTime(),
                IsPublic = request.IsPublic
            };
            // A null or empty password leaves PasswordHash null, which the reading handler treats
            // as a share without a password.
            if (!string.IsNullOrEmpty(request.Password))
            {
                // Only the hash produced by PasswordHasher is stored; the same hasher type
                // verifies it when the share is read.
                callShare.PasswordHash = new PasswordHasher<CallShare>().HashPassword(callShare, request.Password);
            }

            // The share exists only once SaveChangesAsync commits the unit of work; the returned
            // Data then carries the new Hash for building the link.
            await _callShareRepository.AddAsync(callShare).ConfigureAwait(false);
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CreateSharingRequestResponse { Data = callShare };
        }
    }
}

namespace cyvitix.services.call.ShareCallDetailsFeature.GetSharedCallDetails
{
    public class RequestSharedCallDetailsRequest
    {
        public string? IpAddress { get; set; }
        public string? UserId { get; set; }
        public string? Password { get; set; }
    }

    public class RequestSharedCallDetailsCommand : RequestSharedCallDetailsRequest, IRequest<RequestSharedCallDetailsResponse>
    {
        public string? Hash { get; set; }
        public bool IsPublic { get; set; }
    }

    public class RequestSharedCallDetailsResponse : Response<CallRecord>
    {
    }

    public class RequestSharedCallDetailsHandler : IRequestHandler<RequestSharedCallDetailsCommand, RequestSharedCallDetailsResponse>
    {
        private const int MaxFailedAttempts = 3;
        private readonly IEntityRepository<CallShare> _callShareRepository;
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ITimeProvider _timeProvider;

        public RequestSharedCallDetailsHandler(IEntityRepository<CallShare> callShareRepository, IEntityRepository<CallRecord> callRecordRepository,
            IUnitOfWork unitOfWork, ITimeProvider timeProvider)
        {
            _callShareRepository = callShareRepository;
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _timeProvider = timeProvider;
        }

        public async Task<RequestSharedCallDetailsResponse> Handle(RequestSharedCallDetailsCommand request, CancellationToken cancellationToken)
        {
            // Soft-deleted shares are excluded, so they fail the same way as an unknown hash.
            var callShare = await _callShareRepository.GetFirstOrDefaultAsync(s => s.Hash == request.Hash && s.IsDeleted == false).ConfigureAwait(false);
            // Expiry uses <, so a share whose ExpiryDate equals the current time is still served.
            // A request flagged public cannot reach a share not marked public, while a non-public
            // request can reach either kind.
            if (callShare == null || callShare.ExpiryDate < _timeProvider.UtcNow || (request.IsPublic && !callShare.IsPublic))
            {
                return Response.Fail<RequestSharedCallDetailsResponse>(ErrorCodes.BadRequest, "The share does not exist or has expired.");
            }

            // The password gate applies only to public requests; a non-public request, or a share
            // created without a password, goes straight to loading the record.
            if (request.IsPublic && callShare.PasswordHash != null)
            {
                // The limit is checked before verifying. With MaxFailedAttempts 3, counter values
                // 0, 1 and 2 allow a try; after the third wrong password the counter is 3 and
                // every later request is refused, even one with the right password.
                if (callShare.FailedAttempts >= MaxFailedAttempts)
                {
                    return Response.Fail<RequestSharedCallDetailsResponse>(ErrorCodes.TooManyRequest, "Too many failed attempts.");
                }

                // A null password is verified as an empty string. Only Failed counts as wrong, so
                // SuccessRehashNeeded is accepted like Success.
                if (new PasswordHasher<CallShare>().VerifyHashedPassword(callShare, callShare.PasswordHash, request.Password ?? string.Empty)
                    == PasswordVerificationResult.Failed)
                {
                    // The increment is saved before returning, so the count carries over to later
                    // requests.
                    callShare.FailedAttempts++;
                    await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    return Response.Fail<RequestSharedCallDetailsResponse>(ErrorCodes.Unauthenticated, "The password is wrong.");
                }
            }

            // The record is loaded with the share's TenantCode rather than a request context, so
            // the reader needs no tenant of its own. A record removed since sharing yields
            // BadRequest.
            var callRecord = await _callRecordRepository.FindByIdAsync(callShare.TenantCode, callShare.CallRecordId).ConfigureAwait(false);
            return callRecord == null
                ? Response.Fail<RequestSharedCallDetailsResponse>(ErrorCodes.BadRequest, "The shared call no longer exists.")
                : new RequestSharedCallDetailsResponse { Data = callRecord };
        }
    }
}
