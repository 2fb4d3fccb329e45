namespace VelveNo.Models.DTO.Coaching
{
    /// <summary>
    /// Marks DTO types that carry a grade status together with
    /// not-graded details.
    /// </summary>
    public interface IGradeStatusCarrier
    {
        /// <summary>
        /// Implementers expose the status as a plain string, so any check on its value is
        /// case-sensitive unless the caller normalizes it.
        /// </summary>
        string GradeStatus { get; set; }
        string? NotGradedReason { get; set; }
        string? NotGradedMode { get; set; }
    }

    /// <summary>
    /// Marks DTO types with the never-graded fields.
    /// </summary>
    public interface INeverGradedCarrier
    {
        /// <summary>
        /// These stay null unless the never-graded case applies.
        /// </summary>
        string? NeverGradedReason { get; set; }
        string? NeverGradedMode { get; set; }
    }
}
