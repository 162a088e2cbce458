/*
 * MediatR pipeline behaviours that wrap request handlers. One logs each request's handling time
 * and error flag; the other reruns the rest of the pipeline when Entity Framework reports a
 * concurrency conflict.
 */
using System.Diagnostics;
using MediatR;
using Microsoft.EntityFrameworkCore;
using cyvitix.services.core.Models.Responses.Base;

namespace cyvitix.services.core.Behaviors
{
    public class CyvitixLoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
        where TRequest : notnull
    {
        private readonly ILogger<CyvitixLoggingBehavior<TRequest, TResponse>> _logger;

        public CyvitixLoggingBehavior(ILogger<CyvitixLoggingBehavior<TRequest, TResponse>> logger)
        {
            _logger = logger;
        }

        public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            // Timing and logging happen only after next() returns, so nothing is logged here when
            // the handler throws. IsError is logged as null when the response does not derive from
            // Response.
            var response = await next().ConfigureAwait(false);
            _logger.LogInformation("Handled {RequestName} in {ElapsedMilliseconds} ms, IsError: {IsError}",
                typeof(TRequest).Name, stopwatch.ElapsedMilliseconds, (response as Response)?.IsError);
            return response;
        }
    }

    public class CyvitixConcurrencyRetryBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
        where TRequest : notnull
    {
        private const int MaxAttempts = 3;

        public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
        {
            // With MaxAttempts 3, conflicts on attempts 1 and 2 are caught and retried. On attempt
            // 3 the filter is false, so the exception propagates.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await next().ConfigureAwait(false);
                }
                catch (DbUpdateConcurrencyException exception) when (attempt < MaxAttempts)
                {
                    foreach (var entry in exception.Entries)
                    {
                        // Reloading overwrites each conflicting tracked entity with its current
                        // database values and discards its pending changes, so the rerun handler
                        // starts from fresh data.
                        await entry.ReloadAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
