/*
 * Starts an outbound call. It validates both numbers, saves a call record in the initiated state,
 * and has the transfer service create the call with reconnect and status callback URLs built from
 * that record. It then stores the returned remote id. Last, when contact details came with the
 * request, it sends an AssignRemoteObjectCommand for the new call. A Twilio failure marks the
 * saved record failed rather than removing it, so each attempt that passes validation leaves a
 * record.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.AssignRemoteObjectFeature;
using cyvitix.services.call.Models;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallInitiateFeature
{
    public class CallInitiateRequest
    {
        public string? From { get; set; }
        public string? FromId { get; set; }
        public string? To { get; set; }
        public string? ToId { get; set; }
        public string? CampaignId { get; set; }
        public string? AssignedTeamId { get; set; }
        public string? CallEventId { get; set; }
        public string? CallEventRemoteId { get; set; }
        public string? CallListId { get; set; }
        public ContactDetails? ContactDetails { get; set; }
    }

    public class CallInitiateCommand : CallInitiateRequest, IRequest<CallInitiateResponse>
    {
    }

    public class CallInitiateResponse : Response<CallRecord>
    {
    }

    public class CallInitiateHandler : IRequestHandler<CallInitiateCommand, CallInitiateResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallTransferService _callTransferService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;
        private readonly IMediator _mediator;
        private readonly IRequestContext _requestContext;

        public CallInitiateHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IMediator mediator, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callTransferService = callTransferService;
            _callVoiceTwilioService = callVoiceTwilioService;
            _mediator = mediator;
            _requestContext = requestContext;
        }

        public async Task<CallInitiateResponse> Handle(CallInitiateCommand request, CancellationToken cancellationToken)
        {
            // Validation runs before anything is written, so a missing number leaves no call
            // record behind.
            if (string.IsNullOrEmpty(request.From) || string.IsNullOrEmpty(request.To))
            {
                return Response.Fail<CallInitiateResponse>(ErrorCodes.ValidationError, "From and To numbers are required.");
            }

            var tenantCode = _requestContext.TenantCode;
            // UserId takes FromId or, when that is null, the user from the request context, and
            // that value later goes into the reconnect URL as userId. The record starts as
            // Outbound with Status "initiated".
            var callRecord = await _callRecordRepository.AddAsync(new CallRecord
            {
                TenantCode = tenantCode,
                From = request.From,
                To = request.To,
                UserId = request.FromId ?? _requestContext.UserId,
                ContactId = request.ToId,
                CampaignId = request.CampaignId,
                AssignedTeamId = request.AssignedTeamId,
                CallEventId = request.CallEventId,
                CallEventRemoteId = request.CallEventRemoteId,
                CallListId = request.CallListId,
                CallType = CallType.Outbound,
                Status = "initiated"
            }).ConfigureAwait(false);
            // The record is saved before the call is placed, so it is stored before Twilio can
            // call back.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // The reconnect URL carries userId, tenantCode and callRecordId. The status
                // callback URL is derived from the record by the Twilio service.
                callRecord.RemoteId = await _callTransferService.CreateCallAsync(tenantCode, request.From, request.To,
                    _callVoiceTwilioService.CallbackUrl("twilio/call/reconnect", new Dictionary<string, string?>
                    {
                        ["userId"] = callRecord.UserId, ["tenantCode"] = tenantCode, ["callRecordId"] = callRecord.Id
                    }), _callVoiceTwilioService.StatusCallbackUrl(callRecord)).ConfigureAwait(false);
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                // Only TwilioException is caught here. The record keeps Status "failed" and is
                // saved, and the exception message is returned with UnknownError.
                callRecord.Status = "failed";
                await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return Response.Fail<CallInitiateResponse>(ErrorCodes.UnknownError, exception.Message);
            }

            // This save stores the RemoteId set above.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Assignment runs only after the call was placed and saved. Its response is not
            // inspected, so the new call record is returned either way.
            if (request.ContactDetails != null)
            {
                await _mediator.Send(new AssignRemoteObjectCommand { CallId = callRecord.Id, ContactDetails = request.ContactDetails }, cancellationToken)
                    .ConfigureAwait(false);
            }

            return new CallInitiateResponse { Data = callRecord };
        }
    }
}
