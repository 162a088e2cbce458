/*
 * Points JWT bearer validation at the gateway's OpenID discovery document and takes the expected
 * audience and issuer from GuardianOptions.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;

namespace CYVITIX.Guardian
{
    public class GuardianOptions
    {
        public string? Issuer { get; set; }

        public string? ApiGatewayUri { get; set; }

        public string? Audience { get; set; }
    }

    public static class GuardianAuthenticationExtensions
    {
        public static JwtBearerOptions AddGuardianAuthentication(this JwtBearerOptions options, GuardianOptions guardianOptions)
        {
            options.MapInboundClaims = false;
            // Trailing slashes are trimmed, so a gateway URI ending in '/' gives a single slash
            // before .well-known.
            options.MetadataAddress = $"{guardianOptions.ApiGatewayUri?.TrimEnd('/')}/.well-known/openid-configuration";
            options.Audience = guardianOptions.Audience;
            options.TokenValidationParameters.ValidIssuer = guardianOptions.Issuer;
            return options;
        }
    }
}
