/*
 * A professional player's handle, game, optional role and team, and an active flag; the user link
 * is optional.
 */
namespace VelveNo.Models.Generated;

public partial class ProProfile
{
    public int Id { get; set; }

    public int? UserId { get; set; }

    public string Handle { get; set; } = null!;

    public string Game { get; set; } = null!;

    public string? Role { get; set; }

    public string? Team { get; set; }

    public bool IsActive { get; set; }
}
