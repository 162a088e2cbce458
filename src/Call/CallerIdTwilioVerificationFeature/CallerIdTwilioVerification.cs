/*
 * Starts caller-id verification for the current tenant and user. It asks the Twilio caller-id
 * service for a validation code for the given phone number, then creates or updates the matching
 * CallerId record with that number and code. The remote call comes first, so a Twilio failure
 * returns an error response before the database is touched. The record is marked unverified and
 * saved with one unit-of-work commit.
 */
using cyvitix.services.call.CallRecordingFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallerIdTwilioVerificationFeature
{
    public class CallerIdTwilioVerificationRequest
    {
        public string? PhoneNumber { get; set; }
    }

    public class CallerIdTwilioVerificationCommand : CallerIdTwilioVerificationRequest, IRequest<CallerIdTwilioVerificationResponse>
    {
        public string? CallerId { get; set; }
    }

    public class CallerIdTwilioVerificationResponse : Response<CallerId>
    {
    }

    public class CallerIdTwilioVerificationHandler : IRequestHandler<CallerIdTwilioVerificationCommand, CallerIdTwilioVerificationResponse>
    {
        private readonly IEntityRepository<CallerId> _callerIdRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallerIdTwilioService _callerIdTwilioService;
        private readonly IRequestContext _requestContext;

        public CallerIdTwilioVerificationHandler(IEntityRepository<CallerId> callerIdRepository, IUnitOfWork unitOfWork,
            ICallerIdTwilioService callerIdTwilioService, IRequestContext requestContext)
        {
            _callerIdRepository = callerIdRepository;
            _unitOfWork = unitOfWork;
            _callerIdTwilioService = callerIdTwilioService;
            _requestContext = requestContext;
        }

        public async Task<CallerIdTwilioVerificationResponse> Handle(CallerIdTwilioVerificationCommand request, CancellationToken cancellationToken)
        {
            // A null, empty or whitespace-only number fails validation before any remote call is
            // made.
            if (string.IsNullOrWhiteSpace(request.PhoneNumber))
            {
                return Response.Fail<CallerIdTwilioVerificationResponse>(ErrorCodes.ValidationError, "A phone number is required.");
            }

            var tenantCode = _requestContext.TenantCode;
            string validationCode;
            try
            {
                // The tenant code goes to the service with the number. ToResponse turns a
                // TwilioException into this handler's response type; other exceptions are not
                // caught here.
                validationCode = await _callerIdTwilioService.CreateValidationRequestAsync(tenantCode, request.PhoneNumber).ConfigureAwait(false);
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                return exception.ToResponse<CallerIdTwilioVerificationResponse>();
            }

            // The handler reuses a non-deleted record that has the supplied id within this tenant,
            // and otherwise adds one under that id. Repeating the request therefore updates the
            // same record rather than adding a second one.
            var callerId = await _callerIdRepository.GetFirstOrDefaultAsync(c =>
                    c.Id == request.CallerId && c.TenantCode == tenantCode && c.IsDeleted == false).ConfigureAwait(false)
                ?? await _callerIdRepository.AddAsync(new CallerId { Id = request.CallerId!, TenantCode = tenantCode }).ConfigureAwait(false);
            callerId.UserId = _requestContext.UserId;
            callerId.PhoneNumber = request.PhoneNumber;
            callerId.ValidationCode = validationCode;
            // Each new validation request resets verification, even on a record that was verified
            // before. CallerIdVerificationStatusHandler sets it back to true when the verification
            // call completes.
            callerId.IsVerified = false;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CallerIdTwilioVerificationResponse { Data = callerId };
        }
    }
}
