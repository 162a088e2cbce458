/*
 * Handles an inbound call webhook for a tenant and answers with call-control markup from the voice
 * service. The dialled number is resolved to a route first, and a route with neither a user nor a
 * team fails at once. Otherwise the caller's contact is fetched or created, and an inbound call
 * record with status "ringing" is added and saved. A route with only a team gets a redirect to the
 * team routing callback. A route with a user dials that user's client, with a voicemail callback
 * that carries the new record's Id.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.GetOrCreateCallingContactFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.IncomingCallFeature
{
    /// <summary>
    /// Field names follow Twilio's voice webhook parameters, so they can bind from the posted form
    /// by name.
    /// </summary>
    public class IncomingCallRequest
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? AccountSid { get; set; }
        public string? Direction { get; set; }
        public string? CalledCity { get; set; }
        public string? CalledCountry { get; set; }
        public string? CalledState { get; set; }
        public string? CalledZip { get; set; }
        public string? CallerCity { get; set; }
        public string? CallerCountry { get; set; }
        public string? CallerState { get; set; }
        public string? CallerZip { get; set; }
        public string? CallSid { get; set; }
        public string? FromCity { get; set; }
        public string? FromCountry { get; set; }
        public string? FromState { get; set; }
        public string? FromZip { get; set; }
        public string? ToCity { get; set; }
        public string? ToCountry { get; set; }
        public string? ToState { get; set; }
        public string? ToZip { get; set; }
    }

    /// <summary>
    /// Adds TenantCode, which the webhook itself does not carry. The handler passes it to the
    /// router, the contact query and the record.
    /// </summary>
    public class IncomingCallCommand : IncomingCallRequest, IRequest<IncomingCallResponse>
    {
        public string? TenantCode { get; set; }
    }

    public class IncomingCallResponse : Response<string>
    {
    }

    public class IncomingCallHandler : IRequestHandler<IncomingCallCommand, IncomingCallResponse>
    {
        private readonly ICallRouter _callRouter;
        private readonly IMediator _mediator;
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public IncomingCallHandler(ICallRouter callRouter, IMediator mediator, IEntityRepository<CallRecord> callRecordRepository,
            IUnitOfWork unitOfWork, ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRouter = callRouter;
            _mediator = mediator;
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<IncomingCallResponse> Handle(IncomingCallCommand request, CancellationToken cancellationToken)
        {
            var route = await _callRouter.GetRouteAsync(request.TenantCode, request.To).ConfigureAwait(false);
            // A route that names neither a user nor a team has no target, so it is treated the
            // same as an unrouted number.
            if (route == null || (route.UserId == null && route.Team == null))
            {
                return Response.Fail<IncomingCallResponse>(ErrorCodes.DataNotFound, $"Number {request.To} is not routed for this tenant.");
            }

            // The contact is resolved before the record is built so ContactId can be filled. If
            // the query returns no Data, ContactId stays null and the call still proceeds.
            var contact = await _mediator.Send(new GetOrCreateCallingContactQuery { TenantCode = request.TenantCode, PhoneNumber = request.From },
                cancellationToken).ConfigureAwait(false);
            var callRecord = await _callRecordRepository.AddAsync(new CallRecord
            {
                TenantCode = request.TenantCode,
                RemoteId = request.CallSid,
                From = request.From,
                To = request.To,
                CallType = CallType.Inbound,
                Status = "ringing",
                UserId = route.UserId,
                TeamId = route.Team?.Id,
                ContactId = contact.Data?.Id
            }).ConfigureAwait(false);
            // Both response branches run after this save, so the record is stored whether the call
            // goes to a team or to a user.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // The guard above leaves only two cases here: a UserId, or a Team with no UserId. That
            // is why route.Team! cannot be null in this branch. The call is redirected with GET to
            // the routing callback, and the query carries the team and call identifiers.
            if (route.UserId == null)
            {
                return new IncomingCallResponse
                {
                    Data = _callVoiceTwilioService.Redirect(_callVoiceTwilioService.CallbackUrl("twilio/call/route", new Dictionary<string, string?>
                    {
                        ["tenantCode"] = request.TenantCode, ["teamId"] = route.Team!.Id, ["callSid"] = request.CallSid,
                        ["from"] = request.From, ["to"] = request.To
                    }), Twilio.Http.HttpMethod.Get)
                };
            }

            // The voicemail URL carries callRecordId so the voicemail step can attach to this
            // record. It is passed to DialClient as the action URL.
            var voicemailUrl = _callVoiceTwilioService.CallbackUrl("twilio/voicemail", new Dictionary<string, string?>
            {
                ["tenantCode"] = request.TenantCode, ["userId"] = route.UserId, ["callRecordId"] = callRecord.Id
            });
            return new IncomingCallResponse
            {
                Data = _callVoiceTwilioService.DialClient(route.UserId, request.From, voicemailUrl, _callVoiceTwilioService.StatusCallbackUrl(callRecord))
            };
        }
    }
}
