/*
 * Wraps a non-blank token string as a value object, so two tokens are equal when their strings
 * match, and converts back to a plain string implicitly.
 */
using System;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;

/// <summary>
/// Represents an authentication token (wrapper for JWT or similar)
/// </summary>
public sealed class AuthToken : ValueObject
{
    public string Value { get; }

    /// <summary>
    /// Null, empty or whitespace-only text throws ArgumentException, and Create is the only way to
    /// reach this constructor.
    /// </summary>
    private AuthToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Token value cannot be null or empty", nameof(value));

        Value = value;
    }

    public static AuthToken Create(string value) => new(value);

    protected override System.Collections.Generic.IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;

    public static implicit operator string(AuthToken token) => token.Value;
}
