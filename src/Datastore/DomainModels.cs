/*
 * Defines the persisted entities, the value objects stored as JSON inside them, and the enums they
 * use. Every entity derives from BaseEntity, which gives it a string Id generated at construction,
 * a tenant code that the repositories filter on, a soft-delete flag, a creation time stamped by
 * the context on insert and a concurrency version. Links between entities, such as UserId, TeamId
 * or CallRecordId, are plain string ids rather than navigation properties, so related rows are
 * looked up by id.
 */
using System.ComponentModel.DataAnnotations;
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.core.Enum.V1;

namespace CYVITIX.Service.Datastore.Postgres.DomainModels
{
    public abstract class BaseEntity
    {
        /// <summary>
        /// Every new instance gets a fresh GUID string, so an entity has its id before it is saved;
        /// rows read from the database replace it with the stored value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string? TenantCode { get; set; }

        /// <summary>
        /// Soft-delete flag: the repository's tenant lookup and the id and page extensions skip
        /// rows where it is true, and MarkDeletedAsync sets it instead of removing rows.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Set by the context's SaveChangesAsync when the entity is added; until then it holds
        /// DateTime's default value. GetPageAsync sorts on it, newest first.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// EF Core treats this as a concurrency token, so saving a row whose version changed since
        /// it was read fails with a DbUpdateConcurrencyException instead of overwriting the other
        /// change.
        /// </summary>
        [Timestamp]
        public uint Version { get; set; }
    }

    public class Client : BaseEntity
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? OrganisationId { get; set; }
        public string? ApplicationUrl { get; set; }
        public EmailProvider EmailProvider { get; set; }
        /// <summary>
        /// Stored as JSON within the client row, as configured in the context's model building.
        /// </summary>
        public CRMDetails? CRMDetails { get; set; }
        public string? VoipRegionId { get; set; }
        public string? VoipSubAccountId { get; set; }
        public string? VoipSubAccountToken { get; set; }
        public string? VoipSubAccountAppId { get; set; }
        /// <summary>
        /// A decimal rather than a double, so money amounts keep exact base-10 values.
        /// </summary>
        public decimal CostMarkupInDollar { get; set; }
        public string? DefaultCurrencyCode { get; set; }
        public string? SipEndpoint { get; set; }
        public string? SipProvider { get; set; }
        public string? SipRealm { get; set; }
        /// <summary>
        /// Initialised empty, so new instances can be added to or enumerated without a null check.
        /// </summary>
        public List<string> AuthorizedDomains { get; set; } = new();
        public string? LogoUrl { get; set; }
    }

    public class CRMDetails
    {
        public string? CrmType { get; set; }
        public string? InstanceUrl { get; set; }
    }

    /// <summary>
    /// The tenant cache loads the first non-deleted row for a tenant code, so if a tenant has
    /// several rows it gets whichever one the database returns first.
    /// </summary>
    public class TenantSettings : BaseEntity
    {
        public bool IsRecordingEnabled { get; set; }
        public string? VoicemailGreeting { get; set; }
        public string? HoldMusicUrl { get; set; }
        public List<string> BlockedNumbers { get; set; } = new();
        /// <summary>
        /// The SMTP mail service connects and authenticates with these fields; an empty SmtpHost
        /// makes it refuse to send.
        /// </summary>
        public string? SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string? SmtpUserName { get; set; }
        public string? SmtpPassword { get; set; }
    }

    public class License : BaseEntity
    {
        public LicenseType LicenseType { get; set; }
        public int Quantity { get; set; }
    }

    public class User : BaseEntity
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public bool IsAvailable { get; set; }
        public string? UserStatusId { get; set; }
        public bool AwayFromDesk { get; set; }
        public string? ConnectedCallId { get; set; }
        public string? DivertingNumber { get; set; }
    }

    public class Team : BaseEntity
    {
        public string? Name { get; set; }
        public List<string> UserIds { get; set; } = new();
        public string? PhoneNumber { get; set; }
        public string? RouteCode { get; set; }
        public bool IsHuntGroupEnabled { get; set; }
        public string? AutoAttendantMessage { get; set; }
        public string? AutoAttendantAudioUrl { get; set; }
        public string? WaitMusicUrl { get; set; }
    }

    public class Contact : BaseEntity
    {
        public string? Name { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public string? PostalCode { get; set; }
        public string? RemoteId { get; set; }
    }

    public class PhoneNumber : BaseEntity
    {
        public string? Number { get; set; }
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? PostalCode { get; set; }
    }

    /// <summary>
    /// Each list from Recordings to EmotionAnalyses is owned by the record and stored as a JSON
    /// column on its row, so the items have no table and no BaseEntity fields of their own.
    /// </summary>
    public class CallRecord : BaseEntity
    {
        public string? RemoteId { get; set; }
        public string? ChildRemoteId { get; set; }
        public string? From { get; set; }
        public string? To { get; set; }
        public CallType CallType { get; set; }
        public string? Status { get; set; }
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? ContactId { get; set; }
        public string? CampaignId { get; set; }
        public string? CallEventId { get; set; }
        public string? CallEventRemoteId { get; set; }
        public string? CallListId { get; set; }
        public string? AssignedTeamId { get; set; }
        public string? PreviousCallRecordId { get; set; }
        public string? ConferenceSid { get; set; }
        public string? ConferenceName { get; set; }
        public bool IsOnHold { get; set; }
        public int? QueueTime { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int DurationInSeconds { get; set; }
        public string? CallOutcome { get; set; }
        public string? Note { get; set; }
        public string? ActivityContext { get; set; }
        public string? ReferenceId { get; set; }
        public List<string> SharedWithUserIds { get; set; } = new();
        public List<Recording> Recordings { get; set; } = new();
        public List<Transcription> Transcriptions { get; set; } = new();
        public List<Topic> Topics { get; set; } = new();
        public List<SentimentAnalysis> SentimentAnalyses { get; set; } = new();
        public List<TalkTimeAnalysis> TalkTimeAnalyses { get; set; } = new();
        public List<EmotionAnalysis> EmotionAnalyses { get; set; } = new();
    }

    public class Recording
    {
        public string? RecordingRemoteId { get; set; }
        public string? RemoteRecordingUrl { get; set; }
        public int DurationInSeconds { get; set; }
        public int RecordingChannels { get; set; }
        public string? RecordingStatus { get; set; }
        /// <summary>
        /// The enum defines a single member, so an unset value reads as that member.
        /// </summary>
        public RecordingService RecordingService { get; set; }
    }

    public class Transcription
    {
        /// <summary>
        /// Owned JSON items do not derive from BaseEntity, so this GUID, generated at construction,
        /// is a transcription's only id; coaching tips get theirs the same way.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? RemoteId { get; set; }
        public string? TranscriptionRemoteId { get; set; }
        public string? TranscriptionUrl { get; set; }
        public string? RemoteTranscriptionUrl { get; set; }
        public string? ServiceName { get; set; }
        public string? ServiceEngine { get; set; }
        public double ServiceConfidence { get; set; }
        public long TranscriptionLengthInMilliSeconds { get; set; }
        public long FileSizeInByte { get; set; }
        public string? UserId { get; set; }
        public string? Summary { get; set; }
        public List<CoachingTip> CoachingTips { get; set; } = new();
    }

    public class CoachingTip
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Note { get; set; }
        public string? SelectedText { get; set; }
    }

    public class Topic
    {
        /// <summary>
        /// Unlike transcriptions and coaching tips, a topic's id starts null and is not generated.
        /// </summary>
        public string? Id { get; set; }
        public TopicType Type { get; set; }
        public string? Description { get; set; }
    }

    public class SentimentAnalysis
    {
        public string? Speaker { get; set; }
        public string? Sentiment { get; set; }
        public double Score { get; set; }
    }

    public class TalkTimeAnalysis
    {
        public string? Speaker { get; set; }
        public double TalkTimeInSeconds { get; set; }
        public double TalkTimePercentage { get; set; }
    }

    public class EmotionAnalysis
    {
        public string? Speaker { get; set; }
        public string? Emotion { get; set; }
        public double Score { get; set; }
    }

    public class CallList : BaseEntity
    {
        public string? Name { get; set; }
        public List<string> Filters { get; set; } = new();
        public List<string> ContactIds { get; set; } = new();
        public bool SelectAll { get; set; }
        public string? CreatorId { get; set; }
        public string? CreatorName { get; set; }
    }

    public class EmailRecord : BaseEntity
    {
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? FromAddress { get; set; }
        public List<string> Recipients { get; set; } = new();
        public List<string> RecipientsCc { get; set; } = new();
        public List<string> RecipientsBcc { get; set; } = new();
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public string? BodyType { get; set; }
        public bool IsDraft { get; set; }
        public string? RemoteId { get; set; }
        public string? ActivityContext { get; set; }
        public string? ReferenceId { get; set; }
    }

    public class EmailTemplate : BaseEntity
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? BodyPlainText { get; set; }
    }

    public class SmsRecord : BaseEntity
    {
        public string? ContactId { get; set; }
        public string? UserId { get; set; }
        public string? TeamId { get; set; }
        public string? Number { get; set; }
        public string? Message { get; set; }
        public string? RemoteId { get; set; }
        public string? ActivityContext { get; set; }
        public string? ReferenceId { get; set; }
    }

    public class SmsTemplate : BaseEntity
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? PlainBodyText { get; set; }
    }

    public class CallerId : BaseEntity
    {
        public string? UserId { get; set; }
        public string? PhoneNumber { get; set; }
        public string? ValidationCode { get; set; }
        public bool IsVerified { get; set; }
    }

    public class CallShare : BaseEntity
    {
        public string? Hash { get; set; }
        public string? CallRecordId { get; set; }
        public string? UserId { get; set; }
        public string? Name { get; set; }
        public string? Url { get; set; }
        /// <summary>
        /// Non-nullable, so an unset expiry reads as DateTime.MinValue.
        /// </summary>
        public DateTime ExpiryDate { get; set; }
        public string? PasswordHash { get; set; }
        public bool IsPublic { get; set; }
        /// <summary>
        /// The counter lives on the versioned row, so two saves that raise it from the same read
        /// conflict instead of one silently overwriting the other.
        /// </summary>
        public int FailedAttempts { get; set; }
    }
}

namespace CYVITIX.Service.Datastore.Postgres.Enums
{
    public enum CallType
    {
        /// <summary>
        /// General is the enum's zero value, so it is the CallType of any record that never sets
        /// one.
        /// </summary>
        General,
        User,
        Inbound,
        Outbound
    }

    public enum EmailProvider
    {
        /// <summary>
        /// SendGrid is value zero, so it is the provider of any client that never sets one.
        /// </summary>
        SendGrid,
        Gmail
    }

    public enum TopicType
    {
        Positive,
        Negative,
        Neutral
    }

    public enum LicenseType
    {
        Standard,
        Premium
    }
}

namespace CYVITIX.Service.Datastore.Postgres.Models.LocalNumbers
{
    /// <summary>
    /// A number paired with its postal code; unlike PhoneNumber, it is not an entity and carries no
    /// tenant or id.
    /// </summary>
    public class LocalNumber
    {
        public string? Number { get; set; }
        public string? PostalCode { get; set; }
    }
}
