/*
 * Holds one receivable or payable entry with the ids it refers to, plus display names filled from
 * joined tables. PartyName, DriverName, CarText and the category names are for display only.
 * FromOrTo prefers the party name and otherwise falls back to the driver's name or "".
 * AccountTotal holds one grouped row: the entry type, the category and sub category names, how
 * many entries there are, and their summed amount.
 */
using System;

namespace OBLEBEX.Data
{
    /// <summary>
    /// One receivable or payable, and what it's about: a driver, a car, both, or another party.
    /// </summary>
    internal sealed class AccountEntry
    {
        /// <summary>
        /// These use the same letters as Category.Receivable and Category.Payable, but they are
        /// separate constants for EntryType.
        /// </summary>
        public const char Received = 'R';
        public const char Paid = 'P';

        public int EntryId { get; set; }
        public char EntryType { get; set; }
        public DateTime EntryDate { get; set; }
        // A party other than a driver; its name comes from a join.
        public int? PartyId { get; set; }
        public int? DriverId { get; set; }
        public int? CarId { get; set; }
        public int CategoryId { get; set; }
        public int? SubCategoryId { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; }
        public string Reference { get; set; }
        public string Notes { get; set; }

        // FromOrTo is the party's name when there is one, otherwise the driver's name.
        public string PartyName { get; set; }
        public string DriverName { get; set; }
        public string CarText { get; set; }
        public string CategoryName { get; set; }
        public string SubCategoryName { get; set; }
        /// <summary>
        /// Example: PartyName "  " with DriverName null gives "", and PartyName "Garage" gives
        /// "Garage" whatever DriverName holds.
        /// </summary>
        public string FromOrTo { get { return string.IsNullOrWhiteSpace(PartyName) ? DriverName ?? "" : PartyName; } }
    }

    internal sealed class AccountTotal
    {
        public char EntryType { get; set; }
        public string CategoryName { get; set; }
        public string SubCategoryName { get; set; }
        public int Entries { get; set; }
        public decimal Total { get; set; }
    }
}
