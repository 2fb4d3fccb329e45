using System;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// Persisted revocation marker for delayed API sign-out submission.
/// </summary>
public sealed record PendingOfflineRevocation(string FirebaseUid, DateTimeOffset SignedOutAtUtc);
