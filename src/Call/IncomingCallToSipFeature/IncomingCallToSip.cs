/*
 * Answers an inbound call by dialling a SIP URI built from the routed user's phone number and the
 * tenant's SIP endpoint. It fails with DataNotFound when the route has no active user in the
 * tenant or the tenant has no SIP endpoint.
 */
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.IncomingCallFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.IncomingCallToSipFeature
{
    /// <summary>
    /// Declares no members of its own. The handler works on the command, which adds TenantCode.
    /// </summary>
    public class IncomingCallToSipRequest : IncomingCallRequest
    {
    }

    public class IncomingCallToSipCommand : IncomingCallRequest, IRequest<IncomingCallToSipResponse>
    {
        public string? TenantCode { get; set; }
    }

    public class IncomingCallToSipResponse : Response<string>
    {
    }

    public class IncomingCallToSipHandler : IRequestHandler<IncomingCallToSipCommand, IncomingCallToSipResponse>
    {
        private readonly ICallRouter _callRouter;
        private readonly IEntityRepository<User> _userRepository;
        private readonly IClientCacheService _clientCacheService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public IncomingCallToSipHandler(ICallRouter callRouter, IEntityRepository<User> userRepository, IClientCacheService clientCacheService,
            ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRouter = callRouter;
            _userRepository = userRepository;
            _clientCacheService = clientCacheService;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<IncomingCallToSipResponse> Handle(IncomingCallToSipCommand request, CancellationToken cancellationToken)
        {
            var route = await _callRouter.GetRouteAsync(request.TenantCode, request.To).ConfigureAwait(false);
            // The user is only queried when the route names a UserId. A team-only or missing route
            // leaves user null and falls into the failure below. The query also requires the same
            // tenant and IsDeleted == false.
            var user = route?.UserId == null ? null : await _userRepository.GetFirstOrDefaultAsync(u =>
                u.Id == route.UserId && u.TenantCode == request.TenantCode && u.IsDeleted == false).ConfigureAwait(false);
            // A null client or an empty SipEndpoint both fail the check below.
            var client = await _clientCacheService.GetClientAsync(request.TenantCode).ConfigureAwait(false);
            if (user == null || string.IsNullOrEmpty(client?.SipEndpoint))
            {
                return Response.Fail<IncomingCallToSipResponse>(ErrorCodes.DataNotFound, $"No SIP user for number {request.To}.");
            }

            // The URI has the form sip:<user phone number>@<tenant SIP endpoint>, and the original
            // From is passed as the caller ID.
            return new IncomingCallToSipResponse { Data = _callVoiceTwilioService.DialSip($"sip:{user.PhoneNumber}@{client.SipEndpoint}", request.From) };
        }
    }
}
