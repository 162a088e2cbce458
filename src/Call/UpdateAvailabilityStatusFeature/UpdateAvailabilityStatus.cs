/*
 * Sets a user's availability fields from a request and saves them. The user is found by the id in
 * the command, limited to the tenant of the current request and to users not deleted. The four
 * status fields are then copied over, and the updated user is returned.
 */
namespace cyvitix.services.call.UpdateAvailabilityStatusFeature
{
    public class UpdateUserAvailabilityStatusRequest
    {
        public bool Available { get; set; }
        public string? UserStatusId { get; set; }
        public bool AwayFromDesk { get; set; }
        public string? ConnectedCallId { get; set; }
    }

    public class UpdateAvailabilityStatusCommand : UpdateUserAvailabilityStatusRequest, IRequest<UpdateAvailabilityStatusResponse>
    {
        public string? UserId { get; set; }
    }

    public class UpdateAvailabilityStatusResponse : Response<User>
    {
    }

    public class UpdateAvailabilityStatusHandler : IRequestHandler<UpdateAvailabilityStatusCommand, UpdateAvailabilityStatusResponse>
    {
        private readonly IEntityRepository<User> _userRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public UpdateAvailabilityStatusHandler(IEntityRepository<User> userRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _userRepository = userRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public async Task<UpdateAvailabilityStatusResponse> Handle(UpdateAvailabilityStatusCommand request, CancellationToken cancellationToken)
        {
            // A user from another tenant, or a soft-deleted one, gives UserNotFound just like an
            // unknown id.
            var user = await _userRepository.GetFirstOrDefaultAsync(u =>
                u.Id == request.UserId && u.TenantCode == _requestContext.TenantCode && u.IsDeleted == false).ConfigureAwait(false);
            if (user == null)
            {
                return Response.Fail<UpdateAvailabilityStatusResponse>(ErrorCodes.UserNotFound, $"User {request.UserId} was not found.");
            }

            // Every field is overwritten with no merging. A request that leaves UserStatusId or
            // ConnectedCallId null clears the stored value, and omitted booleans become false.
            user.IsAvailable = request.Available;
            user.UserStatusId = request.UserStatusId;
            user.AwayFromDesk = request.AwayFromDesk;
            user.ConnectedCallId = request.ConnectedCallId;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new UpdateAvailabilityStatusResponse { Data = user };
        }
    }
}
