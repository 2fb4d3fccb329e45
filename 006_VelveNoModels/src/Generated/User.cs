/*
 * A user account with names and handle and their change times, email, Firebase uid, login and
 * update times, Stripe customer id, avatar, preferences, privacy and sharing flags, and a token
 * revocation time. Navigation collections reach the user's analysis usage, clips, signups, goals,
 * shares, matches, ML usage, payments, storage objects, subscriptions and sessions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Generated;

public partial class User
{
    public int Id { get; set; }

    public string UserName { get; set; } = null!;

    public DateTime? UserNameChangedAtUtc { get; set; }

    public string DisplayName { get; set; } = null!;

    public Guid UserGuid { get; set; }

    public string Email { get; set; } = null!;

    /// <summary>
    /// Google Firebase uid
    /// </summary>
    public string? FirebaseUid { get; set; }


    public DateTime? LastLogin { get; set; }

    // flag to differentiate from real users/clients
    [JsonIgnore]
    public bool IsCorpus { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? UpdatedAtUtc { get; set; }

    public string? StripeCustomerId { get; set; }
    public string? AvatarUrl { get; set; }
    public string? NotificationPreferences { get; set; }
    public bool FreeAnalysisShareUsed { get; set; }
    public bool IsPublicProfile { get; set; }

    /// <summary>
    /// Defaults to true, so a newly constructed user has the watermark on until it is set
    /// otherwise.
    /// </summary>
    public bool ShowVideoWatermark { get; set; } = true;

    public DateTime? TokensRevokedAtUtc { get; set; }
    public string? Handle { get; set; }
    public DateTime? HandleChangedAtUtc { get; set; }
    /// <summary>
    /// Privacy flags are held as one JSON string rather than as typed fields.
    /// </summary>
    public string? PrivacyFlagsJson { get; set; }
    public DateTime? SharingSuspendedAtUtc { get; set; }

    /// <summary>
    /// All collections start as empty lists, so a new user can be iterated without null checks.
    /// </summary>
    public virtual ICollection<AnalysisUsage> AnalysisUsages { get; set; } = new List<AnalysisUsage>();

    public virtual ICollection<Clip> Clips { get; set; } = new List<Clip>();

    public virtual ICollection<EmailSignup> EmailSignups { get; set; } = new List<EmailSignup>();

    public virtual ICollection<Goal> Goals { get; set; } = new List<Goal>();

    public virtual ICollection<MatchShare> MatchShares { get; set; } = new List<MatchShare>();

    public virtual ICollection<Match> Matches { get; set; } = new List<Match>();

    public virtual ICollection<MlusageTracking> MlusageTrackings { get; set; } = new List<MlusageTracking>();

    public virtual ICollection<PaymentHistory> PaymentHistories { get; set; } = new List<PaymentHistory>();

    public virtual ICollection<StorageObject> StorageObjects { get; set; } = new List<StorageObject>();

    public virtual ICollection<Subscription> Subscriptions { get; set; } = new List<Subscription>();

    public virtual ICollection<UserSession> UserSessions { get; set; } = new List<UserSession>();
}
