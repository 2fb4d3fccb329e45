namespace VelveNo.Core.Interfaces.Services;

// Return types of backend service interfaces that are implemented outside this library.

public enum MatchDeleteResult { Deleted, NotFound }

public enum ShareRevokeResult { Revoked, NotFound }

public enum PasswordResetRequestOutcome { Sent, Throttled, Failed }

public enum TaxLocationResult { Saved, Rejected }

public enum StripeWebhookClaim { Claimed, AlreadyClaimed }

public enum ShareReportOutcome { Recorded, Duplicate, NotFound }

public enum ModerationResult { Applied, Unchanged, NotFound }

public enum ShareAppealOutcome { Filed, AlreadyFiled, NotFound }
