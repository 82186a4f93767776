/*
 * One signed lease as read back off its scan: the file, the text read from it, and the lease term
 * printed on it. IsFor tells whether the lessee on the paper is a given driver.
 */
using System;
using System.Globalization;

namespace OBLEBEX.Documents
{
    /// <summary>A signed copy of a lease, with the term read off it. Start and End are null when no
    /// term could be read.</summary>
    internal sealed class SignedCopy
    {
        /// <summary>The file on this computer.</summary>
        public string Path { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        /// <summary>The text read off the paper.</summary>
        public string Text { get; set; }

        /// <summary>"05/03/2031 to 05/03/2032", or "no lease term found".</summary>
        public string TermText
        {
            get
            {
                if (!Start.HasValue || !End.HasValue) return "no lease term found";
                return Start.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " to "
                     + End.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Whether the lessee on the paper is this driver.</summary>
        public bool IsFor(string driverName)
        {
            return SignedLeaseSplitter.IsLesseeOnPaper(driverName, Text);
        }
    }
}
