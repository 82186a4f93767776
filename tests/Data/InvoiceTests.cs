/*
 * Tests the weekly invoice repository against the database. The company row, car and driver are
 * set up in the constructor, which xUnit runs again for each test. Leases start on a Monday at
 * rates of 700 or 350 a week, so each day is worth a seventh and the amounts are easy to check.
 * The tests cover invoices made when due or for a chosen week, toll and fee totals, adjustments,
 * due-day changes, car swaps and early car returns.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel with each other, so tests that
    /// share the database do not interfere.
    /// </summary>
    [Collection("Database")]
    public class InvoiceTests
    {
        /// <summary>
        /// This date is a Monday. Offsets of 7 and 14 land on later Mondays, 3 lands on a Thursday,
        /// 13 on a Sunday and 16 on the Wednesday of the third week.
        /// </summary>
        static readonly DateTime Mon = new DateTime(2026, 6, 1);
        readonly DataStore store = Db.Store();
        readonly int car, driver;

        public InvoiceTests()
        {
            Db.ClearAll();
            // The weekly toll fee of 3 with TollFeeEveryWeek false is what the first test relies
            // on: the fee appears only on the invoice that carries tolls.
            store.Table(Tables.Company).Add(new Dictionary<string, object> { { "CompanyName", "Acme" }, { "WeeklyTollFee", 3m }, { "TollFeeEveryWeek", false } });
            car = Db.Car("AB123");
            driver = Db.Driver("Ana", "Diaz");
        }

        /// <summary>
        /// Reads one invoice by id across all dates. Single throws unless exactly one row comes
        /// back, so this also checks that the id still exists.
        /// </summary>
        InvoiceRecord Only(int id) { return store.Invoices.GetInvoices(DateTime.MinValue, DateTime.MaxValue, id).Single(); }

        [Fact]
        public void Due_invoices_are_made_with_part_weeks_balances_and_tolls()
        {
            // At 700 a week the lease is worth 100 a day.
            int lease = Db.Lease(car, driver, Mon, Mon.AddDays(16), 700m);                  // ends on a Wednesday
            store.Accounts.Add(new AccountEntry { EntryType = 'R', EntryDate = Mon.AddDays(1), DriverId = driver, CategoryId = 1, Amount = 700m });
            // The plate is written with a hyphen, unlike the car's AB123, but the toll is still
            // tied to this lease (see the LeaseId check below). It falls in the second week.
            store.Tolls.AddTolls(new[] { new Toll { PlateNumber = "AB-123", TollDateTime = Mon.AddDays(8).AddHours(10), ChargeDateTime = Mon.AddDays(9), AmountCharged = 2.5m, TransactionId = "T1" } });

            store.Invoices.CreateFor(lease, Mon);
            // The week-one invoice already exists, so 2 counts the weeks starting on days 7 and
            // 14. The repeated call returns 0, which shows that due weeks are not invoiced twice.
            Assert.Equal(2, store.Invoices.CreateDueInvoices(Mon.AddDays(16)));             // the weeks since the last invoice
            Assert.Equal(0, store.Invoices.CreateDueInvoices(Mon.AddDays(16)));
            var all = store.Invoices.GetInvoices(Mon.AddDays(-7), Mon.AddDays(21)).OrderBy(i => i.WeekStart).ToList();
            Assert.Equal(new[] { Mon, Mon.AddDays(7), Mon.AddDays(14) }, all.Select(i => i.WeekStart));
            // Each previous balance is 700 higher than the one before, one week's rent each time,
            // with the single 700 payment counted from the first invoice on.
            Assert.Equal(new decimal[] { -700, 0, 700 }, all.Select(i => i.PreviousBalance));
            Assert.Equal(300m, all[2].RentAmount);                                           // 3 of 7 days
            Assert.Equal(3, all[2].Days);
            Assert.Equal(Mon.AddDays(16), all[2].WeekEnd);
            // The toll is dated in the second week but is counted on the third invoice, not the
            // second.
            Assert.Equal(1, all[2].TollCount);
            Assert.Equal(2.5m, all[2].Tolls);
            Assert.Equal(3m, all[2].TollFee);
            Assert.Equal(0m, all[1].TollFee);
            Assert.Equal(lease, store.Tolls.GetAll().Single().LeaseId);
            Assert.Equal(all[2].InvoiceId, store.Invoices.LatestWeekly(lease).InvoiceId);
        }

        [Fact]
        public void An_invoice_is_made_for_a_chosen_week_and_marked()
        {
            int lease = Db.Lease(car, driver, Mon, Mon.AddDays(60));
            int id = store.Invoices.CreateFor(lease, Mon.AddDays(10));
            // Days 10 and 8 fall in the same week that starts on day 7, so the existing invoice id
            // comes back instead of a new one.
            Assert.Equal(id, store.Invoices.CreateFor(lease, Mon.AddDays(8)));                // the same week again
            Assert.Equal(Mon.AddDays(7), Only(id).WeekStart);
            // The invoice counts as not emailed until SetEmailed is called, after which the same
            // query returns nothing.
            Assert.Single(store.Invoices.DueNotEmailed(Mon.AddDays(7)));

            store.Invoices.SetPdfPath(id, "Invoices/INV.pdf");
            store.Invoices.SetEmailed(id, new DateTime(2026, 6, 7, 8, 30, 0));
            Assert.Equal("Invoices/INV.pdf", Only(id).PdfPath);
            Assert.Equal(new DateTime(2026, 6, 7, 8, 30, 0), Only(id).EmailedAt);
            Assert.Empty(store.Invoices.DueNotEmailed(Mon.AddDays(7)));

            // The second Delete returns false because the row is already gone.
            Assert.True(store.Invoices.Delete(id));
            Assert.False(store.Invoices.Delete(id));
        }

        [Fact]
        public void Charges_and_credits_are_added_to_an_invoice()
        {
            int lease = Db.Lease(car, driver, Mon, Mon.AddDays(60), 350m);
            int id = store.Invoices.CreateFor(lease, Mon);
            int charge = store.Invoices.AddAdjustment(id, 40m, "Cleaning");
            store.Invoices.AddAdjustment(id, -15.5m, "Discount");
            Assert.Equal(new[] { "Cleaning", "Discount" }, store.Invoices.GetAdjustments(id).Select(a => a.Note));
            Assert.Equal(24.5m, Only(id).Adjustments);
            // 350 rent plus 40 minus 15.5 gives 374.5.
            Assert.Equal(374.5m, Only(id).TotalDue);

            Assert.True(store.Invoices.DeleteAdjustment(charge));
            // No invoice has this id, so the database raises the error whose message and number
            // are checked below.
            var ex = Assert.Throws<SqlException>(() => store.Invoices.AddAdjustment(id + 1000, 5m, "x"));
            Assert.Equal("This invoice no longer exists, or it is a paid history invoice.", ex.Errors[0].Message);
            Assert.Equal(50000, ex.Number);
        }

        [Fact]
        public void A_due_day_change_is_planned_and_applied()
        {
            int lease = Db.Lease(car, driver, Mon, Mon.AddDays(60), 700m);
            store.Invoices.CreateFor(lease, Mon);
            DueDayChange plan = store.Invoices.PlanDueDayChange(lease, DayOfWeek.Thursday);
            // Thursday is day 3. The week-one invoice covered Thursday to Sunday, which is 4 days
            // at 100, giving the 400 credit.
            Assert.Equal(Mon.AddDays(3), plan.FirstNewDue);
            Assert.Equal(4, plan.PaidDays);                                                  // Thursday to Sunday were paid
            Assert.Equal(400m, plan.Credit);

            DueDayChange done = store.Invoices.ChangeDueDay(lease, DayOfWeek.Thursday);
            InvoiceRecord first = Only(done.InvoiceId.Value);
            Assert.Equal(Mon.AddDays(3), first.WeekStart);
            // The credit from the plan is applied as a negative adjustment on the first invoice
            // that starts on the new due day.
            Assert.Equal(-400m, first.Adjustments);
            Assert.Equal(Mon.AddDays(3), Db.Scalar("SELECT DueAnchor FROM dbo.Leasing WHERE LeaseId = " + lease));
            // Once the anchor is already on Thursday, planning the same change again throws.
            Assert.Throws<InvalidOperationException>(() => store.Invoices.PlanDueDayChange(lease, DayOfWeek.Thursday));
        }

        [Fact]
        public void A_car_swap_credits_the_day_already_paid_on_the_old_car()
        {
            // The old lease ends on day 13, a Sunday, and the new one starts that same day, so the
            // old car's week-two invoice already paid for one day of the new lease.
            int old = Db.Lease(car, driver, Mon, Mon.AddDays(13), 700m);
            store.Invoices.CreateFor(old, Mon);
            store.Invoices.CreateFor(old, Mon.AddDays(7));
            int swapped = Db.Lease(Db.Car("NEW2"), driver, Mon.AddDays(13), Mon.AddDays(40), 700m);
            InvoiceRecord first = Only(store.Invoices.CreateFor(swapped, Mon.AddDays(13)));
            Assert.Equal(Mon.AddDays(13), first.DueOn);
            InvoiceAdjustment credit = store.Invoices.GetAdjustments(first.InvoiceId).Single();
            // One day at 700 a week is 100, given as a negative amount.
            Assert.Equal(-100m, credit.Amount);
            Assert.Equal("Already paid 06/14 (1 day) on car AB123 (car swap)", credit.Note);
        }

        [Fact]
        public void A_car_that_came_back_shortens_and_removes_invoices()
        {
            int lease = Db.Lease(car, driver, Mon, Mon.AddDays(60), 700m);
            int week1 = store.Invoices.CreateFor(lease, Mon);
            int week2 = store.Invoices.CreateFor(lease, Mon.AddDays(7));
            int week3 = store.Invoices.CreateFor(lease, Mon.AddDays(14));

            // The car came back on day 8, so the second week keeps day 7 and day 8: 2 days at 100
            // gives 200. The lease end moves to day 8 and the week-three invoice is deleted.
            Assert.Equal(1, store.Invoices.CarCameBack(week2, Mon.AddDays(8), true));       // back on the week's 2nd day
            Assert.Equal(200m, Only(week2).RentAmount);
            Assert.Equal(Mon.AddDays(8), store.Leases.Get(lease).EndDate);
            Assert.Empty(store.Invoices.GetInvoices(DateTime.MinValue, DateTime.MaxValue, week3));
            // With the date set before the week starts, the week-two invoice is removed. The
            // week-one invoice keeps its full 700.
            Assert.Equal(1, store.Invoices.CarCameBack(week2, Mon.AddDays(6), false));      // before the week: removed
            Assert.Equal(700m, Only(week1).RentAmount);
            // The invoice was removed by the call above, so a third call fails inside the
            // database.
            var ex = Assert.Throws<SqlException>(() => store.Invoices.CarCameBack(week2, Mon, false));
            Assert.Contains("no longer exists", ex.Message);
        }
    }
}
