using System.ComponentModel.DataAnnotations;
using VelveNo.Models.DTO.Coaching;

namespace VelveNo.Core.Contracts.Users;

/// <summary>
/// The acting user's own re-authentication, supplied by the desktop at the moment of the privileged
/// act. <see cref="IdToken"/> is a live Firebase identity token; <see cref="NewPassword"/> applies
/// only to the password-change route.
/// </summary>
public class ChangePasswordRequest
{
    /// <summary>
    /// Both default to empty rather than null, so a missing field reaches validation as an empty
    /// string.
    /// </summary>
    public string IdToken { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// The result of a password change. <see cref="OtherSessionsSignedOut"/> is true when the backend
/// was able to revoke the account's other sessions.
/// </summary>
public class ChangePasswordResponse
{
    /// <summary>
    /// False does not mean the password change failed, only that other sessions were not revoked.
    /// </summary>
    public bool OtherSessionsSignedOut { get; set; }
}

public class RequestEmailChangeRequest
{
    public string IdToken { get; set; } = string.Empty;
    public string NewEmail { get; set; } = string.Empty;
}

public class EmailChangeStatusResponse
{
    /// <summary>
    /// Both are null when no email change is pending.
    /// </summary>
    public string? PendingEmail { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
}

public class ConfirmEmailChangeRequest
{
    /// <summary>
    /// The confirmation token replaces an identity token, so this request carries no IdToken.
    /// </summary>
    public string Token { get; set; } = string.Empty;
}

public class ConfirmEmailChangeResponse
{
    /// <summary>
    /// The email that is now active on the account after confirmation.
    /// </summary>
    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// Account-deletion intent. The acting user's own fresh identity token is the whole request: the
/// target account is always the authenticated principal, never a body-naming <c>userId</c>, so a
/// caller cannot direct deletion at another account.
/// </summary>
public class DeleteAccountRequest
{
    public string IdToken { get; set; } = string.Empty;
}

/// <summary>
/// Information returned after requesting account deletion.
/// Status is "deleted" if deleted immediately, or "pending" if deletion is scheduled.
/// </summary>
public class DeleteAccountResponse
{
    public const string Deleted = "deleted";
    public const string Pending = "pending";

    /// <summary>
    /// Defaults to Deleted; a scheduled deletion must set Pending explicitly.
    /// </summary>
    public string Status { get; set; } = Deleted;
}

/// <summary>
/// Information about a user's profile.
/// </summary>
public class UserProfileDto
{
    public Guid UserGuid { get; set; }
    public string Email { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Null when the username has never been changed.
    /// </summary>
    public DateTime? UserNameChangedAtUtc { get; set; }
    public string? DisplayName { get; set; }
    public string? Handle { get; set; }
    public bool IsPublicProfile { get; set; }
    public string? FirebaseUid { get; set; }
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Whether automated videos render the VelveNo branding.
    /// </summary>
    public bool ShowVideoWatermark { get; set; } = true;
    public PrivacyFlagsDto PrivacyFlags { get; set; } = new PrivacyFlagsDto();
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? LastLogin { get; set; }
    public bool IsActive { get; set; }
    public bool HasActiveSubscription { get; set; }
    public bool HasAnalyzedMatches { get; set; }

    /// <summary>
    /// Null when a username change is allowed right away.
    /// </summary>
    public DateTime? NextUserNameChangeAtUtc { get; set; }
}

/// <summary>
/// Registration info passed by desktop after Firebase email/password signup.
/// </summary>
public class UserRegistrationDto
{
    /// <summary>
    /// EmailAddress accepts null, so leaving out Email passes validation; only a present value is
    /// format-checked.
    /// </summary>
    [EmailAddress(ErrorMessage = "Invalid email address format")]
    public string? Email { get; set; }

    [StringLength(100, ErrorMessage = "Username must be less than 100 characters")]
    public string? UserName { get; set; }

    [StringLength(50, ErrorMessage = "Display name must be less than 50 characters")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Nothing here enforces true; any check must happen where registrations are handled.
    /// </summary>
    public bool AgeConfirmed { get; set; }
}

/// <summary>
/// Update profile request DTO (partial update).
/// </summary>
public class UpdateProfileDto
{
    [StringLength(100, ErrorMessage = "Username must be less than 100 characters")]
    public string? UserName { get; set; }

    [StringLength(50, ErrorMessage = "Display name must be less than 50 characters")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Null means leave unchanged; the partial update only applies fields that are set.
    /// </summary>
    public bool? IsPublicProfile { get; set; }

    /// <summary>
    /// Whether to show the VelveNo watermark on rendered videos.
    /// </summary>
    public bool? ShowVideoWatermark { get; set; }

    /// <summary>
    /// StringLength also accepts null, so leaving out Handle skips this rule.
    /// </summary>
    [StringLength(24, ErrorMessage = "Handle must be 24 characters or fewer")]
    public string? Handle { get; set; }

    public PrivacyFlagsDto? PrivacyFlags { get; set; }
}

public class ChangeUserNameDto
{
    /// <summary>
    /// The attribute only limits length to 50, though its message says 3-20; the limit enforced
    /// here is 50 at most, with Required rejecting empty.
    /// </summary>
    [Required(ErrorMessage = "Enter a username")]
    [StringLength(50, ErrorMessage = "Username must be 3-20 characters")]
    public string UserName { get; set; } = string.Empty;
}
