/*
 * Filters directory entries by a free-text query: every whitespace-separated query word must occur
 * in the entry's normalized name, username and extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SelmeTor
{
    public static class DirectorySearch
    {
        public static IReadOnlyList<DirectoryEntry> Filter(IEnumerable<DirectoryEntry> items, string query)
        {
            var entries = items.ToArray();
            var tokens = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A query that is null, empty or only whitespace returns all entries.
            if (tokens.Length == 0) return entries;

            return entries.Where(item =>
            {
                // The fields are joined with single spaces and tokens hold no spaces, so a token
                // never matches across two fields.
                var haystack = Normalize($"{item.FullName} {item.Username} {item.Extension}");
                return tokens.All(haystack.Contains);
            }).ToArray();
        }

        private static string Normalize(string value)
        {
            // FormKD splits accented letters into a base letter plus marks, which the loop then
            // drops, and folds compatibility forms.
            var normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormKD);
            var builder = new StringBuilder(normalized.Length);
            // Starting as true skips leading whitespace, and each run of whitespace collapses to
            // one space.
            var pendingSpace = true;

            foreach (var ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                // Both Arabic-Indic digit ranges map to ASCII digits, so U+06F5 gives '0' + 5 =
                // '5'; two code points become the listed letters, and everything else is
                // lower-cased.
                var mapped = ch switch
                {
                    >= '\u06F0' and <= '\u06F9' => (char)('0' + (ch - '\u06F0')),
                    >= '\u0660' and <= '\u0669' => (char)('0' + (ch - '\u0660')),
                    '\u064A' => 'ی',
                    '\u0643' => 'ک',
                    _ => char.ToLowerInvariant(ch)
                };
                if (char.IsWhiteSpace(mapped))
                {
                    if (!pendingSpace) builder.Append(' ');
                    pendingSpace = true;
                }
                else
                {
                    builder.Append(mapped);
                    pendingSpace = false;
                }
            }

            return builder.ToString().Trim();
        }
    }
}
