using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using cyvitix.services.call.CallEmotionAnalysisFeature;
using cyvitix.services.call.CallSentimentAnalysisFeature;
using cyvitix.services.call.CallTalkTimeAnalysisFeature;
using cyvitix.services.core.Enum.V1;

namespace cyvitix.services.host.Controllers;

/// <summary>
/// All responses are JSON. Each action appends one kind of analysis to the call record named in the
/// route.
/// </summary>
[Produces( "application/json" )]
[Route( "api/v1/callrecord" )]
[Authorize]
public class CallAIAnalysisController : Controller
{
    private readonly IMediator _mediator;

    /// <summary>
    /// The mediator is the only dependency. Each command's handler does the persistence and
    /// validation work.
    /// </summary>
    public CallAIAnalysisController( 
        IMediator mediator )
    {
        _mediator = mediator;
    }

    /// <summary>
    /// Adds a sentiment analysis to an existing call record.
    /// </summary>
    /// <remarks>This method uses attribute-based routing to handle incoming HTTP POST requests at
    /// the specified endpoint. The response status code and body will vary depending  on the outcome of the operation,
    /// providing detailed information about success or failure.</remarks>
    /// <param name="callRecordId">The unique identifier of the call record to which the sentiment analysis will be appended.</param>
    /// <param name="request">The sentiment analysis data to be added to the call record. Must include valid
    /// sentiment analysis information.</param>
    /// <returns>An <see cref="IActionResult"/> indicating the result of the operation. Returns <see cref="OkObjectResult"/> with a
    /// successful response if the sentiment analysis is added successfully. Returns <see cref="BadRequestObjectResult"/> if
    /// the request is invalid. Returns <see cref="NotFoundObjectResult"/> if the specified call record does not exist. Returns
    /// <see cref="ObjectResult"/> with a 500 status code if an unexpected error occurs during processing.</returns>
    [HttpPost( "{callRecordId}/sentiment" )]
    [ProducesResponseType( typeof( AddSentimentAnalysisResponse ), 200 )]
    [ProducesResponseType( typeof( AddSentimentAnalysisResponse ), 400 )]
    [ProducesResponseType( typeof( AddSentimentAnalysisResponse ), 401 )]
    [ProducesResponseType( typeof( AddSentimentAnalysisResponse ), 404 )]
    [ProducesResponseType( typeof( AddSentimentAnalysisResponse ), 500 )]
    public async Task<IActionResult> AddSentimentAnalysis(
        string callRecordId,
        [FromBody] AddSentimentAnalysisRequest request )
    {
        // The route id and the body's analysis are combined into one command, so the id in the
        // body cannot differ from the id in the route.
        var query = new AddSentimentAnalysisCommand()
        {
            CallRecordId = callRecordId,
            CallSentimentAnalysis = request.CallSentimentAnalysis,     
        };

        var result = await _mediator.Send( query )
            .ConfigureAwait( false );


        // Each action maps errors inline in the same way. A change to the mapping must be made in
        // all three actions so they stay consistent.
        if( result.IsError )
        {
            // Only the first error decides the status. A failed result is assumed to hold at least
            // one error, and a code that fails to parse becomes the enum's default value.
            Enum.TryParse( result.Errors[0].ErrorCode, out ErrorCodes errorCode );

            // Technical errors become 500, and the response object is still returned as the body.
            if( errorCode == ErrorCodes.Technical )
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();

                return StatusCode( StatusCodes.Status500InternalServerError, result );
            }

            // A not-found code becomes 404, and the result is returned so the caller sees the
            // error details.
            if( errorCode == ErrorCodes.HASNotFound )
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();

                return NotFound( result );
            }

            // Functional errors are validation or business-rule failures and map to 400.
            if( errorCode == ErrorCodes.Functional )
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

                return BadRequest( result );
            }

            // Unlike the billing controller, there is no separate Unauthorized branch here, so
            // that code also falls through to 400.
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

            return BadRequest( result );
        }

        // The status text is written into the body as well as set on the response, so clients
        // reading the body see "OK".
        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok( result );
    }

    /// <summary>
    /// Adds a talk time analysis to an existing call record.
    /// </summary>
    [HttpPost( "{callRecordId}/talktime" )]
    [ProducesResponseType( typeof( AddTalkTimeAnalysisResponse ), 200 )]
    [ProducesResponseType( typeof( AddTalkTimeAnalysisResponse ), 400 )]
    [ProducesResponseType( typeof( AddTalkTimeAnalysisResponse ), 404 )]
    [ProducesResponseType( typeof( AddTalkTimeAnalysisResponse ), 500 )]
    public async Task<IActionResult> AddTalkTimeAnalysis(
        string callRecordId,
        [FromBody] AddTalkTimeAnalysisRequest request )
    {
        // The talk-time command is built the same way as the sentiment one, from the route id and
        // the body's analysis.
        var query = new AddTalkTimeAnalysisCommand()
        {
            CallRecordId = callRecordId,
            CallTalkTimeAnalysis = request.CallTalkTimeAnalysis,
        };

        var result = await _mediator.Send( query )
            .ConfigureAwait( false );


        if( result.IsError )
        {
            // The mapping is the same as for sentiment: Technical gives 500, HASNotFound gives
            // 404, and everything else gives 400.
            Enum.TryParse( result.Errors[0].ErrorCode, out ErrorCodes errorCode );

            if( errorCode == ErrorCodes.Technical )
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();

                return StatusCode( StatusCodes.Status500InternalServerError, result );
            }

            if( errorCode == ErrorCodes.HASNotFound )
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();

                return NotFound( result );
            }

            if( errorCode == ErrorCodes.Functional )
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

                return BadRequest( result );
            }

            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

            return BadRequest( result );
        }

        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok( result );
    }


    /// <summary>
    /// Adds an emotion analysis to an existing call record.
    /// </summary>
    [HttpPost( "{callRecordId}/emotion" )]
    [ProducesResponseType( typeof( AddEmotionAnalysisResponse ), 200 )]
    [ProducesResponseType( typeof( AddEmotionAnalysisResponse ), 400 )]
    [ProducesResponseType( typeof( AddEmotionAnalysisResponse ), 404 )]
    [ProducesResponseType( typeof( AddEmotionAnalysisResponse ), 500 )]
    public async Task<IActionResult> AddEmotionAnalysis(
        string callRecordId,
        [FromBody] AddEmotionAnalysisRequest request )
    {
        // The emotion command is built the same way, from the route id and the body's analysis.
        var query = new AddEmotionAnalysisCommand()
        {
            CallRecordId = callRecordId,
            CallEmotionAnalysis = request.CallEmotionAnalysis,
        };

        var result = await _mediator.Send( query )
            .ConfigureAwait( false );


        if( result.IsError )
        {
            // The mapping is the same as for sentiment and talk time. The first error's code
            // decides the status, and unknown codes give 400.
            Enum.TryParse( result.Errors[0].ErrorCode, out ErrorCodes errorCode );

            if( errorCode == ErrorCodes.Technical )
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();

                return StatusCode( StatusCodes.Status500InternalServerError, result );
            }

            if( errorCode == ErrorCodes.HASNotFound )
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();

                return NotFound( result );
            }

            if( errorCode == ErrorCodes.Functional )
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

                return BadRequest( result );
            }

            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

            return BadRequest( result );
        }

        // On success, the handler's full result is returned with 200 and the status text set to
        // "OK".
        result.HttpStatusCode = HttpStatusCode.OK.ToString();

        return Ok( result );
    }
}
