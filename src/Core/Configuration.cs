/*
 * Holds small settings classes, the per-request tenant and user context, an unauthorised
 * exception, a content-type lookup, a SIP address helper and the time and cache service
 * abstractions. The settings classes initialise their dictionaries, nested objects and required
 * strings, so a settings object with nothing filled in still yields empty values for those members
 * rather than null. RedisTimeToLiveConfiguration supplies the cache's default expiry, and
 * ITimeProvider supplies the clock the database context uses for creation stamps.
 */
namespace cyvitix.services.core.Models.Configuration
{
    public class TwilioConfiguration
    {
        public Dictionary<string, string> ErrorValues { get; set; } = new();

        public RocketCellConfiguration RocketCell { get; set; } = new();

        public string? ApiUrl { get; set; }

        public string CallbackUrl { get; set; } = string.Empty;
    }

    public class RocketCellConfiguration
    {
        public Dictionary<string, string> RocketCellEndPointInfo { get; set; } = new();
    }

    public class AuthenticationConfiguration
    {
        public string? IdentityServerUrl { get; set; }
    }

    public class MLServiceConfiguration
    {
        public string? URL { get; set; }
    }

    public class ApigwConfiguration
    {
        public string? ApigwUrl { get; set; }

        public string? ClientId { get; set; }

        public string? ClientSecret { get; set; }
    }

    public class RedisTimeToLiveConfiguration
    {
        /// <summary>
        /// The cache service uses this as the expiry whenever a caller passes none; with the
        /// default of 60, entries expire one hour after they are written.
        /// </summary>
        public int DefaultInMinutes { get; set; } = 60;
    }
}

namespace cyvitix.services.core.Models.Context
{
    public interface IRequestContext
    {
        string? TenantCode { get; }

        string UserId { get; }
    }

    public class RequestContext : IRequestContext
    {
        /// <summary>
        /// Leaves every value null except UserId, which keeps the empty string from its
        /// initialiser.
        /// </summary>
        public RequestContext()
        {
        }

        /// <summary>
        /// All values are fixed at construction because the properties have getters only.
        /// </summary>
        public RequestContext(string? tenantCode, string? token, string? correlationId, string userId, string? clientId)
        {
            TenantCode = tenantCode;
            Token = token;
            CorrelationId = correlationId;
            UserId = userId;
            ClientId = clientId;
        }

        public string? TenantCode { get; }

        public string? Token { get; }

        public string? CorrelationId { get; }

        public string UserId { get; } = string.Empty;

        public string? ClientId { get; }
    }
}

namespace cyvitix.services.core.Exceptions
{
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string? message) : base(message)
        {
        }
    }
}

namespace cyvitix.services.core.Constants
{
    public static class FileExtensions
    {
        /// <summary>
        /// One shared provider instance serves every lookup, mapping a file name to a MIME type by
        /// its extension.
        /// </summary>
        private static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider Provider = new();

        /// <summary>
        /// The extension must include its dot because it is appended to a dummy file name: ".pdf"
        /// gives "file.pdf" and so "application/pdf", while an unknown extension returns null.
        /// </summary>
        public static string? GetContentType(string extension) =>
            Provider.TryGetContentType("file" + extension, out var contentType) ? contentType : null;
    }
}

namespace cyvitix.services.core.Helpers
{
    public static class PhoneNumberHelper
    {
        /// <summary>
        /// Strips an optional "sip:" scheme, matched case-insensitively, and everything from the
        /// first '@' on: "SIP:1001@host" gives "1001", "1001" is returned unchanged, and null gives
        /// the empty string.
        /// </summary>
        public static string SipNumberExtractor(string? sipAddress)
        {
            var value = sipAddress ?? string.Empty;
            if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            {
                value = value[4..];
            }

            var at = value.IndexOf('@');
            return at >= 0 ? value[..at] : value;
        }
    }
}

namespace cyvitix.services.core.Services
{
    public interface ITimeProvider
    {
        DateTime UtcNow { get; }
    }

    public interface IInMemoryCacheService
    {
    }
}

namespace cyvitix.services.core.Services.Impl
{
    public class DefaultTimeProvider : ITimeProvider
    {
        /// <summary>
        /// Reads the system clock on every access, so two reads can return different values.
        /// </summary>
        public DateTime UtcNow => DateTime.UtcNow;
    }

    public class InMemoryCacheService : IInMemoryCacheService
    {
    }
}
