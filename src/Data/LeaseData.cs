/*
 * Plain data classes for cars, drivers, leases, and the list rows and statuses built from them,
 * with derived text for display. None of them reads the database or files. Their derived
 * properties build labels from the stored strings, treating null or blank parts as absent, so a
 * record with missing fields still shows a readable line.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    #region  Cars

    /// <summary>
    /// One of the company's own cars: their registration plate, year, make and
    /// model, mileage, VIN and colour.
    /// </summary>
    internal sealed class LeaseCar
    {
        public int CarId { get; set; }
        public string PlateNo { get; set; }
        /// <summary>
        /// Year and Mileage are text, kept as entered rather than parsed.
        /// </summary>
        public string Year { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Mileage { get; set; }
        public string VinNo { get; set; }
        public string Color { get; set; }
        public bool Active { get; set; }

        /// <summary>Year Make Model, as the car is described on a lease.</summary>
        public string Description
        {
            // Blank parts are dropped and the rest trimmed: Year "2019", Make " Ford ", Model null
            // gives "2019 Ford"; all blank gives "".
            get { return string.Join(" ", new[] { Year, Make, Model }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())); }
        }

        public override string ToString()
        {
            string plate = string.IsNullOrWhiteSpace(PlateNo) ? "(no plate)" : PlateNo.Trim();
            // Example: plate "ABC123", description "2019 Ford Transit", inactive gives "ABC123  —
            // 2019 Ford Transit  (inactive)".
            return plate + (Description.Length == 0 ? "" : "  —  " + Description)
                 + (Active ? "" : "  (inactive)");
        }
    }

    #endregion

    #region  Drivers

    /// <summary>
    /// The customer being rented the car, with licence number, address and
    /// contact details.
    /// </summary>
    internal sealed class LeaseDriver
    {
        public int DriverId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>Kept as entered.</summary>
        public string LicenseNo { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }

        public string FullName
        {
            get { return string.Join(" ", new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())); }
        }

        public string FullAddress
        {
            get
            {
                // State and zip are joined before trimming, so a missing zip leaves no stray
                // space. Example: Address "A", City "B", State "C", ZipCode "" gives line2 "B, C"
                // and the whole "A, B, C"; all blank gives "".
                string line2 = string.Join(", ", new[] { City, (State ?? "").Trim() + " " + (ZipCode ?? "").Trim() }
                    .Select(s => (s ?? "").Trim()).Where(s => s.Length > 0));
                return string.Join(", ", new[] { (Address ?? "").Trim(), line2 }.Where(s => s.Length > 0));
            }
        }

        /// <summary>
        /// The last four characters of the licence number, letters and digits
        /// only; null when there is no licence number.
        /// </summary>
        public string LicenseLast4
        {
            get
            {
                // Example: "D12-345-678" becomes "D12345678" and gives "5678"; a licence of fewer
                // than four characters is kept whole; "--" gives null.
                string clean = new string((LicenseNo ?? "").Where(char.IsLetterOrDigit).ToArray());
                return clean.Length == 0 ? null : clean.Substring(Math.Max(0, clean.Length - 4));
            }
        }

        public override string ToString()
        {
            string name = FullName.Length == 0 ? "(no name)" : FullName;
            // Relies on LicenseLast4 being null, not empty, when nothing usable remains.
            string lic = LicenseLast4 == null ? "no licence on file" : "licence ending " + LicenseLast4;
            return name + "  —  " + lic + (Active ? "" : "  (inactive)");
        }
    }

    #endregion

    #region  Leases

    /// <summary>
    /// One lease: which car is rented to which driver, the rate, the dates and
    /// times, the odometer reading at collection, the no-deductible fee and
    /// the lease documents.
    /// </summary>
    internal sealed class Lease
    {
        public int LeaseId { get; set; }
        public int CarId { get; set; }
        public int DriverId { get; set; }
        public decimal LeaseRate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// The date the weekly payments are counted from, when it is not the
        /// date the lease starts; null when the start date is used.
        /// </summary>
        public DateTime? DueAnchor { get; set; }

        /// <summary>The day of the week each payment falls on, whether or not the lease begins that day.</summary>
        public DayOfWeek DueWeekday
        {
            // Example: a lease starting on a Wednesday with DueAnchor on a Monday has payments due
            // on Mondays; without DueAnchor they fall on Wednesdays.
            get { return (DueAnchor ?? StartDate).DayOfWeek; }
        }

        /// <summary>The fee for waiving the car's deductible, when one was recorded.</summary>
        public decimal? NoDeductibleFee { get; set; }

        /// <summary>
        /// Whether the car's deductible is waived: only when a fee above zero
        /// is recorded.
        /// </summary>
        public bool NoDeductible { get { return NoDeductibleFee.HasValue && NoDeductibleFee.Value > 0; } }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? ReturnTime { get; set; }
        /// <summary>
        /// Kept as text, as entered.
        /// </summary>
        public string StartMileage { get; set; }
        public string DocumentPath { get; set; }
        /// <summary>The lease agreement as it was signed.</summary>
        public string SignedDocumentPath { get; set; }
    }

    /// <summary>
    /// Pairs a lease with the driver and car texts the list shows.
    /// </summary>
    internal sealed class LeaseListRow
    {
        public Lease Lease { get; set; }
        /// <summary>The driver as shown in the list of leases.</summary>
        public string DriverText { get; set; }
        /// <summary>The car as shown in the list of leases.</summary>
        public string CarText { get; set; }
    }

    /// <summary>How a car stands with regard to leases.</summary>
    internal sealed class CarLeaseStatus
    {
        public bool HasLease { get; set; }
        public bool Leased { get; set; }
        /// <summary>The end of the most recent lease.</summary>
        public DateTime? LastEnd { get; set; }
        public string Driver { get; set; }
        /// <summary>A reason the car cannot be rented out.</summary>
        public string IdleReason { get; set; }
        /// <summary>The detail recorded with the reason.</summary>
        public string IdleNote { get; set; }
        /// <summary>When the car was taken out of service.</summary>
        public DateTime? IdleSince { get; set; }
    }

    /// <summary>A car no longer in the fleet, with what is known about why.</summary>
    internal sealed class InactiveCar
    {
        /// <summary>
        /// Description here is stored text, not derived from Year, Make and Model as on LeaseCar.
        /// </summary>
        public int CarId { get; set; }
        public string PlateNo { get; set; }
        public string Description { get; set; }
        /// <summary>Why it left the fleet; null when it is not known.</summary>
        public string Reason { get; set; }
        public string Note { get; set; }
        public DateTime? Since { get; set; }
        public DateTime? LastLeaseEnd { get; set; }
        public string LastDriver { get; set; }
    }

    #endregion
}
