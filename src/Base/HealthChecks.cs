/*
 * Registers health checks tagged for startup, liveness and readiness probes, and tracks whether
 * the host has finished starting. The startup check reads a flag that a hosted service sets from
 * the host's ApplicationStarted callback, so that check stays unhealthy until the callback fires.
 * JwtClaims holds the claim name that carries a login's tenant code.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CYVITIX.Service.Base.Extensions.HealthChecks
{
    public static class HealthCheckExtensions
    {
        public static IServiceCollection AddStartupHealthChecks(this IServiceCollection services)
        {
            // The tag lets a health endpoint filter down to the checks for one kind of probe.
            services.AddHealthChecks().AddCheck<StartupHealthCheck>("startup", tags: new[] { "startup" });
            return services;
        }

        public static IServiceCollection AddSelfCheck(this IServiceCollection services)
        {
            // Always healthy; it shows only that the process can answer.
            services.AddHealthChecks().AddCheck("self", () => HealthCheckResult.Healthy(), tags: new[] { "liveness" });
            return services;
        }

        public static IServiceCollection AddPostgreSqlHealthChecks(this IServiceCollection services, string? connectionString, string name)
        {
            // The connection string is passed on with the null-forgiving operator, so a null value
            // is not caught here.
            services.AddHealthChecks().AddNpgSql(connectionString!, name: name, tags: new[] { "readiness" });
            return services;
        }
    }

    public class HostApplicationLifetimeEventsHostedService : IHostedService
    {
        private readonly IHostApplicationLifetime _hostApplicationLifetime;

        public HostApplicationLifetimeEventsHostedService(IHostApplicationLifetime hostApplicationLifetime)
        {
            _hostApplicationLifetime = hostApplicationLifetime;
        }

        public bool IsStarted { get; private set; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Because the callback is registered here, IsStarted becomes true once the whole host
            // has started, not when this service starts.
            _hostApplicationLifetime.ApplicationStarted.Register(() => IsStarted = true);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public class StartupHealthCheck : IHealthCheck
    {
        private readonly HostApplicationLifetimeEventsHostedService _lifetimeEvents;

        public StartupHealthCheck(HostApplicationLifetimeEventsHostedService lifetimeEvents)
        {
            _lifetimeEvents = lifetimeEvents;
        }

        /// <summary>
        /// Reads IsStarted from the injected instance, so the check only turns healthy if that same
        /// instance is the one the host runs as a hosted service.
        /// </summary>
        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default) =>
            Task.FromResult(_lifetimeEvents.IsStarted ? HealthCheckResult.Healthy("Started") : HealthCheckResult.Unhealthy("Starting"));
    }
}

namespace CYVITIX.Service.Base.Constants
{
    public static class JwtClaims
    {
        public const string LoginUserTenantCode = "tenant_code";
    }
}
