/*
 * Snake-case string constants for the two user-assigned tier source values.
 */
namespace VelveNo.Models.Generated
{
    public static class UserAssignedTierSources
    {
        public const string CorpusRegistry = "corpus_registry";
        public const string Admin = "admin";
    }
}
