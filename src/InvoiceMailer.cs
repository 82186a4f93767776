/*
 * Turns due lease invoices into PDFs and emails. Run asks the invoice repository to create what
 * came due, then fetches those not yet emailed. For each one it writes a PDF with InvoicePdf,
 * records the file name, and sends it through OutlookMail with the Subject and Body built here.
 * Every outcome is appended to a text log, and the summary line is both logged and returned. A
 * Development run does everything except sending and marking invoices as emailed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX {
    // Makes the weekly lease invoices that came due, writes each one as a PDF and emails it to its
    // driver, noting every step in a small log.
    internal static class InvoiceMailer {

        public static string LogPath {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ObleBex", "invoice-email-log.txt");
            }
        }


        public static string Subject(InvoiceRecord invoice) {
            // Dates use the invariant culture, so the month/day order and English day names stay
            // the same on any Windows region setting.
            return "Invoice " + invoice.Number
                 + " - lease week " + invoice.WeekStart.ToString("MM/dd", CultureInfo.InvariantCulture)
                 + " to " + invoice.WeekEnd.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
                 + ", due " + invoice.DueDate.ToString("ddd MM/dd", CultureInfo.InvariantCulture);
        }


        public static string Body(InvoiceRecord invoice, CompanyInfo company) {
            // en-US currency formatting gives a dollar sign and two decimals, so a total of 250
            // prints as "$250.00".
            CultureInfo money = CultureInfo.GetCultureInfo("en-US");

            // The driver's first name, capitalized.
            string firstName = (invoice.DriverName ?? "").Trim().Split(' ').FirstOrDefault() ?? "";
            // Only the first word of the trimmed name is used, split on single spaces. An
            // all-capitals word comes out with only its first letter capital, and an empty name
            // leaves "Hi ," as the greeting.
            firstName = firstName.Length == 0
                      ? ""
                      : firstName.Substring(0, 1).ToUpperInvariant() + firstName.Substring(1).ToLowerInvariant();

            string sender = company == null || string.IsNullOrWhiteSpace(company.Name) ? "ObleBex" : company.Name.Trim();
            // With no plate, the trailing space is trimmed away, so the car reads as the
            // description alone.
            string car = (invoice.CarDescription + " "
                        + (string.IsNullOrWhiteSpace(invoice.PlateNo) ? "" : "(" + invoice.PlateNo + ")")).Trim();

            List<string> lines = new List<string> {
                "Hi " + firstName + ",",
                "",
                "Your weekly lease invoice " + invoice.Number + " for " + car + " is attached.",
                "",
                "Lease week: " + invoice.WeekStart.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
                    + " - " + invoice.WeekEnd.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                "Amount due: " + invoice.TotalDue.ToString("C2", money),
                "Please pay by: " + invoice.DueDate.ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture),
                "",
                "Please write the invoice number " + invoice.Number + " with your payment. Thank you.",
                "",
                sender
            };
            // When the company has a phone number, it comes after the sender name as the last
            // line.
            if (company != null && !string.IsNullOrWhiteSpace(company.Phone)) lines.Add(company.Phone.Trim());
            return string.Join("\r\n", lines);
        }


        // "number driver yyyy-MM-dd.pdf", without characters a file name can't hold and with
        // single spaces.
        public static string FileName(InvoiceRecord invoice) {
            string name = invoice.Number + " " + invoice.DriverName + " "
                        + invoice.WeekStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            char[] invalid = Path.GetInvalidFileNameChars();
            // For example, number "17" with driver "A/B  C" gives "17 AB C" followed by the date:
            // the slash is dropped and the run of spaces becomes one.
            string allowed = new string(name.Where(ch => !invalid.Contains(ch)).ToArray());
            return string.Join(" ", allowed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) + ".pdf";
        }


        // Makes the invoices due by today, then writes and (when send is true) emails every due
        // invoice not emailed yet. Returns the summary line that is also logged.
        public static string Run(DataStore db, string invoicesFolder, DateTime today, bool send) {
            IInvoiceRepository invoices = db.Invoices;
            // Creating first means invoices made in this run are already included in the due list
            // fetched next.
            int made = invoices.CreateDueInvoices(today);
            List<InvoiceRecord> due = invoices.DueNotEmailed(today);
            CompanyInfo company = db.Company.Get();
            int sent = 0;
            int noAddress = 0;
            int failed = 0;

            Log((send ? "" : "DEV (nothing is sent) ") + "Run for "
                + today.ToString("ddd MM/dd/yyyy", CultureInfo.InvariantCulture) + ": "
                + made + " invoice(s) made, " + due.Count + " due today not emailed yet.");

            foreach (InvoiceRecord invoice in due) {
                // An invoice without an address is counted and logged but not marked, so it comes
                // up again on the next run.
                if (string.IsNullOrWhiteSpace(invoice.DriverEmail)) {
                    noAddress++;
                    Log("  " + invoice.Number + " " + invoice.DriverName + ": no email address on the Drivers page, not sent.");
                    continue;
                }
                try {
                    Directory.CreateDirectory(invoicesFolder);
                    string fileName = FileName(invoice);
                    string pdfPath = Path.Combine(invoicesFolder, fileName);
                    // An existing PDF with the same name is overwritten, and only the file name,
                    // not the folder, is stored on the invoice.
                    File.WriteAllBytes(pdfPath, InvoicePdf.Create(invoice.ToDocument(), company));
                    invoices.SetPdfPath(invoice.InvoiceId, fileName);
                    if (send) {
                        OutlookMail.Send(invoice.DriverEmail.Trim(), Subject(invoice), Body(invoice, company), pdfPath);
                        // The invoice is marked emailed only after Send returns, so a send that
                        // throws leaves it for the next run. A Development run never marks, so the
                        // same invoices appear every time.
                        invoices.SetEmailed(invoice.InvoiceId, DateTime.Now);
                        Log("  " + invoice.Number + " " + invoice.DriverName + ": sent to " + invoice.DriverEmail.Trim() + ".");
                    } else {
                        Log("  " + invoice.Number + " " + invoice.DriverName + ": would be sent to "
                            + invoice.DriverEmail.Trim() + " (" + Subject(invoice) + ").");
                    }
                    // In a Development run this counts the invoices that would have been sent.
                    sent++;
                } catch (Exception ex) when (ex is InvalidOperationException || ex is IOException
                                             || ex is UnauthorizedAccessException || DataError.Is(ex)) {
                    // Only the listed kinds of exception are caught and counted for each invoice;
                    // any other exception ends Run and reaches the caller.
                    failed++;
                    Log("  " + invoice.Number + " " + invoice.DriverName + ": NOT sent - " + ex.Message);
                }
            }

            string summary = (send ? sent + " emailed" : sent + " would be emailed (Development copy)")
                           + ", " + noAddress + " without an email address"
                           + (failed > 0 ? ", " + failed + " failed (see the log)" : "") + ".";
            Log("  " + summary);
            return summary;
        }


        private static void Log(string line) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + "\r\n");
            } catch (IOException) {
                // Can't write the log: the run goes on without it.
            } catch (UnauthorizedAccessException) {
                // No permission to write the log: the run goes on without it.
            }
        }
    }
}
