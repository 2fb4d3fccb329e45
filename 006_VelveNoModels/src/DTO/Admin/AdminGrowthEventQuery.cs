/*
 * Holds optional filters for an admin growth-event query, plus a per-event-name summary of
 * observations, accounts and last receipt time.
 */
namespace VelveNo.Models.DTO.Admin;

public sealed record AdminGrowthEventQuery
{
	public DateTimeOffset? FromUtc { get; init; }
	public DateTimeOffset? ToUtc { get; init; }
	public string? EventName { get; init; }
	public Guid? UserGuid { get; init; }
	public Guid? InstallId { get; init; }
	public long? BeforeId { get; init; }
	/// <summary>
	/// Defaults to 100 unless an initializer sets it.
	/// </summary>
	public int Take { get; init; } = 100;
}

public sealed record AdminGrowthEventCount(
	string EventName,
	long Observations,
	int Accounts,
	DateTime? LastReceivedAtUtc);
