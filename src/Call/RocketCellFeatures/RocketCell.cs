/*
 * Handles webhook calls for a SIP-based calling product, in both directions. For each call it
 * finds the user by their phone number, resolves the other party as a contact and stores a call
 * record. It then returns dial markup parsed as XML. The inbound and outbound handlers differ only
 * in the CallType they pass to the shared base method. That CallType decides which side of From/To
 * is the user. The status callback URL built here carries the record's identifiers, and the status
 * handler forwards them, with the progress event, to the general call status command.
 */
using System.Xml.Linq;
using CYVITIX.Service.Datastore.Postgres.Enums;
using CYVITIX.Service.Datastore.Postgres.Models.Call;
using CYVITIX.Services.Calls.Services.PhoneNumber;
using cyvitix.services.call.CallStatusFeature;
using cyvitix.services.call.GetOrCreateCallingContactFeature;
using cyvitix.services.call.RocketCellFeatures.Models;
using cyvitix.services.call.Services;
using cyvitix.services.core.Helpers;

namespace cyvitix.services.call.RocketCellFeatures.Models
{
    /// <summary>
    /// A status callback payload: the progress-event fields plus the extra webhook fields listed
    /// here.
    /// </summary>
    public class TwilioCallStatusRequest : CallProgressEvent
    {
        public string? ApiVersion { get; set; }
        public string? CalledVia { get; set; }
        public string? Caller { get; set; }
        public string? ForwardedFrom { get; set; }
    }

    /// <summary>
    /// The full webhook payload for a call hook, including the SIP-specific fields. The base
    /// handler reads only From, To, CallSid and CallStatus.
    /// </summary>
    public class TwilioCallHookRequest
    {
        public string? AccountSid { get; set; }
        public string? AddOns { get; set; }
        public string? ApiVersion { get; set; }
        public string? Called { get; set; }
        public string? CalledCity { get; set; }
        public string? CalledCountry { get; set; }
        public string? CalledState { get; set; }
        public string? CalledZip { get; set; }
        public string? Caller { get; set; }
        public string? CallerCity { get; set; }
        public string? CallerCountry { get; set; }
        public string? CallerState { get; set; }
        public string? CallerZip { get; set; }
        public string? CallSid { get; set; }
        public string? CallStatus { get; set; }
        public string? CallToken { get; set; }
        public string? Direction { get; set; }
        public string? From { get; set; }
        public string? FromCity { get; set; }
        public string? FromCountry { get; set; }
        public string? FromState { get; set; }
        public string? FromZip { get; set; }
        public string? SipCallId { get; set; }
        public string? SipDomain { get; set; }
        public string? SipDomainSid { get; set; }
        public string? SipHeaderXDesc { get; set; }
        public string? SipHeaderXIden { get; set; }
        public string? SipSourceIp { get; set; }
        public string? To { get; set; }
        public string? ToCity { get; set; }
        public string? ToCountry { get; set; }
        public string? ToState { get; set; }
        public string? ToZip { get; set; }
    }

    /// <summary>
    /// Data is XML so the markup can be returned as an element. It is null when no user matches the
    /// call.
    /// </summary>
    public class RocketCellCallResponse : Response<XElement?>
    {
    }

    /// <summary>
    /// Holds the shared logic for the inbound and outbound handlers. Subclasses only choose the
    /// CallType.
    /// </summary>
    public abstract class RocketCellCallHandler
    {
        private readonly IEntityRepository<User> _userRepository;
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;
        private readonly IMediator _mediator;

        protected RocketCellCallHandler(IEntityRepository<User> userRepository, IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            IPhoneNumberFormatter phoneNumberFormatter, IMediator mediator, ICallVoiceTwilioService callVoiceTwilioService)
        {
            _userRepository = userRepository;
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _phoneNumberFormatter = phoneNumberFormatter;
            _mediator = mediator;
            CallVoiceTwilioService = callVoiceTwilioService;
        }

        /// <summary>
        /// Exposed to subclasses. The other dependencies stay private to the base method.
        /// </summary>
        protected ICallVoiceTwilioService CallVoiceTwilioService { get; }

        /// <summary>
        /// For Inbound, the user is on To and the contact on From. For Outbound, the user is on
        /// From and the contact on To. For example, an inbound call from a contact's number to a
        /// user's number looks up the user by To.
        /// </summary>
        protected async Task<RocketCellCallResponse> HandleCallAsync(TwilioCallHookRequest request, CallType callType, CancellationToken cancellationToken)
        {
            var inbound = callType == CallType.Inbound;
            // Only the user's number is formatted with "GB", because it has to equal the stored
            // User.PhoneNumber. The contact number is only extracted.
            var userNumber = _phoneNumberFormatter.FormatContactNumber(PhoneNumberHelper.SipNumberExtractor(inbound ? request.To : request.From), "GB")?.Number;
            var contactNumber = PhoneNumberHelper.SipNumberExtractor(inbound ? request.From : request.To);
            // The user query filters by phone number and IsDeleted only, not by tenant. The found
            // user's TenantCode then decides the tenant for the contact, the record and the
            // callback.
            var user = userNumber == null
                ? null
                : await _userRepository.GetFirstOrDefaultAsync(u => u.PhoneNumber == userNumber && u.IsDeleted == false).ConfigureAwait(false);
            if (user == null)
            {
                // No matching user gives an empty response with Data null. No error is set and
                // nothing is stored.
                return new RocketCellCallResponse();
            }

            var contact = await _mediator.Send(new GetOrCreateCallingContactQuery { TenantCode = user.TenantCode, PhoneNumber = contactNumber },
                cancellationToken).ConfigureAwait(false);
            // The status is copied from the webhook's CallStatus rather than fixed.
            var callRecord = await _callRecordRepository.AddAsync(new CallRecord
            {
                TenantCode = user.TenantCode,
                RemoteId = request.CallSid,
                From = request.From,
                To = request.To,
                CallType = callType,
                Status = request.CallStatus,
                UserId = user.Id,
                ContactId = contact.Data?.Id
            }).ConfigureAwait(false);
            // The record is saved before the status callback URL is built, and that URL carries
            // callRecord.Id.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // The query keys match the properties of RocketCellCallStatusCommand. CallType is sent
            // as the enum name so the status handler can parse it back.
            var statusCallbackUrl = CallVoiceTwilioService.CallbackUrl("rocketcell/callstatus", new Dictionary<string, string?>
            {
                ["tenantCode"] = user.TenantCode, ["callRecordId"] = callRecord.Id, ["userId"] = user.Id, ["contactId"] = callRecord.ContactId,
                ["callRemoteId"] = request.CallSid, ["CallType"] = callType.ToString()
            });
            // Inbound calls ring the user's client with no action URL. Outbound calls dial the
            // contact and show the user's formatted number as the caller ID.
            var twiml = inbound
                ? CallVoiceTwilioService.DialClient(user.Id, contactNumber, null, statusCallbackUrl)
                : CallVoiceTwilioService.DialNumber(contactNumber, userNumber, statusCallbackUrl);
            // XElement.Parse throws if the returned markup is not well-formed XML.
            return new RocketCellCallResponse { Data = XElement.Parse(twiml) };
        }
    }
}

namespace cyvitix.services.call.RocketCellFeatures
{
    /// <summary>
    /// Groups the inbound command and handler in a static container class.
    /// </summary>
    public static class RocketCellIncomingCallFeature
    {
        public class RocketCellIncomingCallCommand : TwilioCallHookRequest, IRequest<RocketCellCallResponse>
        {
        }

        public class RocketCellIncomingCallHandler : RocketCellCallHandler, IRequestHandler<RocketCellIncomingCallCommand, RocketCellCallResponse>
        {
            public RocketCellIncomingCallHandler(IEntityRepository<User> userRepository, IEntityRepository<CallRecord> callRecordRepository,
                IUnitOfWork unitOfWork, IPhoneNumberFormatter phoneNumberFormatter, IMediator mediator, ICallVoiceTwilioService callVoiceTwilioService)
                : base(userRepository, callRecordRepository, unitOfWork, phoneNumberFormatter, mediator, callVoiceTwilioService)
            {
            }

            /// <summary>
            /// Delegates to the shared base method with CallType.Inbound.
            /// </summary>
            public Task<RocketCellCallResponse> Handle(RocketCellIncomingCallCommand request, CancellationToken cancellationToken) =>
                HandleCallAsync(request, CallType.Inbound, cancellationToken);
        }
    }
}

namespace cyvitix.services.call.RocketCellFeatures
{
    /// <summary>
    /// Groups the outbound command and handler in a static container class.
    /// </summary>
    public static class RocketCellOutgoingCallFeature
    {
        public class RocketCellOutgoingCallCommand : TwilioCallHookRequest, IRequest<RocketCellCallResponse>
        {
        }

        public class RocketCellOutgoingCallHandler : RocketCellCallHandler, IRequestHandler<RocketCellOutgoingCallCommand, RocketCellCallResponse>
        {
            public RocketCellOutgoingCallHandler(IEntityRepository<User> userRepository, IEntityRepository<CallRecord> callRecordRepository,
                IUnitOfWork unitOfWork, IPhoneNumberFormatter phoneNumberFormatter, IMediator mediator, ICallVoiceTwilioService callVoiceTwilioService)
                : base(userRepository, callRecordRepository, unitOfWork, phoneNumberFormatter, mediator, callVoiceTwilioService)
            {
            }

            /// <summary>
            /// Delegates to the shared base method with CallType.Outbound, which reverses which
            /// side of From/To is treated as the user.
            /// </summary>
            public Task<RocketCellCallResponse> Handle(RocketCellOutgoingCallCommand request, CancellationToken cancellationToken) =>
                HandleCallAsync(request, CallType.Outbound, cancellationToken);
        }
    }
}

namespace cyvitix.services.call.RocketCellFeatures
{
    /// <summary>
    /// Receives the status callbacks whose URL HandleCallAsync builds, and forwards them to the
    /// general call status command.
    /// </summary>
    public static class RocketCellCallStatusFeature
    {
        public class RocketCellCallStatusCommand : IRequest<RocketCellCallStatusResponse>
        {
            public string? CallRecordId { get; set; }
            public string? CallSid { get; set; }
            public string? UserId { get; set; }
            public string? ContactId { get; set; }
            public string? CallRemoteId { get; set; }
            public string? CallType { get; set; }
            public string? TenantCode { get; set; }
            public string? AccountSid { get; set; }
            public string? ApiVersion { get; set; }
            public string? CalledVia { get; set; }
            public string? Caller { get; set; }
            public string? ForwardedFrom { get; set; }
            /// <summary>
            /// Initialised so the forwarded event is not null when the binder does not set it.
            /// </summary>
            public CallProgressEvent CallProgressEvent { get; set; } = new();
        }

        public class RocketCellCallStatusResponse : Response<string?>
        {
        }

        public class RocketCellCallStatusHandler : IRequestHandler<RocketCellCallStatusCommand, RocketCellCallStatusResponse>
        {
            private readonly IMediator _mediator;

            public RocketCellCallStatusHandler(IMediator mediator)
            {
                _mediator = mediator;
            }

            public async Task<RocketCellCallStatusResponse> Handle(RocketCellCallStatusCommand request, CancellationToken cancellationToken)
            {
                // Enum.TryParse is case-sensitive here. A missing or unknown CallType falls back
                // to CallType.General, so "Outbound" stays Outbound and null becomes General.
                var result = await _mediator.Send(new CallStatusCommand
                {
                    TenantCode = request.TenantCode,
                    CallRecordId = request.CallRecordId,
                    UserId = request.UserId,
                    ContactId = request.ContactId,
                    CallType = Enum.TryParse<CallType>(request.CallType, out var callType) ? callType : CallType.General,
                    CallRemoteId = request.CallRemoteId,
                    CallProgressEvent = request.CallProgressEvent
                }, cancellationToken).ConfigureAwait(false);
                // Only the status and error state of the inner result are passed back. Its errors
                // are appended to this response's Errors.
                var response = new RocketCellCallStatusResponse { Data = result.Data?.Status, IsError = result.IsError };
                response.Errors.AddRange(result.Errors);
                return response;
            }
        }
    }
}
