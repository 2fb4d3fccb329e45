/*
 * Shapes an admin growth report as a timestamp, the query inputs, and tables whose rows are string
 * cells under keyed, labeled columns.
 */
namespace VelveNo.Models.DTO.Admin;

public sealed record AdminGrowthColumn(string Key, string Label, string Kind);

public sealed record AdminGrowthTable(
	string Key,
	string Title,
	string Description,
	IReadOnlyList<AdminGrowthColumn> Columns,
	IReadOnlyList<IReadOnlyList<string>> Rows);

public sealed record AdminGrowthReport(
	DateTimeOffset GeneratedAtUtc,
	AdminGrowthReportQuery Inputs,
	IReadOnlyList<AdminGrowthTable> Tables);
