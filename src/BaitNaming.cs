/*
 * Turns a trophy display name into a bait display name. A token is localized first when
 * Localization exists. The first case-insensitive "Trophy" becomes "Bait", and " (Bait)" is
 * appended when the word is absent.
 */
namespace CreatureBait
{
    internal static class BaitNaming
    {
        /// <summary>Localizes the trophy's display name, then renames to Bait.</summary>
        public static string MakeBaitNameLocalized(string nameOrToken)
        {
            // Null or empty input yields plain "Bait" without a localization call.
            if (string.IsNullOrEmpty(nameOrToken)) return "Bait";
            string resolved = Localization.instance != null
                ? Localization.instance.Localize(nameOrToken)
                : nameOrToken;
            return MakeBaitName(resolved);
        }

        /// <summary>Rename a trophy display name to the matching bait name.</summary>
        public static string MakeBaitName(string original)
        {
            if (string.IsNullOrEmpty(original)) return "Bait";

            int trophyAt = IndexOfIgnoreCase(original, "Trophy");
            if (trophyAt >= 0)
            {
                // Replaces only the first match, keeping the surrounding text and casing; "Deer
                // TROPHY" gives "Deer Bait".
                return original.Substring(0, trophyAt) + "Bait" + original.Substring(trophyAt + "Trophy".Length);
            }

            // Example: "Neck" gives "Neck (Bait)".
            return original + " (Bait)";
        }

        /// <summary>
        /// Compares lowercase-invariant characters one at a time and returns the first match index.
        /// Null input or an empty needle returns -1.
        /// </summary>
        private static int IndexOfIgnoreCase(string haystack, string needle)
        {
            if (haystack == null || needle == null || needle.Length == 0) return -1;
            if (haystack.Length < needle.Length) return -1;
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (char.ToLowerInvariant(haystack[i + j]) != char.ToLowerInvariant(needle[j]))
                    {
                        ok = false;
                        break;
                    }
                }

                if (ok) return i;
            }

            return -1;
        }
    }
}
