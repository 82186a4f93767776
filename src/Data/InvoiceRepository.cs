/*
 * Stores weekly lease invoices in SQL Server through ADO.NET, and each public call opens its own
 * connection. Static date helpers turn a lease's start date or due anchor into week starts and due
 * days. CreateDueInvoices and CreateFor pass those days to Insert or InsertOnDueDay, and both of
 * those end in InsertIn: one SQL batch that skips a week already billed, prorates a part week,
 * carries the running balance and attaches unbilled tolls. The schema may lack optional columns
 * and tables (DueOn, DueAnchor with InvoiceAdjustments, toll billing, NoDeductibleFee,
 * BillingFrom), so most methods first probe them with COL_LENGTH or OBJECT_ID and build their SQL
 * to match. Charges and credits sit in InvoiceAdjustments and are summed into every read;
 * ChangeDueDay plans and applies a weekday move in one serializable transaction, and CarCameBack
 * shortens or removes invoices.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    /// <summary>
    /// One invoice a week per lease.
    /// </summary>
    internal sealed class InvoiceRepository : IInvoiceRepository
    {
        /// <summary>
        /// The only state the repository keeps. Every method that reaches the database opens a
        /// fresh connection from it through Open, so no connection or transaction is shared between
        /// public calls.
        /// </summary>
        private readonly string connectionString;

        // An invoice whose week started on @Week or the day before and still covers @Week.
        private const string SameWeek =
            "WeekStart BETWEEN DATEADD(day, -1, @Week) AND @Week " +
            "AND ISNULL(PeriodEnd, DATEADD(day, 6, WeekStart)) >= @Week";

        /// <summary>
        /// Rejects a null, empty or whitespace string here, so a bad setting fails at construction
        /// rather than at the first query.
        /// </summary>
        public InvoiceRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("A connection string is required.", nameof(connectionString));
            }

            this.connectionString = connectionString;
        }

        /// <summary>
        /// The start of the week containing <paramref name="day"/>. The first week starts the day
        /// after the lease start; every later week starts 7 days after the one before.
        /// </summary>
        public static DateTime WeekStartFor(DateTime leaseStart, DateTime day)
        {
            // Weeks are counted from the day after the lease start, not from the start itself.
            var firstMonday = leaseStart.Date.AddDays(1);
            day = day.Date;

            // Any day up to and including the first week start maps to that first week, so a day
            // before the lease still gets week 0.
            if (day <= firstMonday)
            {
                return firstMonday;
            }

            // Rounds down to whole weeks. Example: a lease starting on day 0 has weeks starting on
            // days 1, 8 and 15; day 10 is 9 days past day 1, 9 / 7 truncates to 1, so the result
            // is day 8.
            return firstMonday.AddDays(7 * (int)(((day - firstMonday).TotalDays) / 7));
        }

        /// <summary>Which week (0, 1, 2 ...) a week start belongs to.</summary>
        public static int WeekNumber(DateTime leaseStart, DateTime weekStart)
        {
            // Counts from the lease start itself, so a week start from WeekStartFor (start + 1 +
            // 7n) gives 7n + 1 days.
            double days = (weekStart.Date - leaseStart.Date).TotalDays;
            // Truncation drops that extra day: start + 1 gives 0, start + 8 gives 1, start + 15
            // gives 2, and anything on or before the start is week 0.
            return days <= 0 ? 0 : (int)(days / 7);
        }

        /// <summary>The first week start on or after <paramref name="day"/>.</summary>
        public static DateTime NextWeekStart(DateTime basis, DateTime day)
        {
            var firstMonday = basis.Date.AddDays(1);
            day = day.Date;

            if (day <= firstMonday)
            {
                return firstMonday;
            }

            // Adding 6 before the integer division rounds up, which makes this the rounding-up
            // twin of WeekStartFor. Example: with the first week starting on day 1, day 8 gives (7
            // + 6) / 7 = 1 and returns day 8 itself; day 10 gives (9 + 6) / 7 = 2 and returns day
            // 15.
            return firstMonday.AddDays(7 * (((int)(day - firstMonday).TotalDays + 6) / 7));
        }

        // The first day on or after day that falls on the given weekday.
        public static DateTime OnOrAfter(DateTime day, DayOfWeek weekday)
        {
            day = day.Date;
            // Adding 7 before the modulo keeps the difference non-negative, because DayOfWeek runs
            // from Sunday = 0 to Saturday = 6. Example: from a Wednesday (3) to Monday (1) is (1 -
            // 3 + 7) % 7 = 5 days; the same weekday gives 0, so day itself is returned.
            return day.AddDays(((int)weekday - (int)day.DayOfWeek + 7) % 7);
        }

        // The due day on or before day, counting whole weeks from basis; basis itself for a
        // day on or before it.
        public static DateTime DueWeekFor(DateTime basis, DateTime day)
        {
            basis = basis.Date;
            day = day.Date;
            // Rounds down to whole weeks from basis. Example: basis day 0 and day 20 give 20 / 7 =
            // 2, so the result is day 14; day 14 returns day 14.
            return day <= basis ? basis : basis.AddDays(7 * (int)((day - basis).TotalDays / 7));
        }
        /// <summary>
        /// The due day on or after day, counted in whole weeks from basis, or basis itself for a
        /// day on or before it; the rounding-up twin of DueWeekFor.
        /// </summary>
        public static DateTime NextDueWeek(DateTime basis, DateTime day)
        {
            basis = basis.Date;
            day = day.Date;
            // Example: basis day 0 and day 15 give (15 + 6) / 7 = 3, so the result is day 21,
            // while day 14 gives 20 / 7 = 2 and returns day 14. A day that is already a due day
            // always maps to itself, and callers rely on that.
            return day <= basis ? basis : basis.AddDays(7 * (((int)(day - basis).TotalDays + 6) / 7));
        }

        // Whether dbo.Invoices has the DueOn column.
        internal static bool HasDueOn(SqlConnection connection, SqlTransaction transaction = null)
        {
            using (var command = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Invoices', 'DueOn') IS NULL THEN 0 ELSE 1 END",
                connection, transaction))
            {
                // COL_LENGTH is NULL when the table or the column is missing, and the CASE yields
                // an int, so the cast matches. Every call is a round trip and nothing is cached,
                // so a column added while the program runs is seen by the next call.
                return (int)command.ExecuteScalar() == 1;
            }
        }

        // Whether the lease, invoice and company tables all have the NoDeductibleFee column.
        internal static bool HasNoDeductible(SqlConnection connection, SqlTransaction transaction = null)
        {
            // If any of the three columns is missing the answer is false, so callers that use the
            // fee read or write it in all three tables together or not at all.
            using (var command = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Leasing', 'NoDeductibleFee') IS NULL " +
                "OR COL_LENGTH('dbo.Invoices', 'NoDeductibleFee') IS NULL " +
                "OR COL_LENGTH('dbo.Company', 'NoDeductibleFee') IS NULL THEN 0 ELSE 1 END",
                connection, transaction))
            {
                return (int)command.ExecuteScalar() == 1;
            }
        }

        // An invoice's due day: its DueOn, or else the day before its week starts.
        internal static string DueSql(bool hasDueOn, string invoice)
        {
            // invoice is the SQL alias the fragment is built for, and it is pasted into the text
            // as given. Without the DueOn column every invoice is due the day before its week
            // starts; with it, a row whose DueOn is NULL falls back to that same rule.
            return hasDueOn ? "ISNULL(" + invoice + ".DueOn, DATEADD(day, -1, " + invoice + ".WeekStart))" : "DATEADD(day, -1, " + invoice + ".WeekStart)";
        }

        // Whether the adjustments table and the lease's DueAnchor column exist.
        internal static bool HasAdjustments(SqlConnection connection, SqlTransaction transaction = null)
        {
            // Both must exist. Callers use this one answer for adjustments and for the anchor, so
            // a database that has only one of them is treated as having neither.
            using (var command = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.InvoiceAdjustments') IS NULL " +
                "OR COL_LENGTH('dbo.Leasing', 'DueAnchor') IS NULL THEN 0 ELSE 1 END",
                connection, transaction))
            {
                return (int)command.ExecuteScalar() == 1;
            }
        }

        // The sum of an invoice's adjustments, or 0 when the adjustments table isn't there.
        internal static string AdjustmentsSql(SqlConnection connection, string invoice)
        {
            // Probes the schema on the connection, outside any transaction, each time the fragment
            // is built. The fallback is typed decimal(18, 2), so the column reads with GetDecimal
            // either way.
            return HasAdjustments(connection)
                ? "(SELECT ISNULL(SUM(a.Amount), 0) FROM dbo.InvoiceAdjustments a WHERE a.InvoiceId = " + invoice + ".InvoiceId)"
                : "CAST(0 AS decimal(18, 2))";
        }

        /// <summary>
        /// The whole weeks between the first week start (the day after the lease start) and
        /// billingFrom, rounded up. It is 0 with no billingFrom or with one on or before the first
        /// week. Example: billingFrom 8 days after the first week start gives (8 + 6) / 7 = 2.
        /// </summary>
        public static int WeeksBefore(DateTime leaseStart, DateTime? billingFrom)
        {
            var firstWeek = leaseStart.Date.AddDays(1);
            if (billingFrom == null || billingFrom.Value.Date <= firstWeek)
            {
                return 0;
            }

            return (((int)(billingFrom.Value.Date - firstWeek).TotalDays) + 6) / 7;
        }

        // The lease's first billed week in SQL: its start date moved on by the whole weeks
        // before @BillingFrom.
        internal static string FirstDueSql(string lease)
        {
            // The SQL counterpart of WeeksBefore, so any command that uses it must bind
            // @BillingFrom. A NULL @BillingFrom makes the comparison unknown, the CASE yields 0,
            // and the result is the start date. Example: @BillingFrom 8 days after the first week
            // start moves the start date on by 14 days.
            return "DATEADD(day, 7 * CASE WHEN @BillingFrom > DATEADD(day, 1, " + lease + ".StartDate) THEN (DATEDIFF(day, DATEADD(day, 1, " + lease + ".StartDate), @BillingFrom) + 6) / 7 ELSE 0 END, " + lease + ".StartDate)";
        }

        /// <summary>
        /// The company's BillingFrom, read from the row with the lowest CompanyId. It is null when
        /// the column is missing, the table has no rows, or the value is NULL.
        /// </summary>
        internal static DateTime? BillingFrom(SqlConnection connection, SqlTransaction transaction = null)
        {
            // The SELECT that names the column runs through sp_executesql. SQL Server compiles the
            // whole batch before it runs the IF, and a direct reference to a missing column of an
            // existing table would fail at compile time.
            using (var command = new SqlCommand(
                "IF COL_LENGTH('dbo.Company', 'BillingFrom') IS NULL SELECT CAST(NULL AS date) " +
                "ELSE EXEC sp_executesql N'SELECT TOP 1 BillingFrom FROM dbo.Company ORDER BY CompanyId'",
                connection, transaction))
            {
                var value = command.ExecuteScalar();
                // ExecuteScalar gives null when there is no row and DBNull for a NULL value; both
                // become null here.
                return value == null || value is DBNull ? (DateTime?)null : (DateTime)value;
            }
        }

        // The Saturday that ends the week (Sunday to Saturday) of today.
        public static DateTime MakeThrough(DateTime today)
        {
            today = today.Date;
            // DayOfWeek counts Sunday as 0, so subtracting it reaches that week's Sunday and 6
            // more days reach its Saturday. Example: a Wednesday (3) goes back 3 days and forward
            // 6, which ends 3 days later; a Saturday returns itself; a Sunday returns 6 days
            // later.
            return today.AddDays(-(int)today.DayOfWeek).AddDays(6);
        }

        /// <summary>
        /// Creates every weekly invoice that has come due, up to the end of the current week, for
        /// each running lease, and returns how many it created. A week that already has an invoice
        /// is skipped and not counted. Each insert commits on its own, so a failure part way leaves
        /// the earlier invoices in place.
        /// </summary>
        public int CreateDueInvoices(DateTime today)
        {
            var through = MakeThrough(today); // Saturday end of the current week
            // Per lease: the id, the week basis (due anchor or start date), the end of its latest
            // weekly period or null, and its end date.
            var leases = new List<Tuple<int, DateTime, DateTime?, DateTime>>();

            using (var connection = Open())
            {
                // Match tolls to leases first, so the new invoices pick them up.
                if (HasTollBilling(connection))
                {
                    new TollRepository(connectionString).Match();
                }

                var billingFrom = BillingFrom(connection);
                // A lease is picked when its end date is on or after the day before floor. Without
                // BillingFrom, that floor is today.
                var floor = billingFrom ?? today.Date;

                // The WHERE also drops leases with a NULL end date, a zero or missing rate, or an
                // end that isn't after the start. Because NULL end dates never pass, GetDateTime
                // on column 3 never meets a NULL.
                using (var command = new SqlCommand(
                    // Weeks run from the lease's due anchor when it has one, else from its start date.
                    (HasAdjustments(connection) ? "SELECT l.LeaseId, ISNULL(l.DueAnchor, l.StartDate), "
                    : "SELECT l.LeaseId, l.StartDate, ") +
                    // The end of the latest weekly invoice's period, if there is one.
                    "       (SELECT TOP 1 ISNULL(i.PeriodEnd, DATEADD(day, 6, i.WeekStart)) FROM dbo.Invoices i WHERE i.LeaseId = l.LeaseId AND i.Kind = 'W' ORDER BY i.WeekStart DESC, i.InvoiceId DESC), " +
                    "       l.EndDate FROM dbo.Leasing l " +
                    "WHERE l.StartDate <= @Through AND DATEADD(day, 1, l.EndDate) >= @Floor AND l.EndDate > l.StartDate AND ISNULL(l.LeaseRate, 0) > 0",
                    connection))
                {
                    command.Parameters.Add("@Through", SqlDbType.Date).Value = through;
                    command.Parameters.Add("@Floor", SqlDbType.Date).Value = floor;

                    // All lease rows are read into memory first, because the reader has to be
                    // closed before the same connection can run the inserts below.
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            leases.Add(Tuple.Create(
                                reader.GetInt32(0),
                                reader.GetDateTime(1),
                                reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2),
                                reader.GetDateTime(3)));
                        }
                    }
                }

                // Counts only invoices that were actually created.
                var count = 0;
                // With DueOn, each invoice's week starts on its due day.
                if (HasDueOn(connection))
                {
                    foreach (var lease in leases)
                    {
                        // In this branch due days fall every 7 days from the basis, and each
                        // invoice's week starts on its due day.
                        var first = lease.Item2.Date;
                        // The latest due day in the current week.
                        var due = DueWeekFor(first, through);
                        // The first due day to bill for this lease.
                        DateTime firstDue;
                        if (lease.Item3 == null)
                        {
                            var start = first;
                            // With no weekly invoice yet and no BillingFrom, DueWeekFor already
                            // returns a due day, which NextDueWeek keeps. Billing then starts at
                            // the due day on or before today, and earlier weeks aren't filled in.
                            // With BillingFrom, it starts at the first due day on or after that
                            // day. Example: basis day 0 and today day 17 give day 14.
                            firstDue = NextDueWeek(start, billingFrom ?? DueWeekFor(first, today.Date));
                        }
                        else
                        {
                            // A billed period that ends on a due day goes on from that day;
                            // otherwise from the first due day after it.
                            if (NextDueWeek(lease.Item2.Date, lease.Item3.Value) == lease.Item3.Value.Date)
                            {
                                // Example: with basis day 0, a period ending on day 14 starts the
                                // next invoice on day 14. That day is billed twice, and
                                // InsertOnDueDay credits it back as already paid.
                                firstDue = lease.Item3.Value.Date;
                            }
                            else
                            {
                                // Example: with basis day 0, a period ending on day 11 gives
                                // NextDueWeek(0, 12), which is day 14.
                                firstDue = NextDueWeek(lease.Item2.Date, lease.Item3.Value.AddDays(1));
                            }
                        }

                        // Keeps a billing start or an old period end from reaching back before the
                        // basis, for example after the due anchor moved later.
                        if (firstDue < first)
                        {
                            firstDue = first;
                        }
                        // One invoice per due day, up to the current week's due day and never past
                        // the lease end. A due day on or before the end is still billed, and
                        // InsertIn prorates that week when the lease ends inside it.
                        for (var day = firstDue; day <= due && day <= lease.Item4; day = day.AddDays(7))
                        {
                            // null means the week already had an invoice, so it isn't counted.
                            if (InsertOnDueDay(connection, lease.Item1, day, billingFrom) != null)
                            {
                                count++;
                            }
                        }
                    }
                    // The DueOn branch returns here. The code below runs only on databases without
                    // that column.
                    return count;
                }

                foreach (var lease in leases)
                {
                    var first = lease.Item2.Date;
                    // through + 1 is the Sunday after the current week, so this is the week start
                    // on or before that Sunday. Example: a lease starting on day 0 has weeks on
                    // days 1, 8 and 15; through on day 13 gives day 14 and the week of day 8.
                    var week = WeekStartFor(first, through.AddDays(1)); // current week

                    DateTime lastWeek;
                    if (lease.Item3 == null)
                    {
                        var leaseStart = first;
                        // WeeksBefore rounds up, so the first billed week is the week start on or
                        // after BillingFrom, or else the week holding tomorrow. Example: start day
                        // 0 and today day 10 give WeekStartFor(0, 11) = day 8; WeeksBefore gives
                        // 1, and billing starts on day 8.
                        lastWeek = first.AddDays(1 + 7 * WeeksBefore(leaseStart,
                            billingFrom ?? WeekStartFor(first, today.Date.AddDays(1))));
                    }
                    else
                    {
                        // The first week start after the last billed day. Example: a period ending
                        // on day 14 gives day 15, and a part week ending on day 11 also gives day
                        // 15.
                        lastWeek = NextWeekStart(first, lease.Item3.Value.AddDays(1));
                    }

                    // Stops at the current week or at the lease end, whichever comes first.
                    for (var day = lastWeek; day <= week && day <= lease.Item4; day = day.AddDays(7))
                    {
                        if (Insert(connection, lease.Item1, day, billingFrom) != null)
                        {
                            count++;
                        }
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Creates this lease's invoice for the week that day falls in, or returns the one
        /// that's already there.
        /// </summary>
        public int CreateFor(int leaseId, DateTime day)
        {
            DateTime start;
            DateTime? anchor;
            using (var connection = Open())
            {
                // DueAnchor is only read when the column exists.
                anchor = null;
                // HasAdjustments also confirms that DueAnchor exists. Without it the query selects
                // a typed NULL, so column 1 always reads as null.
                var hasAnchor = HasAdjustments(connection);
                using (var command = new SqlCommand(
                    "SELECT StartDate, " + (hasAnchor ? "DueAnchor" : "CAST(NULL AS date)") + " FROM dbo.Leasing WHERE LeaseId = @Id", connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = leaseId;
                    using (var reader = command.ExecuteReader())
                    {
                        // Only dbo.Leasing is read, so a lease that exists only in
                        // dbo.LeasingArchive fails here.
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException("Lease " + leaseId + " wasn't found.");
                        }
                        start = reader.GetDateTime(0);
                        if (!reader.IsDBNull(1))
                        {
                            anchor = reader.GetDateTime(1);
                        }
                    }
                }

                // On or before a due day change, only an invoice that already covers the day is returned.
                if (anchor != null && day.Date <= anchor.Value)
                {
                    // New weeks are counted from the anchor, so for a day on or before it nothing
                    // is created: the invoice already covering that day is returned, or the call
                    // throws.
                    using (var command = new SqlCommand(
                        "SELECT TOP 1 InvoiceId FROM dbo.Invoices WHERE LeaseId = @LeaseId AND Kind = 'W' " +
                        "AND WeekStart <= @Day AND ISNULL(PeriodEnd, DATEADD(day, 6, WeekStart)) >= @Day " +
                        "ORDER BY WeekStart DESC", connection))
                    {
                        command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                        command.Parameters.Add("@Day", SqlDbType.Date).Value = day.Date;
                        var invoice = command.ExecuteScalar();
                        if (invoice != null && invoice != DBNull.Value)
                        {
                            return Convert.ToInt32(invoice);
                        }
                    }
                    throw new InvalidOperationException("The lease's due day was changed on " + anchor.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + ", and no invoice billed " + day.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + ". Choose a date after the change.");
                }

                // Read after the anchor check, because that path never creates an invoice.
                DateTime? billingFrom = BillingFrom(connection);
                if (HasDueOn(connection))
                {
                    // Finds any invoice that covers the day, whichever schedule made it. When two
                    // share a WeekStart, the higher id wins.
                    using (var command = new SqlCommand(
                        // The latest invoice whose period holds the day.
                        "SELECT TOP 1 InvoiceId FROM dbo.Invoices WHERE LeaseId = @LeaseId AND Kind = 'W' " +
                        "AND WeekStart <= @Day AND ISNULL(PeriodEnd, DATEADD(day, 6, WeekStart)) >= @Day " +
                        "ORDER BY WeekStart DESC, InvoiceId DESC", connection))
                    {
                        command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                        command.Parameters.Add("@Day", SqlDbType.Date).Value = day.Date;
                        var existing = command.ExecuteScalar();
                        if (existing != null && existing != DBNull.Value)
                        {
                            return Convert.ToInt32(existing);
                        }
                        // The due day on or before day, counted from the anchor when there is one.
                        // Example: basis day 0 and day 17 give day 14.
                        var dueDay = DueWeekFor(anchor ?? start, day);
                        // Weeks due before BillingFrom aren't billed weekly. This branch compares
                        // the due day, while the branch below compares the week start.
                        if (billingFrom != null && dueDay < billingFrom.Value.Date)
                        {
                            throw new InvalidOperationException("The week " + dueDay.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " is before weekly billing started (" + billingFrom.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "), so it is on the lease's paid history invoice. Choose a later date.");
                        }
                        var onDue = InsertOnDueDay(connection, leaseId, dueDay, billingFrom);
                        // null from InsertOnDueDay means an invoice starting on dueDay or the day
                        // before already covers it, and Existing returns that invoice.
                        return onDue ?? Existing(connection, leaseId, dueDay);
                    }
                }

                // Without DueOn the week start comes from WeekStartFor, which is one day after a
                // due day.
                var week = WeekStartFor(anchor ?? start, day);
                if (billingFrom != null && week < billingFrom.Value.Date)
                {
                    throw new InvalidOperationException("The week " + week.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " is before weekly billing started (" + billingFrom.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "), so it is on the lease's paid history invoice. Choose a later date.");
                }
                // Insert wraps InsertIn in its own transaction. When the week is taken it returns
                // null, and Existing finds the invoice that holds it.
                var created = Insert(connection, leaseId, week, billingFrom);
                return created ?? Existing(connection, leaseId, week);
            }
        }
        /// <summary>
        /// True only when the company table has both WeeklyTollFee and TollFeeEveryWeek.
        /// </summary>
        internal static bool HasTollFeeSetting(SqlConnection connection)
        {
            using (var command = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Company', 'WeeklyTollFee') IS NULL OR COL_LENGTH('dbo.Company', 'TollFeeEveryWeek') IS NULL THEN 0 ELSE 1 END", connection))
            {
                return (int)command.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// True only when invoices can carry a toll fee and tolls can point at an invoice.
        /// CreateDueInvoices, GetInvoices and Delete build their SQL on this answer.
        /// </summary>
        internal static bool HasTollBilling(SqlConnection connection)
        {
            using (var command = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Invoices', 'TollFee') IS NULL OR COL_LENGTH('dbo.Tolls', 'InvoiceId') IS NULL THEN 0 ELSE 1 END", connection))
            {
                return (int)command.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// Adds a weekly invoice unless its week is taken. days forces a part week of that length,
        /// always narrows the duplicate check to an exact WeekStart match, and onDueDay stores
        /// DueOn.
        /// </summary>
        private static int? Insert(SqlConnection connection, int leaseId, DateTime week, DateTime? billingFrom,
            int? days = null, SqlTransaction outer = null, bool always = false, bool onDueDay = false)
        {
            // With outer, the work joins the caller's transaction, and the caller commits or rolls
            // it back.
            if (outer != null)
            {
                return InsertIn(connection, outer, leaseId, week, billingFrom, days, always, onDueDay);
            }
            // Disposing the transaction without Commit rolls it back, so an exception in InsertIn
            // leaves nothing behind.
            using (var transaction = connection.BeginTransaction())
            {
                var id = InsertIn(connection, transaction, leaseId, week, billingFrom, days, always, onDueDay);
                transaction.Commit();
                return id;
            }
        }

        /// <summary>
        /// Adds the invoice for a week that starts on its due day. In the same transaction it
        /// credits the days the new week shares with an earlier invoice, so the invoice and its
        /// credits commit together or not at all.
        /// </summary>
        private static int? InsertOnDueDay(SqlConnection connection, int leaseId, DateTime week, DateTime? billingFrom)
        {
            using (var transaction = connection.BeginTransaction())
            {
                var id = InsertIn(connection, transaction, leaseId, week, billingFrom, null, false, true);
                // Credits are added only for a newly created invoice, so a week that is already
                // billed never gets them twice.
                if (id != null && HasAdjustments(connection, transaction))
                {
                    // @PrevEnd is the latest period end among this lease's earlier weekly
                    // invoices. The overlap runs from @Week through @PrevEnd, at most 7 days.
                    // Example: a weekly rate of 350 and an earlier period ending 2 days into the
                    // new week give 3 days and a credit of -ROUND(350 * 3 / 7.0, 0) = -150. An
                    // invoice with a zero rate gets no credit.
                    using (var command = new SqlCommand(
                        // Credit the days of the new week that an earlier invoice already covered.
                        "DECLARE @PrevEnd date = (SELECT MAX(ISNULL(PeriodEnd, DATEADD(day, 6, WeekStart))) FROM dbo.Invoices " +
                        "WHERE LeaseId = @LeaseId AND Kind = 'W' AND WeekStart < @Week AND InvoiceId <> @Id); " +
                        "DECLARE @Paid int = CASE WHEN @PrevEnd >= @Week THEN DATEDIFF(day, @Week, @PrevEnd) + 1 ELSE 0 END; " +
                        "IF @Paid > 7 SET @Paid = 7; " +
                        "IF @Paid > 0 " +
                        "  INSERT INTO dbo.InvoiceAdjustments (InvoiceId, Amount, Note) " +
                        "  SELECT @Id, -ROUND(WeeklyRate * @Paid / 7.0, 0), " +
                        "         'Already paid ' + CASE WHEN @Paid = 1 THEN FORMAT(@Week, 'MM/dd') + ' (1 day)' " +
                        "                                ELSE FORMAT(@Week, 'MM/dd') + ' - ' + FORMAT(@PrevEnd, 'MM/dd') + ' (' + CAST(@Paid AS nvarchar(2)) + ' days)' END + " +
                        "         ' on the last invoice; weeks now start on the due day' " +
                        "  FROM dbo.Invoices WHERE InvoiceId = @Id AND WeeklyRate > 0; " +
                        // A driver whose other lease ended on this lease's start day, with that day
                        // already billed there, gets that day credited as a car swap.
                        "DECLARE @Start date, @Driver int; " +
                        "SELECT @Start = StartDate, @Driver = DriverId FROM dbo.Leasing WHERE LeaseId = @LeaseId; " +
                        "IF @Week = @Start " +
                        "BEGIN " +
                        "  DECLARE @OldPlate nvarchar(50) = (SELECT TOP 1 ISNULL(NULLIF(c.PlateNo, ''), 'lease ' + CAST(o.LeaseId AS nvarchar(10))) " +
                        "    FROM dbo.Leasing o LEFT JOIN dbo.Cars c ON c.CarId = o.CarId " +
                        "    WHERE o.DriverId = @Driver AND o.LeaseId <> @LeaseId AND o.EndDate = @Start " +
                        "      AND EXISTS (SELECT 1 FROM dbo.Invoices i WHERE i.LeaseId = o.LeaseId AND i.Kind = 'W' AND i.WeekStart <= @Start " +
                        "                  AND ISNULL(i.PeriodEnd, DATEADD(day, 6, i.WeekStart)) >= @Start) " +
                        "    ORDER BY o.LeaseId DESC); " +
                        "  IF @OldPlate IS NOT NULL " +
                        "    INSERT INTO dbo.InvoiceAdjustments (InvoiceId, Amount, Note) " +
                        "    SELECT @Id, -ROUND(WeeklyRate / 7.0, 0), 'Already paid ' + FORMAT(@Start, 'MM/dd') + ' (1 day) on car ' + @OldPlate + ' (car swap)' " +
                        "    FROM dbo.Invoices WHERE InvoiceId = @Id AND WeeklyRate > 0; " +
                        "END;", connection, transaction))
                    {
                        command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                        command.Parameters.Add("@Week", SqlDbType.Date).Value = week.Date;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id.Value;
                        // The second part runs only when the new week starts on the lease start
                        // day. It looks for another lease of the same driver that ended that day
                        // and has a weekly invoice covering it, takes the highest such lease id,
                        // and credits one day's rent. The note names that car's plate, or the
                        // lease id when there is no plate.
                        command.ExecuteNonQuery();
                    }
                }
                // Both the invoice and any credits become visible at this commit.
                transaction.Commit();
                return id;
            }
        }

        /// <summary>
        /// Builds and runs one SQL batch that inserts a weekly invoice, fills in its balance,
        /// prorates a part week and attaches tolls. It returns the new id, or null when the lease
        /// already has an invoice for that week.
        /// </summary>
        private static int? InsertIn(SqlConnection connection, SqlTransaction transaction, int leaseId, DateTime week,
            DateTime? billingFrom, int? days, bool always, bool onDueDay = false)
        {
            // Which optional tables and columns this database has.
            bool hasAccountEntries;
            bool hasTolls, hasTollFeeSetting, hasAdjustments;
            // One round trip reads four schema flags. These are the same tests that
            // HasTollBilling, HasTollFeeSetting and HasAdjustments make, run here inside the
            // caller's transaction.
            using (var command = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.AccountEntries') IS NULL THEN 0 ELSE 1 END, " +
                "CASE WHEN COL_LENGTH('dbo.Invoices', 'TollFee') IS NULL OR COL_LENGTH('dbo.Tolls', 'InvoiceId') IS NULL THEN 0 ELSE 1 END, " +
                "CASE WHEN COL_LENGTH('dbo.Company', 'WeeklyTollFee') IS NULL OR COL_LENGTH('dbo.Company', 'TollFeeEveryWeek') IS NULL THEN 0 ELSE 1 END, " +
                "CASE WHEN OBJECT_ID('dbo.InvoiceAdjustments') IS NULL OR COL_LENGTH('dbo.Leasing', 'DueAnchor') IS NULL THEN 0 ELSE 1 END", connection, transaction))
            using (var reader = command.ExecuteReader())
            {
                // The SELECT has no FROM, so it always returns exactly one row.
                reader.Read();
                hasAccountEntries = reader.GetInt32(0) == 1;
                hasTolls = reader.GetInt32(1) == 1;
                hasTollFeeSetting = reader.GetInt32(2) == 1;
                hasAdjustments = reader.GetInt32(3) == 1;
            }
            var hasNoDeductible = HasNoDeductible(connection, transaction);

            // The driver's 'R' entries since the lease's first billed week.
            var previousBalance = hasAccountEntries
                ? "(SELECT ISNULL(SUM(e.Amount), 0) FROM dbo.AccountEntries e WHERE e.EntryType = 'R' AND e.DriverId = l.DriverId " +
                  " AND e.EntryDate >= " + FirstDueSql("l") + " AND (e.CarId = l.CarId OR e.CarId IS NULL))"
                : "0";

            // Everything billed on the lease's weekly invoices so far, with their adjustments.
            var balance = "(SELECT ISNULL(SUM(ISNULL(i.Rent, i.WeeklyRate)" + (hasTolls ? " + i.Tolls + i.TollFee" : "") +
                          (hasNoDeductible ? " + i.NoDeductibleFee" : "") + "), 0) " +
                          " FROM dbo.Invoices i WHERE i.LeaseId = l.LeaseId AND i.Kind = 'W')" +
                          (hasAdjustments ? " + (SELECT ISNULL(SUM(a.Amount), 0) FROM dbo.InvoiceAdjustments a JOIN dbo.Invoices i ON i.InvoiceId = a.InvoiceId " +
                          " WHERE i.LeaseId = l.LeaseId AND i.Kind = 'W')" : "");

            // The lookup overwrites @Fee and @EveryWeek from the company row with the lowest
            // CompanyId. Without those columns, or with no company row, the parameter values bound
            // below stay.
            var feeLookup = hasTollFeeSetting
                ? "SELECT TOP 1 @Fee = ISNULL(WeeklyTollFee, 0), @EveryWeek = TollFeeEveryWeek FROM dbo.Company ORDER BY CompanyId; "
                : "";
            // Tolls of this lease that are dated before @Week and that no invoice holds yet are
            // claimed by the new invoice. TollCount and Tolls are then recounted from every toll
            // that points at it. Example: two tolls with a fee of 2.00 give TollFee 2.00; no tolls
            // give 0 unless @EveryWeek is 1.
            var attach = hasTolls
                // Unbilled tolls from before the week start go on the new invoice, with the toll
                // fee when there are any tolls or the fee is billed every week.
                ? "UPDATE dbo.Tolls SET InvoiceId = @New " +
                  "WHERE LeaseId = @LeaseId AND InvoiceId IS NULL AND TollDateTime < @Week; " + feeLookup +
                  "UPDATE i SET TollCount = x.N, Tolls = x.Total, " +
                  "TollFee = CASE WHEN x.N > 0 OR @EveryWeek = 1 THEN @Fee ELSE 0 END " +
                  "FROM dbo.Invoices i CROSS APPLY (SELECT COUNT(*) AS N, ISNULL(SUM(t.AmountCharged), 0) AS Total " +
                  "FROM dbo.Tolls t WHERE t.InvoiceId = @New) x WHERE i.InvoiceId = @New; "
                : "";

            // The batch returns NULL when the week is already billed. Otherwise it inserts, takes
            // SCOPE_IDENTITY and returns that id. PreviousBalance is balance minus the driver's
            // 'R' entries. Its subqueries read the invoices as they stood before this INSERT
            // statement, so the new invoice isn't counted in its own balance.
            using (var command = new SqlCommand(
                "IF EXISTS (SELECT 1 FROM dbo.Invoices WHERE LeaseId = @LeaseId AND Kind = 'W' AND " +
                (always ? "WeekStart = @Week" : SameWeek) + ") SELECT CAST(NULL AS int) " +

                // Rent, Days and PeriodEnd are only set for a part week: given days, or a lease
                // that ends within the week.
    $"ELSE BEGIN DECLARE @New int; INSERT INTO dbo.Invoices (LeaseId, WeekStart, WeeklyRate, PreviousBalance, Kind, Rent, Days, PeriodEnd" + (onDueDay ? ", DueOn" : "") + (hasNoDeductible ? ", NoDeductibleFee" : "") + ") " +
                "SELECT l.LeaseId, @Week, ISNULL(l.LeaseRate, 0), " + balance + " - " + previousBalance + ", 'W', " +
                "       CASE WHEN (@Days IS NOT NULL OR l.EndDate < DATEADD(day, 6, @Week)) THEN ROUND(ISNULL(l.LeaseRate, 0) * ISNULL(@Days, DATEDIFF(day, @Week, l.EndDate) + 1) / 7.0, 0) END, " +
                "       CASE WHEN (@Days IS NOT NULL OR l.EndDate < DATEADD(day, 6, @Week)) THEN ISNULL(@Days, DATEDIFF(day, @Week, l.EndDate) + 1) END, " +
                "       CASE WHEN (@Days IS NOT NULL OR l.EndDate < DATEADD(day, 6, @Week)) THEN DATEADD(day, ISNULL(@Days, DATEDIFF(day, @Week, l.EndDate) + 1) - 1, @Week) END" +
                (onDueDay ? ", @Week" : "") + (hasNoDeductible ? ", ISNULL(CASE WHEN (@Days IS NOT NULL OR l.EndDate < DATEADD(day, 6, @Week)) THEN ROUND(l.NoDeductibleFee * ISNULL(@Days, DATEDIFF(day, @Week, l.EndDate) + 1) / 7.0, 0) ELSE l.NoDeductibleFee END, 0)" : "") + " " +
                "FROM dbo.Leasing l WHERE l.LeaseId = @LeaseId; SET @New = SCOPE_IDENTITY(); " + attach + "SELECT @New; END",
                connection, transaction))
            {
                // A part week happens when @Days is given or the lease ends before the week's
                // seventh day. Days is then @Days or the days from @Week through the end; Rent is
                // the rate prorated and rounded to whole units; PeriodEnd is the last billed day;
                // and NoDeductibleFee is prorated the same way. Example: rate 350 and an end 2
                // days after @Week give Days 3, Rent 150 and PeriodEnd @Week + 2. A whole week
                // leaves Rent, Days and PeriodEnd NULL.
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                command.Parameters.Add("@Week", SqlDbType.Date).Value = week.Date;
                // DBNull lets the SQL ISNULL fall back to the days up to the lease end.
                command.Parameters.Add("@Days", SqlDbType.Int).Value = (object)days ?? DBNull.Value;
                // Read by FirstDueSql inside the previousBalance subquery.
                command.Parameters.Add("@BillingFrom", SqlDbType.Date).Value = (object)billingFrom ?? DBNull.Value;
                command.Parameters.Add("@Fee", SqlDbType.Decimal).Precision = 18;
                command.Parameters["@Fee"].Scale = 2;
                // Default toll fee and every-week flag. They are replaced only when feeLookup runs
                // and finds a company row.
                command.Parameters["@Fee"].Value = 2.00m;
                command.Parameters.Add("@EveryWeek", SqlDbType.Bit).Value = false;
                var id = command.ExecuteScalar();
                // The NULL from the duplicate check becomes null.
                return id == null || id == DBNull.Value ? (int?)null : Convert.ToInt32(id);
            }
        }

        /// <summary>
        /// The latest invoice in the same week as week under the SameWeek rule. The scalar is cast
        /// directly, and callers reach this only after an insert for that week was turned away.
        /// </summary>
        private static int Existing(SqlConnection connection, int leaseId, DateTime week)
        {
            using (var command = new SqlCommand(
                "SELECT TOP 1 InvoiceId FROM dbo.Invoices WHERE LeaseId = @LeaseId AND Kind = 'W' AND "
                + SameWeek + " ORDER BY WeekStart DESC", connection))
            {
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                command.Parameters.Add("@Week", SqlDbType.Date).Value = week.Date;
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Reads invoices with driver and car details, newest id first. It returns either the one
        /// invoice with invoiceId, or every invoice whose due day falls from from to to inclusive.
        /// It then fills AdjustmentLines for those that need them.
        /// </summary>
        public List<InvoiceRecord> GetInvoices(DateTime from, DateTime to, int? invoiceId = null)
        {
            var invoices = new List<InvoiceRecord>();

            using (var connection = Open())
            {
                var hasDueOn = HasDueOn(connection);
                var hasNoDeductible = HasNoDeductible(connection);
                // Missing optional columns are replaced by typed constants, so each value keeps
                // its ordinal and reader type. The order of this SELECT list must stay in step
                // with the reader indexes below.
                using (var command = new SqlCommand(
                    "SELECT i.InvoiceId, i.LeaseId, i.WeekStart, i.WeeklyRate, i.PreviousBalance, i.PdfPath, " +
                    "       l.StartDate, l.DriverId, " +
                    (HasTollBilling(connection) ? "i.TollCount, i.Tolls, i.TollFee, " : "0, CAST(0 AS decimal(18, 2)), CAST(0 AS decimal(18, 2)), ") +
                    "       LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))), ISNULL(d.Address, ''), " +
                    "       LTRIM(RTRIM(ISNULL(d.City, '') + CASE WHEN ISNULL(d.City, '') <> '' AND ISNULL(d.State, '') <> '' THEN ', ' ELSE ' ' END + ISNULL(d.State, '') + ' ' + ISNULL(d.ZipCode, '')))," +
                    "       ISNULL(d.Phone, ''), ISNULL(d.EmailAddress, ''), ISNULL(d.DriversLicenseNo, ''), " +
                    "       LTRIM(RTRIM(ISNULL(c.[Year], '') + ' ' + ISNULL(c.Make, '') + ' ' + ISNULL(c.Model, ''))), ISNULL(c.PlateNo, ''), ISNULL(c.VinNo, ''), ISNULL(c.Color, ''), " +
                    "       i.Kind, i.Rent, i.Days, i.PeriodEnd, i.EmailedAt, " + AdjustmentsSql(connection, "i") + ", " +
                    (hasDueOn ? "i.DueOn, " : "CAST(NULL AS date), ") +
                    (hasNoDeductible ? "i.NoDeductibleFee " : "CAST(0 AS decimal(18, 2)) ") +
                    // Current and archived leases together, so invoices of archived leases are listed too.
                    "FROM dbo.Invoices i JOIN (" +
                    "SELECT LeaseId, DriverId, CarId, StartDate FROM dbo.Leasing " +
                    "UNION ALL SELECT LeaseId, DriverId, CarId, StartDate FROM dbo.LeasingArchive" +
                    ") l ON l.LeaseId = i.LeaseId " +
                    "JOIN dbo.Drivers d ON d.DriverId = l.DriverId " +
                    "LEFT JOIN dbo.Cars c ON c.CarId = l.CarId " +
                    (invoiceId != null ? "WHERE i.InvoiceId = @Id " : "WHERE " + DueSql(hasDueOn, "i") + " BETWEEN @From AND @To ") +
                    "ORDER BY i.InvoiceId DESC", connection))
                {
                    // Both dates are bound even when filtering by id, where the SQL doesn't read
                    // them.
                    command.Parameters.Add("@From", SqlDbType.Date).Value = from.Date;
                    command.Parameters.Add("@To", SqlDbType.Date).Value = to.Date;
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = (object)invoiceId ?? DBNull.Value;

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Drivers is an inner join, so an invoice whose driver row is missing
                            // isn't returned. The city line puts a comma between city and state
                            // only when both are present, otherwise a space, and is trimmed; with
                            // an empty city it starts at the state.
                            invoices.Add(new InvoiceRecord
                            {
                                InvoiceId = reader.GetInt32(0),
                                LeaseId = reader.GetInt32(1),
                                WeekStart = reader.GetDateTime(2),
                                WeeklyRate = reader.GetDecimal(3),
                                PreviousBalance = reader.GetDecimal(4),
                                PdfPath = reader.IsDBNull(5) ? null : reader.GetString(5),
                                LeaseStart = reader.GetDateTime(6),
                                DriverId = reader.GetInt32(7),
                                TollCount = reader.GetInt32(8),
                                Tolls = reader.GetDecimal(9),
                                TollFee = reader.GetDecimal(10),
                                DriverName = reader.GetString(11),
                                DriverAddress = reader.GetString(12),
                                DriverCityLine = reader.GetString(13).Trim(),
                                DriverPhone = reader.GetString(14),
                                DriverEmail = reader.GetString(15),
                                DriverLicense = reader.GetString(16),
                                CarDescription = reader.GetString(17),
                                PlateNo = reader.GetString(18),
                                Vin = reader.GetString(19),
                                CarColor = reader.GetString(20),
                                Kind = reader.GetString(21),
                                Rent = reader.IsDBNull(22) ? (decimal?)null : reader.GetDecimal(22),
                                Days = reader.IsDBNull(23) ? (int?)null : reader.GetInt32(23),
                                PeriodEnd = reader.IsDBNull(24) ? (DateTime?)null : reader.GetDateTime(24),
                                EmailedAt = reader.IsDBNull(25) ? (DateTime?)null : reader.GetDateTime(25),
                                Adjustments = reader.GetDecimal(26),
                                DueOn = reader.IsDBNull(27) ? (DateTime?)null : reader.GetDateTime(27),
                                NoDeductibleFee = reader.GetDecimal(28)
                            });
                        }
                    }
                }
            }

            // Adjustment lines, only for invoices that have any (or the one invoice asked for).
            var withCharges = invoices.FindAll((x) => x.Adjustments != 0m || invoiceId != null);
            // The second query runs only when at least one invoice needs lines.
            if (withCharges.Count > 0)
            {
                // Maps each id to its record, so lines from the batched query reach the right
                // invoice.
                var byId = new Dictionary<int, InvoiceRecord>();
                foreach (var invoice in withCharges)
                {
                    byId[invoice.InvoiceId] = invoice;
                }
                // AdjustmentsOf opens a second connection after the first one has closed. Lines
                // arrive in AdjustmentId order.
                foreach (var entry in AdjustmentsOf(new List<int>(byId.Keys)))
                {
                    byId[entry.InvoiceId].AdjustmentLines.Add(entry);
                }
            }

            return invoices;
        }

        /// <summary>
        /// Loads the adjustment rows for a list of invoice ids. It returns an empty list when the
        /// adjustments table or DueAnchor column is missing, and also for an empty id list.
        /// </summary>
        private List<InvoiceAdjustment> AdjustmentsOf(List<int> invoiceIds)
        {
            var entries = new List<InvoiceAdjustment>();
            using (var connection = Open())
            {
                if (!HasAdjustments(connection))
                {
                    return entries; // table isn't there yet: no rows at all
                }
                // Ids go into IN lists of at most 500 each, with one query per list. Example:
                // 1,234 ids run three queries, of 500, 500 and 234 ids.
                const int chunk = 500;
                for (int i = 0; i < invoiceIds.Count; i += chunk)
                {
                    // On the last pass GetRange takes only the ids that remain.
                    var group = invoiceIds.GetRange(i, Math.Min(chunk, invoiceIds.Count - i));
                    // The ids are ints written with the invariant culture, so the list holds only
                    // digits, minus signs and commas.
                    using (var command = new SqlCommand(
                        "SELECT AdjustmentId, InvoiceId, Amount, Note, CreatedAt FROM dbo.InvoiceAdjustments " +
                        "WHERE InvoiceId IN (" + string.Join(",", group.ConvertAll((id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ") " +
                        "ORDER BY AdjustmentId", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            entries.Add(new InvoiceAdjustment
                            {
                                AdjustmentId = reader.GetInt32(0),
                                InvoiceId = reader.GetInt32(1),
                                Amount = reader.GetDecimal(2),
                                Note = reader.GetString(3),
                                CreatedAt = reader.GetDateTime(4)
                            });
                        }
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// The same loading for a single invoice, in AdjustmentId order.
        /// </summary>
        public List<InvoiceAdjustment> GetAdjustments(int invoiceId)
        {
            return AdjustmentsOf(new List<int>(new[] { invoiceId }));
        }

        /// <summary>
        /// Adds a charge (positive) or a credit (negative) to a weekly invoice and returns its
        /// AdjustmentId. Zero, or more than 1,000,000 either way, throws ArgumentException. A blank
        /// note also throws, and a note over 200 characters is cut to 200 after trimming.
        /// </summary>
        public int AddAdjustment(int invoiceId, decimal amount, string note)
        {
            if (amount == 0)
            {
                throw new ArgumentException("The amount can't be 0.", "amount");
            }
            if (Math.Abs(amount) > 1000000m)
            {
                throw new ArgumentException("The amount is too big.", "amount");
            }
            // A null note is treated as empty, so it fails the blank check.
            note = (note ?? "").Trim();
            if (note.Length == 0)
            {
                throw new ArgumentException("Say what the charge or credit is for.", "note");
            }
            if (note.Length > 200)
            {
                note = note.Substring(0, 200);
            }

            using (var connection = Open())
            {
                // Checked before the insert, so a database without the table fails with this
                // message instead of a SQL error.
                if (!HasAdjustments(connection))
                {
                    throw new InvalidOperationException("Charges and credits need tools\\Add-InvoiceAdjustments.sql to be run on the database first.");
                }
                // RAISERROR with severity 16 reaches ADO.NET as a SqlException, so a missing
                // invoice or a history invoice ends the call with an error. OUTPUT returns the new
                // id.
                using (var command = new SqlCommand(
                    "IF NOT EXISTS (SELECT 1 FROM dbo.Invoices WHERE InvoiceId = @Id AND Kind = 'W') " +
                    "  RAISERROR('This invoice no longer exists, or it is a paid history invoice.', 16, 1); " +
                    "ELSE INSERT INTO dbo.InvoiceAdjustments (InvoiceId, Amount, Note) OUTPUT INSERTED.AdjustmentId " +
                    "  VALUES (@Id, @Amount, @Note);",
                    connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = invoiceId;
                    command.Parameters.Add("@Amount", SqlDbType.Decimal).Precision = 18;
                    command.Parameters["@Amount"].Scale = 2;
                    // Math.Round on a decimal rounds halves to even by default: 1.005 becomes
                    // 1.00, and 1.015 becomes 1.02.
                    command.Parameters["@Amount"].Value = Math.Round(amount, 2);
                    command.Parameters.Add("@Note", SqlDbType.NVarChar, 200).Value = note;
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Returns true only when a row was deleted. It is false when the id is unknown and also
        /// when the table is missing.
        /// </summary>
        public bool DeleteAdjustment(int adjustmentId)
        {
            using (var connection = Open())
            {
                if (!HasAdjustments(connection))
                {
                    return false;
                }
                using (var command = new SqlCommand(
                    "DELETE FROM dbo.InvoiceAdjustments WHERE AdjustmentId = @Id", connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = adjustmentId;
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Works out a due day change without writing anything, using the same Plan as
        /// ChangeDueDay.
        /// </summary>
        public DueDayChange PlanDueDayChange(int leaseId, DayOfWeek newWeekday)
        {
            using (var connection = Open())
            {
                return Plan(connection, null, leaseId, newWeekday);
            }
        }

        /// <summary>
        /// Applies a due day change in one transaction: it plans the change, inserts the first
        /// invoice on the new schedule, adds the plan's credit and moves DueAnchor. Any throw
        /// leaves the transaction uncommitted, so disposing it rolls everything back.
        /// </summary>
        public DueDayChange ChangeDueDay(int leaseId, DayOfWeek newWeekday)
        {
            // Serializable keeps the rows Plan reads from changing until the insert and the anchor
            // update are committed.
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                var plan = Plan(connection, transaction, leaseId, newWeekday);

                // Made even when an earlier invoice overlaps the new week, as long as none
                // starts on the same day; the credit covers the overlap.
                var from = BillingFrom(connection, transaction);
                // Calls Insert, not InsertOnDueDay, so the automatic overlap credit isn't added;
                // the plan's own credit below covers those days. always = true means only an
                // invoice starting on the same day blocks the insert.
                plan.InvoiceId = Insert(connection, leaseId, plan.NewWeekStart, from, null, transaction, true,
                    plan.StartsOnDueDay);
                // Throws inside the transaction, so nothing is kept.
                if (plan.InvoiceId == null)
                {
                    throw new InvalidOperationException("An invoice for the week starting " + plan.NewWeekStart.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " already exists.");
                }

                using (var command = new SqlCommand(
                    (plan.Credit != 0 ? "INSERT INTO dbo.InvoiceAdjustments (InvoiceId, Amount, Note) VALUES (@Id, @Amount, @Note); " : "") +
                    "UPDATE dbo.Leasing SET DueAnchor = @Anchor WHERE LeaseId = @LeaseId",
                    connection, transaction))
                {
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = plan.InvoiceId.Value;
                    command.Parameters.Add("@Amount", SqlDbType.Decimal).Precision = 18;
                    command.Parameters["@Amount"].Scale = 2;
                    // The credit is stored as a negative amount. All parameters are bound even
                    // when the INSERT is left out of the text.
                    command.Parameters["@Amount"].Value = -plan.Credit;
                    command.Parameters.Add("@Note", SqlDbType.NVarChar, 200).Value = plan.CreditNote;
                    // FirstNewDue becomes the basis for later due days, and CreateFor creates no
                    // invoice for a day on or before it.
                    command.Parameters.Add("@Anchor", SqlDbType.Date).Value = plan.FirstNewDue;
                    command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
                return plan;
            }
        }

        /// <summary>
        /// Reads the lease and its latest weekly invoice, then finds the first due day on the new
        /// weekday, the days of that week already billed, and the credit for them. It throws when
        /// adjustments aren't set up, the lease is missing, it has no weekly invoice, the weekday
        /// is unchanged, the rate is 0, the last invoice is a part week, or the lease ends before
        /// the first new week ends.
        /// </summary>
        private static DueDayChange Plan(SqlConnection connection, SqlTransaction transaction, int leaseId, DayOfWeek newWeekday)
        {
            if (!HasAdjustments(connection, transaction))
            {
                throw new InvalidOperationException("Changing a due day needs tools\\Add-InvoiceAdjustments.sql to be run on the database first.");
            }

            var hasDueOn = HasDueOn(connection, transaction);
            // OUTER APPLY keeps the lease row, with NULLs, when it has no weekly invoice. That is
            // how that case is told apart from a missing lease.
            using (var command = new SqlCommand(
                // The lease's dates, rate and anchor, with the latest weekly invoice's period end,
                // due day and whether it bills a whole week.
                "SELECT l.StartDate, l.EndDate, ISNULL(l.LeaseRate, 0), l.DueAnchor, last.WeekEnd, last.Due, ISNULL(last.Whole, 0) " +
                "FROM dbo.Leasing l OUTER APPLY (" +
                "SELECT TOP 1 ISNULL(i.PeriodEnd, DATEADD(day, 6, i.WeekStart)) AS WeekEnd, " +
                DueSql(hasDueOn, "i") + " AS Due, " +
                "CASE WHEN i.PeriodEnd IS NULL THEN 1 ELSE 0 END AS Whole " +
                "FROM dbo.Invoices i WHERE i.LeaseId = l.LeaseId AND i.Kind = 'W' " +
                "ORDER BY i.WeekStart DESC, i.InvoiceId DESC) last WHERE l.LeaseId = @LeaseId", connection, transaction))
            {
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;

                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("Lease " + leaseId + " wasn't found (it may be archived).");
                    }
                    var leaseStart = reader.GetDateTime(0);
                    var leaseEnd = reader.GetDateTime(1);
                    var rate = reader.GetDecimal(2);
                    // The old weekday comes from the anchor when one is set, otherwise from the
                    // start date.
                    var anchor = reader.IsDBNull(3) ? leaseStart : reader.GetDateTime(3);
                    if (reader.IsDBNull(4))
                    {
                        throw new InvalidOperationException("Lease " + leaseId + " has no weekly invoice yet. Make its first invoice, then change the due day.");
                    }
                    var lastBilledDay = reader.GetDateTime(4);
                    var oldWeekday = anchor.DayOfWeek;
                    if (newWeekday == oldWeekday)
                    {
                        throw new InvalidOperationException("Lease " + leaseId + " is already due on " + oldWeekday + "s.");
                    }
                    if (rate <= 0)
                    {
                        throw new InvalidOperationException("Lease " + leaseId + " has no weekly rate.");
                    }

                    var lastDue = reader.GetDateTime(5);
                    var lastBilledWhole = reader.GetInt32(6) != 0;
                    if (!lastBilledWhole)
                    {
                        throw new InvalidOperationException("The lease's last invoice doesn't bill a whole week (the car came back, or the lease ended), so its due day can't be changed.");
                    }

                    // The first new due day is the new weekday after the last due day; it moves a
                    // week on when the last invoice already covers the whole first new week.
                    var lastDueDate = lastDue;
                    // Example with DueOn: the last due day is day 0, so the last invoice bills
                    // days 0 to 6. A new weekday 3 days later gives candidate and nextStart day 3.
                    // The last billed day, 6, is before day 9, so nothing shifts; PaidDays is 6 -
                    // 3 + 1 = 4, and a rate of 350 gives a credit of 200.
                    var candidate = OnOrAfter(lastDueDate.AddDays(1), newWeekday);
                    // With DueOn a week starts on its due day; without it a week starts the day
                    // after, as DueSql assumes.
                    var nextStart = (hasDueOn) ? candidate : candidate.AddDays(1);
                    if (lastBilledDay >= nextStart.AddDays(6))
                    {
                        candidate = candidate.AddDays(7);
                        nextStart = nextStart.AddDays(7);
                    }
                    // The first week of the new schedule must fit whole inside the lease.
                    if (leaseEnd < nextStart.AddDays(6))
                    {
                        throw new InvalidOperationException("The lease ends on " + leaseEnd.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + ", before its first whole week on " + newWeekday + "s would end. Its due day can't be changed.");
                    }
                    // The days of the first new week that the last invoice already billed.
                    var paidDays = (int)((lastBilledDay - nextStart).TotalDays) + 1;

                    // Credit is rate × PaidDays / 7, rounded to whole units with halves away from
                    // zero. A rate of 300 with 4 days gives 171.43, which becomes 171.
                    return new DueDayChange
                    {
                        LeaseId = leaseId,
                        OldWeekday = oldWeekday,
                        NewWeekday = newWeekday,
                        WeeklyRate = rate,
                        LastDue = lastDueDate,
                        LastBilledDay = lastBilledDay,
                        FirstNewDue = candidate,
                        StartsOnDueDay = hasDueOn,
                        PaidDays = paidDays,
                        Credit = Math.Round(rate * paidDays / 7m, 0, MidpointRounding.AwayFromZero)
                    };
                }
            }
        }

        /// <summary>
        /// Returns the newest weekly invoice of the lease (latest WeekStart, then highest id) with
        /// full details, or null when it has none. It also returns null when GetInvoices finds no
        /// row for that id, for example when the lease's driver row is missing.
        /// </summary>
        public InvoiceRecord LatestWeekly(int leaseId)
        {
            int? invoiceId = null;
            using (var connection = Open())
            using (var command = new SqlCommand(
                "SELECT TOP 1 InvoiceId FROM dbo.Invoices WHERE LeaseId = @LeaseId AND Kind = 'W' ORDER BY WeekStart DESC, InvoiceId DESC", connection))
            {
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                var value = command.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    invoiceId = Convert.ToInt32(value);
                }
            }
            if (invoiceId == null)
            {
                return null;
            }
            // With an id filter, the date range isn't used.
            var invoices = GetInvoices(DateTime.MinValue, DateTime.MaxValue, invoiceId);
            return invoices.Count > 0 ? invoices[0] : null;
        }

        /// <summary>
        /// Invoices due on that day that InvoiceRecord doesn't mark as history and that haven't
        /// been emailed yet.
        /// </summary>
        public List<InvoiceRecord> DueNotEmailed(DateTime dueDay)
        {
            return GetInvoices(dueDay.Date, dueDay.Date)
                .FindAll((invoice) => !invoice.IsHistory && invoice.EmailedAt == null);
        }

        /// <summary>
        /// Stamping EmailedAt keeps the invoice out of DueNotEmailed. An unknown id changes nothing
        /// and raises no error.
        /// </summary>
        public void SetEmailed(int invoiceId, DateTime when)
        {
            using (var connection = Open())
            using (var command = new SqlCommand(
                "UPDATE dbo.Invoices SET EmailedAt = @When WHERE InvoiceId = @Id", connection))
            {
                command.Parameters.Add("@When", SqlDbType.DateTime).Value = when;
                command.Parameters.Add("@Id", SqlDbType.Int).Value = invoiceId;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the PDF path as given, up to 400 characters; null clears it.
        /// </summary>
        public void SetPdfPath(int invoiceId, string relativePath)
        {
            using (var connection = Open())
            using (var command = new SqlCommand(
                "UPDATE dbo.Invoices SET PdfPath = @Path WHERE InvoiceId = @Id", connection))
            {
                command.Parameters.Add("@Path", SqlDbType.NVarChar, 400).Value = (object)relativePath ?? DBNull.Value;
                command.Parameters.Add("@Id", SqlDbType.Int).Value = invoiceId;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs as one batch in one transaction. The day count includes the return day: rate 350
        /// with a return 2 days after the week start gives Days 3, Rent 150 and PeriodEnd on the
        /// return day, with the no-deductible fee prorated the same way. A return on or after the
        /// week's last day restores the whole week and the full fee.
        /// </summary>
        public int CarCameBack(int invoiceId, DateTime returnDay, bool endLease)
        {
            // Cuts the invoice's week short at the return day, or removes the invoice when the
            // car came back before its week; with endLease the lease ends that day and the
            // invoices of later weeks are removed. Returns how many invoices were removed.
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            using (var command = new SqlCommand(
                "DECLARE @LeaseId int, @Week date, @Rate decimal(18, 2); " +
                "SELECT @LeaseId = LeaseId, @Week = WeekStart, @Rate = WeeklyRate FROM dbo.Invoices " +
                "WHERE InvoiceId = @Id AND Kind = 'W'; " +
                "IF @LeaseId IS NULL BEGIN RAISERROR('This invoice no longer exists, or it is a paid history invoice.', 16, 1); RETURN; END; " +
                (HasNoDeductible(connection, transaction)
                    ? "DECLARE @Fee decimal(18, 2) = (SELECT ISNULL(NoDeductibleFee, 0) FROM dbo.Leasing WHERE LeaseId = @LeaseId); "
                    : "DECLARE @Fee decimal(18, 2) = NULL; ") +
                "DECLARE @Days int = DATEDIFF(day, @Week, @Return) + 1; " +
                "DECLARE @Gone TABLE (InvoiceId int); " +
                "IF @Return < @Week INSERT INTO @Gone VALUES (@Id); " +
                // Back on or after the week's last day: the whole week is billed.
                "ELSE IF @Return >= DATEADD(day, 6, @Week) " +
                "BEGIN " +
                "  UPDATE dbo.Invoices SET Rent = NULL, Days = NULL, PeriodEnd = NULL WHERE InvoiceId = @Id; " +
                "  IF @Fee IS NOT NULL EXEC sp_executesql " +
                "    N'UPDATE dbo.Invoices SET NoDeductibleFee = @f WHERE InvoiceId = @i', N'@f decimal(18, 2), @i int', @Fee, @Id; " +
                "END " +
                // Back within the week: rent and fee for the days up to the return.
                "ELSE BEGIN " +
                "  UPDATE dbo.Invoices SET Days = @Days, PeriodEnd = @Return, Rent = ROUND(@Rate * @Days / 7.0, 0) WHERE InvoiceId = @Id; " +
                "  IF @Fee IS NOT NULL EXEC sp_executesql " +
                "    N'UPDATE dbo.Invoices SET NoDeductibleFee = ROUND(@f * @d / 7.0, 0) WHERE InvoiceId = @i', " +
                "     N'@f decimal(18, 2), @d int, @i int', @Fee, @Days, @Id; " +
                "END; " +
                "IF @EndLease = 1 " +
                "BEGIN " +
                "  UPDATE dbo.Leasing SET EndDate = @Return WHERE LeaseId = @LeaseId; " +
                "  INSERT INTO @Gone SELECT InvoiceId FROM dbo.Invoices WHERE LeaseId = @LeaseId AND Kind = 'W' AND WeekStart > @Return AND InvoiceId <> @Id; " +
                "END; " +

                // Tolls on removed invoices go back to unbilled.
                "UPDATE dbo.Tolls SET InvoiceId = NULL WHERE InvoiceId IN (SELECT InvoiceId FROM @Gone); " +
                "DELETE FROM dbo.Invoices WHERE InvoiceId IN (SELECT InvoiceId FROM @Gone); " +
                "SELECT COUNT(*) FROM @Gone;",
                connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = invoiceId;
                command.Parameters.Add("@Return", SqlDbType.Date).Value = returnDay.Date;
                command.Parameters.Add("@EndLease", SqlDbType.Bit).Value = endLease;
                // A missing or history invoice hits RAISERROR and then RETURN, which reaches
                // ADO.NET as a SqlException before Commit, so the transaction rolls back. @Fee is
                // NULL when the column is missing, and the fee updates run through sp_executesql
                // so the batch still compiles without it. A shortened invoice keeps its tolls;
                // only tolls on removed invoices become unbilled.
                var removed = Convert.ToInt32(command.ExecuteScalar());
                transaction.Commit();
                return removed;
            }
        }

        /// <summary>
        /// Deletes one invoice and first unlinks its tolls, when toll billing exists, so they can
        /// be billed again. Returns true when a row was affected.
        /// </summary>
        public bool Delete(int invoiceId)
        {
            using (var connection = Open())
            using (var command = new SqlCommand(
                (HasTollBilling(connection) ? "UPDATE dbo.Tolls SET InvoiceId = NULL WHERE InvoiceId = @Id; " : "") +
                "DELETE FROM dbo.Invoices WHERE InvoiceId = @Id", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = invoiceId;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose.
        /// </summary>
        private SqlConnection Open()
        {
            var connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

    }
}
