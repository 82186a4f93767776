/*
 * Tests the repository for parties. Names are trimmed and checked for duplicates regardless of
 * letter case. The list is sorted ignoring case, each party shows a count of its account entries,
 * and null phone numbers come back as empty text.
 */
using System;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class PartyTests
    {
        /// <summary>
        /// Child tables are listed before their parents.
        /// </summary>
        public PartyTests() { Db.Clear("AccountEntries", "Parties", "SubCategories", "Categories"); }

        [Fact]
        public void Parties_are_added_listed_with_their_entries_and_deleted()
        {
            var store = Db.Store();
            // The spaces around the name are trimmed, so it is listed as "Garage".
            int garage = store.Parties.Add("  Garage ", "555", "");
            int bank = store.Parties.Add("bank", null, "loans");
            int category = store.Categories.AddCategory('P', "Repairs");
            store.Accounts.Add(new AccountEntry { EntryType = 'P', EntryDate = DateTime.Today, PartyId = garage, CategoryId = category, Amount = 12.5m });

            var all = store.Parties.GetAll();
            // "bank" sorts before "Garage" only when letter case is ignored.
            Assert.Equal(new[] { "bank", "Garage" }, all.Select(p => p.Name));          // sorted ignoring case
            Assert.Equal(1, all.Single(p => p.PartyId == garage).Entries);
            Assert.Equal(0, all.Single(p => p.PartyId == bank).Entries);
            // A null phone comes back as an empty string.
            Assert.Equal("", all.Single(p => p.PartyId == bank).Phone);
            Assert.Equal("loans", all.Single(p => p.PartyId == bank).Notes);

            store.Parties.Delete(bank);
            Assert.Equal(new[] { garage }, store.Parties.GetAll().Select(p => p.PartyId));
        }

        [Fact]
        public void A_name_taken_in_other_letter_case_is_refused()
        {
            var store = Db.Store();
            store.Parties.Add("Garage", null, null);
            // The exception message quotes the name that was refused, not the one already stored.
            var ex = Assert.Throws<DuplicateNameException>(() => store.Parties.Add("GARAGE", null, null));
            Assert.Contains("GARAGE", ex.Message);
        }
    }
}
