/*
 * Exercises the generic table access that Db.Store().Table gives for the Cars, Drivers and Company
 * tables. Add returns a new id, Get reads one row back with typed values, Update rewrites it, and
 * GetAll lists rows. The Database collection stops these tests from running in parallel with other
 * tests in that collection that share the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLEBEX.Data;
using Xunit;
using Record = OBLEBEX.Data.Record;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class TableRepositoryTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor leaves the three tables
        /// empty at the start of each fact.
        /// </summary>
        public TableRepositoryTests() { Db.Clear("Cars", "Drivers", "Company"); }

        [Fact]
        public void A_car_is_added_read_back_updated_and_listed()
        {
            var cars = Db.Store().Table(Tables.Cars);
            var values = new Dictionary<string, object>
            {
                { "Make", "Toyota" }, { "Model", "Camry" }, { "Year", "2019" }, { "Active", true },
                { "IdotInspectionExpiry", new DateTime(2027, 3, 31) }, { "PurchasePrice", 12500.5m },
                { "RateOfInterest", 4.125m }, { "PaymentDate", 15 }, { "RegistrationPicturePath", "Cars/r.jpg" }
            };
            int id = cars.Add(values);

            Record car = cars.Get(id);
            Assert.Equal("Camry", car["Model"]);
            Assert.Equal(true, car["Active"]);
            Assert.Equal(new DateTime(2027, 3, 31), car["IdotInspectionExpiry"]);
            // 12500.5m equals 12500.50m, so plain equality would not notice the scale; formatting
            // with the invariant culture shows the stored value comes back with two decimal
            // places.
            Assert.Equal("12500.50", ((decimal)car["PurchasePrice"]).ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(4.125m, car["RateOfInterest"]);
            Assert.Equal(15, car["PaymentDate"]);
            // Color was never given to Add, so a column left out reads back as null.
            Assert.Null(car["Color"]);
            Assert.Equal("Cars/r.jpg", car["RegistrationPicturePath"]);

            // The same dictionary is reused, so Update sends every earlier field again along with
            // the changed Color and Active.
            values["Color"] = "Red"; values["Active"] = false;
            cars.Update(id, values);
            // A second car with only make and model, added after the first, so it must come first
            // in the list below.
            int other = cars.Add(new Dictionary<string, object> { { "Make", "Ford" }, { "Model", "Focus" } });

            List<Record> all = cars.GetAll();
            Assert.Equal(new[] { other, id }, all.Select(r => r.Id));                      // newest first
            Assert.Equal("Red", all[1]["Color"]);
            Assert.Equal(false, all[1]["Active"]);
            // The Ford row was added with no price, so its PurchasePrice lists as null.
            Assert.Null(all[0]["PurchasePrice"]);
            Assert.Null(all[1]["RegistrationPicturePath"]);                                  // lists leave pictures out
        }

        [Fact]
        public void Updating_a_row_that_is_gone_fails()
        {
            var drivers = Db.Store().Table(Tables.Drivers);
            // Id 12345 has no row in the emptied table; Update must throw instead of quietly
            // changing nothing.
            Assert.Throws<InvalidOperationException>(() => drivers.Update(12345, new Dictionary<string, object>
                { { "FirstName", "A" }, { "LastName", "B" }, { "DateAdded", DateTime.Today } }));
        }

        [Fact]
        public void Drivers_keep_times_and_get_their_stamp()
        {
            var drivers = Db.Store().Table(Tables.Drivers);
            var added = new DateTime(2026, 5, 4, 13, 14, 15);
            int id = drivers.Add(new Dictionary<string, object>
                { { "FirstName", "Ana" }, { "LastName", "Diaz" }, { "DateAdded", added }, { "DateOfBirth", new DateTime(1990, 1, 2) } });
            Record d = drivers.Get(id);
            Assert.Equal(added, d["DateAdded"]);
            Assert.Equal(new DateTime(1990, 1, 2), d["DateOfBirth"]);
            // CreatedAt was not supplied but is filled on insert; the five-minute window allows
            // for clock and run time.
            Assert.True((DateTime)d["CreatedAt"] > DateTime.Now.AddMinutes(-5));
            Assert.Null(d["Active"]);
            // Get on an id with no row returns null rather than throwing.
            Assert.Null(drivers.Get(id + 1000));
        }

        [Fact]
        public void The_company_profile_is_saved_and_read()
        {
            var store = Db.Store();
            var company = store.Table(Tables.Company);
            int id = company.Add(new Dictionary<string, object>
                { { "CompanyName", "Acme Cars" }, { "WeeklyTollFee", 5m }, { "TollFeeEveryWeek", true }, { "NoDeductibleFee", 20m } });
            Assert.Equal(id, company.GetAll().Single().Id);
            // store.Company reads the same row through a typed view that exposes CompanyName as
            // Name.
            Assert.Equal("Acme Cars", store.Company.Get().Name);
        }
    }
}
