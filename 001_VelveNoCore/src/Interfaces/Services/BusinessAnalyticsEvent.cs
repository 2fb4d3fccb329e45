namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// A provider-neutral business analytics event. <see cref="Properties"/> is
/// the only free-form part.
/// </summary>
public sealed record BusinessAnalyticsEvent(
    string Source,
    string EventName,
    Guid? DunningEpisodeId,
    int? UserId,
    IReadOnlyDictionary<string, string> Properties);
