/*
 * Issues a voice access token for the current user. Both the tenant and the user come from the
 * request context, and the returned Identity is the same user id the token was created for.
 */
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallTokenTwilioFeature
{
    public class CallTokenTwilioRequest
    {
        public string? CallerId { get; set; }
    }

    public class CallTokenTwilioCommand : CallTokenTwilioRequest, IRequest<CallTokenTwilioResponse>
    {
    }

    public class CallToken
    {
        public string? Token { get; set; }
        public string? Identity { get; set; }
    }

    public class CallTokenTwilioResponse : Response<CallToken>
    {
    }

    public class CallTokenTwilioHandler : IRequestHandler<CallTokenTwilioCommand, CallTokenTwilioResponse>
    {
        private readonly ICallTokenTwilioService _callTokenTwilioService;
        private readonly IRequestContext _requestContext;

        public CallTokenTwilioHandler(ICallTokenTwilioService callTokenTwilioService, IRequestContext requestContext)
        {
            _callTokenTwilioService = callTokenTwilioService;
            _requestContext = requestContext;
        }

        public async Task<CallTokenTwilioResponse> Handle(CallTokenTwilioCommand request, CancellationToken cancellationToken)
        {
            try
            {
                var token = await _callTokenTwilioService.CreateVoiceTokenAsync(_requestContext.TenantCode, _requestContext.UserId).ConfigureAwait(false);
                return new CallTokenTwilioResponse { Data = new CallToken { Token = token, Identity = _requestContext.UserId } };
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException from the token service becomes a ValidationError
                // carrying its message. Any other exception is not caught here and passes on to
                // the caller.
                return Response.Fail<CallTokenTwilioResponse>(ErrorCodes.ValidationError, exception.Message);
            }
        }
    }
}
