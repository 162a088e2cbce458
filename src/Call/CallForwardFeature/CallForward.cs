/*
 * Forwards the other party of a live call to a user, a team or a phone number. The handler checks
 * that a target is given. It then passes the call record id, the reconnect webhook path, a builder
 * for the callback's query values, and a step that clears IsOnHold to the inherited
 * RedirectOtherPartyAsync.
 */
using cyvitix.services.call.HoldCallFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallForwardFeature
{
    public class CallForwardRequest
    {
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? PhoneNumber { get; set; }
        public string? CallRecordId { get; set; }
        public string? CallDirection { get; set; }
    }

    public class CallForwardCommand : CallForwardRequest, IRequest<CallLegResponse>
    {
    }

    public class CallForwardHandler : CallLegHandler, IRequestHandler<CallForwardCommand, CallLegResponse>
    {
        public CallForwardHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
            : base(callRecordRepository, unitOfWork, callTransferService, callVoiceTwilioService, requestContext)
        {
        }

        public Task<CallLegResponse> Handle(CallForwardCommand request, CancellationToken cancellationToken)
        {
            // Several targets may be given together. The request is refused only when all three
            // are null or empty.
            if (string.IsNullOrEmpty(request.UserId) && string.IsNullOrEmpty(request.TeamId) && string.IsNullOrEmpty(request.PhoneNumber))
            {
                return Task.FromResult(Response.Fail<CallLegResponse>(ErrorCodes.ValidationError, "A user, team or phone number to forward to is required."));
            }

            // The builder receives the loaded call record, so tenantCode and callRecordId come
            // from the stored record rather than the request, and callWasForwarded is sent as the
            // string "True".
            return RedirectOtherPartyAsync(request.CallRecordId, "twilio/call/reconnect", callRecord => new()
            {
                ["userId"] = request.UserId, ["teamId"] = request.TeamId, ["phoneNumber"] = request.PhoneNumber, ["callDirection"] = request.CallDirection,
                ["tenantCode"] = callRecord.TenantCode, ["callRecordId"] = callRecord.Id, ["callWasForwarded"] = "True"
            }, callRecord => callRecord.IsOnHold = false);
        }
    }
}
