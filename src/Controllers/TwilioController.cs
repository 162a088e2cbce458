/*
 * Exposes the Twilio voice endpoints: each action copies query, form or body values into a MediatR
 * command or query, awaits the handler, and turns the returned Response into an HTTP result.
 * Webhook actions have no [Authorize] and, on success, return only the handler's Data; on failure
 * they return 400 with the whole response serialized to XML. Authorized JSON actions return the
 * whole response and send failures through ProcessError, which chooses a status from the first
 * error code. The two call/route actions pass the handler's routing data to
 * ICallVoiceTwilioService, which renders the body.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Net;
using cyvitix.services.call;
using cyvitix.services.call.CallAllTeamMembersFeature;
using cyvitix.services.call.CallDequeuedFeature;
using cyvitix.services.call.CallDivertingFeature;
using cyvitix.services.call.CallerIdTwilioVerificationFeature;
using cyvitix.services.call.CallIVRRouteFeature;
using cyvitix.services.call.CallRecordingFeature;
using cyvitix.services.call.CallRecordingFeature.CallRecordingToggleFeature;
using cyvitix.services.call.CallRecordingFeature.InitializeCallRecordingFeature;
using cyvitix.services.call.CallRouteCalledPhoneNumberFeature;
using cyvitix.services.call.CallRouteFeature;
using cyvitix.services.call.CallRouteMeta;
using cyvitix.services.call.CallRouteSelectionFeature;
using cyvitix.services.call.CallTokenTwilioFeature;
using cyvitix.services.call.CallVoiceFeature;
using cyvitix.services.call.CallWaitMusic;
using cyvitix.services.call.HoldCallFeature;
using cyvitix.services.call.HoldCallFeature.Twilio.Hold;
using cyvitix.services.call.HotTransfer.ConferenceDialToAgentFeature;
using cyvitix.services.call.IncomingCallFeature;
using cyvitix.services.call.IncomingCallToSipFeature;
using cyvitix.services.call.Models.Response;
using cyvitix.services.call.TwilioReconnectCall;
using cyvitix.services.call.TwilioUtilServices.TwilioActivePhoneNumbersFeature;
using cyvitix.services.call.VoicemailCallFeature;
using cyvitix.services.call.VoicemailCallFeature.Twilio.CallStatusCallBack;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Responses.Base;
using Response = cyvitix.services.core.Models.Responses.Base.Response;
using cyvitix.services.call.Services;
using cyvitix.services.call.HangupCallFeature;
using cyvitix.services.call.OutgoingSipCallFeature;
using Microsoft.AspNetCore.Authorization;
using cyvitix.services.call.Models;
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.HotTransfer.WarmTransferFeature;
using cyvitix.services.call.CallRouteCalledPhoneNumberFeature.Models;
using cyvitix.services.call.HoldCallFeature.Models;
using cyvitix.services.call.CallWaitMusic.Models;
using cyvitix.services.call.TenantAnalytics;
using cyvitix.services.call.TenantAnalytics.TenanatCallAnalyticsFeature.Models;
using cyvitix.services.call.TwilioUtilServices.TwilioAllowedCountriesFeature;

namespace cyvitix.services.host.Controllers
{
    /// <summary>
    /// Every action lives under api/v1/twilio. JSON is the class-wide default response type, and
    /// the webhook actions override it with their own application/xml Produces attribute.
    /// </summary>
    [Produces("application/json")]
    [Route("api/v1/twilio")]
    public class TwilioController : Controller
    {
        /// <summary>
        /// Every action builds a request object and awaits _mediator.Send, so the request type, not
        /// this class, selects the handler that does the work.
        /// </summary>
        private readonly IMediator _mediator;
        /// <summary>
        /// Only RouteCallToGroup and RouteCallToTeam use this service, either to render routing
        /// data from a handler or to produce hang-up markup.
        /// </summary>
        private ICallVoiceTwilioService _twilioService;
        /// <summary>
        /// The {@...} placeholders in this class ask a logging provider that supports
        /// message-template destructuring to log the whole response object's properties rather than
        /// its ToString result.
        /// </summary>
        private readonly ILogger<TwilioController> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="TwilioController" /> class.
        /// </summary>
        /// <param name="mediator">The mediator.</param>
        /// <param name="logger">The logger.</param>
        public TwilioController(IMediator mediator,
            ICallVoiceTwilioService twilioService,
            ILogger<TwilioController> logger)
        {
            // ASP.NET Core creates controllers per request by default, so these three injected
            // references are the only state, and this constructor does not validate them.
            _mediator = mediator;
            _twilioService = twilioService;
            _logger = logger;
        }

        /// <summary>
        /// Create Call Token for Twilio voice calling
        /// </summary>
        /// <param name="callTokenTwilioRequest"></param>
        /// <returns></returns>
        [HttpPost("token")]
        [ProducesResponseType(typeof(CallTokenTwilioResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(CallTokenTwilioResponse), (int)HttpStatusCode.BadRequest)]
        [Authorize]
        public async Task<IActionResult> Token([FromBody] CallTokenTwilioRequest callTokenTwilioRequest)
        {
            // Only CallerId from the authorized JSON body is forwarded to the handler.
            var command = new CallTokenTwilioCommand
            {
                CallerId = callTokenTwilioRequest.CallerId
            };
            var result = await _mediator.Send(command).ConfigureAwait(false);
            // Failures here always map to 400 and do not go through ProcessError. The whole
            // response object, not just Data, is returned on both failure and success.
            if (result.IsError)
            {
                // HttpStatusCode on the response is a string holding the enum member name, so it
                // becomes "BadRequest", not "400".
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

                return BadRequest(result);
            }

            // On success the field is set to "OK" before the whole response is returned as JSON.
            result.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(result);
        }

        /// <summary>
        /// Handle Twilio Request for C2C call. 
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="callVoiceRequest"></param>
        /// <returns></returns>
        [HttpPost("voice")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> Voice([FromQuery] string tenantCode, [FromForm] CallVoiceRequest callVoiceRequest)
        {
            // A request flagged IsConference is handled as a dial to an agent and returns from
            // inside this branch, so the ordinary CallVoiceCommand below is never built for it.
            if (callVoiceRequest.IsConference)
            {
                // The mapping differs from the plain voice path. CallSid goes to RemoteId,
                // ToAgentId goes to UserId, and CallDirection is always "Inbound" (the enum name)
                // whatever the request says.
                var conferenceDialToAgentCommand = new ConferenceDialToAgentCommand
                {
                    From = callVoiceRequest.From,
                    To = callVoiceRequest.To,
                    TenantCode = tenantCode,
                    RemoteId = callVoiceRequest.CallSid,
                    UserId = callVoiceRequest.ToAgentId,
                    CallDirection = CallType.Inbound.ToString(),
                    PreviousCallRecordId = callVoiceRequest.PreviousCallRecordId,
                    CallRecordId = callVoiceRequest.CallRecordId,
                    CorrelationToken = callVoiceRequest.CorrelationToken,
                    CallListId = callVoiceRequest.CallListId
                };
                var result = await _mediator.Send(conferenceDialToAgentCommand).ConfigureAwait(false);
                if (result.IsError)
                {
                    // On failure the body is the entire response serialized to an XML string.
                    // XmlSerializer is built from the runtime type, so the concrete generic
                    // response type is the one serialized.
                    var sw = new StringWriter();
                    var ser = new System.Xml.Serialization.XmlSerializer(result.GetType());
                    ser.Serialize(sw, result);
                    result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                    return BadRequest(sw.ToString());
                }
                else
                {
                    result.HttpStatusCode = HttpStatusCode.OK.ToString();
                    // On success only Data is returned, so the HttpStatusCode string set just
                    // above is not part of the body.
                    return Ok(result.Data);
                }
            }
            // Non-conference requests forward both numbers and their ids, plus the campaign,
            // event, list and team context from the form. Only tenantCode comes from the query
            // string.
            var command = new CallVoiceCommand
            {
                From = callVoiceRequest.From,
                To = callVoiceRequest.To,
                FromId = callVoiceRequest.FromId,
                ToId = callVoiceRequest.ToId,
                TenantCode = tenantCode,
                CorrelationToken = callVoiceRequest.CorrelationToken,
                CallSid = callVoiceRequest.CallSid,
                CallRecordId = callVoiceRequest.CallRecordId,
                CampaignId = callVoiceRequest.CampaignId,
                CallEventId = callVoiceRequest.CallEventId,
                CallListId = callVoiceRequest.CallListId,
                AssignedTeamId = callVoiceRequest.AssignedTeamId
            };
            // The handler's Response decides the outcome. Its IsError flag selects the
            // XML-serialized 400 branch or the Data-only 200 branch below.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();


                // BadRequest receives the serialized string, not the object, so the caller sees
                // XML text rather than JSON.
                return BadRequest(sw.ToString());
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            // The success body is Data alone, the payload this webhook produces.
            return Ok(response.Data);
        }

        /// <summary>
        /// Get Twiml for incoming call where number is twilio number
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="incomingCallRequest"></param>
        /// <returns></returns>
        [HttpPost("incomingvoice")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> TwilioIncomingVoice(string tenantCode, [FromForm] IncomingCallRequest incomingCallRequest)
        {
            // Twilio's caller, called, from and to location fields are copied one to one.
            // tenantCode has no binding attribute, so default model binding fills it from form,
            // route or query values.
            var command = new IncomingCallCommand
            {
                From = incomingCallRequest.From,
                To = incomingCallRequest.To,
                TenantCode = tenantCode,
                AccountSid = incomingCallRequest.AccountSid,
                Direction = incomingCallRequest.Direction,
                CalledCity = incomingCallRequest.CalledCity,
                CalledCountry = incomingCallRequest.CalledCountry,
                CalledState = incomingCallRequest.CalledState,
                CalledZip = incomingCallRequest.CalledZip,
                CallerCity = incomingCallRequest.CallerCity,
                CallerCountry = incomingCallRequest.CallerCountry,
                CallerState = incomingCallRequest.CallerState,
                CallerZip = incomingCallRequest.CallerZip,
                CallSid = incomingCallRequest.CallSid,
                FromCity = incomingCallRequest.FromCity,
                FromCountry = incomingCallRequest.FromCountry,
                FromState = incomingCallRequest.FromState,
                FromZip = incomingCallRequest.FromZip,
                ToCity = incomingCallRequest.ToCity,
                ToCountry = incomingCallRequest.ToCountry,
                ToState = incomingCallRequest.ToState,
                ToZip = incomingCallRequest.ToZip
            };
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // The log call comes before the error check, so both failed and successful
            // incoming-call results are recorded.
            _logger.LogInformation("Incoming Call Handler Response: {@IncomingCallResponse}", response);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                // The failure body is produced the same way as in Voice: the response is
                // XML-serialized and returned as a string with 400.
                return BadRequest(sw.ToString());
            }
            else
            {
                response.HttpStatusCode = HttpStatusCode.OK.ToString();
                // Success returns only Data.
                return Ok(response.Data);
            }
        }

        /// <summary>
        /// Get Twiml for incoming call where number is twilio number
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="incomingCallRequest"></param>
        /// <returns></returns>
        [HttpPost("call/incoming/sip")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> IncomingSip(string tenantCode, [FromForm] IncomingCallToSipRequest incomingCallToSipRequest)
        {
            // This uses the same field set as TwilioIncomingVoice but sends
            // IncomingCallToSipCommand, so MediatR dispatches it to that command type's own
            // handler.
            var command = new IncomingCallToSipCommand()
            {
                From = incomingCallToSipRequest.From,
                To = incomingCallToSipRequest.To,
                TenantCode = tenantCode,
                AccountSid = incomingCallToSipRequest.AccountSid,
                Direction = incomingCallToSipRequest.Direction,
                CalledCity = incomingCallToSipRequest.CalledCity,
                CalledCountry = incomingCallToSipRequest.CalledCountry,
                CalledState = incomingCallToSipRequest.CalledState,
                CalledZip = incomingCallToSipRequest.CalledZip,
                CallerCity = incomingCallToSipRequest.CallerCity,
                CallerCountry = incomingCallToSipRequest.CallerCountry,
                CallerState = incomingCallToSipRequest.CallerState,
                CallerZip = incomingCallToSipRequest.CallerZip,
                CallSid = incomingCallToSipRequest.CallSid,
                FromCity = incomingCallToSipRequest.FromCity,
                FromCountry = incomingCallToSipRequest.FromCountry,
                FromState = incomingCallToSipRequest.FromState,
                FromZip = incomingCallToSipRequest.FromZip,
                ToCity = incomingCallToSipRequest.ToCity,
                ToCountry = incomingCallToSipRequest.ToCountry,
                ToState = incomingCallToSipRequest.ToState,
                ToZip = incomingCallToSipRequest.ToZip
            };
            // Unlike TwilioIncomingVoice, this response is not logged before the error check.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            else
            {
                response.HttpStatusCode = HttpStatusCode.OK.ToString();
                return Ok(response.Data);
            }
        }

        /// <summary>
        /// Get Twiml for outgoing call with Sip
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="outgoingSipCallRequest"></param>
        /// <returns></returns>
        [HttpPost("call/outgoing/sip")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> OutgoingSip(string tenantCode, [FromForm] OutgoingSipCallRequest outgoingSipCallRequest)
        {
            // This mirrors the incoming SIP mapping and adds the posted SipHeader, assigned to the
            // command's SIPHeader property.
            var command = new OutgoingSipCallCommand()
            {
                From = outgoingSipCallRequest.From,
                To = outgoingSipCallRequest.To,
                TenantCode = tenantCode,
                AccountSid = outgoingSipCallRequest.AccountSid,
                Direction = outgoingSipCallRequest.Direction,
                CalledCity = outgoingSipCallRequest.CalledCity,
                CalledCountry = outgoingSipCallRequest.CalledCountry,
                CalledState = outgoingSipCallRequest.CalledState,
                CalledZip = outgoingSipCallRequest.CalledZip,
                CallerCity = outgoingSipCallRequest.CallerCity,
                CallerCountry = outgoingSipCallRequest.CallerCountry,
                CallerState = outgoingSipCallRequest.CallerState,
                CallerZip = outgoingSipCallRequest.CallerZip,
                CallSid = outgoingSipCallRequest.CallSid,
                FromCity = outgoingSipCallRequest.FromCity,
                FromCountry = outgoingSipCallRequest.FromCountry,
                FromState = outgoingSipCallRequest.FromState,
                FromZip = outgoingSipCallRequest.FromZip,
                ToCity = outgoingSipCallRequest.ToCity,
                ToCountry = outgoingSipCallRequest.ToCountry,
                ToState = outgoingSipCallRequest.ToState,
                ToZip = outgoingSipCallRequest.ToZip,
                SIPHeader = outgoingSipCallRequest.SipHeader
            };
            // Errors are XML-serialized into a 400 body, and success returns Data only.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            else
            {
                response.HttpStatusCode = HttpStatusCode.OK.ToString();
                return Ok(response.Data);
            }
        }

        /// <summary>
        /// Voice Mail Handler, wich will provide the Twiml to record voicemail.
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="voicemailCallRequest"></param>
        /// <returns></returns>
        [HttpPost("voicemail")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> Voicemail([FromQuery] string tenantCode, [FromQuery] string userId, [FromQuery] string correlationToken,
            [FromQuery] string callRecordId, [FromForm] VoicemailRequest voicemailCallRequest)
        {
            // Numbers, direction and the dial outcome (DialCallSid, DialCallStatus) come from
            // Twilio's form post. The tenant, correlation token and call record id come from the
            // query string.
            var command = new VoicemailCommand
            {
                From = voicemailCallRequest.From,
                To = voicemailCallRequest.To,
                TenantCode = tenantCode,
                AccountSid = voicemailCallRequest.AccountSid,
                Direction = voicemailCallRequest.Direction,
                CallSid = voicemailCallRequest.CallSid,
                DialCallSid = voicemailCallRequest.DialCallSid,
                DialCallStatus = voicemailCallRequest.DialCallStatus,
                CorrelationToken = correlationToken,
                CallRecordId = callRecordId
            };
            // The handler's IsError decides between the serialized-XML 400 and the Data-only 200.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response.Data);
        }

        /// <summary>
        /// Call Diverting Handler, wich will provide the Twiml to divert rejected/not received calls to another number.
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="userId"></param>
        /// <param name="correlationToken"></param>
        /// <param name="callSid"></param>
        /// <param name="callRecordId"></param>
        /// <param name="from"></param>
        /// <param name="divertingNumber"></param>
        /// <param name="callDivertingRequest"></param>
        /// <returns></returns>
        [HttpPost("calldiverting")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> CallDiverting([FromQuery] string tenantCode, [FromQuery] string userId,
            [FromQuery] string correlationToken, [FromQuery] string callSid, [FromQuery] string callRecordId, [FromQuery] string from,
            [FromQuery] string divertingNumber, [FromForm] CallDivertingRequest callDivertingRequest)
        {
            // From and To come from the query string (from and divertingNumber), not from the
            // form. Only DialCallStatus and CallStatus are read from Twilio's post, so the
            // diversion target is whatever number the request URL carries.
            var command = new CallDivertingCommand
            {
                From = from,
                To = divertingNumber,
                TenantCode = tenantCode,
                UserId = userId,
                CallSid = callSid,
                CallRecordId = callRecordId,
                CorrelationToken = correlationToken,
                DialCallStatus = callDivertingRequest.DialCallStatus,
                CallStatus = callDivertingRequest.CallStatus
            };
            // The result is turned into an HTTP reply in the same way as the other webhook
            // actions.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response.Data);
        }

        /// <summary>
        /// Generate twiml to put the call to hold
        /// </summary>
        /// <param name="callRecordId"></param>
        /// <returns></returns>
        [HttpPost("call/hold")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> HoldCall([FromQuery] string callRecordId)
        {
            // The call record id from the query string is the only value forwarded.
            var command = new TwilioHoldCallCommand
            {
                CallRecordId = callRecordId
            };
            // A failed hold result is serialized to XML and returned with 400. A successful one
            // returns Data.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            else
            {
                response.HttpStatusCode = HttpStatusCode.OK.ToString();
                return Ok(response.Data);
            }
        }

        /// <summary>
        /// Provide Twiml to reconnected to a disconnected call.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="teamId"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="callDirection"></param>
        /// <param name="remoteId"></param>
        /// <param name="tenantCode"></param>
        /// <param name="contactId"></param>
        /// <param name="accountId"></param>
        /// <param name="callRecordId"></param>
        /// <param name="twilioReconnectCallRequest"></param>
        /// <returns></returns>

        [HttpPost("call/reconnect")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> ReconnectCall([FromQuery] string userId, [FromQuery] string teamId,
            [FromQuery] string phoneNumber, [FromQuery] string callDirection, [FromQuery] string remoteId,
            [FromQuery] string tenantCode, [FromQuery] string contactId, [FromQuery] string accountId,
            [FromQuery] string callRecordId, [FromForm] TwilioReconnectCallRequest twilioReconnectCallRequest)
        {
            // callWasForwarded is read from the raw query and compared with "True"
            // case-sensitively. "True" gives true, while "true", "1", repeated keys or a missing
            // key give false. "True" is the text bool.ToString produces.
            var query = HttpContext.Request.Query;
            bool callWasForwarded = query["callWasForwarded"] == "True";

            // Tenant, user, team, external phone number, direction, remote id, contact, account
            // and call record all come from the query string. Only From, To and CallSid come from
            // Twilio's form.
            var command = new TwilioReconnectCallCommand
            {
                From = twilioReconnectCallRequest.From,
                To = twilioReconnectCallRequest.To,
                TenantCode = tenantCode,
                CallSid = twilioReconnectCallRequest.CallSid,
                UserId = userId,
                TeamId = teamId,
                ExternalPhoneNumber = phoneNumber,
                CallDirection = callDirection,
                RemoteId = remoteId,
                ContactId = contactId,
                AccountId = accountId,
                CallRecordId = callRecordId,
                CallWasForwarded = callWasForwarded
            };
            // Whatever the reconnect handler returns is split on IsError into the XML 400 or the
            // Data 200.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            else
            {
                response.HttpStatusCode = HttpStatusCode.OK.ToString();
                return Ok(response.Data);
            }
        }

        /// <summary>
        /// Handle disconnected/Rejected Call request from Twilio.
        /// </summary>
        /// <returns></returns>
        [HttpPost("hangup")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> VoicemailHangUp()
        {
            // The command carries no data, so nothing Twilio posts to this route reaches the
            // handler.
            var command = new HangupCommand();
            // The outcome depends only on the handler. Errors become a serialized-XML 400 and
            // success returns Data.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response.Data);
        }

        /// <summary>
        /// Handle CallDequeued Hook from Twilio
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="callRecordId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/dequeued")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> CallDequeued([FromQuery] string tenantCode,
            string callRecordId, [FromForm] CallDequeuedRequest request)
        {
            // Queue details (QueueResult, QueueSid, QueueTime) are forwarded with the call
            // identifiers. callRecordId has no binding attribute and is filled by default binding
            // from form, route or query values.
            var command = new CallDequeuedCommand()
            {
                Called = request.Called,
                Caller = request.Caller,
                Direction = request.Direction,
                From = request.From,
                To = request.To,
                AccountSid = request.AccountSid,
                CallSid = request.CallSid,
                CallStatus = request.CallStatus,
                QueueResult = request.QueueResult,
                QueueSid = request.QueueSid,
                QueueTime = request.QueueTime,
                CallRecordId = callRecordId,
                TenantCode = tenantCode
            };
            // The response is translated into an HTTP reply like the other webhook actions.
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                var sw = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(response.GetType());
                ser.Serialize(sw, response);
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(sw.ToString());
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response.Data);
        }

        /// <summary>
        /// Request to Start/Stop Recording Temporarily
        /// </summary>
        /// <param name="callRecordToggleRequest"></param>
        /// <returns></returns>
        [HttpPost("recording/toggle")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        [Authorize]
        public async Task<IActionResult> RecordingToggle([FromBody] CallRecordingToggleRequest callRecordToggleRequest)
        {
            // The call and recording remote ids and the IsPaused flag are forwarded unchanged from
            // the authorized JSON body.
            var command = new CallRecordingToggleCommand
            {
                CallRemoteId = callRecordToggleRequest.CallRemoteId,
                IsPaused = callRecordToggleRequest.IsPaused,
                RecordingRemoteId = callRecordToggleRequest.RecordingRemoteId
            };
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // Failures go through ProcessError, which maps the first error code to 500, 404, 400,
            // 401 or 429. Success returns the whole response as JSON.
            if (response.IsError)
            {
                return ProcessError(response);
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }

        /// <summary>
        /// Triggers call verification with twilio
        /// </summary>
        /// <param name="callerId">ID of the caller id</param>
        /// <param name="callerIdTwilioVerificationRequest">request payload</param>
        /// <returns>phone details</returns>
        [HttpPost("verify/caller/{callerId}")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        [Authorize]
        public async Task<IActionResult> VerifyCallerId(string callerId, [FromBody] CallerIdTwilioVerificationRequest callerIdTwilioVerificationRequest)
        {
            // callerId comes from the route segment and PhoneNumber from the body. Both are
            // forwarded unchanged.
            var command = new CallerIdTwilioVerificationCommand
            {
                CallerId = callerId,
                PhoneNumber = callerIdTwilioVerificationRequest.PhoneNumber,
            };
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // Errors go through ProcessError, so their status depends on the first error code
            // rather than always being 400.
            if (response.IsError)
            {
                return ProcessError(response);
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }


        /// <summary>
        /// Handle initialize call recording for a particular call sid.
        /// It will be used in case if we are not able to initiate the call recording because of some errors.
        /// </summary>
        /// <param name="callSid"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("call/{callSid}/recording")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        [Authorize]
        public async Task<IActionResult> InitializeCallRecording(string callSid, [FromBody] InitializeCallRecordingRequest request)
        {
            // The call sid from the route and the user id from the body are the only inputs.
            var command = new InitializeCallRecordingCommand
            {
                CallSid = callSid,
                UserId = request.UserId
            };
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // The error mapping is shared with the other authorized actions through ProcessError.
            if (response.IsError)
            {
                return ProcessError(response);
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }

        /// <summary>
        /// Handle Call Routing for Twilio
        /// </summary>
        /// <param name="callSid"></param>
        /// <param name="tenantCode"></param>
        /// <returns></returns>
        [HttpGet("call/route")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> RouteCallToGroup(string callSid, string tenantCode, string code, string from,
            string to, string teamId, string callStatus, string dialCallStatus,
            string reconnectToTeamId)
        {
            // Repeated characters are removed, keeping the first occurrence of each. For example,
            // "1123" becomes "123" and "2212" becomes "21". A null, empty or whitespace-only code
            // leaves RouteCode null.
            string routeCode = null;
            if (!string.IsNullOrWhiteSpace(code))
            {
                routeCode = new string(code.ToCharArray().Distinct().ToArray());
            }

            // Each request gets a new correlation token instead of reusing one from the caller.
            // TeamId falls back to reconnectToTeamId only when teamId is null, so an empty teamId
            // string is kept as is.
            var query = new CallRouteQuery()
            {
                From = from,
                To = to,
                CallSid = callSid,
                TenantCode = tenantCode,
                CorrelationToken = Guid.NewGuid().ToString(),
                RouteCode = routeCode,
                TeamId = teamId ?? reconnectToTeamId,
                ReconnectToTeamId = reconnectToTeamId,
                CallStatus = callStatus,
                DialCallStatus = dialCallStatus
            };
            // Data is read before the error check but is used only after the check passes.
            var queryResponse = await _mediator.Send(query).ConfigureAwait(false);
            var data = queryResponse.Data;
            // A failed query returns 400 with the response object itself, not the XML-serialized
            // string the webhook actions above return.
            if (queryResponse.IsError)
            {
                queryResponse.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(queryResponse);
            }
            string content;
            // The handler only decides and the service renders. When HangUpCall is set, the
            // routing data is ignored and hang-up markup is returned. Otherwise the whole data
            // object is rendered as routing markup.
            if (data.HangUpCall)
            {
                content = await _twilioService.GetHangUpTwimlAsync().ConfigureAwait(false);
            }
            else
            {
                content = await _twilioService.GetTwimlForCallRouting(data).ConfigureAwait(false);
            }
            // The rendered string is the entire response body. The status field of the query
            // response is not set on this path.
            return Ok(content);
        }

        /// <summary>
        /// Handle Call Routing for twilio for group number calling
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="teamId"></param>
        /// <param name="correlationToken"></param>
        /// <param name="callRecordId"></param>
        /// <param name="from"></param>
        /// <returns></returns>
        [HttpPost("call/route/team")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> RouteCallToTeam(string tenantCode, string teamId, string correlationToken, string callRecordId, string from)
        {
            // All inputs come through default binding. Unlike RouteCallToGroup, the correlation
            // token is passed in by the caller rather than generated, and no route code is
            // involved.
            var command = new CallAllTeamMembersCommand
            {
                TenantCode = tenantCode,
                CorrelationToken = correlationToken,
                TeamId = teamId,
                CallRecordId = callRecordId,
                From = from
            };
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // As in RouteCallToGroup, Data is captured first and used only after IsError is
            // checked.
            var data = response.Data;
            if (response.IsError)
            {
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(response);
            }
            string content;
            // The same rendering split as RouteCallToGroup applies: HangUpCall takes precedence
            // over any routing data the handler returned.
            if (data.HangUpCall)
            {
                content = await _twilioService.GetHangUpTwimlAsync().ConfigureAwait(false);
            }
            else
            {
                content = await _twilioService.GetTwimlForCallRouting(data).ConfigureAwait(false);
            }
            return Ok(content);
        }

        /// <summary>
        /// Handle Call Routing to IVR
        /// </summary>
        /// <param name="request"></param>
        /// <param name="tenantCode"></param>
        /// <returns></returns>
        [HttpPost("call/route/ivr")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> RouteCallToIVR([FromForm] CallIVRRouteRequest request, [FromQuery] string tenantCode)
        {
            // The route code posted in the form gets the same de-duplication as in
            // RouteCallToGroup, so "3343" becomes "34". A blank code stays null.
            string routeCode = null;
            if (!string.IsNullOrWhiteSpace(request.RouteCode))
            {
                routeCode = new string(request.RouteCode.ToCharArray().Distinct().ToArray());
            }

            // A fresh correlation token is generated per request. No team, status or reconnect
            // information is passed to this handler.
            var query = new CallIVRRouteCommand()
            {
                From = request.From,
                To = request.To,
                CallSid = request.CallSid,
                TenantCode = tenantCode,
                CorrelationToken = Guid.NewGuid().ToString(),
                RouteCode = routeCode
            };
            var response = await _mediator.Send(query).ConfigureAwait(false);
            if (response.IsError)
            {
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(response);
            }
            // Unlike the other routing actions, nothing is rendered here. The whole response is
            // returned as JSON, and its HttpStatusCode field is not set on success.
            return Ok(response);
        }

        /// <summary>
        /// Get metadata to play messages or IVR
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        [HttpGet("call/meta")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> GetMetaForIvr(string tenantCode, string from, string to)
        {
            // Only the tenant and the caller's number go into the meta query. The to number is
            // used only by the route selection query below.
            var query = new CallRouteMetaQuery
            {
                TenantCode = tenantCode,
                FromNumber = from
            };
            var routeDataResponse = await _mediator.Send(query).ConfigureAwait(false);
            _logger.LogInformation("Call Route Meta Response : {@CallRouteMetaResponse}", routeDataResponse);
            // If the meta query fails, the route selection query is never sent.
            if (routeDataResponse.IsError)
            {
                routeDataResponse.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(routeDataResponse);
            }
            // A blocked caller short-circuits the action. The meta response is returned without
            // running the route selection query, so its route type and team fields keep whatever
            // the meta handler put there.
            if (routeDataResponse.Data.IsBlocked)
            {
                return Ok(routeDataResponse);
            }
            // The selection query gets both numbers, so the route can depend on which number was
            // dialled as well as on who is calling.
            var queryCallRouteType = new CallRouteSelectionQuery
            {
                TenantCode = tenantCode,
                From = from,
                To = to
            };
            // A selection failure discards the already fetched meta data and returns this second
            // response with 400.
            var response = await _mediator.Send(queryCallRouteType).ConfigureAwait(false);
            if (response.IsError)
            {
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(response);
            }
            // Only these five fields are copied from the selection result onto the meta response,
            // so the caller receives a single merged object.
            routeDataResponse.Data.CallRouteType = response.Data.CallRouteType;
            routeDataResponse.Data.IsTeamHuntGroupEnabled = response.Data.IsTeamHuntGroupEnabled;
            routeDataResponse.Data.TeamAutoAttendantMessage = response.Data.TeamAutoAttendantMessage;
            routeDataResponse.Data.TeamAutoAttendantAudioUrl = response.Data.TeamAutoAttendantAudioUrl;
            routeDataResponse.Data.TeamId = response.Data.TeamId;
            // This entry is written only after both queries have succeeded and the merge is done.
            _logger.LogInformation("Call Route Selection Response: {@CallRouteSelectionResponse}", response);
            return Ok(routeDataResponse);
        }

        /// <summary>
        /// The handler function for wait music
        /// </summary>
        [HttpPost("call/wait-music")]
        [Produces("application/xml")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> GetWaitMusic(string tenantCode, string teamId, string correlationToken,
            string callRecordId, [FromForm] CallWaitMusicRequest callWaitMusicRequest)
        {
            // The queue statistics Twilio posts (average queue time, position, queue sid, time in
            // queue) are combined with the tenant, team, correlation token and call record id
            // bound from the request.
            var command = new CallWaitMusicQuery
            {
                TenantCode = tenantCode,
                TeamId = teamId,
                CorrelationToken = correlationToken,
                CallRecordId = callRecordId,
                AvgQueueTime = callWaitMusicRequest.AvgQueueTime,
                QueuePosition = callWaitMusicRequest.QueuePosition,
                QueueSid = callWaitMusicRequest.QueueSid,
                QueueTime = callWaitMusicRequest.QueueTime
            };
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // Errors return the response object with 400. Success returns Data alone without
            // setting HttpStatusCode.
            if (response.IsError)
            {
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(response);
            }
            return Ok(response.Data);
        }

        /// <summary>
        /// API to get the active phone numbers on twilio account
        /// </summary>
        /// <returns></returns>
        [HttpGet("call/activephonenumbers")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        [Authorize]
        public async Task<IActionResult> ActivePhoneNumbers()
        {
            // The command has no fields, so the handler alone decides which numbers are listed.
            var command = new TwilioActivePhoneNumbersCommand();
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // Only failures are mapped by ProcessError. Success returns the whole response as JSON
            // with the field set to "OK".
            if (response.IsError)
            {
                return ProcessError(response);
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }

        /// <summary>
        /// Sends an empty TwilioAllowedCountriesCommand and returns the whole response as JSON,
        /// with failures mapped through ProcessError.
        /// </summary>
        [HttpGet("call/allowed-countries")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.BadRequest)]
        [Authorize]
        public async Task<IActionResult> AllowedCountries()
        {
            var command = new TwilioAllowedCountriesCommand();
            var response = await _mediator.Send(command).ConfigureAwait(false);
            if (response.IsError)
            {
                return ProcessError(response);
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }

        /// <summary>
        /// Get tenant calls analytics
        /// </summary>
        /// <param name="tenantCode"></param>
        /// <param name="toDate"></param>
        /// <param name="fromDate"></param>
        /// <returns></returns>
        [HttpGet("call/tenant-analytics")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(TenantCallAnalyticsResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(TenantCallAnalyticsResponse), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> GetTenantCallAnalytics(string tenantCode, string fromDate, string toDate)
        {
            // When toDate is given, it is parsed as UTC, moved forward one day and back one
            // minute. A date-only value D therefore becomes D at 23:59 UTC, including most of that
            // day, while a value carrying 10:00 becomes 09:59 on the following day. Without toDate
            // the range ends at the current UTC time.
            DateTime toDateVal;

            if (!string.IsNullOrEmpty(toDate))
            {
                // DateTime.Parse with a null provider uses the current culture and throws
                // FormatException on unreadable text, which is not caught here. AssumeUniversal
                // with AdjustToUniversal yields a Utc-kind value, so converting it from the UTC
                // zone leaves it unchanged.
                var dtTo = TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(toDate, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), TimeZoneInfo.Utc);
                dtTo = dtTo.AddDays(1);
                toDateVal = dtTo.AddMinutes(-1);
            }
            else
            {
                toDateVal = DateTime.UtcNow;
            }

            // fromDate is parsed the same way but not shifted, so a date-only value starts at
            // 00:00 UTC of that date. When fromDate is absent, the range starts seven days before
            // now.
            var command = new TenantCallAnalyticsCommand
            {
                TenantCode = tenantCode,
                FromDate = !string.IsNullOrEmpty(fromDate) ? TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(fromDate, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), TimeZoneInfo.Utc) : DateTime.UtcNow.AddDays(-7),
                ToDate = toDateVal
            };
            var response = await _mediator.Send(command).ConfigureAwait(false);
            // Analytics failures always become 400 and do not go through ProcessError.
            if (response.IsError)
            {
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(response);
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }

        /// <summary>
        /// Maps a failed response to an HTTP result using only the first error's ErrorCode. Errors
        /// must contain at least one entry, since element 0 is read unconditionally. Both the
        /// status string on the response and the result returned follow the matched case.
        /// </summary>
        private IActionResult ProcessError<T>(cyvitix.services.core.Models.Responses.Base.Response<T> result)
        {
            // The return value of TryParse is ignored. The parse is case-sensitive and also
            // accepts numeric text such as "2". When parsing fails, errorCode holds value 0 and is
            // matched like any other value.
            Enum.TryParse(result.Errors[0].ErrorCode, out ErrorCodes errorCode);
            switch (errorCode)
            {
                case ErrorCodes.SystemError:
                    // The field gets the enum name "InternalServerError", and StatusCode writes
                    // 500 with the response as the body.
                    result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                    return StatusCode(StatusCodes.Status500InternalServerError, result);

                case ErrorCodes.DataNotFound:
                    // A missing-data error becomes 404 with the response as the body.
                    result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                    return NotFound(result);

                case ErrorCodes.ValidationError:
                    // A validation error becomes 400 with the response as the body.
                    result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                    return BadRequest(result);

                case ErrorCodes.AuthenticationFailure:
                    result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                    // Unauthorized() sends 401 with no body, so the status string set on the
                    // response is never sent.
                    return Unauthorized();

                case ErrorCodes.TooManyRequests:
                    // This case writes the literal string "TooManyRequest" into the field and
                    // returns 429 with the response as the body.
                    result.HttpStatusCode = "TooManyRequest";
                    return StatusCode(StatusCodes.Status429TooManyRequests, result);

                default:
                    // Any other value, including numeric codes with no named member, falls back to
                    // 400 with the response as the body.
                    result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                    return BadRequest(result);
            }
        }
    }
}
