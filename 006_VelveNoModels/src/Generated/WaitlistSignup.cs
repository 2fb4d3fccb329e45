/*
 * Ties an email signup to a waitlist entry by title key, with its creation time.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class WaitlistSignup
{
    public int Id { get; set; }
    public int EmailSignupId { get; set; }
    public string TitleKey { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}
