/*
 * Request body for changing a clip label: a null label passes validation, but a label longer than
 * 120 characters fails it.
 */
using System.ComponentModel.DataAnnotations;

namespace VelveNo.Models.DTO.Coaching;

public class UpdateClipRequest
{
    [MaxLength(120)]
    public string? Label { get; set; }
}
