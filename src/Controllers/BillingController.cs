using CsvHelper;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Globalization;
using System.Net;
using System.Text;
using cyvitix.services.billing.GetCallRecordsFeature;
using cyvitix.services.billing.GetServiceDetailRecordsFeature;
using cyvitix.services.core.Constants;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models.Context;
using cyvitix.services.core.Models.Responses.Base;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;

namespace cyvitix.services.host.Controllers;

/// <summary>
/// Every endpoint requires an authenticated caller, and the client used to name the file comes from
/// that caller's request context.
/// </summary>
[Route("api/v1/billing")]
[Authorize]
public class BillingController : Controller
{
    private readonly IMediator _mediator;
    private readonly IRequestContext _requestContext;
    private readonly IClientCacheService _clientConfigStore;

    /// <summary>
    /// All three dependencies are injected per request. The request context supplies the tenant
    /// code used to look up the client whose name prefixes the download.
    /// </summary>
    public BillingController(
        IMediator mediator,
        IRequestContext requestContext,
        IClientCacheService clientConfigStore )
    {
        _mediator = mediator;
        _requestContext = requestContext;
        _clientConfigStore = clientConfigStore;
    }

    /// <summary>
    /// Retrieves call detail records based on the specified date range.
    /// </summary>
    /// <remarks>This method handles HTTP GET requests to retrieve call detail records within the specified
    /// date range. The response indicates the success or failure of the operation using standard HTTP status
    /// codes.</remarks>
    /// <param name="request">The request object containing the date range for which to retrieve call detail records. Must include valid
    /// 'From' and 'To' dates.</param>
    /// <returns>An <see cref="IActionResult"/> containing the call detail records if successful, or an error response with an
    /// appropriate HTTP status code: <list type="bullet"> <item><description>200 OK if the operation is
    /// successful.</description></item> <item><description>400 Bad Request if the input is invalid.</description></item>
    /// <item><description>401 Unauthorized if the request is not authorized to access the requested
    /// date.</description></item> <item><description>404 Not found if the search criteria does not match any
    /// client.</description></item> <item><description>500 Internal Server Error if an unexpected error
    /// occurs.</description></item> </list></returns>
    [HttpGet("cdr")]
    [ProducesResponseType( typeof( GetCallRecordsResponse ), 200 )]
    [ProducesResponseType( typeof( GetCallRecordsResponse ), 400 )]
    [ProducesResponseType( typeof( GetCallRecordsResponse ), 404 )]
    [ProducesResponseType( typeof( GetCallRecordsResponse ), 500 )]
    public async Task<IActionResult> GetBillingCDR( [FromQuery] GetCallRecordsRequest request )
    {
        // Only the date range from the query string is passed on. The handler decides which
        // records fall inside it.
        var query = new GetCallRecordsQuery()
        {
            From = request.From,
            To = request.To,
        };

        var result = await _mediator.Send( query )
            .ConfigureAwait( false );

        // Errors return before the client lookup, so a failed query never touches the client
        // cache.
        if( result.IsError )
        {
            return await ProcessError( result )
                .ConfigureAwait( false );
        }

        // The tenant code, not anything in the request, picks the client, so the file name always
        // reflects the caller's own tenant.
        var client = await _clientConfigStore.GetClientAsync( _requestContext.TenantCode )
            .ConfigureAwait( false );

        // Dates use the day-month-year form. For example, a client "Acme" with From 1 March 2024
        // and To 31 March 2024 gives "Acme-CDR-01032024-31032024.csv".
        var fileName = $"{client.Name}-CDR-{request.From.ToString( "ddMMyyyy" )}-{request.To.ToString( "ddMMyyyy" )}.csv";

        var stringBuilder = new StringBuilder();

        // Disposing the writer before reading the builder ensures every buffered row has reached
        // the builder.
        using( var writer = new StringWriter( stringBuilder ) )
        {
            // The invariant culture keeps number and date formatting in the CSV the same whatever
            // culture the server runs under.
            var csv = new CsvWriter( writer, CultureInfo.InvariantCulture );

            // A header row is written from the record type, followed by one row per record. An
            // empty result still produces a header-only file.
            csv.WriteRecords( result.Data );
        }

        var file = stringBuilder.ToString();

        // The whole CSV is held in memory and converted to UTF-8 bytes before sending, so memory
        // use grows with the size of the date range.
        var bytes = Encoding.UTF8.GetBytes( file );

        // The content type is looked up from the ".csv" extension. Passing the file name makes the
        // browser offer the response as a download.
        return File( bytes, FileExtensions.GetContentType( ".csv" )!, fileName );
    }

    /// <summary>
    /// Retrieves the service detail records based on the specified date range.
    /// </summary>
    /// <remarks>This method handles HTTP GET requests to retrieve service detail records within the specified
    /// date range. The response indicates the success or failure of the operation using standard HTTP status
    /// codes.</remarks>
    /// <param name="request">The request object containing the date range for which to retrieve service detail records. Must include valid
    /// 'From' and 'To' dates.</param>
    /// <returns>An <see cref="IActionResult"/> containing the service detail records if successful, or an error response with an
    /// appropriate HTTP status code: <list type="bullet"> <item><description>200 OK if the operation is
    /// successful.</description></item> <item><description>400 Bad Request if the input is invalid.</description></item>
    /// <item><description>401 Unauthorized if the request is not authorized to access the requested
    /// date.</description></item> <item><description>404 Not found if the search criteria does not match any
    /// client.</description></item> <item><description>500 Internal Server Error if an unexpected error
    /// occurs.</description></item> </list></returns>
    [HttpGet("sdr")]
    [ProducesResponseType( typeof( GetServiceDetailRecordsResponse ), 200 )]
    [ProducesResponseType( typeof( GetServiceDetailRecordsResponse ), 400 )]
    [ProducesResponseType( typeof( GetServiceDetailRecordsResponse ), 404 )]
    [ProducesResponseType( typeof( GetServiceDetailRecordsResponse ), 500 )]
    public async Task<IActionResult> GetBillingSDR( [FromQuery] GetServiceDetailRecordsRequest request )
    {
        var query = new GetServiceDetailRecordsQuery()
        {
            From = request.From,
            To = request.To,
        };

        // The SDR flow mirrors the CDR flow: query, map errors, then build the CSV named after the
        // tenant's client.
        var result = await _mediator.Send( query )
            .ConfigureAwait( false );

        if( result.IsError )
        {
            return await ProcessError( result )
                .ConfigureAwait( false );
        }

        var client = await _clientConfigStore.GetClientAsync( _requestContext.TenantCode )
            .ConfigureAwait( false );

        // This name has the same shape as the CDR file name, with "SDR" as the middle part.
        var fileName = $"{client.Name}-SDR-{request.From.ToString( "ddMMyyyy" )}-{request.To.ToString( "ddMMyyyy" )}.csv";

        var stringBuilder = new StringBuilder();

        using( var writer = new StringWriter( stringBuilder ) )
        {
            var csv = new CsvWriter( writer, CultureInfo.InvariantCulture );

            csv.WriteRecords( result.Data );
        }

        var file = stringBuilder.ToString();

        var bytes = Encoding.UTF8.GetBytes( file );

        return File( bytes, FileExtensions.GetContentType( ".csv" )!, fileName );
    }

    /// <summary>
    /// Maps a failed response to an HTTP result. Only the first error's code decides the status.
    /// This assumes a failed response always carries at least one error; an empty list would throw
    /// here.
    /// </summary>
    private async Task<IActionResult> ProcessError<T>( Response<T> result )
    {
        // The code is matched by enum name. If parsing fails, the enum's default value is used,
        // which most likely lands in the final 400 branch.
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

        // Returns a bare 401 with no body, so the status text set on the result is never sent to
        // the caller.
        if( errorCode == ErrorCodes.Unauthorized )
        {
            result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();

            return Unauthorized();
        }

        // Any code not matched above is treated as a client error.
        result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();

        return BadRequest( result );
    }
}
