/*
 * Wraps Twilio for per-tenant voice work. It builds REST clients with each tenant's sub-account
 * credentials, and it produces TwiML for routing, dialing, conferences, voicemail and queue music.
 * It also calls the REST API for recordings, caller-id validation, queue handoff, usage and
 * transfers. Each REST service derives from TwilioRestService, whose ClientAsync looks up the
 * tenant's client in the cache and builds a new TwilioRestClient on every call, over a shared
 * HttpClient. When ApiUrl is configured, all REST traffic goes to that host. The TwiML methods
 * only build XML strings and make no network calls.
 */
using Microsoft.Extensions.Options;
using Twilio.Clients;
using Twilio.Jwt.AccessToken;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Rest.Api.V2010.Account.Conference;
using Twilio.TwiML;
using Twilio.TwiML.Voice;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.CallRouteFeature;
using cyvitix.services.call.Services;
using cyvitix.services.call.twilio;
using cyvitix.services.core.Models.Configuration;
using CallRecordingResource = Twilio.Rest.Api.V2010.Account.Call.RecordingResource;
using UsageRecordResource = Twilio.Rest.Api.V2010.Account.Usage.RecordResource;

namespace cyvitix.services.call.twilio
{
    public static class TwilioRestClientBuilder
    {
        /// <summary>
        /// Holds one HttpClient per distinct ApiUrl, shared across all tenants and calls; a missing
        /// ApiUrl uses the empty-string key. The lock guards the dictionary because builds can run
        /// at the same time.
        /// </summary>
        private static readonly Dictionary<string, System.Net.Http.HttpClient> HttpClients = new();

        public static async System.Threading.Tasks.Task<ITwilioRestClient> BuildAsync(IClientCacheService clientCacheService,
            TwilioConfiguration twilioConfiguration, string? tenantCode)
        {
            // Throws InvalidOperationException when the tenant has no cached client, so REST
            // callers get an exception rather than a failure response.
            var client = await clientCacheService.GetClientAsync(tenantCode).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"No client for tenant {tenantCode}");
            var apiUrl = twilioConfiguration.ApiUrl ?? string.Empty;
            System.Net.Http.HttpClient httpClient;
            lock (HttpClients)
            {
                if (!HttpClients.TryGetValue(apiUrl, out httpClient!))
                {
                    httpClient = new System.Net.Http.HttpClient(new ApiUrlRewritingHandler(apiUrl));
                    HttpClients[apiUrl] = httpClient;
                }
            }

            // The tenant-specific REST client is created per call, while the underlying HttpClient
            // is reused.
            return new TwilioRestClient(client.VoipSubAccountId, client.VoipSubAccountToken,
                httpClient: new Twilio.Http.SystemNetHttpClient(httpClient));
        }

        /// <summary>
        /// Sends each request to the configured API host while keeping the path and query that the
        /// Twilio library built.
        /// </summary>
        private class ApiUrlRewritingHandler : System.Net.Http.DelegatingHandler
        {
            private readonly string _apiUrl;

            public ApiUrlRewritingHandler(string apiUrl) : base(new System.Net.Http.HttpClientHandler())
            {
                _apiUrl = apiUrl;
            }

            protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(
                System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // With an empty ApiUrl, requests go out unchanged. Otherwise the URL is parsed on
                // every request, and a value that is not an absolute URI makes the Uri constructor
                // throw.
                if (!string.IsNullOrEmpty(_apiUrl) && request.RequestUri != null)
                {
                    var target = new Uri(_apiUrl);
                    // Only the scheme, host and port are replaced.
                    request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
                }

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

namespace cyvitix.services.call.twilio.Models.Configuration
{
    public class CostMarkupDetailsConfiguration
    {
        /// <summary>
        /// The dollar margin per started call minute, which the billing engine adds to the tenant's
        /// markup.
        /// </summary>
        public decimal DrameRixMarginPriceInDollar { get; set; }
    }
}

namespace cyvitix.services.call.twilio.Services
{
    /// <summary>
    /// Gives each REST service a client for a given tenant; subclasses pass the tenant code on
    /// every call.
    /// </summary>
    public abstract class TwilioRestService
    {
        private readonly IClientCacheService _clientCacheService;
        private readonly TwilioConfiguration _twilioConfiguration;

        protected TwilioRestService(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration)
        {
            _clientCacheService = clientCacheService;
            _twilioConfiguration = twilioConfiguration.Value;
        }

        protected System.Threading.Tasks.Task<ITwilioRestClient> ClientAsync(string? tenantCode) =>
            TwilioRestClientBuilder.BuildAsync(_clientCacheService, _twilioConfiguration, tenantCode);
    }

    /// <summary>
    /// Builds TwiML documents; of its methods, only CallbackUrl depends on configuration.
    /// </summary>
    public class CallVoiceTwilioService : ICallVoiceTwilioService
    {
        private readonly TwilioConfiguration _twilioConfiguration;

        public CallVoiceTwilioService(IOptions<TwilioConfiguration> twilioConfiguration)
        {
            _twilioConfiguration = twilioConfiguration.Value;
        }

        public System.Threading.Tasks.Task<string> GetHangUpTwimlAsync() =>
            System.Threading.Tasks.Task.FromResult(new VoiceResponse().Hangup().ToString());

        public System.Threading.Tasks.Task<string> GetTwimlForCallRouting(CallRoute data)
        {
            var response = new VoiceResponse();
            var query = new Dictionary<string, string?>
            {
                ["tenantCode"] = data.TenantCode, ["teamId"] = data.TeamId, ["callRecordId"] = data.CallRecordId
            };
            // When agents are free, a single Dial holds one Client per user, so all of them ring
            // at once. Twilio requests the route URL with GET when the dial ends.
            if (data.AvailableUserIds.Count > 0)
            {
                var dial = new Dial(callerId: data.From, action: new Uri(CallbackUrl("twilio/call/route", query)), method: Twilio.Http.HttpMethod.Get);
                data.AvailableUserIds.ForEach(userId => dial.Client(userId));
                response.Append(dial);
            }
            else
            {
                // When nobody is free, the caller is queued under the team id. The wait URL
                // supplies the music while the caller waits, and the dequeued URL is requested
                // when the caller leaves the queue.
                response.Enqueue(data.TeamId, action: new Uri(CallbackUrl("twilio/call/dequeued", query)),
                    waitUrl: new Uri(CallbackUrl("twilio/call/wait-music", query)));
            }

            return System.Threading.Tasks.Task.FromResult(response.ToString());
        }

        /// <summary>
        /// Joins the configured base, minus any trailing slash, with /api/v1/ and the path, then
        /// appends only the non-null query values, each escaped. For path "twilio/call/route",
        /// tenantCode "a b" and a null teamId, the result is base +
        /// "/api/v1/twilio/call/route?tenantCode=a%20b". Keys are not escaped, and when every value
        /// is null the URL ends in "?".
        /// </summary>
        public string CallbackUrl(string path, IDictionary<string, string?> query) =>
            $"{_twilioConfiguration.CallbackUrl.TrimEnd('/')}/api/v1/{path}?" + string.Join("&",
                query.Where(q => q.Value != null).Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value!)}"));

        public string DialNumber(string? number, string? callerId, string? statusCallbackUrl, string? sipHeaders = null)
        {
            var dial = new Dial(callerId: callerId);
            // With SIP headers, the number is dialed as a SIP address that carries the headers as
            // its query. Only the plain-number path sets the status callback.
            if (sipHeaders != null)
            {
                dial.Sip(new Uri($"{number}?{sipHeaders}"));
            }
            else
            {
                dial.Number(number, statusCallback: statusCallbackUrl == null ? null : new Uri(statusCallbackUrl),
                    statusCallbackEvent: new List<Number.EventEnum> { Number.EventEnum.Initiated, Number.EventEnum.Answered, Number.EventEnum.Completed });
            }

            return new VoiceResponse().Append(dial).ToString();
        }

        public string DialClient(string? userId, string? callerId, string? actionUrl, string? statusCallbackUrl)
        {
            // The 20-second timeout limits how long the user's client rings before the action URL
            // is requested.
            var dial = new Dial(callerId: callerId, action: actionUrl == null ? null : new Uri(actionUrl), timeout: 20);
            dial.Client(userId, statusCallback: statusCallbackUrl == null ? null : new Uri(statusCallbackUrl),
                statusCallbackEvent: new List<Twilio.TwiML.Voice.Client.EventEnum> { Twilio.TwiML.Voice.Client.EventEnum.Answered, Twilio.TwiML.Voice.Client.EventEnum.Completed });
            return new VoiceResponse().Append(dial).ToString();
        }

        public string DialSip(string sipUri, string? callerId) =>
            new VoiceResponse().Append(new Dial(callerId: callerId).Sip(new Uri(sipUri))).ToString();

        /// <summary>
        /// The status callback receives the conference's start, join, hold and end events.
        /// </summary>
        public string JoinConference(string conferenceName, string statusCallbackUrl) =>
            new VoiceResponse().Append(new Dial().Conference(conferenceName, statusCallback: new Uri(statusCallbackUrl),
                statusCallbackEvent: new List<Conference.EventEnum> { Conference.EventEnum.Start, Conference.EventEnum.Join, Conference.EventEnum.Hold, Conference.EventEnum.End })).ToString();

        public string Redirect(string url, Twilio.Http.HttpMethod method) => new VoiceResponse().Redirect(new Uri(url), method).ToString();

        public string RecordVoicemail(string? greeting, string recordingStatusCallbackUrl)
        {
            var response = new VoiceResponse();
            if (!string.IsNullOrEmpty(greeting))
            {
                response.Say(greeting);
            }

            // Plays a beep, records, then hangs up; the recording status callback is told when the
            // recording is ready.
            return response.Record(playBeep: true, recordingStatusCallback: new Uri(recordingStatusCallbackUrl)).Hangup().ToString();
        }

        public string PlayHoldMusic(string? musicUrl) =>
            (string.IsNullOrEmpty(musicUrl) ? new VoiceResponse().Pause(length: 60) : new VoiceResponse().Play(new Uri(musicUrl), loop: 0)).ToString();

        public string PlayWaitMusic(string? queuePosition, string? musicUrl)
        {
            // The queue position is spoken exactly as it was passed in.
            var response = new VoiceResponse().Say($"You are number {queuePosition} in the queue.");
            return (string.IsNullOrEmpty(musicUrl) ? response.Pause(length: 30) : response.Play(new Uri(musicUrl))).ToString();
        }
    }

    public class CallTokenTwilioService : ICallTokenTwilioService
    {
        private readonly IClientCacheService _clientCacheService;

        public CallTokenTwilioService(IClientCacheService clientCacheService)
        {
            _clientCacheService = clientCacheService;
        }

        /// <summary>
        /// Issues a voice access token (JWT) for the given identity. The token allows outgoing
        /// calls through the tenant's TwiML app and incoming calls to that identity.
        /// </summary>
        public async System.Threading.Tasks.Task<string> CreateVoiceTokenAsync(string? tenantCode, string identity)
        {
            var client = await _clientCacheService.GetClientAsync(tenantCode).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"No client for tenant {tenantCode}");
            var grants = new HashSet<IGrant> { new VoiceGrant { OutgoingApplicationSid = client.VoipSubAccountAppId, IncomingAllow = true } };
            // The sub-account id is passed both as the account SID and as the signing key id, with
            // the sub-account token as the secret.
            return new Token(client.VoipSubAccountId, client.VoipSubAccountId, client.VoipSubAccountToken, identity, grants: grants).ToJwt();
        }
    }

    public class CallRecordingTwilioService : TwilioRestService, ICallRecordingTwilioService
    {
        public CallRecordingTwilioService(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration)
            : base(clientCacheService, twilioConfiguration)
        {
        }

        /// <summary>
        /// Starts recording a live call and returns the recording SID that SetRecordingPausedAsync
        /// needs later.
        /// </summary>
        public async System.Threading.Tasks.Task<string> StartRecordingAsync(string? tenantCode, string callSid, string statusCallbackUrl)
        {
            var recording = await CallRecordingResource.CreateAsync(pathCallSid: callSid, recordingStatusCallback: new Uri(statusCallbackUrl),
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);
            return recording.Sid;
        }

        public async System.Threading.Tasks.Task<string> SetRecordingPausedAsync(string? tenantCode, string callSid, string recordingSid, bool paused)
        {
            // Pausing and resuming act on the same recording; the returned value is the status
            // Twilio reports back.
            var recording = await CallRecordingResource.UpdateAsync(pathCallSid: callSid, pathSid: recordingSid,
                status: paused ? CallRecordingResource.StatusEnum.Paused : CallRecordingResource.StatusEnum.InProgress,
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);
            return recording.Status.ToString();
        }
    }

    public class CallerIdTwilioService : TwilioRestService, ICallerIdTwilioService
    {
        public CallerIdTwilioService(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration)
            : base(clientCacheService, twilioConfiguration)
        {
        }

        /// <summary>
        /// Starts caller-id verification for a phone number and returns the validation code to be
        /// entered on Twilio's verification call.
        /// </summary>
        public async System.Threading.Tasks.Task<string> CreateValidationRequestAsync(string? tenantCode, string phoneNumber)
        {
            var validationRequest = await ValidationRequestResource.CreateAsync(new Twilio.Types.PhoneNumber(phoneNumber),
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);
            return validationRequest.ValidationCode;
        }
    }

    public class CallQueueTwilioService : TwilioRestService, ICallQueueTwilioService
    {
        public CallQueueTwilioService(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration)
            : base(clientCacheService, twilioConfiguration)
        {
        }

        /// <summary>
        /// Pointing a queued call at a new URL takes it out of the queue and runs the TwiML found
        /// at that URL.
        /// </summary>
        public async System.Threading.Tasks.Task DequeueToAgentAsync(string? tenantCode, string callSid, string url) =>
            await CallResource.UpdateAsync(pathSid: callSid, url: new Uri(url), client: await ClientAsync(tenantCode).ConfigureAwait(false))
                .ConfigureAwait(false);
    }

    public class UsageRecordsTwilioService : TwilioRestService, IUsageRecordsTwilioService
    {
        public UsageRecordsTwilioService(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration)
            : base(clientCacheService, twilioConfiguration)
        {
        }

        public async System.Threading.Tasks.Task<List<UsageRecordResource>> GetUsageRecordsAsync(string? tenantCode, DateTime from, DateTime to)
        {
            // ReadAsync returns a paged set, and ToList walks every page, so the whole range is
            // fetched before the method returns.
            var records = await UsageRecordResource.ReadAsync(startDate: from, endDate: to,
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);
            return records.ToList();
        }
    }

    public class CallTransferTwilioService : TwilioRestService, ICallTransferService
    {
        public CallTransferTwilioService(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration)
            : base(clientCacheService, twilioConfiguration)
        {
        }

        /// <summary>
        /// Places an outbound call and returns the new call SID. Twilio fetches TwiML from url once
        /// the call connects, and posts initiated, answered and completed events to the status
        /// callback.
        /// </summary>
        public async System.Threading.Tasks.Task<string> CreateCallAsync(string? tenantCode, string from, string to, string url, string statusCallbackUrl)
        {
            var call = await CallResource.CreateAsync(to: new Twilio.Types.PhoneNumber(to), from: new Twilio.Types.PhoneNumber(from),
                url: new Uri(url), statusCallback: new Uri(statusCallbackUrl),
                statusCallbackEvent: new List<string> { "initiated", "answered", "completed" },
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);
            return call.Sid;
        }

        public async System.Threading.Tasks.Task RedirectAsync(string? tenantCode, string callSid, string url) =>
            await CallResource.UpdateAsync(pathSid: callSid, url: new Uri(url), client: await ClientAsync(tenantCode).ConfigureAwait(false))
                .ConfigureAwait(false);

        /// <summary>
        /// Setting the status to Completed ends a call that is in progress.
        /// </summary>
        public async System.Threading.Tasks.Task HangUpAsync(string? tenantCode, string callSid) =>
            await CallResource.UpdateAsync(pathSid: callSid, status: CallResource.UpdateStatusEnum.Completed,
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);

        /// <summary>
        /// Dials a client identity, not a phone number, into the conference. Returns that
        /// participant's call SID, which SetParticipantHoldAsync takes.
        /// </summary>
        public async System.Threading.Tasks.Task<string> AddParticipantAsync(string? tenantCode, string conferenceSid, string from, string to)
        {
            var participant = await ParticipantResource.CreateAsync(pathConferenceSid: conferenceSid,
                from: new Twilio.Types.PhoneNumber(from), to: new Twilio.Types.Client(to),
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);
            return participant.CallSid;
        }

        /// <summary>
        /// hold true puts the participant on hold; false takes them off hold.
        /// </summary>
        public async System.Threading.Tasks.Task SetParticipantHoldAsync(string? tenantCode, string conferenceSid, string callSid, bool hold) =>
            await ParticipantResource.UpdateAsync(pathConferenceSid: conferenceSid, pathCallSid: callSid, hold: hold,
                client: await ClientAsync(tenantCode).ConfigureAwait(false)).ConfigureAwait(false);
    }
}
