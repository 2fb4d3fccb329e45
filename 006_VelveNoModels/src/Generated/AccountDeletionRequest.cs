/*
 * Records a user's deletion request with its request time, attempt count, next attempt time and
 * last error text.
 */
using System;

namespace VelveNo.Models.Generated;

public class AccountDeletionRequest
{
    public int UserId { get; set; }

    public DateTime RequestedAtUtc { get; set; }

    public DateTime NextAttemptAtUtc { get; set; }

    public int Attempts { get; set; }

    public string? LastError { get; set; }
}
