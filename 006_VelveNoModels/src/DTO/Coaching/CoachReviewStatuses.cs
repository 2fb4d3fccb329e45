/*
 * String constants for the two coach review status values, present and absent.
 */
namespace VelveNo.Models.DTO.Coaching
{
    public static class CoachReviewStatuses
    {
        public const string Present = "present";
        public const string Absent = "absent";
    }
}
