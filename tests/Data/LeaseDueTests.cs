/*
 * Tests the per-lease amounts owed and the day's work summary, both computed for a given day.
 * RunningLeases returns only leases already started on that day. It totals payments for the
 * lease's driver and car, adjustments and weeks due into a balance and status. Today.Get counts
 * late drivers, invoices due, waiting tolls and active and free cars on the same day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class LeaseDueTests
    {
        /// <summary>
        /// This date is a Monday, so whole-week offsets land on Mondays.
        /// </summary>
        static readonly DateTime Mon = new DateTime(2026, 6, 1);
        public LeaseDueTests() { Db.ClearAll(); }

        [Fact]
        public void Running_leases_show_what_each_owes_as_of_a_day()
        {
            var store = Db.Store();
            int car = Db.Car("AB123"), other = Db.Car("ZZ9"), ana = Db.Driver("Ana", "Diaz"), bo = Db.Driver("Bo", "Li");
            int lease = Db.Lease(car, ana, Mon, Mon.AddDays(60), 300m);
            // This lease starts on day 30 and is not returned for day 16.
            Db.Lease(other, bo, Mon.AddDays(30), Mon.AddDays(60));                            // not started yet
            store.Accounts.Add(new AccountEntry { EntryType = 'R', EntryDate = Mon, DriverId = ana, CategoryId = 1, Amount = 300m });
            // This payment is for the other car and is excluded from Paid.
            store.Accounts.Add(new AccountEntry { EntryType = 'R', EntryDate = Mon.AddDays(7), DriverId = ana, CarId = other, CategoryId = 1, Amount = 99m });
            int invoice = store.Invoices.CreateFor(lease, Mon.AddDays(7));
            store.Invoices.AddAdjustment(invoice, 20m, "Cleaning");

            // By day 16, the weeks starting on days 0, 7 and 14 are due.
            LeasePayment due = store.LeasePayments.RunningLeases(Mon.AddDays(16)).Single();
            Assert.Equal(lease, due.LeaseId);
            Assert.Equal("Ana Diaz", due.DriverName);
            Assert.Equal("AB123   Toyota Camry", due.CarText);                            // no year
            Assert.Equal(300m, due.Paid);                                                    // the payment for the other car is not counted
            Assert.Equal(Mon, due.LastPayment);
            Assert.Equal(20m, due.Adjustments);
            Assert.Equal(3, due.WeeksDue);
            // 3 weeks at 300 plus the 20 charge, less the 300 paid, gives 620.
            Assert.Equal(620m, due.Balance);
            Assert.Equal(PaymentStatus.TwoPlusWeeksLate, due.Status);                        // the charge left the first week short
        }

        [Fact]
        public void Todays_work_is_counted()
        {
            var store = Db.Store();
            int car = Db.Car("AB123"), free = Db.Car("ZZ9"), ana = Db.Driver("Ana", "Diaz");
            int lease = Db.Lease(car, ana, Mon, Mon.AddDays(60), 300m);
            store.Leases.SetIdleReason(free, "Repairs", null, null);
            store.Invoices.CreateFor(lease, Mon);
            store.Tolls.AddTolls(new[] { new Toll { PlateNumber = "AB123", TollDateTime = Mon.AddDays(2), ChargeDateTime = Mon.AddDays(3), AmountCharged = 4.25m, TransactionId = "T1" } });
            store.Tolls.Match();

            // On day 14 there are three weeks due and no payments, so the late amount is 3 × 300 =
            // 900.
            TodayWork work = store.Today.Get(Mon.AddDays(14));
            Assert.Equal(1, work.LateDrivers);
            Assert.Equal(900m, work.LateOwed);
            Assert.Equal(1, work.InvoicesDue);                                               // the week due today has no invoice yet
            // The toll is still counted as waiting after Match.
            Assert.Equal(1, work.TollsWaiting);
            Assert.Equal(4.25m, work.TollsAmount);
            Assert.Equal(Mon.AddDays(2), work.NewestToll);
            Assert.Equal(2, work.ActiveCars);
            Assert.Equal(1, work.FreeCars);
            // The free car has an idle reason, so it is not counted as a free car without a
            // reason.
            Assert.Equal(0, work.FreeCarsNoReason);
        }
    }
}
