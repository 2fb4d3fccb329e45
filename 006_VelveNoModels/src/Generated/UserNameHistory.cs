/*
 * One username with its normalized form and change time; the user id is nullable.
 */
using System;

namespace VelveNo.Models.Generated;

public class UserNameHistory
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public string UserName { get; set; } = null!;
    public string NormalizedUserName { get; set; } = null!;
    public DateTime ChangedAtUtc { get; set; }
}
