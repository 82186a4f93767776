using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// A lease invoice: a week of hire at a rate, tolls and fees, adjustments for the week,
    /// an opening balance, and the total due.
    /// </summary>
    internal sealed class LeaseInvoice
    {
        public string InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }
        public DateTime WeekStart { get; set; }

        public DateTime WeekEnd { get; set; }

        public DateTime DueDate { get; set; }

        public int LeaseId { get; set; }
        public DateTime LeaseStart { get; set; }
        public decimal WeeklyRate { get; set; }
        public decimal Rent { get; set; }
        public int? Days { get; set; }

        public bool IsHistory { get; set; }

        public decimal PreviousBalance { get; set; }

        public int TollCount { get; set; }
        public decimal Tolls { get; set; }
        public decimal TollFee { get; set; }
        public decimal NoDeductibleFee { get; set; }

        public List<Line> Adjustments { get; set; } = new List<Line>();     // this week's (may be negative)

        /// <summary>What this week comes to - rent, tolls, their fee, the no-deductible fee and this week's adjustments.</summary>
        public decimal ThisWeek { get { return Rent + Tolls + TollFee + NoDeductibleFee + Adjustments.Sum(a => a.Amount); } }

        public decimal TotalDue { get { return PreviousBalance + ThisWeek; } }

        public string DriverName { get; set; }
        public string DriverAddress { get; set; }
        public string DriverCityLine { get; set; }
        public string DriverPhone { get; set; }
        public string DriverEmail { get; set; }
        public string DriverLicense { get; set; }

        public string CarDescription { get; set; }
        public string PlateNo { get; set; }
        public string Vin { get; set; }
        public string CarColor { get; set; }
        internal sealed class Line
        {
            public string Text { get; set; }
            public decimal Amount { get; set; }
        }
    }
}
