/*
 * Tests the read-only reports and company settings. The constructor creates one car with a payment
 * day, an instalment and an inspection that expired three days ago. It leases the car to one
 * driver from ten days ago to twenty days ahead at 300. One test runs every master report source,
 * with all its fields, over data added to each area, with and without a date range. Another saves,
 * replaces and clears a company setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class ReportTests
    {
        /// <summary>
        /// Today is read once and shared by every test in the class.
        /// </summary>
        static readonly DateTime Today = DateTime.Today;
        readonly DataStore store = Db.Store();
        readonly int car, driver, lease;

        public ReportTests()
        {
            Db.ClearAll();
            // The car is added through the generic table writer so that it can carry the payment
            // day and inspection expiry the reports read.
            car = store.Table(Tables.Cars).Add(new Dictionary<string, object>
                { { "Make", "Ford" }, { "Model", "Focus" }, { "PlateNo", "AB123" }, { "PaymentDate", 15 }, { "InstalmentAmount", 250m }, { "IdotInspectionExpiry", Today.AddDays(-3) } });
            driver = Db.Driver("Ana", "Diaz");
            lease = Db.Lease(car, driver, Today.AddDays(-10), Today.AddDays(20), 300m);
        }

        [Fact]
        public void The_two_reports_and_expired_inspections_are_read()
        {
            // The second car, added here, does not appear in either report, so each still returns
            // a single row.
            Db.Car("ZZ9", false);
            PaymentDayRow pay = store.Reports.CarsByPaymentDay().Single();
            Assert.Equal(15, pay.PaymentDay);
            Assert.Equal("AB123", pay.PlateNo);
            DriverCarRow row = store.Reports.DriversAndCurrentCars().Single();
            Assert.Equal(lease, row.LeaseId);
            Assert.Equal(300m, row.LeaseAmount);
            Assert.Contains("Ana", row.DriverName);

            ExpiredInspection expired = store.Inspections.Expired(Today).Single();
            Assert.Equal("AB123", expired.Plate);
            Assert.Equal(Today.AddDays(-3), expired.Expired);
            // The expired inspection reports the driver of the car's current lease.
            Assert.Equal("Ana Diaz", expired.Driver);
        }

        [Fact]
        public void Every_master_report_source_runs_with_every_field()
        {
            int invoice = store.Invoices.CreateFor(lease, Today.AddDays(-10));
            store.Invoices.AddAdjustment(invoice, 10m, "Charge");
            store.Tolls.AddTolls(new[] { new Toll { PlateNumber = "AB123", TollDateTime = Today.AddDays(-2), ChargeDateTime = Today.AddDays(-1), AmountCharged = 3m, TransactionId = "T1" } });
            store.Tolls.Match();
            store.Tickets.Add(new Ticket { CarId = car, DriverId = driver, TicketNumber = "N1", TicketDateTime = Today.AddHours(-30) });
            int category = store.Categories.AddCategory('R', "Rent");
            store.Accounts.Add(new AccountEntry { EntryType = 'R', EntryDate = Today.AddDays(-1), DriverId = driver, CarId = car, CategoryId = category, Amount = 300m });
            store.Repairs.Add(new Repair { CarId = car, RepairDate = Today.AddDays(-1), Cost = 90m });
            store.Parties.Add("Garage", null, null);
            store.Accidents.Add(new Accident { CarId = car, DriverId = driver, AccidentDate = Today.AddDays(-1) });

            // Every source must return one column for each field it defines and at least one row.
            // With the date range applied, it must return no more rows than without it.
            foreach (ReportSource source in MasterReport.Sources())
            {
                DataTable all = store.MasterReport(source, source.Fields, null, null, false);
                Assert.Equal(source.Fields.Count, all.Columns.Count);
                Assert.True(all.Rows.Count > 0, source.Name);
                DataTable ranged = store.MasterReport(source, source.Fields, Today.AddDays(-20), Today, true);
                Assert.True(ranged.Rows.Count <= all.Rows.Count, source.Name);
            }
        }

        [Fact]
        public void Company_settings_are_saved_replaced_and_removed()
        {
            var company = store.Company;
            string longText = new string('x', 5000);
            company.SaveSetting(CompanyRepository.EmailWording, "Hello");
            // Saving 5000 characters under the same key replaces the earlier value, leaving one
            // settings row.
            company.SaveSetting(CompanyRepository.EmailWording, longText);
            Assert.Equal(longText, company.GetSetting(CompanyRepository.EmailWording));
            Assert.Equal(1, (int)Db.Scalar("SELECT COUNT(*) FROM dbo.CompanySettings"));
            // Saving an empty string removes the setting, and GetSetting then returns null.
            company.SaveSetting(CompanyRepository.EmailWording, "");
            Assert.Null(company.GetSetting(CompanyRepository.EmailWording));
        }
    }
}
