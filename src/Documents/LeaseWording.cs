/*
 * Maps bracketed names in a lease's text to values taken from a lease, its driver, its car and the
 * company. Each Blank pairs a main name and its other spellings with a function that builds its
 * text from a Details. ByKey indexes every spelling under a key made of its letters and digits in
 * capitals, so spacing, punctuation and case do not matter. Fill swaps each known blank for its
 * value or a write-in line, and UnknownBlanks reports brackets that match nothing. Sample supplies
 * made-up details for previews, and Starter is ready-made wording that uses the blanks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// Bracketed blanks in a lease's text, such as [Driver Name], with the
    /// other names each may be typed as and the detail it stands for.
    /// </summary>
    internal static class LeaseWording
    {
        /// <summary>
        /// The records a blank's Value reads. The Value functions dereference these members
        /// directly, so a known blank met while a member is null throws NullReferenceException;
        /// Sample always sets all four.
        /// </summary>
        internal sealed class Details
        {
            public Lease Lease;
            public LeaseCar Car;
            public LeaseDriver Driver;
            public CompanyInfo Company;
        }

        /// <summary>
        /// One blank: Name is its main spelling, OtherNames are further spellings that resolve to
        /// it, Help describes it, and Value computes the text it is replaced with.
        /// </summary>
        internal sealed class Blank
        {
            public string  Name;
            public string  Help;
            public string[] OtherNames;
            public Func<Details, string> Value;

            /// <summary>The blank as it is typed, e.g. [Driver Name].</summary>
            public string Token { get { return "[" + Name + "]"; } }
        }

        /// <summary>
        /// Order matters: when two spellings share a key, ByKey keeps the blank listed first here.
        /// For example, "No-Deductible Fee" and its other name "No Deductible Fee" both reduce to
        /// the same key.
        /// </summary>
        public static readonly Blank[] Blanks = new Blank[]
        {
            new Blank { Name = "Driver Name", Help = "the driver's full name",
                OtherNames = new string[] { "Lessee", "Lessee Name", "Driver" },
                Value = d => d.Driver.FullName },
            new Blank { Name = "Driver Address", Help = "the driver's street address",
                OtherNames = new string[] { "Lessee Address" },
                Value = d => (d.Driver.Address ?? "").Trim() },
            new Blank { Name = "Driver City", Help = "the driver's city, state and ZIP",
                OtherNames = new string[] { "Driver City State Zip" },
                Value = d => CityLine(d.Driver.City, d.Driver.State, d.Driver.ZipCode) },
            new Blank { Name = "Licence No", Help = "the driver's licence number",
                OtherNames = new string[] { "License No", "Licence Number", "License Number",
                                            "Driver License", "Driver Licence" },
                Value = d => (d.Driver.LicenseNo ?? "").Trim() },
            new Blank { Name = "Driver Phone", Help = "the driver's phone number",
                OtherNames = new string[0],
                Value = d => (d.Driver.Phone ?? "").Trim() },
            new Blank { Name = "Company Name", Help = "your company's name",
                OtherNames = new string[] { "Lessor", "Lessor Name", "Company" },
                Value = d => (d.Company.Name ?? "").Trim() },
            new Blank { Name = "Company Address", Help = "your company's street address",
                OtherNames = new string[] { "Lessor Address" },
                Value = d => (d.Company.Address ?? "").Trim() },
            new Blank { Name = "Company City", Help = "your company's city, state and ZIP",
                OtherNames = new string[0],
                Value = d => CityLine(d.Company.City, d.Company.State, d.Company.ZipCode) },
            new Blank { Name = "Company Phone", Help = "your company's phone number",
                OtherNames = new string[0],
                Value = d => (d.Company.Phone ?? "").Trim() },
            new Blank { Name = "Car", Help = "the car's year, make and model",
                OtherNames = new string[] { "Vehicle", "Year Make Model" },
                Value = d => d.Car.Description },
            new Blank { Name = "VIN", Help = "the car's VIN",
                OtherNames = new string[] { "VIN No", "VIN Number" },
                Value = d => (d.Car.VinNo ?? "").Trim() },
            new Blank { Name = "Plate", Help = "the car's plate number",
                OtherNames = new string[] { "Plate No", "Plate Number", "License Plate" },
                Value = d => (d.Car.PlateNo ?? "").Trim() },
            new Blank { Name = "Color", Help = "the car's colour",
                OtherNames = new string[] { "Colour" },
                Value = d => (d.Car.Color ?? "").Trim() },
            new Blank { Name = "Mileage", Help = "the miles when the driver took the car",
                OtherNames = new string[] { "Start Mileage", "Miles" },
                Value = d => (d.Lease.StartMileage ?? "").Trim() },
            new Blank { Name = "Start Date", Help = "the lease's first day",
                OtherNames = new string[] { "Start" },
                Value = d => Date(d.Lease.StartDate) },
            new Blank { Name = "End Date", Help = "the lease's last day",
                OtherNames = new string[] { "End" },
                Value = d => Date(d.Lease.EndDate) },
            new Blank { Name = "Weekly Rate", Help = "the weekly lease payment, e.g. $900",
                OtherNames = new string[] { "Rate", "Weekly Payment", "Lease Rate" },
                Value = d => Money(d.Lease.LeaseRate) },
            new Blank { Name = "Due Day", Help = "the weekday the payment is due, e.g. Monday",
                OtherNames = new string[] { "Payment Day" },
                Value = d => d.Lease.DueWeekday.ToString() },
            new Blank { Name = "No-Deductible Fee", Help = "the weekly no-deductible amount (when the lease has it)",
                OtherNames = new string[] { "No Deductible Fee" },
                Value = d => d.Lease.NoDeductible ? Money(d.Lease.NoDeductibleFee.Value) : "" },
            new Blank { Name = "Today", Help = "the date the lease is printed",
                OtherNames = new string[] { "Date" },
                Value = d => Date(DateTime.Today) },
        };

        /// <summary>
        /// Whole amounts drop the cents and others keep two places, with comma grouping: 900 gives
        /// "$900" and 1234.5 gives "$1,234.50". The invariant culture keeps the comma and dot
        /// whatever the machine's regional settings are.
        /// </summary>
        private static string Money(decimal value)
        {
            return "$" + value.ToString(value % 1 == 0 ? "#,0" : "#,0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Month and day are padded to two digits, and the invariant culture makes the "/" in the
        /// format print as a slash on any machine.
        /// </summary>
        private static string Date(DateTime value)
        {
            return value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        private static string Join(params string[] parts)
        {
            // Drops null and whitespace parts, trims the rest and separates them with one space,
            // so Join("IL", "60601") gives "IL 60601" and Join(null, "  ") gives "".
            return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
        }

        /// <summary>
        /// ("Chicago", "IL", "60601") gives "Chicago, IL 60601". (" ", "IL", null) gives "IL" with
        /// no leading comma, and ("Chicago", null, "") gives "Chicago".
        /// </summary>
        private static string CityLine(string city, string state, string zip)
        {
            string rest = Join(state, zip);
            if (string.IsNullOrWhiteSpace(city)) return rest;
            return rest.Length == 0 ? city.Trim() : city.Trim() + ", " + rest;
        }

        private static string Key(string name)
        {
            // Keeps only letters and digits and upper-cases them, so "Driver Name", "driver-name"
            // and "DRIVER_NAME" all give "DRIVERNAME"; null is treated as empty.
            var letters = (name ?? "").Where(char.IsLetterOrDigit).ToArray();
            return new string(letters).ToUpperInvariant();
        }

        /// <summary>
        /// Captures 1 to 40 characters that contain no bracket or line break, so a blank never
        /// spans lines and longer bracketed text is left alone. In "[[Car]]" only the inner "[Car]"
        /// matches, and the outer brackets stay around its value.
        /// </summary>
        private static readonly Regex BlankPattern =
            new Regex(@"\[([^\[\]\r\n]{1,40})\]", RegexOptions.CultureInvariant);

        /// <summary>
        /// Static initializers run in textual order, so this must stay below Blanks, which it
        /// reads. GroupBy keeps source order and First takes the earliest blank for a shared key,
        /// so duplicate keys never reach ToDictionary as an error.
        /// </summary>
        private static readonly Dictionary<string, Blank> ByKey = Blanks
            .SelectMany(b => new[] { b.Name }.Concat(b.OtherNames).Select(n => new { Key = Key(n), Blank = b }))
            .GroupBy(x => x.Key)
            .ToDictionary(g => g.Key, g => g.First().Blank);

        /// <summary>
        /// The blank a bracketed name links to, or null when the name is not a
        /// blank's.
        /// </summary>
        public static Blank Find(string name)
        {
            // Looks the name up by its normalised key, so "lessee name" and "LESSEE-NAME" both
            // find the Driver Name blank.
            Blank blank;
            return ByKey.TryGetValue(Key(name), out blank) ? blank : null;
        }

        /// <summary>
        /// Returns each unmatched bracket with its brackets, once regardless of case, keeping the
        /// first spelling seen: "[Deposit] ... [deposit]" gives one entry, "[Deposit]". Null
        /// wording gives an empty list.
        /// </summary>
        public static List<string> UnknownBlanks(string wording)
        {
            return BlankPattern.Matches(wording ?? "").Cast<Match>()
                .Where(m => Find(m.Groups[1].Value) == null)
                .Select(m => m.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Fills the wording in: every known [Blank] becomes its value, and a
        /// blank that holds nothing becomes a line to write the value on.
        /// Bracketed text that is not a blank is left as it stands.
        /// </summary>
        public static string Fill(string wording, Details details)
        {
            // Replace calls the lambda for each match from left to right, so a blank used twice
            // has its Value computed twice. An unknown name returns m.Value, which includes its
            // brackets, unchanged.
            return BlankPattern.Replace(wording ?? "", m =>
            {
                Blank blank = Find(m.Groups[1].Value);
                if (blank == null) return m.Value;
                string value = blank.Value(details);
                // A whitespace value becomes the line. For example, a lease without NoDeductible
                // makes the No-Deductible Fee blank return "", which prints as the line.
                return string.IsNullOrWhiteSpace(value) ? "____________" : value;
            });
        }

        /// <summary>
        /// An example for the preview, so the screen shows what the document
        /// will hold rather than a row of [Blanks].
        /// </summary>
        public static Details Sample(CompanyInfo company)
        {
            // The lease runs from today to six months on, at a rate of 900 that prints as "$900".
            // A null company is replaced by one holding only a name. Fields not set here keep
            // their defaults.
            DateTime start = DateTime.Today;
            return new Details
            {
                Company = company ?? new CompanyInfo { Name = "Your Company" },
                Driver = new LeaseDriver
                {
                    FirstName = "JOHN", LastName = "SAMPLE",
                    Address = "123 Main Street", City = "Chicago", State = "IL", ZipCode = "60601",
                    LicenseNo = "S123-4567-8901", Phone = "(312) 555-0100",
                },
                Car = new LeaseCar
                {
                    PlateNo = "12345LY", Year = "2025", Make = "FORD", Model = "EXPEDITION",
                    VinNo = "1FMJK1J80SEA00000", Color = "BLACK",
                },
                Lease = new Lease
                {
                    StartDate = start, EndDate = start.AddMonths(6), LeaseRate = 900M,
                    StartMileage = "12,345",
                },
            };
        }

        /// <summary>
        /// Uses CRLF line endings. In LeaseWordingPdf its all-capital short lines, such as
        /// "PAYMENT", print as headings and its "1." to "4." lines print as numbered items.
        /// </summary>
        public const string Starter =
            "This Motor Vehicle Lease Agreement is made on [Today] between [Company Name] (\"Lessor\") and [Driver Name] (\"Lessee\").\r\n" +
            "\r\n" +
            "VEHICLE\r\n" +
            "1. Lessor leases to Lessee the vehicle [Car], VIN [VIN], plate [Plate], from [Start Date] to [End Date].\r\n" +
            "\r\n" +
            "PAYMENT\r\n" +
            "2. Lessee pays [Weekly Rate] every week, in advance, on [Due Day].\r\n" +
            "\r\n" +
            "USE OF THE VEHICLE\r\n" +
            "3. Only Lessee may drive the vehicle. Lessee keeps the vehicle clean and returns it in the same condition.\r\n" +
            "4. Lessee pays all tickets, tolls and fines received while the vehicle is leased to Lessee.\r\n";
    }
}
