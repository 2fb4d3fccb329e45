/*
 * Lowercase string constants for the nice, goal and fix coach review tags.
 */
namespace VelveNo.Models.DTO.Coaching
{
    public static class CoachReviewTags
    {
        public const string Nice = "nice";
        public const string Goal = "goal";
        public const string Fix = "fix";
    }
}
