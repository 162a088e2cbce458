/*
 * Answers an outgoing call placed from a SIP endpoint by dialling the number taken from the To
 * value. Without a SIP header it dials that number directly. With a header it dials a SIP URI at
 * the tenant's SIP endpoint and passes the header along. The caller ID is taken from the From
 * value in both cases.
 */
using CYVITIX.Services.Calls.Services.PhoneNumber;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.IncomingCallFeature;
using cyvitix.services.call.Services;
using cyvitix.services.core.Helpers;

namespace cyvitix.services.call.OutgoingSipCallFeature
{
    public class OutgoingSipCallRequest : IncomingCallRequest
    {
        public string? SipHeader { get; set; }
    }

    /// <summary>
    /// Carries TenantCode, used to look up the tenant's SIP endpoint, and SIPHeader, which selects
    /// the dial mode.
    /// </summary>
    public class OutgoingSipCallCommand : IncomingCallRequest, IRequest<OutgoingSipCallResponse>
    {
        public string? TenantCode { get; set; }
        public string? SIPHeader { get; set; }
    }

    public class OutgoingSipCallResponse : Response<string>
    {
    }

    public class OutgoingSipCallHandler : IRequestHandler<OutgoingSipCallCommand, OutgoingSipCallResponse>
    {
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;
        private readonly IClientCacheService _clientCacheService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public OutgoingSipCallHandler(IPhoneNumberFormatter phoneNumberFormatter, IClientCacheService clientCacheService,
            ICallVoiceTwilioService callVoiceTwilioService)
        {
            _phoneNumberFormatter = phoneNumberFormatter;
            _clientCacheService = clientCacheService;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<OutgoingSipCallResponse> Handle(OutgoingSipCallCommand request, CancellationToken cancellationToken)
        {
            // The number is extracted from the To value, then formatted with "GB" as the default
            // region. A null result fails with ValidationError before anything is dialled.
            var number = _phoneNumberFormatter.FormatContactNumber(PhoneNumberHelper.SipNumberExtractor(request.To), "GB")?.Number;
            if (number == null)
            {
                return Response.Fail<OutgoingSipCallResponse>(ErrorCodes.ValidationError, $"{request.To} holds no number to dial.");
            }

            // The caller ID is only extracted, not formatted.
            var callerId = PhoneNumberHelper.SipNumberExtractor(request.From);
            // Without a header, the call goes straight to the number, with no status callback.
            if (string.IsNullOrEmpty(request.SIPHeader))
            {
                return new OutgoingSipCallResponse { Data = _callVoiceTwilioService.DialNumber(number, callerId, null) };
            }

            // The tenant client is only loaded on the SIP-header path.
            var client = await _clientCacheService.GetClientAsync(request.TenantCode).ConfigureAwait(false);
            return new OutgoingSipCallResponse
            {
                Data = _callVoiceTwilioService.DialNumber($"sip:{number}@{client?.SipEndpoint}", callerId, null, request.SIPHeader)
            };
        }
    }
}
