/*
 * Provides case-insensitive wildcard matching and splitting of log lines whose fields may be
 * quoted or bracketed. MatchesExt splits '|' alternatives and hands each to Matches. Matches
 * chooses a suffix, prefix, contains or exact comparison from where '*' appears, using Contains
 * and CharEquals for the contains case. ApacheSplit and ApacheSplitOld tokenize a line on a
 * separator while keeping quoted or bracketed text in one field. All members are static and share
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LogViewLib
{
    public class StringFunctions
    {
        const byte LowerCaseStart = 97;	// a
        const byte CaseOffset = 0x20;	// 'a' - 'A'

        /// <summary>
        /// "*.gif|*.jpg" is true if either alternative matches. Each alternative must be non-empty,
        /// because Matches reads its first character.
        /// </summary>
        public static bool MatchesExt(string expression, string pattern)
        {
            if (pattern.IndexOf('|') >= 0)
            {
                string[] patterns = pattern.Split('|');
                for (int i = 0; i < patterns.Length; i++)
                {
                    if (Matches(expression, patterns[i]))
                        return true;
                }
                return false;
            }
            else
                return Matches(expression, pattern);
        }

        /// <summary>
        /// Only a leading or trailing '*' acts as a wildcard; a '*' elsewhere is compared
        /// literally.
        /// </summary>
        public static bool Matches(string expression, string pattern)
        {
            int lastChar = pattern.Length - 1;

            if (pattern[0] == '*')
            {
                if (pattern[lastChar] == '*')   // "*xxx*"
                    return Contains(expression, pattern);

                // "*xxx"
                if (expression.Length < lastChar)
                    return false;

                // Compares the expression's last lastChar characters with the pattern after its
                // '*'. For "*.gif" and "/a/b.GIF", lastChar is 4 and ".GIF" matches ".gif".
                return String.Compare(expression, expression.Length - (lastChar), pattern, 1, lastChar, true)
                    == 0;
            }

            if (pattern[lastChar] == '*')
            {
                // "xxx*"
                return String.Compare(expression, 0, pattern, 0, lastChar, true) == 0;
            }

            return String.Compare(expression, pattern, true) == 0;
        }

        /// <summary>
        /// Slides the text between the two stars (pattern.Length - 2 characters) along the
        /// expression and reports the first position where every character matches.
        /// </summary>
        private static bool Contains(string expression, string pattern)
        {
            bool found;

            for (int i = 0; i < expression.Length - pattern.Length + 3; i++)
            {
                found = true;
                for (int j = 0; j < pattern.Length - 2; j++)
                {
                    if (!CharEquals(expression[i + j], pattern[j + 1]))
                    {
                        found = false;
                        break;
                    }
                }

                if (found)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Folds case by subtracting 0x20 from whichever character is at least 'a', so 'g' (0x67)
        /// matches 'G' (0x47).
        /// </summary>
        private static bool CharEquals(char c1, char c2)
        {
            if (c1 == c2)
                return true;
            if (c1 >= 'a' && c1 - CaseOffset == c2)
                return true;
            if (c2 >= 'a' && c1 == c2 - CaseOffset)
                return true;
            return false;
        }

        public static string[] ApacheSplit(string line, char separator)
        {
            List<string> result = new List<string>();

            int start = 0;
            bool quote = false;
            bool brack = false;
            bool bslash = false;
            bool startSpecial = false;

            int i = 0;
            for (; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '\\' && ! bslash)
                {
                    bslash = true;
                    continue;
                }

                if (bslash)
                {
                    bslash = false;
                    continue;
                }

                if (c == '"' && i == start)
                {
                    quote = true;
                    startSpecial = true;
                }
                else if (c == '"' && quote)
                    quote = false;
                else if (c == '[' && i == start)
                {
                    brack = true;
                    startSpecial = true;
                }
                else if (c == ']' && brack)
                    brack = false;
                else if (c == separator && ! brack && ! quote)
                {
                    // Drops the field's first and last characters, the opening and closing
                    // delimiters.
                    if (startSpecial && i - start >= 2)
                        result.Add(line.Substring(start + 1, i - start - 2));
                    else
                        result.Add(line.Substring(start, i - start));
                    brack = false;
                    quote = false;
                    startSpecial = false;
                    start = i + 1;
                }
            }
            // The final field is handled the same way, so a trailing separator yields an empty
            // last field and an empty line yields one empty field.
            if (startSpecial && i - start >= 2)
                result.Add(line.Substring(start + 1, i - start - 2));
            else
                result.Add(line.Substring(start, i - start));
            return result.ToArray();
        }

        /// <summary>
        /// First counts the fields, then fills an array of that size. Quotes toggle anywhere in a
        /// field, and brackets open only outside quotes. Any exception returns an empty array.
        /// </summary>
        public static string[] ApacheSplitOld(string line, char separator)
        {
            try
            {
                bool quote = false;
                bool brack = false;
                bool bslash = false;

                int noOfParts = 1;
                for (int i = 0; i < line.Length; i++)
                {
                    if (line[i] == '"' && !bslash)
                        quote = !quote;
                    else if (!quote && !brack && line[i] == '[')
                        brack = true;
                    else if (!quote & brack && line[i] == ']')
                        brack = false;
                    else if (!quote && !brack && line[i] == separator)
                    {
                        noOfParts++;
                        brack = false;
                    }
                    if (quote && line[i] == '\\')
                        bslash = true;
                    else
                        bslash = false;
                }

                string[] result = new string[noOfParts];
                int no = 0;
                int start = 0;
                bool withQuotes = false;
                for (int i = 0; i < line.Length; i++)
                {
                    if (line[i] == '"' && !bslash)
                    {
                        quote = !quote;
                        withQuotes = true;
                    }
                    else if (!quote && !brack && line[i] == '[')
                    {
                        brack = true;
                        withQuotes = true;
                    }
                    else if (!quote & brack && line[i] == ']')
                        brack = false;
                    else if (!quote && !brack && line[i] == separator)
                    {
                        // A field containing a quote or bracket loses its first and last
                        // characters.
                        if (withQuotes)
                            result[no] = line.Substring(start + 1, i - start - 2);
                        else
                            result[no] = line.Substring(start, i - start);
                        no++;
                        start = i + 1;
                        withQuotes = false;
                    }

                    if (quote && line[i] == '\\') 
                        bslash = true;
                    else 
                        bslash = false;
                }

                if (withQuotes)
                    result[no] = line.Substring(start + 1, line.Length - start - 2);
                else
                    result[no] = line.Substring(start);
                return result;
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
    }
}
