/*
 * Shared call constants and helpers: lowercase status strings that handlers compare against
 * callback values, and builders for the call-status and recording-status callback URLs from a call
 * record. The two UpdateAsync helpers load a call record, apply a change, and save.
 */
using cyvitix.services.call.Services;

namespace cyvitix.services.call
{
    /// <summary>
    /// These values are compared with ==, which is an exact, case-sensitive match, so a differently
    /// cased status will not match.
    /// </summary>
    public static class CallStatuses
    {
        public const string Queued = "queued";
        public const string Completed = "completed";
        public const string Voicemail = "voicemail";
    }

    public static class CallbackUrls
    {
        /// <summary>
        /// This URL uses the X-TENANT-CODE key and adds contactId and CallType. The recording URL
        /// below uses tenantCode and teamId instead.
        /// </summary>
        public static string StatusCallbackUrl(this ICallVoiceTwilioService callVoiceTwilioService, CallRecord callRecord) =>
            callVoiceTwilioService.CallbackUrl("callstatus/skipFunction", new Dictionary<string, string?>
            {
                ["X-TENANT-CODE"] = callRecord.TenantCode,
                ["callRecordId"] = callRecord.Id,
                ["userId"] = callRecord.UserId,
                ["contactId"] = callRecord.ContactId,
                ["CallType"] = callRecord.CallType.ToString()
            });

        /// <summary>
        /// The query keys here match the fields on CallRecordingExecutorCommand.
        /// </summary>
        public static string RecordingStatusCallbackUrl(this ICallVoiceTwilioService callVoiceTwilioService, CallRecord callRecord) =>
            callVoiceTwilioService.CallbackUrl("recording/status", new Dictionary<string, string?>
            {
                ["tenantCode"] = callRecord.TenantCode,
                ["callRecordId"] = callRecord.Id,
                ["userId"] = callRecord.UserId,
                ["teamId"] = callRecord.TeamId
            });
    }

    public static class CallRecordRepositoryExtensions
    {
        /// <summary>
        /// Synchronous form: wraps the result of update in a completed task and delegates.
        /// </summary>
        public static Task<TResponse> UpdateAsync<TResponse>(this IEntityRepository<CallRecord> repository, IUnitOfWork unitOfWork,
            string? tenantCode, string? callRecordId, ErrorCodes notFoundCode, Func<CallRecord, TResponse?> update)
            where TResponse : Response<CallRecord>, new() =>
            repository.UpdateWithCallAsync<TResponse>(unitOfWork, tenantCode, callRecordId, notFoundCode, callRecord => Task.FromResult(update(callRecord)));

        /// <summary>
        /// update returns null to keep its changes, or a response to stop. On a stop that response
        /// is returned and SaveChangesAsync is not called.
        /// </summary>
        public static async Task<TResponse> UpdateWithCallAsync<TResponse>(this IEntityRepository<CallRecord> repository, IUnitOfWork unitOfWork,
            string? tenantCode, string? callRecordId, ErrorCodes notFoundCode, Func<CallRecord, Task<TResponse?>> update)
            where TResponse : Response<CallRecord>, new()
        {
            var callRecord = await repository.FindByIdAsync(tenantCode, callRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<TResponse>(notFoundCode, $"Call record {callRecordId} was not found.");
            }

            var failure = await update(callRecord).ConfigureAwait(false);
            if (failure != null)
            {
                return failure;
            }

            // SaveChangesAsync is called here without a cancellation token.
            await unitOfWork.SaveChangesAsync().ConfigureAwait(false);
            return new TResponse { Data = callRecord };
        }
    }
}
