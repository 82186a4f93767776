/*
 * Tests import of tolls and toll credits. Each batch reports how many rows were inserted, and a
 * repeat of the same transactions adds nothing. Match links each toll to a car by its plate and to
 * the lease that had the car at that moment, and a credit can be linked to an account entry. The
 * database is emptied before each test.
 */
using System;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class TollTests
    {
        static readonly DateTime Mon = new DateTime(2026, 6, 1);
        public TollTests() { Db.ClearAll(); }

        /// <summary>
        /// Builds a toll charged one day after it was incurred; only the id, plate, time, amount
        /// and optional plaza vary between calls.
        /// </summary>
        static Toll T(string id, string plate, DateTime when, decimal amount, string plaza = null)
        {
            return new Toll { TransactionId = id, PlateNumber = plate, TollDateTime = when, ChargeDateTime = when.AddDays(1), AmountCharged = amount, Plaza = plaza };
        }

        [Fact]
        public void Tolls_are_imported_once_and_matched_to_the_lease_that_had_the_car()
        {
            var store = Db.Store();
            // The car is stored as "AB 123" while the file spells it "ab-123" and "AB123", and
            // both must match it, so case, spaces and dashes cannot matter to matching.
            int car = Db.Car("AB 123"), ana = Db.Driver("Ana", "Diaz"), bo = Db.Driver("Bo", "Li");
            // The first lease's last day is day 7 with a noon return, and the second starts that
            // same day at 13:00, so toll A at 11:00 belongs to Ana and toll B at 14:00 to Bo.
            int first = store.Leases.Add(new Lease { CarId = car, DriverId = ana, LeaseRate = 300m, StartDate = Mon, EndDate = Mon.AddDays(7), ReturnTime = new TimeSpan(12, 0, 0) });
            int second = store.Leases.Add(new Lease { CarId = car, DriverId = bo, LeaseRate = 300m, StartDate = Mon.AddDays(7), EndDate = Mon.AddDays(20), StartTime = new TimeSpan(13, 0, 0) });
            var file = new[]
            {
                T("A", "ab-123", Mon.AddDays(7).AddHours(11), 1.5m, "Plaza 1"),              // before the return at noon
                T("B", "AB123", Mon.AddDays(7).AddHours(14), 2m),                              // after the next start
                T("C", "XY999", Mon.AddDays(8), 3m),                                           // no such car
            };
            Assert.Equal(3, store.Tolls.AddTolls(file));
            // The same three transactions a second time insert nothing, so importing an
            // overlapping file twice cannot double-charge.
            Assert.Equal(0, store.Tolls.AddTolls(file));
            store.Tolls.Match();

            var tolls = store.Tolls.GetAll();
            Assert.Equal(new[] { "C", "B", "A" }, tolls.Select(t => t.TransactionId));       // newest first
            Assert.Equal(first, tolls[2].LeaseId);
            Assert.Equal("Ana Diaz", tolls[2].DriverName);
            Assert.Equal("Plaza 1", tolls[2].Plaza);
            Assert.Equal(second, tolls[1].LeaseId);
            Assert.Equal(car, tolls[1].CarId);
            // Toll C's plate matches no car, so it keeps neither a car nor a lease.
            Assert.Null(tolls[0].CarId);
            Assert.Null(tolls[0].LeaseId);
        }

        [Fact]
        public void Credits_are_imported_once_and_linked_to_their_entry()
        {
            var store = Db.Store();
            var credits = new[] { new TollCredit { TransactionId = "C1", AccountNumber = "123", CreditDateTime = Mon, Amount = 20m, CreditType = "Payment" } };
            Assert.Equal(1, store.Tolls.AddCredits(credits));
            Assert.Equal(0, store.Tolls.AddCredits(credits));
            // The category and the entry share the payment type 'P'.
            int category = store.Categories.AddCategory('P', "Tolls");
            int entry = store.Accounts.Add(new AccountEntry { EntryType = 'P', EntryDate = Mon, CategoryId = category, Amount = 20m });

            TollCredit credit = store.Tolls.GetCredits().Single();
            Assert.Null(credit.AccountEntryId);
            // Links the imported credit to the account entry it was booked as.
            store.Tolls.SetCreditEntry(credit.CreditId, entry);
            Assert.Equal(entry, store.Tolls.GetCredits().Single().AccountEntryId);
            store.Accounts.Delete(entry);
            Assert.Null(store.Tolls.GetCredits().Single().AccountEntryId);                     // a dangling link reads as none
        }
    }
}
