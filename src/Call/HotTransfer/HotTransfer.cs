/*
 * Controls the contact's side of a conference-based transfer. It can hold and unhold the contact's
 * participant, return the contact to the conference after a transfer leg, and dial a further agent
 * into the conference. Hold, unhold and reconnect share ConferenceContact.SetHoldAsync. That
 * method needs a record with both ConferenceSid and ChildRemoteId, changes the participant's hold
 * state remotely, and stores IsOnHold only after that succeeds. ConferenceContactHandler feeds the
 * helper the current tenant and its own dependencies. DialToNewAgentHandler adds a participant to
 * the conference and records the new agent's leg as a call record linked to the original.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.HotTransfer.WarmTransferFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.HotTransfer.WarmTransferFeature
{
    public class ConferenceContactResponse : Response<bool>
    {
    }

    public static class ConferenceContact
    {
        /// <summary>
        /// Loads the record within the tenant. A missing record, a missing ConferenceSid and a
        /// missing ChildRemoteId all give the same validation error. A TwilioException becomes
        /// UnknownError with its message and leaves the record unchanged. On success IsOnHold
        /// mirrors hold, the change is saved without a cancellation token, and Data echoes hold,
        /// for example true after holding.
        /// </summary>
        public static async Task<ConferenceContactResponse> SetHoldAsync(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallTransferService callTransferService, string? tenantCode, string? callRecordId, bool hold)
        {
            var callRecord = await callRecordRepository.FindByIdAsync(tenantCode, callRecordId).ConfigureAwait(false);
            if (callRecord?.ConferenceSid == null || callRecord.ChildRemoteId == null)
            {
                return Response.Fail<ConferenceContactResponse>(ErrorCodes.ValidationError, $"Call record {callRecordId} has no conference contact.");
            }

            try
            {
                await callTransferService.SetParticipantHoldAsync(tenantCode, callRecord.ConferenceSid, callRecord.ChildRemoteId, hold).ConfigureAwait(false);
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                return Response.Fail<ConferenceContactResponse>(ErrorCodes.UnknownError, exception.Message);
            }

            callRecord.IsOnHold = hold;
            await unitOfWork.SaveChangesAsync().ConfigureAwait(false);
            return new ConferenceContactResponse { Data = hold };
        }
    }

    /// <summary>
    /// Base for the hold, unhold and reconnect handlers. Its SetHoldAsync binds the static helper
    /// to the current request's tenant and this handler's repository, unit of work and transfer
    /// service.
    /// </summary>
    public abstract class ConferenceContactHandler
    {
        protected ConferenceContactHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallTransferService callTransferService, IRequestContext requestContext)
        {
            CallRecordRepository = callRecordRepository;
            UnitOfWork = unitOfWork;
            CallTransferService = callTransferService;
            RequestContext = requestContext;
        }

        protected IEntityRepository<CallRecord> CallRecordRepository { get; }
        protected IUnitOfWork UnitOfWork { get; }
        protected ICallTransferService CallTransferService { get; }
        protected IRequestContext RequestContext { get; }

        protected Task<ConferenceContactResponse> SetHoldAsync(string? callRecordId, bool hold) =>
            ConferenceContact.SetHoldAsync(CallRecordRepository, UnitOfWork, CallTransferService, RequestContext.TenantCode, callRecordId, hold);
    }
}

namespace cyvitix.services.call.HotTransfer.HoldContact
{
    public class HoldContactRequest
    {
        public string? CallRecordId { get; set; }
    }

    public class HoldContactCommand : HoldContactRequest, IRequest<ConferenceContactResponse>
    {
    }

    public class HoldContactHandler : ConferenceContactHandler, IRequestHandler<HoldContactCommand, ConferenceContactResponse>
    {
        public HoldContactHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            IRequestContext requestContext) : base(callRecordRepository, unitOfWork, callTransferService, requestContext)
        {
        }

        /// <summary>
        /// Holds the contact's participant in the conference; Data is true on success.
        /// </summary>
        public Task<ConferenceContactResponse> Handle(HoldContactCommand request, CancellationToken cancellationToken) =>
            SetHoldAsync(request.CallRecordId, true);
    }
}

namespace cyvitix.services.call.HotTransfer.UnholdContact
{
    public class UnholdContactRequest
    {
        public string? CallRecordId { get; set; }
    }

    public class UnholdContactCommand : UnholdContactRequest, IRequest<ConferenceContactResponse>
    {
    }

    public class UnholdContactHandler : ConferenceContactHandler, IRequestHandler<UnholdContactCommand, ConferenceContactResponse>
    {
        public UnholdContactHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            IRequestContext requestContext) : base(callRecordRepository, unitOfWork, callTransferService, requestContext)
        {
        }

        /// <summary>
        /// Takes the contact's participant off hold. Data is false on success, so the value reports
        /// the new hold state, not whether the call worked.
        /// </summary>
        public Task<ConferenceContactResponse> Handle(UnholdContactCommand request, CancellationToken cancellationToken) =>
            SetHoldAsync(request.CallRecordId, false);
    }
}

namespace cyvitix.services.call.HotTransfer.ReconnectContactToConference
{
    public class ReconnectContactToConferenceRequest
    {
        public string? PreviousCallRecordId { get; set; }
        public string? CallRecordId { get; set; }
    }

    public class ReconnectContactToConferenceCommand : ReconnectContactToConferenceRequest, IRequest<ConferenceContactResponse>
    {
    }

    public class ReconnectContactToConferenceHandler : ConferenceContactHandler,
        IRequestHandler<ReconnectContactToConferenceCommand, ConferenceContactResponse>
    {
        public ReconnectContactToConferenceHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallTransferService callTransferService, IRequestContext requestContext) : base(callRecordRepository, unitOfWork, callTransferService, requestContext)
        {
        }

        /// <summary>
        /// Rejects the request unless the record found by CallRecordId names PreviousCallRecordId
        /// as its predecessor. A missing record compares as null, so it fails whenever a previous
        /// id was supplied.
        /// </summary>
        public async Task<ConferenceContactResponse> Handle(ReconnectContactToConferenceCommand request, CancellationToken cancellationToken)
        {
            var callRecord = await CallRecordRepository.FindByIdAsync(RequestContext.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord?.PreviousCallRecordId != request.PreviousCallRecordId)
            {
                return Response.Fail<ConferenceContactResponse>(ErrorCodes.ValidationError,
                    $"Call record {request.CallRecordId} does not follow {request.PreviousCallRecordId}.");
            }

            // The unhold acts on the previous record's conference and child leg, not on the record
            // given by CallRecordId.
            return await SetHoldAsync(request.PreviousCallRecordId, false).ConfigureAwait(false);
        }
    }
}

namespace cyvitix.services.call.HotTransfer.DialToNewAgent
{
    public class DialToNewAgentRequest
    {
        public string? NewAgentId { get; set; }
        public string? InitiatorAgentId { get; set; }
        public string? CallRecordId { get; set; }
        public string? NewCallRecordId { get; set; }
    }

    public class DialToNewAgentCommand : DialToNewAgentRequest, IRequest<DialToNewAgentResponse>
    {
    }

    public class DialToNewAgentResponse : Response<CallRecord>
    {
    }

    public class DialToNewAgentHandler : IRequestHandler<DialToNewAgentCommand, DialToNewAgentResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallTransferService _callTransferService;
        private readonly IRequestContext _requestContext;

        public DialToNewAgentHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, ICallTransferService callTransferService,
            IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callTransferService = callTransferService;
            _requestContext = requestContext;
        }

        public async Task<DialToNewAgentResponse> Handle(DialToNewAgentCommand request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            var callRecord = await _callRecordRepository.FindByIdAsync(tenantCode, request.CallRecordId).ConfigureAwait(false);
            // Requires a record that is in a conference and a non-empty NewAgentId. Both failures
            // share one message that mentions only the conference.
            if (callRecord?.ConferenceSid == null || string.IsNullOrEmpty(request.NewAgentId))
            {
                return Response.Fail<DialToNewAgentResponse>(ErrorCodes.ValidationError, $"Call record {request.CallRecordId} is not in a conference.");
            }

            string participantCallSid;
            try
            {
                // The conference sid, the original record's From and NewAgentId are passed to
                // AddParticipantAsync. The participant call id it returns becomes the new record's
                // RemoteId.
                participantCallSid = await _callTransferService.AddParticipantAsync(tenantCode, callRecord.ConferenceSid, callRecord.From!, request.NewAgentId)
                    .ConfigureAwait(false);
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                // Returns before any record is added, so nothing is stored when adding the
                // participant failed.
                return Response.Fail<DialToNewAgentResponse>(ErrorCodes.UnknownError, exception.Message);
            }

            // The new leg takes NewAgentId as both To and UserId, has CallType.User, and copies
            // the original's contact, conference sid and conference name. PreviousCallRecordId
            // points back to the original, and the id is NewCallRecordId or a new GUID.
            var newCallRecord = await _callRecordRepository.AddAsync(new CallRecord
            {
                Id = request.NewCallRecordId ?? Guid.NewGuid().ToString(),
                TenantCode = tenantCode,
                RemoteId = participantCallSid,
                From = callRecord.From,
                To = request.NewAgentId,
                UserId = request.NewAgentId,
                ContactId = callRecord.ContactId,
                CallType = CallType.User,
                PreviousCallRecordId = callRecord.Id,
                ConferenceSid = callRecord.ConferenceSid,
                ConferenceName = callRecord.ConferenceName,
                Status = "initiated"
            }).ConfigureAwait(false);
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new DialToNewAgentResponse { Data = newCallRecord };
        }
    }
}
