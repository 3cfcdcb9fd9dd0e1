/*
 * Scores how alike two strings are as one minus their Levenshtein distance divided by the longer
 * length. The distance keeps only two rows of the edit table and swaps them after each source
 * character.
 */
using System;

namespace RensaDex.Model
{
    /// <summary>
    /// Similarity of two texts from their edit distance: 1 for equal texts, 0 for texts with
    /// nothing in common.
    /// </summary>
    public class ComputeSimilarity
    {
        public double CalculateSimilarity(string source, string target)
        {
            // Null on either side scores 0, even when both are null.
            if (source == null || target == null) return 0;
            int maxLength = Math.Max(source.Length, target.Length);
            // Two empty strings count as equal, and this also avoids dividing by zero.
            if (maxLength == 0) return 1;
            // Example: "kitten" and "sitting" are 3 edits apart and the longer has 7 characters,
            // so 1 - 3/7 ≈ 0.571.
            return 1.0 - (double)ComputeLevenshteinDistance(source, target) / maxLength;
        }

        private int ComputeLevenshteinDistance(string source, string target)
        {
            int[] previous = new int[target.Length + 1];
            int[] current = new int[target.Length + 1];
            for (int j = 0; j <= target.Length; j++) previous[j] = j;

            for (int i = 1; i <= source.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= target.Length; j++)
                {
                    int cost = source[i - 1] == target[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                int[] swap = previous;
                previous = current;
                current = swap;
            }
            // After the final swap, previous holds the last row computed.
            return previous[target.Length];
        }
    }
}
