namespace VelveNo.Models.Content
{
    /// <summary>
    /// Content types.
    /// </summary>
    public enum ContentType
    {
        /// <summary>
        /// Catalog content.
        /// </summary>
        Catalog,
        /// <summary>
        /// Detection policy thresholds.
        /// </summary>
        DetectionPolicy,
        /// <summary>
        /// Achievement definitions.
        /// </summary>
        Achievements,
        /// <summary>
        /// Translation packs for user-facing strings.
        /// </summary>
        Localization,
        /// <summary>
        /// Update manifests for client auto-updates.
        /// </summary>
        UpdateManifest,
        /// <summary>
        /// State machine transitions.
        /// </summary>
        TransitionTable
    }
}
