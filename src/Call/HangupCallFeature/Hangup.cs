/*
 * Returns the string from the voice service's GetHangUpTwimlAsync as the response data. The
 * command carries no fields, and nothing is read from or written to the database.
 */
using cyvitix.services.call.Services;

namespace cyvitix.services.call.HangupCallFeature
{
    public class HangupCommand : IRequest<HangupResponse>
    {
    }

    public class HangupResponse : Response<string>
    {
    }

    public class HangupHandler : IRequestHandler<HangupCommand, HangupResponse>
    {
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public HangupHandler(ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<HangupResponse> Handle(HangupCommand request, CancellationToken cancellationToken) =>
            new() { Data = await _callVoiceTwilioService.GetHangUpTwimlAsync().ConfigureAwait(false) };
    }
}
