/*
 * Settings for rank observation: reads needed to confirm an SR, and minimum time between posts.
 */
namespace VelveNo.WindowsApp.Core.Features.RankObservation.Application;







public sealed class RankObservationOptions
{
public const string SectionName = "RankObservation";

public int ConfirmationReads { get; set; } = 3;

public TimeSpan MinPostInterval { get; set; } = TimeSpan.FromHours(2);
}
