/*
 * Three recording quality options with default enum values, so Low is 0 and High is 2.
 */
namespace VelveNo.Models.Recording
{
    public enum RecordingQualityOption
    {
        Low,
        Medium,
        High
    }
}
