/*
 * Scores how alike two strings are by Levenshtein edit distance, scaled to a 0–100 percentage of
 * the longer string's length. FuzzyBest compares a target with each candidate case-insensitively
 * and keeps the top score. The two FuzzyMatchAny overloads test that score against a caller's
 * threshold; one of them first splits a comma-separated list.
 */
using System;
using System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Common;
public static class StringSimilarity
{
    public static int LevenshteinDistance(string a, string b)
    {
        if (a == null) { throw new ArgumentNullException("a"); }
        if (b == null) { throw new ArgumentNullException("b"); }

        int na = a.Length;
        int nb = b.Length;
        var d = new int[na + 1, nb + 1];

        if (na == 0)
            return nb;

        if (nb == 0)
            return na;

        // Row 0 and column 0 hold the cost of building a prefix from nothing: i deletions or j
        // insertions.
        for (int i = 0; i <= na; d[i, 0] = i++) { }

        for (int j = 0; j <= nb; d[0, j] = j++) { }

        for (int i = 1; i <= na; i++)
        {
            for (int j = 1; j <= nb; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;

                // Each cell takes the cheapest of a deletion, an insertion or a substitution (free
                // when the characters match), so d[i, j] is the distance between the first i chars
                // of a and the first j of b.
                d[i, j] = Math.Min(
                    Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + cost);
            }
        }

        return d[na, nb];
    }

    public static int GetSimilarityPercentage(string a, string b)
    {
        if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return 100;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
        
        int distance = LevenshteinDistance(a, b);
        int maxLength = Math.Max(a.Length, b.Length);
        if (maxLength == 0) return 100;
        
        // Example: a distance of 3 with a longer length of 7 gives (1 - 3/7) * 100 = 57.14, which
        // rounds to 57.
        return (int)Math.Round((1.0 - (double)distance / maxLength) * 100.0);
    }

    public static (string? Best, int Score) FuzzyBest(string target, IEnumerable<string> candidates)
    {
        string? best = null;
        // Starting at -1 lets the first candidate win even with a score of 0, and ties keep the
        // earlier candidate. An empty sequence yields (null, -1).
        int bestScore = -1;
        foreach (string c in candidates)
        {
            int s = GetSimilarityPercentage(target.ToLowerInvariant(), c.ToLowerInvariant());
            if (s > bestScore)
            {
                bestScore = s;
                best = c;
            }
        }
        return (best, bestScore);
    }

    public static bool FuzzyMatchAny(string target, string candidates, int threshold)
    {
        if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(candidates)) return false;
        // Empty items are dropped and each item is trimmed before scoring.
        string[] items = candidates.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        (_, int bestScore) = FuzzyBest(target, items);
        return bestScore >= threshold;
    }

    public static bool FuzzyMatchAny(string target, IEnumerable<string> candidates, int threshold, out string? matchedCandidate)
    {
        (string? bestMatch, int bestScore) = FuzzyBest(target, candidates);
        matchedCandidate = bestScore >= threshold ? bestMatch : null;
        return matchedCandidate != null;
    }
}
