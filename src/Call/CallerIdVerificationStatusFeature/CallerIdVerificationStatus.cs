/*
 * Records the outcome of a caller-id verification call. Given a user id and a call progress event,
 * it finds the user within the current tenant and takes that user's most recently created caller
 * id. It marks that caller id verified only when the event reports a completed call. Any other
 * status returns the caller id unchanged and nothing is saved. A missing user and a user without a
 * caller id fail with different error codes.
 */
using CYVITIX.Service.Datastore.Postgres.Models.Call;

namespace cyvitix.services.call.CallerIdVerificationStatusFeature
{
    public class CallerIdVerificationStatusRequest
    {
        public string? UserId { get; set; }
        public CallProgressEvent CallEvent { get; set; } = new();
    }

    public class CallerIdVerificationStatusCommand : IRequest<CallerIdVerificationStatusResponse>
    {
        public string? UserId { get; set; }
        public CallProgressEvent CallProgressEvent { get; set; } = new();
    }

    public class CallerIdVerificationStatusResponse : Response<CallerId>
    {
    }

    public class CallerIdVerificationStatusHandler : IRequestHandler<CallerIdVerificationStatusCommand, CallerIdVerificationStatusResponse>
    {
        private readonly IEntityRepository<User> _userRepository;
        private readonly IEntityRepository<CallerId> _callerIdRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public CallerIdVerificationStatusHandler(IEntityRepository<User> userRepository, IEntityRepository<CallerId> callerIdRepository,
            IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _userRepository = userRepository;
            _callerIdRepository = callerIdRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<CallerIdVerificationStatusResponse> Handle(CallerIdVerificationStatusCommand request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            var user = await _userRepository.GetFirstOrDefaultAsync(u => u.Id == request.UserId && u.TenantCode == tenantCode && u.IsDeleted == false)
                .ConfigureAwait(false);
            if (user == null)
            {
                return Response.Fail<CallerIdVerificationStatusResponse>(ErrorCodes.UserNotFound, $"User {request.UserId} was not found.");
            }

            // All of the user's non-deleted caller ids are fetched and then sorted in memory by
            // CreatedAt. When there are several, only the newest is considered and older ones are
            // never changed.
            var callerId = (await _callerIdRepository.GetAsync(c => c.UserId == user.Id && c.TenantCode == tenantCode && c.IsDeleted == false)
                .ConfigureAwait(false)).OrderByDescending(c => c.CreatedAt).FirstOrDefault();
            if (callerId == null)
            {
                return Response.Fail<CallerIdVerificationStatusResponse>(ErrorCodes.ArgumentError, $"User {user.Id} has no caller id to verify.");
            }

            // Only CallStatuses.Completed counts. Any other status leaves IsVerified as it was, so
            // a call that did not complete never clears an earlier verification.
            if (request.CallProgressEvent.CallStatus == CallStatuses.Completed)
            {
                callerId.IsVerified = true;
                await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            return new CallerIdVerificationStatusResponse { Data = callerId };
        }
    }
}
