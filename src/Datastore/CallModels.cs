/*
 * Holds flat property bags for call progress and conference progress callbacks, one class per
 * event kind, with no logic of their own. Nothing here validates or converts values: Timestamp
 * stays the raw string, and the non-nullable integer and boolean fields read as zero or false when
 * a value is never assigned.
 */
namespace CYVITIX.Service.Datastore.Postgres.Models.Call
{
    public class CallProgressEvent
    {
        public string? AccountSid { get; set; }
        public string? CallbackSource { get; set; }
        public int CallDuration { get; set; }
        public string? Called { get; set; }
        public string? CalledCity { get; set; }
        public string? CalledCountry { get; set; }
        public string? CalledState { get; set; }
        public string? CalledZip { get; set; }
        public string? CallerCity { get; set; }
        public string? CallerCountry { get; set; }
        public string? CallerState { get; set; }
        public string? CallerZip { get; set; }
        public string? CallSid { get; set; }
        public string? CallStatus { get; set; }
        public string? Direction { get; set; }
        public string? From { get; set; }
        public string? FromCity { get; set; }
        public string? FromCountry { get; set; }
        public string? FromState { get; set; }
        public string? FromZip { get; set; }
        public string? ParentCallSid { get; set; }
        /// <summary>
        /// Non-nullable, so an event without a sequence number reads as 0.
        /// </summary>
        public int SequenceNumber { get; set; }
        public string? Timestamp { get; set; }
        public string? To { get; set; }
        public string? ToCity { get; set; }
        public string? ToCountry { get; set; }
        public string? ToState { get; set; }
        public string? ToZip { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Nullable, unlike the other numeric fields, so an absent code stays distinguishable from
        /// a code of zero.
        /// </summary>
        public int? SipResponseCode { get; set; }
    }

    /// <summary>
    /// Conference events share AccountSid, CallSid, SequenceNumber and Timestamp with call events,
    /// but they are a separate type with no common base.
    /// </summary>
    public class ConferenceCallProgressEvent
    {
        public string? AccountSid { get; set; }
        public string? CallSid { get; set; }
        public string? CallSidEndingConference { get; set; }
        public bool Coaching { get; set; }
        public string? ConferenceSid { get; set; }
        public bool EndConferenceOnExit { get; set; }
        public string? FriendlyName { get; set; }
        public bool Hold { get; set; }
        public bool Muted { get; set; }
        public string? ParticipantLabel { get; set; }
        public string? Reason { get; set; }
        public string? ReasonConferenceEnded { get; set; }
        public int SequenceNumber { get; set; }
        public bool StartConferenceOnEnter { get; set; }
        public string? StatusCallbackEvent { get; set; }
        public string? Timestamp { get; set; }
    }
}
