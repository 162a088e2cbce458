/*
 * Controls the legs of a live call for the current tenant: hanging up the record's own leg,
 * putting the other party on hold and bringing them back. CallLegHandler holds the shared
 * dependencies and runs each action through the repository's UpdateWithCallAsync. Each action
 * first checks the loaded call record, then makes the remote call, and updates the stored record
 * only after that call succeeds. Hold and resume redirect the other party's leg, identified by
 * ChildRemoteId, to a callback URL built from a path and query values. Hang-up acts on RemoteId
 * and marks the call completed.
 */
using cyvitix.services.call.HoldCallFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.HoldCallFeature
{
    public class CallLegRequest
    {
        public string? CallRecordId { get; set; }
    }

    public class CallLegResponse : Response<CallRecord>
    {
    }

    /// <summary>
    /// Shared base for the three leg handlers. A derived handler supplies only the remote action
    /// and the change to make to the record afterwards.
    /// </summary>
    public abstract class CallLegHandler
    {
        protected CallLegHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
        {
            CallRecordRepository = callRecordRepository;
            UnitOfWork = unitOfWork;
            CallTransferService = callTransferService;
            CallVoiceTwilioService = callVoiceTwilioService;
            RequestContext = requestContext;
        }

        protected IEntityRepository<CallRecord> CallRecordRepository { get; }
        protected IUnitOfWork UnitOfWork { get; }
        protected ICallTransferService CallTransferService { get; }
        protected ICallVoiceTwilioService CallVoiceTwilioService { get; }
        protected IRequestContext RequestContext { get; }

        /// <summary>
        /// When needsOtherParty is set, a record without a ChildRemoteId is rejected before any
        /// remote call. control performs the remote action and update changes the loaded record.
        /// The callback returns null when there is no error.
        /// </summary>
        protected Task<CallLegResponse> ControlAsync(string? callRecordId, bool needsOtherParty, Func<CallRecord, Task> control, Action<CallRecord> update) =>
            CallRecordRepository.UpdateWithCallAsync<CallLegResponse>(UnitOfWork, RequestContext.TenantCode, callRecordId, ErrorCodes.ValidationError,
                async callRecord =>
                {
                    if (needsOtherParty && string.IsNullOrEmpty(callRecord.ChildRemoteId))
                    {
                        return Response.Fail<CallLegResponse>(ErrorCodes.ValidationError, "The call has no other party's leg yet.");
                    }

                    // A TwilioException becomes an UnknownError carrying its message, and update
                    // is skipped. The stored flags therefore never record a hold, resume or
                    // hang-up that failed remotely. Other exceptions are not caught here.
                    try
                    {
                        await control(callRecord).ConfigureAwait(false);
                    }
                    catch (global::Twilio.Exceptions.TwilioException exception)
                    {
                        return Response.Fail<CallLegResponse>(ErrorCodes.UnknownError, exception.Message);
                    }

                    // Reached only when control finished without a Twilio error.
                    update(callRecord);
                    return null;
                });

        /// <summary>
        /// The query values come from the loaded record, not the request, and are combined with the
        /// path by CallbackUrl. Because needsOtherParty is true, ChildRemoteId has already been
        /// checked as non-empty before the redirect runs.
        /// </summary>
        protected Task<CallLegResponse> RedirectOtherPartyAsync(string? callRecordId, string path, Func<CallRecord, Dictionary<string, string?>> query,
            Action<CallRecord> update) =>
            ControlAsync(callRecordId, true, callRecord => CallTransferService.RedirectAsync(RequestContext.TenantCode, callRecord.ChildRemoteId!,
                CallVoiceTwilioService.CallbackUrl(path, query(callRecord))), update);
    }
}

namespace cyvitix.services.call.HoldCallFeature.CallHangup
{
    public class CallHangupRequest : CallLegRequest
    {
    }

    public class CallHangupCommand : CallLegRequest, IRequest<CallLegResponse>
    {
    }

    public class CallHangupHandler : CallLegHandler, IRequestHandler<CallHangupCommand, CallLegResponse>
    {
        public CallHangupHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
            : base(callRecordRepository, unitOfWork, callTransferService, callVoiceTwilioService, requestContext)
        {
        }

        /// <summary>
        /// Needs no other party. It hangs up the record's own RemoteId and then sets Status to
        /// CallStatuses.Completed.
        /// </summary>
        public Task<CallLegResponse> Handle(CallHangupCommand request, CancellationToken cancellationToken) =>
            ControlAsync(request.CallRecordId, false, callRecord => CallTransferService.HangUpAsync(RequestContext.TenantCode, callRecord.RemoteId!),
                callRecord => callRecord.Status = CallStatuses.Completed);
    }
}

namespace cyvitix.services.call.HoldCallFeature.Hold
{
    public class CallHoldRequest : CallLegRequest
    {
    }

    public class CallHoldCommand : CallLegRequest, IRequest<CallLegResponse>
    {
    }

    public class CallHoldHandler : CallLegHandler, IRequestHandler<CallHoldCommand, CallLegResponse>
    {
        public CallHoldHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
            : base(callRecordRepository, unitOfWork, callTransferService, callVoiceTwilioService, requestContext)
        {
        }

        /// <summary>
        /// Redirects the other party to the twilio/call/hold callback with only callRecordId as a
        /// query value, then sets IsOnHold to true.
        /// </summary>
        public Task<CallLegResponse> Handle(CallHoldCommand request, CancellationToken cancellationToken) =>
            RedirectOtherPartyAsync(request.CallRecordId, "twilio/call/hold", callRecord => new() { ["callRecordId"] = callRecord.Id },
                callRecord => callRecord.IsOnHold = true);
    }
}

namespace cyvitix.services.call.HoldCallFeature.Resume
{
    public class CallResumeRequest : CallLegRequest
    {
    }

    public class CallResumeCommand : CallLegRequest, IRequest<CallLegResponse>
    {
    }

    public class CallReconnectHandler : CallLegHandler, IRequestHandler<CallResumeCommand, CallLegResponse>
    {
        public CallReconnectHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
            : base(callRecordRepository, unitOfWork, callTransferService, callVoiceTwilioService, requestContext)
        {
        }

        /// <summary>
        /// Redirects the other party to twilio/call/reconnect and then clears IsOnHold. For
        /// example, record r1 of user u1 in tenant t1 gives the query values userId u1, tenantCode
        /// t1 and callRecordId r1.
        /// </summary>
        public Task<CallLegResponse> Handle(CallResumeCommand request, CancellationToken cancellationToken) =>
            RedirectOtherPartyAsync(request.CallRecordId, "twilio/call/reconnect", callRecord => new()
            {
                ["userId"] = callRecord.UserId, ["tenantCode"] = callRecord.TenantCode, ["callRecordId"] = callRecord.Id
            }, callRecord => callRecord.IsOnHold = false);
    }
}
