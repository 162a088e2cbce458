/*
 * Receives call webhooks as form posts and turns each into a MediatR command: a status callback,
 * an incoming-call hook and an outgoing-call hook. The handler's result becomes the HTTP reply.
 * Errors are serialized to XML and returned as 400, and a success returns the handler's data as
 * text. When a hook handler reports no error but also no data, the controller re-posts the
 * original form to another endpoint. That endpoint is looked up in configuration by the normalised
 * phone number (the To number for incoming calls, the From number for outgoing ones), and its
 * reply is relayed back.
 */
using System.Net;
using System.Xml.Linq;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using CYVITIX.Services.Calls.Services.PhoneNumber;
using cyvitix.services.call.RocketCellFeatures;
using cyvitix.services.call.RocketCellFeatures.Models;
using cyvitix.services.core.Helpers;
using cyvitix.services.core.Models.Configuration;
using CYVITIX.Service.Datastore.Postgres.Models.Call;

namespace cyvitix.services.host.Controllers;

[ApiController]
[Route("api/v1/rocketcell")]
public class RocketCellController : ControllerBase
{
    private readonly ILogger<TwilioController> _logger;
    private readonly IMediator _mediator;
    private readonly IPhoneNumberFormatter _contactNumberFormatter;
    /// <summary>
    /// Holds the options value read once in the constructor. Both the RocketCell endpoint table
    /// used for forwarding and the logged error values come from here.
    /// </summary>
    private readonly TwilioConfiguration _twilioConfig;
    
    
    public RocketCellController
    (ILogger<TwilioController> logger,
        IMediator mediator,
        IPhoneNumberFormatter contactNumberFormatter,
        IOptions<TwilioConfiguration> twilioConfig)

    {
        _logger = logger;
        _mediator = mediator;
        _contactNumberFormatter = contactNumberFormatter;
        _twilioConfig = twilioConfig.Value;
    }
    
    
    /// <summary>
    /// Status callback: identifiers of the call record, user, contact and tenant come from the
    /// query string, and the call-progress details come from the form body.
    /// </summary>
    [HttpPost]
    [Route("callstatus")]
    [Produces("application/json")]
    public async Task<IActionResult> TwilioCallStatus([FromQuery] string userId,
        [FromQuery] string contactId,
        [FromQuery] string callRemoteId,
        [FromQuery] string callRecordId,
        [FromQuery] string tenantCode,
        [FromForm] TwilioCallStatusRequest twilioCallStatusRequest )
    {
        var request = HttpContext.Request;
        // CallType is read straight from the raw query collection rather than bound as a
        // parameter. If it is absent this yields an empty StringValues.
        var callType = request.Query["CallType"];
        _logger.LogInformation($"{_twilioConfig.ErrorValues?.Values}");
        // The query value callRemoteId fills both CallSid and CallRemoteId on the command. The
        // form's own CallSid is kept separately inside CallProgressEvent.
        var twilioCallStatusCommand = new RocketCellCallStatusFeature.RocketCellCallStatusCommand
        {
            CallRecordId = callRecordId,
            CallSid = callRemoteId,
            UserId = userId,
            ContactId = contactId,
            CallRemoteId = callRemoteId,
            CallType = callType,
            TenantCode = tenantCode,
            AccountSid = twilioCallStatusRequest.AccountSid,
            ApiVersion = twilioCallStatusRequest.ApiVersion,
            CalledVia = twilioCallStatusRequest.CalledVia,
            Caller = twilioCallStatusRequest.Caller,
            ForwardedFrom = twilioCallStatusRequest?.ForwardedFrom,
            CallProgressEvent = new CallProgressEvent
            {
                CallbackSource = twilioCallStatusRequest.CallbackSource,
                Called = twilioCallStatusRequest.Called,
                CallerCity = twilioCallStatusRequest.CallerCity,
                CallerCountry = twilioCallStatusRequest.CallerCountry,
                CallerState = twilioCallStatusRequest.CallerState,
                CallerZip = twilioCallStatusRequest.CallerZip,
                CallSid = twilioCallStatusRequest.CallSid,
                CallStatus = twilioCallStatusRequest.CallStatus,
                Direction = twilioCallStatusRequest.Direction,
                From = twilioCallStatusRequest?.From,
                FromCity = twilioCallStatusRequest?.FromCity,
                FromCountry = twilioCallStatusRequest?.FromCountry,
                FromState = twilioCallStatusRequest?.FromState,
                FromZip = twilioCallStatusRequest?.FromZip,
                ParentCallSid = twilioCallStatusRequest?.ParentCallSid,
                SequenceNumber = twilioCallStatusRequest?.SequenceNumber ?? 0,
                Timestamp = twilioCallStatusRequest?.Timestamp,
                To = twilioCallStatusRequest?.To,
                ErrorMessage = twilioCallStatusRequest?.ErrorMessage
            }
        };
        
        // The same shape of error handling follows in all three endpoints: an error result is
        // serialized with XmlSerializer over its runtime type and sent as the 400 body.
        // HttpStatusCode on the response object is set only after serialization, so it does not
        // appear in that body.
        var response = await _mediator.Send(twilioCallStatusCommand).ConfigureAwait(false);
        if (response.IsError)
        {
            var stringwriter = new StringWriter();
            var serializer = new System.Xml.Serialization.XmlSerializer(response.GetType());
            serializer.Serialize(stringwriter, response);
            response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(stringwriter.ToString());
        }
        response.HttpStatusCode = HttpStatusCode.OK.ToString();
        // On success only Data is returned, as its ToString() text.
        return Ok(response.Data.ToString());
    }

    /// <summary>
    /// Incoming-call hook: every form field is copied one-to-one onto the command, with
    /// null-conditional access so a missing form object gives all-null fields.
    /// </summary>
    [HttpPost]
    [Route("IncomingCall")]
    [Produces("application/xml")]
    public async Task<IActionResult> IncomingCall([FromForm] TwilioCallHookRequest twilioCallHookRequest)
    {
        var incomingCallCommand = new RocketCellIncomingCallFeature.RocketCellIncomingCallCommand
        {
            AccountSid = twilioCallHookRequest?.AccountSid,
            AddOns = twilioCallHookRequest?.AddOns,
            ApiVersion = twilioCallHookRequest?.ApiVersion,
            Called = twilioCallHookRequest?.Called,
            CalledCity = twilioCallHookRequest?.CalledCity,
            CalledCountry = twilioCallHookRequest?.CalledCountry,
            CalledState = twilioCallHookRequest?.CalledState,
            CalledZip = twilioCallHookRequest?.CalledZip,
            Caller = twilioCallHookRequest?.Caller,
            CallerCity = twilioCallHookRequest?.CallerCity,
            CallerCountry = twilioCallHookRequest?.CallerCountry,
            CallerState = twilioCallHookRequest?.CallerState,
            CallerZip = twilioCallHookRequest?.CallerZip,
            CallSid = twilioCallHookRequest?.CallSid,
            CallStatus = twilioCallHookRequest?.CallStatus,
            CallToken = twilioCallHookRequest?.CallToken,
            Direction = twilioCallHookRequest?.Direction,
            From = twilioCallHookRequest?.From,
            FromCity = twilioCallHookRequest?.FromCity,
            FromCountry = twilioCallHookRequest?.FromCountry,
            FromState = twilioCallHookRequest?.FromState,
            FromZip = twilioCallHookRequest?.FromZip,
            SipCallId = twilioCallHookRequest?.SipCallId,
            SipDomain = twilioCallHookRequest?.SipDomain,
            SipDomainSid = twilioCallHookRequest?.SipDomainSid,
            SipHeaderXDesc = twilioCallHookRequest?.SipHeaderXDesc,
            SipHeaderXIden = twilioCallHookRequest?.SipHeaderXIden,
            SipSourceIp = twilioCallHookRequest?.SipSourceIp,
            To = twilioCallHookRequest?.To,
            ToCity = twilioCallHookRequest?.ToCity,
            ToCountry = twilioCallHookRequest?.ToCountry,
            ToState = twilioCallHookRequest?.ToState,
            ToZip = twilioCallHookRequest?.ToZip
        };
        var response = await _mediator.Send(incomingCallCommand).ConfigureAwait(false);
        _logger.LogInformation("Incoming Call Handler Response: {@IncomingCallResponse}", response);
        // Non-null response, no data and no error is the handler's "no user for this number"
        // outcome. The call is forwarded keyed by the called (To) number, and the remote service's
        // reply is returned instead of the local one.
        if (response != null && response.Data == null && !response.IsError)
        {
            _logger.LogWarning("Incoming RcCall No user found for: {@from}", twilioCallHookRequest?.To);
            var apiUrl = "api/v1/rocketcell/IncomingCall";
            var result = await SendRequestToAlternateService(twilioCallHookRequest, apiUrl, incomingCallCommand.To)
                .ConfigureAwait(false);
            return result;
        }
        if (response.IsError)
        {
            var stringwriter = new StringWriter();
            var serializer = new System.Xml.Serialization.XmlSerializer(response.GetType());
            serializer.Serialize(stringwriter, response);
            response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(stringwriter.ToString());
        }
        response.HttpStatusCode = HttpStatusCode.OK.ToString();
        // SaveOptions.None keeps indentation, so the XML reply is sent formatted rather than on
        // one line.
        return Ok(response.Data.ToString(SaveOptions.None));
    }

    /// <summary>
    /// Outgoing-call hook: it builds the command the same way as IncomingCall and differs mainly in
    /// forwarding by the caller's number.
    /// </summary>
    [HttpPost]
    [Route("OutgoingCall")]
    [Produces("application/xml")]
    public async Task<IActionResult> OutgoingCall([FromForm]  TwilioCallHookRequest twilioCallHookRequest)
    {
        var outgoingCallCommand = new RocketCellOutgoingCallFeature.RocketCellOutgoingCallCommand
        {
            AccountSid = twilioCallHookRequest?.AccountSid,
            AddOns = twilioCallHookRequest?.AddOns,
            ApiVersion = twilioCallHookRequest?.ApiVersion,
            Called = twilioCallHookRequest?.Called,
            CalledCity = twilioCallHookRequest?.CalledCity,
            CalledCountry = twilioCallHookRequest?.CalledCountry,
            CalledState = twilioCallHookRequest?.CalledState,
            CalledZip = twilioCallHookRequest?.CalledZip,
            Caller = twilioCallHookRequest?.Caller,
            CallerCity = twilioCallHookRequest?.CallerCity,
            CallerCountry = twilioCallHookRequest?.CallerCountry,
            CallerState = twilioCallHookRequest?.CallerState,
            CallerZip = twilioCallHookRequest?.CallerZip,
            CallSid = twilioCallHookRequest?.CallSid,
            CallStatus = twilioCallHookRequest?.CallStatus,
            CallToken = twilioCallHookRequest?.CallToken,
            Direction = twilioCallHookRequest?.Direction,
            From = twilioCallHookRequest?.From,
            FromCity = twilioCallHookRequest?.FromCity,
            FromCountry = twilioCallHookRequest?.FromCountry,
            FromState = twilioCallHookRequest?.FromState,
            FromZip = twilioCallHookRequest?.FromZip,
            SipCallId = twilioCallHookRequest?.SipCallId,
            SipDomain = twilioCallHookRequest?.SipDomain,
            SipDomainSid = twilioCallHookRequest?.SipDomainSid,
            SipHeaderXDesc = twilioCallHookRequest?.SipHeaderXDesc,
            SipHeaderXIden = twilioCallHookRequest?.SipHeaderXIden,
            SipSourceIp = twilioCallHookRequest?.SipSourceIp,
            To = twilioCallHookRequest?.To,
            ToCity = twilioCallHookRequest?.ToCity,
            ToCountry = twilioCallHookRequest?.ToCountry,
            ToState = twilioCallHookRequest?.ToState,
            ToZip = twilioCallHookRequest?.ToZip
        };
        var response = await _mediator.Send(outgoingCallCommand).ConfigureAwait(false);
        _logger.LogInformation("OutgoingCall Call Handler Response: {@OutgoingCallResponse}", response);
        // For outgoing calls the lookup key is From, since the local user is the caller. The
        // warning still logs To.
        if (response != null && response.Data == null && !response.IsError)
        {
            _logger.LogWarning("Outgoing RcCall No user found for: {@To}", twilioCallHookRequest?.To);
            var apiUrl = "api/v1/rocketcell/OutgoingCall";
            var result = await SendRequestToAlternateService(twilioCallHookRequest, apiUrl, outgoingCallCommand.From)
                .ConfigureAwait(false);
            return result;
        }
        if (response.IsError)
        {
            var stringwriter = new StringWriter();
            var serializer = new System.Xml.Serialization.XmlSerializer(response.GetType());
            serializer.Serialize(stringwriter, response);
            response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(stringwriter.ToString());
        }
        response.HttpStatusCode = HttpStatusCode.OK.ToString();
        return Ok(response.Data.ToString(SaveOptions.None));
    }
    
    /// <summary>
    /// Forwards the original hook form to the endpoint configured for userNumber and returns that
    /// service's status and body. It returns 400 when the number cannot be normalised or has no
    /// configured endpoint.
    /// </summary>
    private async Task<IActionResult> SendRequestToAlternateService(TwilioCallHookRequest twilioCallHookRequest, string apiUrl, string userNumber)
    {
        //validate cert - if the certs is self signed the code will need to be updated to implement a certificate pinning using the thumbprint.
        var handler = new HttpClientHandler
        {
            SslProtocols = System.Security.Authentication.SslProtocols.None
        };
        
        // A new client and handler are created per call, and the using declaration disposes the
        // client when the method returns.
        using var client = new HttpClient(handler);
        //map and serialize the object
        var jsonData = JsonConvert.SerializeObject(twilioCallHookRequest);
        // The JSON round trip flattens the request into a string dictionary, so each property
        // becomes a form field named as Json.NET serializes it. FormUrlEncodedContent then
        // re-encodes the fields in the same form-post format the hook arrived in.
        var storeInput = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
        var content = new FormUrlEncodedContent(storeInput);
        _logger.LogInformation("There was an issue posting the alert. content: " + content.ToString());
        
        // RocketCellEndPointInfo maps a formatted phone number to a base URL. A key must match
        // FormatContactNumber's output exactly for the lookup to succeed.
        var endPointInfo =  _twilioConfig.RocketCell.RocketCellEndPointInfo;
        // The number is first pulled out of a possible SIP address, then formatted with "GB" as
        // the default region. A null result from either the formatter or its Number skips the
        // lookup and falls through to the 400.
        var format = _contactNumberFormatter.FormatContactNumber(PhoneNumberHelper.SipNumberExtractor(userNumber), "GB")?.Number;
        if (format!=null &&  endPointInfo.TryGetValue(format, out var endPoint))
        {
            // The base and path are joined with a single slash: a configured base of E gives
            // E/api/v1/rocketcell/IncomingCall. A base that already ends in "/" would produce a
            // double slash.
            var url = endPoint + "/" + apiUrl;
            var response = await client.PostAsync(url, content).ConfigureAwait(false);
            //If the request was not successful
            if (!response.IsSuccessStatusCode)
            {
                var errorResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                _logger.LogError("There was an issue posting the alert. The error is: " + errorResponse);
                // The remote status code and body are relayed unchanged, so the webhook caller
                // sees the downstream failure rather than a local one.
                return StatusCode((int)response.StatusCode, errorResponse);
            }

            var result =  await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A successful remote reply is returned as 200 with its body as plain text. Its
            // original content type is not carried over.
            return Ok(result);
        }

        // This is reached only when no endpoint matched. The message includes both raw From and To
        // values from the original form.
        return BadRequest("User Not found with number from " + twilioCallHookRequest.From + " to " + twilioCallHookRequest.To);
    }
}
