using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BranoVio.Infrastructure.Extensions;

namespace BranoVio.Helper
{
    public static class EmailParser
    {
        /// <summary>
        /// NumberAtLineStart only matches at the start of the line; NumberAfterSeparator matches
        /// after a space or non-digit. Both also accept any run of six or more digits.
        /// </summary>
        private static readonly Regex NumberAtLineStart = new Regex(@"^((\+|00)[^0][0-9\(\)\-]{1,}[\+0-9\(\)\-\/\s]{1,}|([\d]{1}(\s|\-){0,}){6,})");
        private static readonly Regex NumberAfterSeparator = new Regex(@"((\s|[^\d])(\+|0)[^0][\+0-9\(\)\-]{1,}[\+0-9\(\)\-\/\s]{1,}|([\d]{1}(\s|\-){0,}){6,})");
        private static readonly Regex Min6Num = new Regex(@"([\d]{1}(\s|\-){0,}){6,}");

        private static readonly Regex GermanNumber =
            new Regex(@"((\+|00)\s*49)(\s*|\-)(\([0-9]{1,}\)|[0-9]{2,})\s*(\s*|\-)[0-9\-\/\s]{1,}($|\d(?=[^\w]))");

        private static readonly Regex GenericNumber =
            new Regex(@"((\+|00)\s*\d{1,2})\s*(\([0-9]{1,}\)|[0-9]{2,})\s*(\s*|\-)[0-9\-\/\s]{1,}($|\d(?=[^\w]))");

        private static readonly Regex LocalGermanNumber =
            new Regex(@"0[0-9]{2,}\s*[0-9\-\/\s]{5,}($|\d(?=[^\w]))");

        /// <summary>
        /// A number counts only if it starts the line or follows whitespace, '(', ':' or '.'. This
        /// stops it from matching inside words or codes.
        /// </summary>
        private static readonly Regex Start = new Regex(@"([\s\(:\.])$");

        private static readonly Regex[] PhoneNumberRegexes = new[] { GermanNumber, GenericNumber, LocalGermanNumber };

        /// <summary>
        /// Parses a list of strings splitted by \r or \n
        /// for potential phone numbers.
        /// </summary>
        /// <param name="text">List of lines from which to parse phone numbers</param>
        /// <returns>IEnumerable of all found phone numbers</returns>
        public static IEnumerable<string> GetPhoneNumbers(string text)
        {
            // A null input gives no numbers, and empty lines are dropped by the split.
            text = text ?? "";
            var lines = text.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);

            return lines.SelectMany(GetPhoneNumbersInternal);
        }

        private static IEnumerable<string> GetPhoneNumbersInternal(string line)
        {
            /*
              Check for minimum length
            */
            if (line != null && line.Length > 7)
            {
                /*
                  Filter out potential phone numbers by hard coded regex
                */
                if ((NumberAtLineStart.IsMatch(line) || NumberAfterSeparator.IsMatch(line)) && Min6Num.IsMatch(line))
                {
                    // Of the first hit of each pattern, the one that starts earliest wins. A
                    // German "+49 ..." match therefore does not block an earlier local number.
                    Match match = PhoneNumberRegexes.Select(regex => regex.Match(line))
                                                    .Where(m => m.Success)
                                                    .Where(m => Lookahead(line.Substring(0, m.Index)))
                                                    .OrderBy(m => m.Index)
                                                    .FirstOrDefault();

                    if (match != null)
                    {
                        string number = match.Value.Trim();

                        if (NumberAtLineStart.IsMatch(number) || NumberAfterSeparator.IsMatch(number))
                        {
                            if (Min6Num.IsMatch(number))
                            {
                                yield return number;
                            }
                        }

                        // The rest of the line after the match is scanned again, even when the
                        // match itself was rejected, so several numbers per line are found.
                        int pos = match.Index + match.Length;
                        string rest = line.Substring(pos);
                        foreach (string restNumber in GetPhoneNumbers(rest))
                        {
                            yield return restNumber;
                        }
                    }
                }
            }
        }

        private static bool Lookahead(string text)
        {
            return text.IsNullOrEmpty() || Start.IsMatch(text);
        }
    }
}
