/*
 * Describes each report as SQL fragments and turns a choice of fields, a date range and one option
 * into a single SELECT that fills a DataTable. Sources rebuilds ten ReportSource objects on every
 * call. Each holds a FROM clause with fixed table aliases, an ORDER BY, an optional date column,
 * an optional filter, and a list of ReportField expressions written against those aliases.
 * DriverFields, CarFields and LeaseFields produce field sets that can be reused under whatever
 * alias a source gives the joined table. RunByName finds a source by name and its fields by key,
 * then hands them to Run, which builds the WHERE clause, binds the dates as parameters and reads
 * the rows. The result columns are named c0, c1 and so on, in the order the fields were passed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Holds no state. The report definitions exist only as the objects Sources returns, so each
    /// caller works on its own fresh copies.
    /// </summary>
    internal static class MasterReport
    {
        /// <summary>
        /// A receipts total for one driver. string.Format puts a column expression in place of {0},
        /// so the subquery is correlated with whatever alias the calling source uses for the
        /// driver, as the Drivers report does with d.DriverId. Only entries of type 'R' are summed,
        /// and a driver with none gets NULL rather than 0.
        /// </summary>
        const string ReceivedForDriver =
            "(SELECT SUM(e.Amount) FROM dbo.AccountEntries e WHERE e.EntryType = 'R' AND e.DriverId = {0})";

        /// <summary>
        /// Shorthand for one field. Group and label name it for the user and together form its key.
        /// sql is a column expression that may only use aliases present in the source's From. kind
        /// defaults to Text when it is not given.
        /// </summary>
        static ReportField F(string group, string label, string sql, ReportKind kind = ReportKind.Text)
        {
            return new ReportField { Group = @group, Label = label, Sql = sql, Kind = kind };
        }

        // ----- the fields that belong to a driver, by the table (or the alias) behind the row --

        static IEnumerable<ReportField> DriverFields(string d, string group = "Driver")
        {
            // Every expression is prefixed with the alias passed in, so the set works on any
            // source that joins dbo.Drivers under that alias. The group argument becomes part of
            // each field's key.
            yield return F(group, "Driver ID", d + ".DriverId", ReportKind.Number);
            // The trim removes the stray space when a name part is missing. A NULL first name
            // becomes an empty string, so the joined value starts with a space, and LTRIM drops it
            // to leave just the last name.
            yield return F(group, "Driver name", "LTRIM(RTRIM(ISNULL(" + d + ".FirstName, '') + ' ' + ISNULL(" + d + ".LastName, '')))");
            yield return F(group, "First name", d + ".FirstName");
            yield return F(group, "Last name", d + ".LastName");
            yield return F(group, "Phone", d + ".Phone");
            yield return F(group, "Email", d + ".EmailAddress");
            yield return F(group, "Address", d + ".Address");
            yield return F(group, "City", d + ".City");
            yield return F(group, "State", d + ".State");
            yield return F(group, "Zip code", d + ".ZipCode");
            yield return F(group, "Date of birth", d + ".DateOfBirth", ReportKind.Date);
            yield return F(group, "Driver's licence no.", d + ".DriversLicenseNo");
            yield return F(group, "Driver's licence expires", d + ".DriversLicenseExpirationDate", ReportKind.Date);
            yield return F(group, "Chauffeur's licence no.", d + ".ChauffeursLicenseNo");
            yield return F(group, "Chauffeur's licence expires", d + ".ChauffeursLicenseExpirationDate", ReportKind.Date);
            // Active is tested before DriverId. When the outer join found no driver, both are
            // NULL, so the cell is left empty instead of showing 'No'. A real driver whose Active
            // is 0 or NULL shows 'No'.
            yield return F(group, "Driver active", "CASE WHEN " + d + ".Active = 1 THEN 'Yes' WHEN " + d + ".DriverId IS NULL THEN NULL ELSE 'No' END");
            yield return F(group, "Driver added", d + ".DateAdded", ReportKind.Date);
        }

        // ----- the fields that belong to a car, by table (or the alias) of its row -----------

        static IEnumerable<ReportField> CarFields(string c, bool all, string group = "Car")
        {
            // With all false, only the identity and paperwork fields up to the hard card are
            // produced. That shorter set is what the Leases, Invoices, Tickets, Tolls, Payments,
            // Repairs and Accidents reports join in.
            yield return F(group, "Car ID", c + ".CarId", ReportKind.Number);
            yield return F(group, "Plate", c + ".PlateNo");
            // Uses the same trimming as the driver name, so a car with no year loses only its
            // leading space. Gaps between the inner parts are not trimmed.
            yield return F(group, "Car (year make model)", "LTRIM(RTRIM(ISNULL(" + c + ".[Year], '') + ' ' + ISNULL(" + c + ".Make, '') + ' ' + ISNULL(" + c + ".Model, '')))");
            yield return F(group, "Year", c + ".[Year]");
            yield return F(group, "Make", c + ".Make");
            yield return F(group, "Model", c + ".Model");
            yield return F(group, "Color", c + ".Color");
            yield return F(group, "VIN", c + ".VinNo");
            yield return F(group, "I-PASS tag", c + ".IpassTag");
            yield return F(group, "IDOT inspection expires", c + ".IdotInspectionExpiry", ReportKind.Date);
            // The NULL branch comes first, so a row with no joined car stays blank. Otherwise any
            // non-empty picture path counts as on file, and a NULL path is treated like an empty
            // one.
            yield return F(group, "Registration on file", "CASE WHEN " + c + ".CarId IS NULL THEN NULL WHEN ISNULL(" + c + ".RegistrationPicturePath, '') <> '' THEN 'Yes' ELSE 'No' END");
            yield return F(group, "Livery licence expires", c + ".LiveryLicenseExpiry", ReportKind.Date);
            // Gives four outcomes from the two picture paths. Both set gives 'Front and back',
            // only the front gives 'Front only', only the back gives 'Back only', and neither
            // gives 'No'. A row with no joined car gives NULL.
            yield return F(group, "Hard card on file", "CASE WHEN " + c + ".CarId IS NULL THEN NULL WHEN ISNULL(" + c + ".HardCardFrontPicturePath, '') <> '' AND ISNULL(" + c + ".HardCardBackPicturePath, '') <> '' THEN 'Front and back' WHEN ISNULL(" + c + ".HardCardFrontPicturePath, '') <> '' THEN 'Front only' WHEN ISNULL(" + c + ".HardCardBackPicturePath, '') <> '' THEN 'Back only' ELSE 'No' END");
            // Everything after this point reaches only the Cars report, which is the one caller
            // passing all as true.
            if (!all) yield break;

            yield return F(group, "Door code", c + ".DoorCode");
            yield return F(group, "Mileage", c + ".Mileage");
            yield return F(group, "Number of keys", c + ".NumberOfKeys");
            // A NULL Active counts as in use, matching the Cars option ISNULL(c.Active, 1) = 1, so
            // this column and the filter agree. There is no NULL branch for a missing car because
            // this field is produced only where dbo.Cars is the main table.
            yield return F(group, "Car active", "CASE WHEN ISNULL(" + c + ".Active, 1) = 1 THEN 'Yes' ELSE 'No' END");
            yield return F(group, "Out of use / no driver reason", c + ".IdleReason");
            yield return F(group, "Reason note", c + ".IdleNote");
            yield return F(group, "Reason since", c + ".IdleSince", ReportKind.Date);
            // These finance fields use the fixed group 'Purchase and finance' instead of the group
            // argument, so their keys do not change with the group the caller passes.
            yield return F("Purchase and finance", "Date of purchase", c + ".DateOfPurchase", ReportKind.Date);
            yield return F("Purchase and finance", "Purchased from", c + ".PurchasedFrom");
            yield return F("Purchase and finance", "Purchase price", c + ".PurchasePrice", ReportKind.Money);
            yield return F("Purchase and finance", "Financed by", c + ".FinancedBy");
            yield return F("Purchase and finance", "Finance amount", c + ".FinanceAmount", ReportKind.Money);
            yield return F("Purchase and finance", "Rate of interest", c + ".RateOfInterest", ReportKind.Number);
            yield return F("Purchase and finance", "Instalment amount", c + ".InstalmentAmount", ReportKind.Money);
            yield return F("Purchase and finance", "Payment day", c + ".PaymentDate", ReportKind.Number);
            yield return F("Purchase and finance", "Finance account no.", c + ".FinanceAccountNumber");
        }

        // ----- the fields that belong to a lease row -----------------------------------------

        static IEnumerable<ReportField> LeaseFields(string l, string group = "Lease")
        {
            // Lease fields over alias l. The Leases report uses them on dbo.Leasing, while
            // Invoices and Tolls use them on the union of current and archived leases.
            yield return F(group, "Lease no.", l + ".LeaseId", ReportKind.Number);
            yield return F(group, "Lease start", l + ".StartDate", ReportKind.Date);
            yield return F(group, "Lease end", l + ".EndDate", ReportKind.Date);
            yield return F(group, "Weekly rate", l + ".LeaseRate", ReportKind.Money);
            yield return F(group, "Mileage at start", l + ".StartMileage");
            // BETWEEN includes both ends, so a lease counts as running on its start day and on its
            // end day. Today is the database server's date, and a row with no joined lease gives
            // NULL.
            yield return F(group, "Running today", "CASE WHEN " + l + ".LeaseId IS NULL THEN NULL WHEN CAST(GETDATE() AS date) BETWEEN " + l + ".StartDate AND " + l + ".EndDate THEN 'Yes' ELSE 'No' END");
        }

        // ============================================================
        //   The reports, each with its fields, its date and its option.
        // ============================================================
        public static List<ReportSource> Sources()
        {
            // Kept as SQL text so the server evaluates it inside each query. The cast drops the
            // time, so comparisons with date columns treat today as a whole day.
            const string today = "CAST(GETDATE() AS date)";

            // The most recent lease of a car that started by today, and the lease of a driver
            // that covers today.
            string carLease =
                "OUTER APPLY (SELECT TOP 1 x.LeaseId, x.DriverId, x.StartDate, x.EndDate, x.LeaseRate " +
                 "FROM dbo.Leasing x " +
                 "WHERE x.CarId = c.CarId AND x.StartDate <= " + today + " ORDER BY x.StartDate DESC, x.LeaseId DESC) cl ";
            // OUTER APPLY keeps drivers who have no lease covering today, leaving every dl column
            // NULL. If leases overlap today, TOP 1 with this sort keeps the latest start, and the
            // higher LeaseId on a tie. The cars' carLease uses the same tie-break, but it can
            // return a lease that has already ended.
            string driverLease =
                "OUTER APPLY (SELECT TOP 1 x.LeaseId, x.CarId, x.StartDate, x.EndDate, x.LeaseRate " +
                 "FROM dbo.Leasing x " +
                 "WHERE x.DriverId = d.DriverId AND " + today + " BETWEEN x.StartDate AND x.EndDate ORDER BY x.StartDate DESC, x.LeaseId DESC) dl ";

            // ============================================================
            //   Cars, with the driver of the lease that covers today and the last finished lease.
            // ============================================================
            var cars = new ReportSource
            {
                Name = "Cars",
                From = "dbo.Cars c " + carLease +
                           "LEFT JOIN dbo.Drivers cd ON cd.DriverId = CASE WHEN cl.EndDate >= " + today + " THEN cl.DriverId END",
                Order = "c.PlateNo, c.CarId",
                DateLabel = "Date of purchase", DateSql = "c.DateOfPurchase",
                OptionLabel = "Cars in use only", OptionSql = "ISNULL(c.Active, 1) = 1",
                Fields = CarFields("c", true, "Car").ToList()
            };
            // The cl row only has to have started by today, so it may already be over. The Current
            // fields therefore show cl only when EndDate is today or later, and Last lease ended
            // shows it only when EndDate is earlier. The cd join uses the same test, so a car
            // whose latest lease ended yesterday shows no current driver. A car with no lease has
            // every cl column NULL, and all these CASE expressions give NULL.
            cars.Fields.AddRange(new[]
            {
                F("Current lease", "Current driver", "LTRIM(RTRIM(ISNULL(cd.FirstName, '') + ' ' + ISNULL(cd.LastName, '')))"),
                F("Current lease", "Current driver phone", "cd.Phone"),
                F("Current lease", "Current lease no.", "CASE WHEN cl.EndDate >= " + today + " THEN cl.LeaseId END", ReportKind.Number),
                F("Current lease", "Current lease start", "CASE WHEN cl.EndDate >= " + today + " THEN cl.StartDate END", ReportKind.Date),
                F("Current lease", "Current lease end", "CASE WHEN cl.EndDate >= " + today + " THEN cl.EndDate END", ReportKind.Date),
                F("Current lease", "Current weekly rate", "CASE WHEN cl.EndDate >= " + today + " THEN cl.LeaseRate END", ReportKind.Money),
                F("Current lease", "Last lease ended", "CASE WHEN cl.EndDate < " + today + " THEN cl.EndDate END", ReportKind.Date),
                F("Totals", "Number of leases", "(SELECT COUNT(*) FROM dbo.Leasing x WHERE x.CarId = c.CarId)", ReportKind.Number),
                F("Totals", "Number of tickets", "(SELECT COUNT(*) FROM dbo.Tickets x WHERE x.CarId = c.CarId)", ReportKind.Number),
                F("Totals", "Tolls total", "(SELECT SUM(x.AmountCharged) FROM dbo.Tolls x WHERE x.CarId = c.CarId)", ReportKind.Money),
                F("Totals", "Repairs total", "(SELECT SUM(x.Cost) FROM dbo.Repairs x WHERE x.CarId = c.CarId)", ReportKind.Money),
                F("Totals", "Received for this car", "(SELECT SUM(x.Amount) FROM dbo.AccountEntries x WHERE x.EntryType = 'R' AND x.CarId = c.CarId)", ReportKind.Money),
                F("Totals", "Paid out for this car", "(SELECT SUM(x.Amount) FROM dbo.AccountEntries x WHERE x.EntryType = 'P' AND x.CarId = c.CarId)", ReportKind.Money),
            });

            // ============================================================
            //   Drivers, with the lease that covers today.
            // ============================================================
            var drivers = new ReportSource
            {
                Name = "Drivers",
                From = "dbo.Drivers d " + driverLease + "LEFT JOIN dbo.Cars dc ON dc.CarId = dl.CarId",
                Order = "d.FirstName, d.LastName, d.DriverId",
                DateLabel = "Driver added", DateSql = "d.DateAdded",
                OptionLabel = "Active drivers only", OptionSql = "d.Active = 1",
                Fields = DriverFields("d").ToList()
            };
            // dc is joined on dl.CarId, so the Current plate and Current car fields are blank for
            // a driver with no lease covering today. Number of leases counts dbo.Leasing only.
            // Total paid by driver reuses ReceivedForDriver with d.DriverId.
            drivers.Fields.AddRange(new[]
            {
                F("Current lease", "Current plate", "dc.PlateNo"),
                F("Current lease", "Current car", "LTRIM(RTRIM(ISNULL(dc.[Year], '') + ' ' + ISNULL(dc.Make, '') + ' ' + ISNULL(dc.Model, '')))"),
                F("Current lease", "Current lease no.", "dl.LeaseId", ReportKind.Number),
                F("Current lease", "Current lease start", "dl.StartDate", ReportKind.Date),
                F("Current lease", "Current lease end", "dl.EndDate", ReportKind.Date),
                F("Current lease", "Current weekly rate", "dl.LeaseRate", ReportKind.Money),
                F("Totals", "Number of leases", "(SELECT COUNT(*) FROM dbo.Leasing x WHERE x.DriverId = d.DriverId)", ReportKind.Number),
                F("Totals", "Total paid by driver", string.Format(ReceivedForDriver, "d.DriverId"), ReportKind.Money),
                F("Totals", "Last payment", "(SELECT MAX(e.EntryDate) FROM dbo.AccountEntries e WHERE e.EntryType = 'R' AND e.DriverId = d.DriverId)", ReportKind.Date),
                F("Totals", "Number of tickets", "(SELECT COUNT(*) FROM dbo.Tickets x WHERE x.DriverId = d.DriverId)", ReportKind.Number),
            });

            // ============================================================
            //   Leases, with the driver and the car.
            // ============================================================
            var leases = new ReportSource
            {
                Name = "Leases",
                From = "dbo.Leasing l LEFT JOIN dbo.Drivers d ON d.DriverId = l.DriverId " +
                           "LEFT JOIN dbo.Cars c ON c.CarId = l.CarId",
                Order = "l.LeaseId DESC",
                DateLabel = "Lease start", DateSql = "l.StartDate",
                OptionLabel = "Running leases only (today)", OptionSql = today + " BETWEEN l.StartDate AND l.EndDate",
                Fields = LeaseFields("l").Concat(DriverFields("d"))
                                         .Concat(CarFields("c", false)).ToList()
            };
            // Invoiced is the sum of two subqueries: the per-invoice totals and the adjustments.
            // The adjustments part is wrapped in ISNULL, so a lease without adjustments still gets
            // a total. A lease with no invoices makes the first SUM NULL, and then the whole value
            // is NULL. Example: invoices of 300 and 320 plus one adjustment of -20 give 600. Paid
            // since lease start counts the driver's receipts dated on or after the lease start,
            // for this car or with no car, with no upper date bound.
            leases.Fields.AddRange(new[]
            {
                F("Totals", "Number of invoices", "(SELECT COUNT(*) FROM dbo.Invoices x WHERE x.LeaseId = l.LeaseId)", ReportKind.Number),
                F("Totals", "Invoiced (rent + tolls + fees)",
                  "(SELECT SUM(ISNULL(x.Rent, x.WeeklyRate) + x.Tolls + x.TollFee + x.NoDeductibleFee) FROM dbo.Invoices x WHERE x.LeaseId = l.LeaseId)" +
                  " + (SELECT ISNULL(SUM(a.Amount), 0) FROM dbo.InvoiceAdjustments a JOIN dbo.Invoices x ON x.InvoiceId = a.InvoiceId WHERE x.LeaseId = l.LeaseId)", ReportKind.Money),
                F("Totals", "Tolls on this lease", "(SELECT SUM(x.AmountCharged) FROM dbo.Tolls x WHERE x.LeaseId = l.LeaseId)", ReportKind.Money),
                F("Totals", "Paid since lease start",
                  "(SELECT SUM(e.Amount) FROM dbo.AccountEntries e WHERE e.EntryType = 'R' AND e.DriverId = l.DriverId " +
                  "AND e.EntryDate >= l.StartDate AND (e.CarId = l.CarId OR e.CarId IS NULL))", ReportKind.Money),
            });

            // ============================================================
            //   Invoices, with the lease (current or archived), the driver and the car.
            // ============================================================
            var invoices = new ReportSource
            {
                Name = "Invoices",
                From = "dbo.Invoices i LEFT JOIN (" +
                           "SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage " +
                           "FROM dbo.Leasing UNION ALL " +
                           "SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage FROM dbo.LeasingArchive" +
                       ") l ON l.LeaseId = i.LeaseId " +
                       "LEFT JOIN dbo.Drivers d ON d.DriverId = l.DriverId LEFT JOIN dbo.Cars c ON c.CarId = l.CarId",
                Order = "i.WeekStart DESC, i.InvoiceId DESC",
                DateLabel = "Week start", DateSql = "i.WeekStart",
                Fields = new List<ReportField>
                {
                    F("Invoice", "Invoice no.", "'INV-' + CAST(i.InvoiceId AS varchar(12))"),
                    F("Invoice", "Week start", "i.WeekStart", ReportKind.Date),
                    F("Invoice", "Week end", "ISNULL(i.PeriodEnd, DATEADD(day, 6, i.WeekStart))", ReportKind.Date),
                    F("Invoice", "Kind", "CASE i.Kind WHEN 'H' THEN 'Paid history' ELSE 'Weekly' END"),
                    F("Invoice", "Due date", "ISNULL(i.DueOn, DATEADD(day, -1, i.WeekStart))", ReportKind.Date),
                    F("Invoice", "Weekly rate", "i.WeeklyRate", ReportKind.Money),
                    F("Invoice", "Rent", "ISNULL(i.Rent, i.WeeklyRate)", ReportKind.Money),
                    F("Invoice", "Days", "ISNULL(i.Days, 7)", ReportKind.Number),
                    F("Invoice", "Number of tolls", "i.TollCount", ReportKind.Number),
                    F("Invoice", "Tolls", "i.Tolls", ReportKind.Money),
                    F("Invoice", "Toll fee", "i.TollFee", ReportKind.Money),
                    F("Invoice", "No deductible", "i.NoDeductibleFee", ReportKind.Money),
                    // Rent + tolls + toll fee + no deductible of this week.
                    F("Invoice", "This week total",
                      "ISNULL(i.Rent, i.WeeklyRate) + i.Tolls + i.TollFee + i.NoDeductibleFee", ReportKind.Money),
                    F("Invoice", "Previous balance", "i.PreviousBalance", ReportKind.Money),
                    // Previous balance + this week's total; nothing is due on a paid history invoice.
                    F("Invoice", "Total due",
                      "CASE WHEN i.Kind = 'H' THEN 0 ELSE i.PreviousBalance + ISNULL(i.Rent, i.WeeklyRate) + i.Tolls + i.TollFee + i.NoDeductibleFee END", ReportKind.Money),
                    F("Invoice", "Made on", "i.CreatedAt", ReportKind.Date),
                }.Concat(LeaseFields("l"))
                 .Concat(DriverFields("d"))
                 .Concat(CarFields("c", false)).ToList()
            };

            // ============================================================
            //   Tickets, with the driver and the car.
            // ============================================================
            var tickets = new ReportSource
            {
                Name = "Tickets",
                From = "dbo.Tickets t LEFT JOIN dbo.Drivers d ON d.DriverId = t.DriverId " +
                           "LEFT JOIN dbo.Cars c ON c.CarId = t.CarId",
                Order = "t.TicketDateTime DESC, t.TicketId DESC",
                DateLabel = "Ticket date", DateSql = "t.TicketDateTime",
                Fields = new List<ReportField>
                {
                    F("Ticket", "Ticket ID", "t.TicketId", ReportKind.Number),
                    F("Ticket", "Ticket number", "t.TicketNumber"),
                    F("Ticket", "Type", "t.TicketType"),
                    F("Ticket", "Date and time", "t.TicketDateTime", ReportKind.DateTime),
                    F("Ticket", "Place", "t.Place"),
                    F("Ticket", "Issued by", "t.IssuedBy"),
                    F("Ticket", "Recorded on", "t.CreatedAt", ReportKind.Date),
                }.Concat(DriverFields("d")).Concat(CarFields("c", false)).ToList()
            };

            // ============================================================
            //   Tolls, with the lease (current or archived), its driver and the car.
            // ============================================================
            var tolls = new ReportSource
            {
                Name = "Tolls",
                From = "dbo.Tolls tl LEFT JOIN dbo.Cars c ON c.CarId = tl.CarId " +
                           "LEFT JOIN (" +
                               "SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.Leasing " +
                               "UNION ALL " +
                               "SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.LeasingArchive" +
                           ") l ON l.LeaseId = tl.LeaseId " +
                           "LEFT JOIN dbo.Drivers d ON d.DriverId = l.DriverId",
                Order = "tl.TollDateTime DESC, tl.TollId DESC",
                DateLabel = "Toll date", DateSql = "tl.TollDateTime",
                OptionLabel = "Tolls not matched to a lease only", OptionSql = "tl.LeaseId IS NULL",
                Fields = new List<ReportField>
                {
                    F("Toll", "Toll date and time", "tl.TollDateTime", ReportKind.DateTime),
                    F("Toll", "Charged on", "tl.ChargeDateTime", ReportKind.DateTime),
                    F("Toll", "Amount", "tl.AmountCharged", ReportKind.Money),
                    F("Toll", "Type", "tl.TypeOfToll"),
                    F("Toll", "Place (plaza)", "tl.Plaza"),
                    F("Toll", "Direction", "tl.Direction"),
                    F("Toll", "Plate on the toll", "tl.PlateNumber"),
                    F("Toll", "I-PASS no.", "tl.IpassNumber"),
                    F("Toll", "Transaction ID", "tl.TransactionId"),
                    F("Toll", "Billed on invoice", "CASE WHEN tl.InvoiceId IS NULL THEN NULL ELSE 'INV-' + CAST(tl.InvoiceId AS varchar(12)) END")
                }.Concat(LeaseFields("l"))
                 .Concat(DriverFields("d"))
                 .Concat(CarFields("c", false)).ToList()
            };

            // ============================================================
            //   Payments (receivables and payables), with party, category, driver and car.
            // ============================================================
            var entries = new ReportSource
            {
                Name = "Payments (Receivable / Payable)",
                From = "dbo.AccountEntries e LEFT JOIN dbo.Parties pa ON pa.PartyId = e.PartyId " +
                           "LEFT JOIN dbo.Categories cat ON cat.CategoryId = e.CategoryId " +
                           "LEFT JOIN dbo.SubCategories sub ON sub.SubCategoryId = e.SubCategoryId " +
                           "LEFT JOIN dbo.Drivers d ON d.DriverId = e.DriverId LEFT JOIN dbo.Cars c ON c.CarId = e.CarId",
                Order = "e.EntryDate DESC, e.EntryId DESC",
                DateLabel = "Payment date", DateSql = "e.EntryDate",
                OptionLabel = "Receivables only (money in)",
                OptionSql = "e.EntryType = 'R'",
                Fields = new List<ReportField>
                {
                    F("Payment", "Entry no.", "e.EntryId", ReportKind.Number),
                    F("Payment", "Receivable / Payable", "CASE e.EntryType WHEN 'R' THEN 'Receivable' WHEN 'P' THEN 'Payable' ELSE e.EntryType END"),
                    F("Payment", "Date", "e.EntryDate", ReportKind.Date),
                    F("Payment", "Amount", "e.Amount", ReportKind.Money),
                    F("Payment", "Category", "cat.CategoryName"),
                    F("Payment", "Sub-category", "sub.SubCategoryName"),
                    F("Payment", "Paid by / to (party)", "pa.PartyName"),
                    F("Payment", "Method", "e.PaymentMethod"),
                    F("Payment", "Reference", "e.Reference"),
                    F("Payment", "Notes", "e.Notes")
                }.Concat(DriverFields("d")).Concat(CarFields("c", false)).ToList()
            };

            // Repairs joins only the car, so it carries no driver fields. Like Invoices and
            // Tickets, it defines no option.
            var repairs = new ReportSource
            {
                Name = "Repairs",
                From = "dbo.Repairs r LEFT JOIN dbo.Cars c ON c.CarId = r.CarId",
                Order = "r.RepairDate DESC, r.RepairId DESC",
                DateLabel = "Repair date", DateSql = "r.RepairDate",
                Fields = new List<ReportField>
                {
                    F("Repair", "Repair ID", "r.RepairId", ReportKind.Number),
                    F("Repair", "Date", "r.RepairDate", ReportKind.Date),
                    F("Repair", "Mileage", "r.Mileage", ReportKind.Number),
                    F("Repair", "Cost", "r.Cost", ReportKind.Money),
                    F("Repair", "Comments", "r.Comments"),
                }.Concat(CarFields("c", false)).ToList()
            };

            // Parties has no date column and no option, so Run never adds a WHERE clause for it. A
            // from or to passed in is still bound as a parameter, but the query text never refers
            // to it.
            var parties = new ReportSource
            {
                Name = "Parties",
                From = "dbo.Parties p",
                Order = "p.PartyName",
                Fields = new List<ReportField>
                {
                    F("Party", "Party ID", "p.PartyId", ReportKind.Number),
                    F("Party", "Name", "p.PartyName"),
                    F("Party", "Phone", "p.Phone"),
                    F("Party", "Notes", "p.Notes"),
                    F("Totals", "Number of payments", "(SELECT COUNT(*) FROM dbo.AccountEntries x WHERE x.PartyId = p.PartyId)", ReportKind.Number),
                    F("Totals", "Received from party", "(SELECT SUM(x.Amount) FROM dbo.AccountEntries x WHERE x.EntryType = 'R' AND x.PartyId = p.PartyId)", ReportKind.Money),
                    F("Totals", "Paid to party", "(SELECT SUM(x.Amount) FROM dbo.AccountEntries x WHERE x.EntryType = 'P' AND x.PartyId = p.PartyId)", ReportKind.Money),
                }
            };

            // ============================================================
            //   Accidents, with police, other party, claim, damage and money details.
            // ============================================================
            var accidents = new ReportSource
            {
                Name = "Accidents",
                From = "dbo.Accidents ac LEFT JOIN dbo.Drivers d ON d.DriverId = ac.DriverId " +
                           "LEFT JOIN dbo.Cars c ON c.CarId = ac.CarId",
                Order = "ac.AccidentDate DESC, ac.AccidentId DESC",
                DateLabel = "Accident date", DateSql = "ac.AccidentDate",
                OptionLabel = "Open accidents only", OptionSql = "ac.Status <> N'Closed'",
                Fields = new List<ReportField>
                {
                    F("Accident", "Accident ID", "ac.AccidentId", ReportKind.Number),
                    F("Accident", "Date and time", "ac.AccidentDate", ReportKind.DateTime),
                    F("Accident", "Status", "ac.Status"),
                    F("Accident", "Closed on", "ac.ClosedOn", ReportKind.Date),
                    F("Accident", "Location", "ac.Location"),
                    F("Accident", "City", "ac.City"),
                    F("Accident", "Type", "ac.AccidentType"),
                    F("Accident", "Fault", "ac.Fault"),
                    F("Accident", "Weather / road", "ac.Weather"),
                    F("Accident", "What happened", "ac.Description"),
                    F("Accident", "Injuries", "ac.Injuries"),
                    F("Accident", "Drivable", "ac.Drivable"),
                    F("Accident", "Towed", "ac.Towed"),
                    F("Accident", "Towed to", "ac.TowedTo"),
                    F("Accident", "Mileage", "ac.Mileage", ReportKind.Number),
                    F("Accident", "Next step", "ac.NextStep"),
                    F("Accident", "Follow-up date", "ac.FollowUpDate", ReportKind.Date),
                    F("Accident", "Notes", "ac.Notes"),
                    F("Police", "Police report made", "ac.PoliceReport"),
                    F("Police", "Police report no.", "ac.PoliceReportNo"),
                    F("Police", "Police department", "ac.PoliceDept"),
                    F("Police", "Officer", "ac.OfficerName"),
                    F("Police", "Badge no.", "ac.OfficerBadge"),
                    F("Police", "Ticket given to", "ac.TicketGiven"),
                    F("Other party", "Other driver", "ac.OtherName"),
                    F("Other party", "Other driver phone", "ac.OtherPhone"),
                    F("Other party", "Other driver address", "ac.OtherAddress"),
                    F("Other party", "Other driver licence", "ac.OtherLicense"),
                    F("Other party", "Other plate", "ac.OtherPlate"),
                    F("Other party", "Other car", "ac.OtherCar"),
                    F("Other party", "Other insurance", "ac.OtherInsurance"),
                    F("Other party", "Other policy no.", "ac.OtherPolicy"),
                    F("Other party", "Other insurance phone", "ac.OtherInsurancePhone"),
                    F("Other party", "Their claim no.", "ac.OtherClaimNo"),
                    F("Other party", "Witnesses", "ac.Witnesses"),
                    F("Claim", "Our insurance", "ac.OurInsurance"),
                    F("Claim", "Claim no.", "ac.ClaimNo"),
                    F("Claim", "Claim date", "ac.ClaimDate", ReportKind.Date),
                    F("Claim", "Claim status", "ac.ClaimStatus"),
                    F("Claim", "Adjuster", "ac.AdjusterName"),
                    F("Claim", "Adjuster phone", "ac.AdjusterPhone"),
                    F("Claim", "Adjuster email", "ac.AdjusterEmail"),
                    F("Claim", "Insurance paid", "ac.InsurancePaid", ReportKind.Money),
                    F("Claim", "Deductible", "ac.Deductible", ReportKind.Money),
                    F("Claim", "Deductible paid by", "ac.DeductiblePaidBy"),
                    F("Damage and repair", "Damage", "ac.DamageDescription"),
                    F("Damage and repair", "Estimate shop", "ac.EstimateShop"),
                    F("Damage and repair", "Estimate", "ac.EstimateAmount", ReportKind.Money),
                    F("Damage and repair", "Repair shop", "ac.RepairShop"),
                    F("Damage and repair", "In the shop", "ac.RepairIn", ReportKind.Date),
                    F("Damage and repair", "Back from the shop", "ac.RepairOut", ReportKind.Date),
                    F("Damage and repair", "Final repair cost", "ac.RepairCost", ReportKind.Money),
                    F("Money", "Who pays", "ac.WhoPays"),
                    F("Money", "Driver owes", "ac.DriverOwes", ReportKind.Money),
                    F("Money", "Driver paid", "ac.DriverPaid", ReportKind.Money),
                    F("Money", "Days off the road", "ac.DaysOffRoad", ReportKind.Number),
                    F("Money", "Replacement car", "ac.ReplacementCar"),
                    F("Money", "Our cost",
                      "CASE WHEN ISNULL(ac.RepairCost, ac.EstimateAmount) - ISNULL(ac.InsurancePaid, 0) - ISNULL(ac.DriverPaid, 0) > 0 " +
                      "THEN ISNULL(ac.RepairCost, ac.EstimateAmount) - ISNULL(ac.InsurancePaid, 0) - ISNULL(ac.DriverPaid, 0) ELSE 0 END", ReportKind.Money),
                    F("Files", "Number of files", "(SELECT COUNT(*) FROM dbo.AccidentFiles x WHERE x.AccidentId = ac.AccidentId)", ReportKind.Number)
                }.Concat(DriverFields("d")).Concat(CarFields("c", false)).ToList()
            };

            // Names must differ, because RunByName takes the first source whose Name matches
            // exactly. The Accidents option ac.Status <> N'Closed' also leaves out accidents whose
            // Status is NULL, because that comparison is never true for NULL.
            return new List<ReportSource> { cars, drivers, leases, invoices, tickets, tolls, entries, repairs, accidents, parties };
        }

        // -----------------------------------------------------------------------------------

        // The key of a field: its group and its label.
        public static string FieldKey(ReportField field) { return field.Group + "|" + field.Label; }

        /// <summary>
        /// The order of the keys sets the column order. On Leases, the keys 'Lease|Lease no.' and
        /// 'Driver|Driver name' give columns c0 and c1 in that order. A repeated key brings the
        /// same field twice, as two separate columns.
        /// </summary>
        public static DataTable RunByName(string connectionString, string sourceName, IList<string> fieldKeys,
            DateTime? from, DateTime? to, bool option)
        {
            // Sources is rebuilt on every call, so any change to a definition is seen on the next
            // run. A name that matches no source falls through to the exception below.
            var source = Sources().FirstOrDefault(s => s.Name == sourceName);
            if (source == null)
                throw new ArgumentException("There is no report called " + sourceName + ".", "sourceName");

            // A null key list is treated as empty, which Run then rejects with its 'Pick at least
            // one field' error.
            var keys = fieldKeys ?? new List<string>();
            var fields = new List<ReportField>();
            foreach (var key in keys)
            {
                // Keys must match exactly, group and label joined by '|'. The group is what keeps
                // same-label fields apart, for example 'Invoice|Weekly rate' and 'Lease|Weekly
                // rate' on the Invoices report.
                var field = source.Fields.FirstOrDefault(f => FieldKey(f) == key);
                // A single unknown key fails the whole call before any SQL is built.
                if (field == null)
                    throw new ArgumentException(
                        "The " + sourceName + " report has no field " + key + ".", "fieldKeys");

                fields.Add(field);
            }

            return Run(connectionString, source, fields, from, to, option);
        }

        /// <summary>
        /// Builds SELECT columns FROM source.From, an optional WHERE, then ORDER BY source.Order,
        /// and runs it. The fields need not come from RunByName, but their expressions may only
        /// refer to aliases defined in source.From.
        /// </summary>
        public static DataTable Run(string connectionString, ReportSource source, IList<ReportField> fields,
                                    DateTime? from, DateTime? to, bool option)
        {
            // Checked first because an empty column list would leave the SELECT with nothing
            // between SELECT and FROM.
            if (fields == null || fields.Count == 0) throw new ArgumentException("Pick at least one field.", "fields");

            var where = new List<string>();
            // A date condition needs the source to have a DateSql. For a source without one the
            // range is ignored, even though the parameters below are still bound.
            if (source.DateSql != null && from != null) where.Add(source.DateSql + " >= @From");
            // The upper bound is exclusive against the day after to, so datetime columns keep the
            // whole last day. With to on some day, a ticket at 23:59 that day is kept, and one at
            // midnight of the next day is not.
            if (source.DateSql != null && to != null)   where.Add(source.DateSql + " < @ToNext");
            // Passing option as true to a source with no OptionSql has no effect.
            if (option && source.OptionSql != null)     where.Add(source.OptionSql);

            // Columns are named by position rather than by label, so repeated labels and
            // characters such as '|' cannot clash or end up in the SQL. The caller maps column i
            // back to fields[i].
            var columns = string.Join(", ", fields.Select((field, i) => field.Sql + " AS [c" + i + "]"));
            // Conditions are joined with AND, so a full date range plus the option gives three
            // conditions that must all hold.
            var filter = where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "";

            var sql = "SELECT " + columns + " FROM " + source.From + filter + " ORDER BY " + source.Order;

            var table = new DataTable();
            // A timeout of 60 seconds doubles the default 30, leaving room for the per-row
            // subqueries behind the Totals fields.
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 })
            {
                // SqlDbType.Date and .Date drop any time part, so a from of 14:30 on some day
                // still starts at midnight of that day.
                if (from != null) cmd.Parameters.Add("@From", SqlDbType.Date).Value = from.Value.Date;
                // Inclusive range: the last day stays in.
                if (to != null) cmd.Parameters.Add("@ToNext", SqlDbType.Date).Value = to.Value.Date.AddDays(1);

                // The adapter fills from the connection that is already open and leaves it open;
                // the using block closes it.
                conn.Open();
                using (var adapter = new SqlDataAdapter(cmd))
                    adapter.Fill(table);
            }

            // Rows come back in source.Order. Column types follow the SQL results, and a field's
            // ReportKind is not applied here.
            return table;
        }
    }
}
