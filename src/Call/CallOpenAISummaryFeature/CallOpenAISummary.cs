/*
 * Asks an external ML service for a summary and coaching tips for a call's transcription text,
 * then stores the result on one of the call record's transcriptions. The handler loads the call
 * record for the current tenant first. It then posts the text from the command to the configured
 * URL. It writes to the database only after the service returns a success status and a readable
 * JSON body. The response carries the Transcription entity that was updated or newly created.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using cyvitix.beacon;
using cyvitix.services.core.Models.Configuration;

namespace cyvitix.services.call.CallOpenAISummaryFeature
{
    /// <summary>
    /// Holds the transcription text that is sent as-is in the service request. The text comes from
    /// the caller, not from the stored record.
    /// </summary>
    public class CallOpenAISummaryRequest
    {
        public string? Transcription { get; set; }
    }

    /// <summary>
    /// The call record is looked up by this id together with the tenant from the request context.
    /// </summary>
    public class CallOpenAISummaryCommand : CallOpenAISummaryRequest, IRequest<CallOpenAISummaryResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class CallOpenAISummaryResponse : Response<Transcription>
    {
    }

    /// <summary>
    /// The service's JSON reply is read into this shape. CoachingTips starts as an empty list, so
    /// it is non-null when the reply leaves that field out.
    /// </summary>
    public class AISummary
    {
        public string? Summary { get; set; }
        public List<CoachingTip> CoachingTips { get; set; } = new();
    }

    public class CallOpenAISummaryHandler : IRequestHandler<CallOpenAISummaryCommand, CallOpenAISummaryResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly MLServiceConfiguration _mlServiceConfiguration;

        public CallOpenAISummaryHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext,
            IHttpClientFactory httpClientFactory, IOptions<MLServiceConfiguration> mlServiceConfiguration)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
            _httpClientFactory = httpClientFactory;
            _mlServiceConfiguration = mlServiceConfiguration.Value;
        }

        public async Task<CallOpenAISummaryResponse> Handle(CallOpenAISummaryCommand request, CancellationToken cancellationToken)
        {
            // The record is looked up before the HTTP call, so a missing record fails without
            // calling the service.
            var callRecord = await _callRecordRepository.FindByIdAsync(_requestContext.TenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<CallOpenAISummaryResponse>(ErrorCodes.CallRecordNotFound, $"Call record {request.CallRecordId} was not found.");
            }

            AISummary? summary;
            try
            {
                var httpResponse = await _httpClientFactory.CreateClient(RPHttpClient.BeaconClientName)
                    .PostAsJsonAsync(_mlServiceConfiguration.URL, new { transcription = request.Transcription }, cancellationToken).ConfigureAwait(false);
                // Any non-2xx status becomes an HttpRequestException, which the filter below turns
                // into UnknownError.
                httpResponse.EnsureSuccessStatusCode();
                // A JSON null body gives a null summary, which is handled below by clearing the
                // stored fields.
                summary = await httpResponse.Content.ReadFromJsonAsync<AISummary>(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or System.Text.Json.JsonException)
            {
                // Only HTTP failures and JSON parse errors become failed responses. Other
                // exceptions, such as cancellation, reach the caller.
                return Response.Fail<CallOpenAISummaryResponse>(ErrorCodes.UnknownError, exception.Message);
            }

            // The last transcription in the collection is reused, so repeated calls overwrite the
            // same entry. A record with none gets a new one credited to the current user.
            var transcription = callRecord.Transcriptions.LastOrDefault();
            if (transcription == null)
            {
                transcription = new Transcription { UserId = _requestContext.UserId };
                callRecord.Transcriptions.Add(transcription);
            }

            // With a null summary both fields are reset: Summary becomes null and CoachingTips an
            // empty list.
            transcription.Summary = summary?.Summary;
            transcription.CoachingTips = summary?.CoachingTips ?? new List<CoachingTip>();
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new CallOpenAISummaryResponse { Data = transcription };
        }
    }
}
