
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Per-metric baseline dates. A value computed before its metric's baseline date is not part of
/// that metric's series and is left out.
///
/// <para><b>Why it needs the definitions.</b> A metric whose source starts partway through the
/// corpus is NULL for every match from before that source existed. Without a cutoff those matches
/// would be counted. The definition's own <c>baseline_since_utc</c> is the cut-line, and this
/// class carries it to the code that reads metric rows.</para>
/// </summary>
public sealed class MetricCutoffs
    {
        /// <summary>Nothing is cut off — every row is admitted.</summary>
        public static readonly MetricCutoffs None =
            new(new Dictionary<string, DateTime>(StringComparer.Ordinal));

        /// <summary>
        /// Keyed by metric id with ordinal comparison, so a lookup must use the id's exact spelling
        /// and case.
        /// </summary>
        private readonly Dictionary<string, DateTime> _since;

        private MetricCutoffs(Dictionary<string, DateTime> since) => _since = since;

        /// <summary>
        /// Reads every definition's <c>baselineSinceUtc</c> and leaves out the rest. The override
        /// map is for tests, which have no definition files to read.
        /// </summary>
        public static MetricCutoffs From(
            IEnumerable<MetricDefinition> metrics,
            IReadOnlyDictionary<string, DateTime>? overrides = null)
        {
            // Overrides may be null, but the definitions must not be.
            ArgumentNullException.ThrowIfNull(metrics);

            var since = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (var metric in metrics)
            {
                // An override replaces the definition's date even when the definition has one; a
                // metric absent from both gets no entry and admits every row.
                var cutoff = overrides is not null && overrides.TryGetValue(metric.MetricId, out var o)
                    ? o
                    : metric.BaselineSinceUtc;

                // The stored date is relabeled as UTC without conversion, so a Local or
                // Unspecified value keeps its clock reading; Admits relabels the row time the same
                // way, so both sides compare as raw clock values.
                if (cutoff is not null)
                    since[metric.MetricId] = DateTime.SpecifyKind(cutoff.Value, DateTimeKind.Utc);
            }

            // The map is kept as built; Since exposes the same instance read-only.
            return new MetricCutoffs(since);
        }

        /// <summary>Which metrics carry a cutoff, and what it is — the audit record.</summary>
        public IReadOnlyDictionary<string, DateTime> Since => _since;

        /// <summary>The metric's cut-line, or <c>null</c> if it has none.</summary>
        public DateTime? CutoffFor(string metricId)
            => _since.TryGetValue(metricId, out var c) ? c : null;

        /// <summary>
        /// True only if a value computed at <paramref name="computedAtUtc"/> belongs to the
        /// metric's series: at or after its baseline date, or with either bound absent.
        /// </summary>
        public bool Admits(string metricId, DateTime? computedAtUtc)
            => computedAtUtc is null
               || !_since.TryGetValue(metricId, out var cutoff)
               || DateTime.SpecifyKind(computedAtUtc.Value, DateTimeKind.Utc) >= cutoff;
    }
