/*
 * Defines the response envelope that handlers return: a success carries Data, and a failure sets
 * IsError and adds Error entries whose text comes from ErrorCodes member names. Response.Fail
 * builds a failed response of any derived type with a parameterless constructor, so a handler can
 * return a typed failure without a constructor on each response class.
 */
using cyvitix.services.core.Enum.V1;

namespace cyvitix.services.core.Models.Responses.Base
{
    public class Response
    {
        public Response()
        {
        }

        /// <summary>
        /// Marks the response failed and records the single given error.
        /// </summary>
        public Response(cyvitix.services.core.Models.Error error)
        {
            IsError = true;
            Errors.Add(error);
        }

        public bool IsError { get; set; }

        public List<cyvitix.services.core.Models.Error> Errors { get; set; } = new();

        public string? HttpStatusCode { get; set; }

        /// <summary>
        /// Title and ErrorCode both receive the enum member's name, so ErrorCodes.NotFoundError
        /// puts "NotFoundError" in each; Data on a Response&lt;T&gt; subtype stays at its default.
        /// </summary>
        public static TResponse Fail<TResponse>(ErrorCodes errorCode, string details) where TResponse : Response, new()
        {
            var response = new TResponse { IsError = true };
            response.Errors.Add(new cyvitix.services.core.Models.Error
            {
                Title = errorCode.ToString(), Details = details, ErrorCode = errorCode.ToString()
            });
            return response;
        }
    }

    public class Response<T> : Response
    {
        public Response()
        {
        }

        public Response(cyvitix.services.core.Models.Error error) : base(error)
        {
        }

        /// <summary>
        /// Declared non-null but starts as default, which for a reference type is null until the
        /// handler assigns it.
        /// </summary>
        public T Data { get; set; } = default!;
    }
}

namespace cyvitix.services.core.Models
{
    public class Error
    {
        public string? Title { get; set; }

        public string? Details { get; set; }

        public string? ErrorCode { get; set; }
    }
}

namespace cyvitix.services.core.Enum.V1
{
    public enum ErrorCodes
    {
        /// <summary>
        /// As the first member, None is the enum's default value of zero.
        /// </summary>
        None,
        ARG_EXCEPTION,
        ArgumentError,
        ArgumentException,
        AssignTeamNotLinked,
        AuthenticationFailure,
        BadRequest,
        CallAIAnalysisRecordNotFound,
        CallRecordNotFound,
        CallsTransferRateLimitExceeded,
        CreateAiConfigFailed,
        DataNotFound,
        DataNotFoundError,
        Exception,
        FATAL_EXCEPTION,
        Functional,
        HASNotFound,
        InternalError,
        InternalServerError,
        NotFound,
        NotFoundError,
        QuotaExceeded,
        RECORD_CREATION,
        RECORD_NOT_FOUND,
        ServerException,
        SystemError,
        Technical,
        TooManyRequest,
        TooManyRequests,
        UNAUTHORISED,
        Unauthenticated,
        Unauthorised,
        Unauthorized,
        UnauthorizedAccessException,
        UnauthorizedRequest,
        UnknownError,
        UserNotFound,
        Validation,
        ValidationError
    }

    public enum RecordingService
    {
        TWILIO
    }
}
