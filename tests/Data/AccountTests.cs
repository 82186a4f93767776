using System;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class AccountTests
    {
        static readonly DateTime Mon = new DateTime(2026, 6, 1);
        public AccountTests() { Db.ClearAll(); }

        [Fact]
        public void Entries_are_added_listed_updated_totalled_and_deleted()
        {
            var store = Db.Store();
            var accounts = store.Accounts;
            int rent = store.Categories.AddCategory('R', "Rent"), fuel = store.Categories.AddCategory('P', "Fuel");
            int gas = store.Categories.AddSubCategory(fuel, "Gas");
            int party = store.Parties.Add("Shell", null, null);
            int driver = Db.Driver("Ana", "Diaz"), car = Db.Car("AB123");
            int paid = accounts.Add(new AccountEntry { EntryType = 'R', EntryDate = Mon, DriverId = driver, CarId = car, CategoryId = rent, Amount = 300m, PaymentMethod = "Cash" });
            accounts.Add(new AccountEntry { EntryType = 'P', EntryDate = Mon.AddDays(1), PartyId = party, CategoryId = fuel, SubCategoryId = gas, Amount = 40.25m });
            int p2 = accounts.Add(new AccountEntry { EntryType = 'P', EntryDate = Mon.AddDays(2), PartyId = party, CategoryId = fuel, SubCategoryId = gas, Amount = 9.75m });
            accounts.Add(new AccountEntry { EntryType = 'P', EntryDate = Mon.AddDays(40), CategoryId = fuel, Amount = 1m });

            AccountEntry received = accounts.GetEntries('R', Mon, Mon.AddDays(6)).Single();
            Assert.Equal("Ana Diaz", received.FromOrTo);
            Assert.Equal("Rent", received.CategoryName);
            Assert.Equal("Cash", received.PaymentMethod);
            var bought = accounts.GetEntries('P', Mon, Mon.AddDays(6));
            Assert.Equal(new[] { "Shell", "Shell" }, bought.Select(e => e.FromOrTo));
            Assert.Equal("Gas", bought[0].SubCategoryName);

            received.Amount = 350m;
            Assert.True(accounts.Update(received));
            var totals = accounts.Totals(Mon, Mon.AddDays(6));
            Assert.Equal(new[] { 'R', 'P' }, totals.Select(t => t.EntryType));
            Assert.Equal(350m, totals[0].Total);
            Assert.Equal(2, totals[1].Entries);
            Assert.Equal(50m, totals[1].Total);

            Assert.True(accounts.Delete(p2));
            Assert.False(accounts.Delete(p2));
            Assert.Single(accounts.GetEntries('P', Mon, Mon.AddDays(6)));
        }

        [Fact]
        public void The_car_and_last_payer_of_a_driver_are_found()
        {
            var store = Db.Store();
            int ana = Db.Driver("Ana", "Diaz"), old = Db.Car("OLD1"), now = Db.Car("NEW2");
            Db.Lease(old, ana, Mon, Mon.AddDays(6));
            Db.Lease(now, ana, Mon.AddDays(10), Mon.AddDays(30));
            Assert.Equal(old, store.Accounts.CarOfDriver(ana, Mon.AddDays(8)));                // the most recently ended
            Assert.Equal(now, store.Accounts.CarOfDriver(ana, Mon.AddDays(12)));
            Assert.Null(store.Accounts.CarOfDriver(ana, Mon.AddDays(-1)));

            int rent = store.Categories.AddCategory('R', "Rent");
            int uber = store.Parties.Add("Uber", null, null);
            Assert.Null(store.Accounts.LastPartyOfDriver(ana));
            store.Accounts.Add(new AccountEntry { EntryType = 'R', EntryDate = Mon, DriverId = ana, PartyId = uber, CategoryId = rent, Amount = 5m });
            Assert.Equal(uber, store.Accounts.LastPartyOfDriver(ana));
        }
    }
}
