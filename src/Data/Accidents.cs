/*
 * Holds one accident and one file kept against it. Accident has typed properties for its ids and
 * dates, plus a case-insensitive Values dictionary for the columns the form fills in. Text, Money,
 * Date and Number read that dictionary, and ClaimStage and DriverStillOwes are derived from those
 * readings. AccidentFile is a plain record tied to an accident by its AccidentId.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

namespace OBLEBEX.Data
{
    /// <summary>
    /// One accident as a single Get returns it.
    /// </summary>
    internal sealed class Accident
    {
        public int AccidentId
        {
            get;
            set;
        }

        public int CarId
        {
            get;
            set;
        }

        public int? DriverId
        {
            get;
            set;
        }

        /// <summary>
        /// The lease the car was with when this happened, once it has been
        /// linked.
        /// </summary>
        public int? LeaseId
        {
            get;
            set;
        }

        public DateTime AccidentDate
        {
            get;
            set;
        }

        /// <summary>
        /// A whole-number column, or null when it has no value.
        /// </summary>
        public int? Number(string column)
        {
            object value = this[column];
            // Only a missing key or a stored null gives null; the string "12" gives 12, and a
            // decimal is rounded to the nearest even whole number, so 2.5 gives 2.
            return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public DateTime? ClosedOn
        {
            get;
            set;
        }

        public int? AccountEntryId
        {
            get;
            set;
        }

        public int? RepairId
        {
            get;
            set;
        }

        public DateTime CreatedAt
        {
            get;
            set;
        }

        /// <summary>
        /// The columns the form fills in, by name.
        /// </summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The getter returns null for a column never set, and the setter adds or overwrites;
        /// because keys ignore case, "claimno" and "ClaimNo" are the same entry.
        /// </summary>
        public object this[string column]
        {
            get
            {
                object value;
                return Values.TryGetValue(column, out value) ? value : null;
            }
            set
            {
                Values[column] = value;
            }
        }

        /// <summary>
        /// For joins, from Cars and Drivers.
        /// </summary>
        public string PlateNo
        {
            get;
            set;
        }

        public string CarText
        {
            get;
            set;
        }

        public string DriverName
        {
            get;
            set;
        }

        public int FileCount
        {
            get;
            set;
        }

        public bool IsOpen
        {
            // Anything other than "Closed" in any case counts as open, so a null status is open
            // and "closed" is not.
            get { return !String.Equals(Status, "Closed", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// A new Accident starts as "Open" until Status is set.
        /// </summary>
        public string Status
        {
            get;
            set;
        } = "Open";

        // ---- Readings of the Values columns, so the PDF and the screen do not
        // each reimplement parsing them.

        public string Text(string column)
        {
            object value = this[column];
            // Never null and always trimmed; formatting uses the current culture, so a stored date
            // or decimal reads as the machine shows it.
            return value == null ? "" : Convert.ToString(value, CultureInfo.CurrentCulture).Trim();
        }

        public decimal? Money(string column)
        {
            object value = this[column];
            // Invariant culture means a stored string is parsed the same way on every machine.
            return value == null ? (decimal?)null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        public DateTime? Date(string column)
        {
            object value = this[column];
            // The stored value must already be a DateTime; the cast does no parsing.
            return value == null ? (DateTime?)null : (DateTime)value;
        }

        /// <summary>
        /// Where the claim stands, in words for the list and the window alike.
        /// </summary>
        public string ClaimStage
        {
            get
            {
                // The checks run in order and the first match wins, all as exact case-sensitive
                // comparisons; any InsurancePaid above zero gives "Paid - not closed" even when
                // ClaimStatus is "Denied", and WhoPays "Driver" gives the no-claim wording even
                // when a claim number is filled in.
                string claim = Text("ClaimStatus");

                if (Money("InsurancePaid").GetValueOrDefault() > 0m || claim == "Paid")
                {
                    return "Paid - not closed";
                }
                if (claim == "Denied")
                {
                    return "Claim denied";
                }
                if (Text("WhoPays") == "Our company" || Text("WhoPays") == "Driver")
                {
                    return "No claim (we / driver pay)";
                }
                // With no claim number, no claim date and a status that is empty or "Not filed",
                // the result is "Not claimed yet"; a claim number alone is enough for "Claimed -
                // waiting".
                if (Text("ClaimNo").Length == 0 && !Date("ClaimDate").HasValue && (claim.Length == 0 || claim == "Not filed"))
                {
                    return "Not claimed yet";
                }
                return "Claimed - waiting";
            }
        }

        /// <summary>
        /// What the driver still owes, never negative.
        /// </summary>
        public decimal DriverStillOwes
        {
            get
            {
                decimal? owes = Money("DriverOwes");
                decimal? paid = Money("DriverPaid");
                // A missing amount counts as zero and overpayment is clamped: owes 300 with paid
                // 350 gives 0, owes 300 with paid empty gives 300, and owes empty with paid 50
                // gives 0.
                return Math.Max(0m, (owes ?? 0m) - (paid ?? 0m));
            }
        }
    }

    /// <summary>
    /// One piece of paper kept against an accident: a police report, an accident
    /// report, an insurance letter, a photo.
    /// </summary>
    internal sealed class AccidentFile
    {
        public int FileId
        {
            get;
            set;
        }

        /// <summary>
        /// Matches Accident.AccidentId of the accident the file belongs to; nothing in this class
        /// checks that the accident exists.
        /// </summary>
        public int AccidentId
        {
            get;
            set;
        }

        public string Kind
        {
            get;
            set;
        }

        public string FilePath
        {
            get;
            set;
        }

        public string OriginalName
        {
            get;
            set;
        }

        public DateTime AddedOn
        {
            get;
            set;
        }
    }
}
