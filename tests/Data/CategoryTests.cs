using System;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class CategoryTests
    {
        public CategoryTests() { Db.Clear("AccountEntries", "SubCategories", "Categories"); }

        [Fact]
        public void Categories_and_sub_categories_are_added_and_listed()
        {
            var repo = Db.Store().Categories;
            int fuel = repo.AddCategory('P', "Fuel");
            int rent = repo.AddCategory('R', "Rent");
            repo.AddSubCategory(fuel, "diesel");
            repo.AddSubCategory(fuel, "Gas");

            var all = repo.GetAll();
            Assert.Equal(new[] { rent, fuel }, all.Select(c => c.CategoryId));        // Receivable first
            Assert.Equal('P', all[1].CategoryType);
            Assert.Equal(new[] { "diesel", "Gas" }, all[1].SubCategories.Select(s => s.Name));
        }

        [Fact]
        public void Duplicate_names_are_refused_in_any_letter_case()
        {
            var repo = Db.Store().Categories;
            int fuel = repo.AddCategory('P', "Fuel");
            repo.AddCategory('R', "fuel");                                              // other type: allowed
            repo.AddSubCategory(fuel, "Gas");
            Assert.Throws<DuplicateNameException>(() => repo.AddCategory('P', "FUEL"));
            Assert.Throws<DuplicateNameException>(() => repo.AddSubCategory(fuel, "gas"));
            Assert.Throws<DuplicateNameException>(() => repo.MoveCategory(fuel, 'R', "Fuel"));
        }

        [Fact]
        public void A_category_moves_and_is_deleted_with_its_sub_categories()
        {
            var store = Db.Store();
            var repo = store.Categories;
            int fuel = repo.AddCategory('P', "Fuel");
            int gas = repo.AddSubCategory(fuel, "Gas");
            store.Accounts.Add(new AccountEntry { EntryType = 'P', EntryDate = DateTime.Today, CategoryId = fuel, Amount = 1m });
            store.Accounts.Add(new AccountEntry { EntryType = 'P', EntryDate = DateTime.Today, CategoryId = fuel, SubCategoryId = gas, Amount = 2m });
            Assert.Equal(2, repo.EntriesUsing(fuel, null));
            Assert.Equal(1, repo.EntriesUsing(null, gas));
            Assert.Equal(0, repo.EntriesUsing(null, null));

            repo.MoveCategory(fuel, 'R', "Fuel");
            Assert.Equal('R', repo.GetAll().Single().CategoryType);

            repo.DeleteCategory(fuel);
            Assert.Empty(repo.GetAll());
            Assert.Equal(0, (int)Db.Scalar("SELECT COUNT(*) FROM dbo.SubCategories"));
        }
    }
}
