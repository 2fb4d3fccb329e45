using System;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;

/// <summary>
/// Event raised when user is successfully authenticated
/// </summary>
public record UserAuthenticatedEvent(
    string UserId,
    string Username,
    string Email,
    DateTimeOffset AuthenticatedAtUtc,
    Guid? ApiUserGuid = null,
    string? ApiFirebaseUid = null,
    string? ApiUserName = null,
    string? ApiEmail = null,
    string? ApiDisplayName = null,
    string? HomeAccountId = null,
    string? TenantId = null,
    string? DisplayName = null,
    bool HasValidAccessToken = false) : DomainEvent;

/// <summary>
/// Event raised when user logs out
/// </summary>
public record UserLoggedOutEvent(
    string UserId,
    DateTime LoggedOutAtUtc) : DomainEvent;
