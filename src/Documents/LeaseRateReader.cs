/*
 * Finds the weekly lease payment label in OCR text, allowing for common misreads, and turns the
 * amount after it into a decimal. Read passes the text that TicketReader.ReadText returns for the
 * file, asked with MaxPages, on to Parse. Parse tries each label in turn, returns the first
 * positive amount and reports the label and amount it read through found. When no dollar sign was
 * read, a leading 5 may be dropped.
 */
using System;
using System.Text.RegularExpressions;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Reads "Weekly Lease Payment X" off a lease.
    ///
    /// The label and the amount are read as separate tokens: find the label
    /// first, then take the amount that follows it.
    /// </summary>
    internal static class LeaseRateReader
    {
        /// <summary>Pages read off the document.</summary>
        private const int MaxPages = 4;

        /// <summary>Above this, a reading that starts with 5 is taken to be a
        /// misread dollar sign.</summary>
        private const decimal MostLikelyWeekly = 3000m;

        private static readonly RegexOptions Opt =
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// expected may be null; then only the MostLikelyWeekly ceiling can drop a leading 5.
        /// </summary>
        public static decimal? Read(string path, decimal? expected, out string found)
        {
            return Parse(TicketReader.ReadText(path, MaxPages, true), expected, out found);
        }

        /// <summary>
        /// Allows OCR slips and lost spaces: "wek", l read as 1, i or |, "pav", and "rn" for "m",
        /// so "WeeklyLeasePayrnent" still matches.
        /// </summary>
        private static readonly Regex Label = new Regex(
            @"we[ea]?k[l1i|]?y\s*lease\s*pa[yv]\s*(?:m|rn)ent", Opt);

        // The number right after the label: an optional dollar sign (OCR reads
        // it as "S", "s" or "§" too), the dollars with or without thousands
        // separators, and optional cents.
        private static readonly Regex Amount = new Regex(
            @"^[\s:;.\-]*([$S§s]?)\s*(\d{1,3}(?:[,.]\d{3})+|\d+)(?:[.,](\d{2}))?(?!\d)", Opt);

        /// <summary>
        /// Reads the rate off text already read from the document.
        /// </summary>
        public static decimal? Parse(string text, decimal? expected, out string found)
        {
            found = null;
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Newlines become single spaces, so an amount on the line after the label still sits
            // where Amount's ^ anchor looks.
            string flat = Regex.Replace(text, @"\s+", " ");
            foreach (Match m0 in Label.Matches(flat))
            {
                string after = flat.Substring(m0.Index + m0.Length);
                Match m = Amount.Match(after);
                if (!m.Success) continue;

                // found is overwritten for each label that has an amount after it, so it can be
                // set even when null is returned. "300.00" is no thousands group, so it reads as
                // dollars 300 and cents 00; separators are then stripped from the dollars, so
                // "1,250" becomes 1250.
                found = (m0.Value + after.Substring(0, Math.Min(after.Length, m.Length))).Trim();

                // With no dollar sign read, a leading 5 may be the "$" that OCR
                // turned into a digit: "5300.00" can be "$300.00".
                string digits = Regex.Replace(m.Groups[2].Value, "[,.]", "");
                decimal value;
                if (decimal.TryParse(digits, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    if (m.Groups[3].Success)
                        value += decimal.Parse(m.Groups[3].Value,
                            System.Globalization.CultureInfo.InvariantCulture) / 100m;

                    // At least three digits are needed, so "50" is never cut to 0. With no sign,
                    // "5300.00" gives value 5300.00 and dollars 300.00; 5300 exceeds 3000, so
                    // 300.00 is kept.
                    if (m.Groups[1].Value.Length == 0 && digits.Length >= 3 && digits[0] == '5')
                    {
                        decimal dollars;
                        decimal.TryParse(digits.Substring(1), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out dollars);
                        if (m.Groups[3].Success)
                            dollars += decimal.Parse(m.Groups[3].Value,
                                System.Globalization.CultureInfo.InvariantCulture) / 100m;

                        // The reading without the five wins when it is the expected
                        // rate, or when the reading as it stands is too high to believe.
                        if ((expected.HasValue && dollars == expected.Value && value != expected.Value)
                            || value > MostLikelyWeekly)
                            value = dollars;
                    }
                    // A zero amount falls through to the next label.
                    if (value > 0) return value;
                }
            }
            return null;
        }
    }
}
