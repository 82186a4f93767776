using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using OBLEBEX.Documents;

namespace OBLEBEX.Data
{
    internal sealed class InvoiceRecord
    {
        public int InvoiceId { get; set; }
        public int LeaseId { get; set; }
        public DateTime WeekStart { get; set; }
        public decimal WeeklyRate { get; set; }
        public decimal PreviousBalance { get; set; }
        public string PdfPath { get; set; }

        public DateTime LeaseStart { get; set; }
        public int DriverId { get; set; }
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

        public string Kind { get; set; }
        public decimal? Rent { get; set; }
        public int? Days { get; set; }
        public DateTime? PeriodEnd { get; set; }
        public DateTime? EmailedAt { get; set; }
        /// <summary>
        /// Kind 'H' marks a history invoice; the queries in these files select weekly invoices by
        /// Kind 'W'.
        /// </summary>
        public bool IsHistory { get { return Kind == "H"; } }
        /// <summary>
        /// The number is the id written in invariant digits, so invoice 42 reads INV-42.
        /// </summary>
        public string Number { get { return "INV-" + InvoiceId.ToString(CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Without a stored PeriodEnd a week runs seven days, so a week starting on a Monday ends
        /// on the following Sunday.
        /// </summary>
        public DateTime WeekEnd { get { return PeriodEnd ?? WeekStart.AddDays(6); } }
        public DateTime? DueOn { get; set; }

        /// <summary>
        /// Without a stored DueOn, rent is due the day before the week starts, so a week starting
        /// Monday is due on Sunday. InvoiceDate then steps back DayOfWeek days: a Wednesday due
        /// date (3) gives the Sunday three days earlier, while history invoices keep the due date
        /// itself.
        /// </summary>
        public DateTime DueDate { get { return DueOn ?? WeekStart.AddDays(-1); } }
        // Weekly bills are dated the Sunday of the week they fall due in.
        public DateTime InvoiceDate { get { return IsHistory ? DueDate : DueDate.AddDays(-(int)DueDate.DayOfWeek); } }

        public int TollCount { get; set; }
        public decimal Tolls { get; set; }
        public decimal TollFee { get; set; }
        public decimal NoDeductibleFee { get; set; }
        /// <summary>
        /// A stored Rent overrides the weekly rate.
        /// </summary>
        public decimal RentAmount { get { return Rent ?? WeeklyRate; } }
        public decimal Adjustments { get; set; }
        public List<InvoiceAdjustment> AdjustmentLines { get; set; } = new List<InvoiceAdjustment>();
        public decimal TotalDue { get { return RentAmount + Tolls + TollFee + NoDeductibleFee + Adjustments; } }

        /// <summary>
        /// Invariant culture keeps the weekday name in English whatever the machine's language.
        /// </summary>
        public string DueDay { get { return DueDate.ToString("dddd", CultureInfo.InvariantCulture); } }

        public LeaseInvoice ToDocument()
        {
            // Rent on the document is RentAmount, so the weekly rate stands in when no Rent is
            // stored. Each adjustment line becomes a text and amount pair.
            return new LeaseInvoice
            {
                InvoiceNumber = Number, InvoiceDate = InvoiceDate, WeekStart = WeekStart, WeekEnd = WeekEnd, DueDate = DueDate,
                LeaseId = LeaseId, LeaseStart = LeaseStart, WeeklyRate = WeeklyRate, PreviousBalance = 0, Rent = RentAmount, Days = Days,
                IsHistory = IsHistory, TollCount = TollCount, Tolls = Tolls, TollFee = TollFee, NoDeductibleFee = NoDeductibleFee,
                Adjustments = AdjustmentLines.ConvertAll(delegate(InvoiceAdjustment a) { return new LeaseInvoice.Line { Text = a.Note, Amount = a.Amount }; }),
                DriverName = DriverName, DriverAddress = DriverAddress, DriverCityLine = DriverCityLine, DriverPhone = DriverPhone,
                DriverEmail = DriverEmail, DriverLicense = DriverLicense, CarDescription = CarDescription, PlateNo = PlateNo,
                Vin = Vin, CarColor = CarColor,
            };
        }
    }

    internal sealed class InvoiceAdjustment
    {
        public int AdjustmentId { get; set; }
        public int InvoiceId { get; set; }
        public decimal Amount { get; set; }
        public string Note { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    internal sealed class DueDayChange
    {
        public int LeaseId { get; set; }
        public DayOfWeek OldWeekday { get; set; }
        public DayOfWeek NewWeekday { get; set; }
        public decimal WeeklyRate { get; set; }
        public DateTime LastDue { get; set; }
        public DateTime LastBilledDay { get; set; }
        public DateTime FirstNewDue { get; set; }
        public bool StartsOnDueDay { get; set; }
        /// <summary>
        /// When the new schedule starts on the due day itself, the new week begins at FirstNewDue;
        /// otherwise it begins the day after. It always spans seven days.
        /// </summary>
        public DateTime NewWeekStart { get { return StartsOnDueDay ? FirstNewDue : FirstNewDue.AddDays(1); } }
        public DateTime NewWeekEnd { get { return NewWeekStart.AddDays(6); } }
        public int PaidDays { get; set; }
        public decimal Credit { get; set; }
        /// <summary>
        /// The credit is taken off the first bill on the new day: a rate of 300 with a credit of
        /// 100 gives a first amount of 200.
        /// </summary>
        public decimal FirstAmount { get { return WeeklyRate - Credit; } }
        public int? InvoiceId { get; set; }
        public string CreditNote
        {
            get
            {
                // Dates print as MM/dd in invariant form, and the day count is singular only for
                // 1, giving for example "(1 day, due day changed to Friday)".
                return "Already paid " + NewWeekStart.ToString("MM/dd", CultureInfo.InvariantCulture) + " - " +
                    LastBilledDay.ToString("MM/dd", CultureInfo.InvariantCulture) + " (" + PaidDays + (PaidDays == 1 ? " day" : " days") +
                    ", due day changed to " + NewWeekday + ")";
            }
        }
    }
}
