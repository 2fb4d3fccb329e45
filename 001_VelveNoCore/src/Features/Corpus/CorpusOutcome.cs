/*
 * Outcome values for corpus operations: success, invalid input, not found, conflict.
 */
namespace VelveNo.Core.Features.Corpus;

public enum CorpusOutcome
{
    Ok,
    Invalid,
    NotFound,
    Conflict,
}
