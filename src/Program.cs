/*
 * Entry point with two modes. Given /email-invoices, it runs the scheduled invoice job and exits
 * with that job's code, without opening a window. Otherwise it checks for the settings file,
 * offers an update and signs in when a server is configured, then runs Form1 with FreezeWatch
 * attached. Exit code 0 is normal; 1 means the settings file is missing or the invoice run failed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX {
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            // This runs first in both modes, so the two variables are set in this process's
            // environment, and inherited by processes it starts, whichever path follows.
            SetFolderNames();

            // Started with /email-invoices (a scheduled task), the program makes the invoices that
            // came due, writes each PDF and emails it, then quits. A Development copy sends nothing.
            bool development = string.Equals(ConfigurationManager.AppSettings["Environment"],
                                             "Development", StringComparison.OrdinalIgnoreCase);
            // The switch is matched anywhere among the arguments, ignoring case, and it is handled
            // before the settings-file check below.
            if (args.Any(a => string.Equals(a, "/email-invoices", StringComparison.OrdinalIgnoreCase))) {
                return EmailInvoices(development);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Without its settings file beside it (for example when started from inside the zip)
            // the program can't run.
            if (ConfigurationManager.AppSettings["Environment"] == null) {
                MessageBox.Show(
                    "ObleBex can't find its settings file (OBLEBEX.exe.config) beside the program.\n\n" +
                    "If you opened it straight from ObleBex.zip: close this, right-click ObleBex.zip, " +
                    "choose Extract All, then start OBLEBEX from the ObleBex folder it makes.",
                    "ObleBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            // The time is counted from process start, so this first step includes everything that
            // ran before Main.
            FreezeWatch.Step("program started");

            // With a server address set, a new version is offered first, then the user signs in
            // to that server; closing the sign-in closes the program.
            string serverAddress = ConfigurationManager.AppSettings["ObleBexServer"];
            // The program exits with 0 without showing Form1 when the updater takes over, or
            // on the next lines when the sign-in is closed.
            if (!string.IsNullOrWhiteSpace(serverAddress) && Remote.Updater.OfferAtStart(serverAddress.Trim())) return 0;   // it is getting the new version
            while (true) {
                if (!string.IsNullOrWhiteSpace(serverAddress)) {
                    Remote.ServerConnection connection = LoginForm.Ask(serverAddress.Trim());
                    if (connection == null) return 0;
                    // The connection is handed over before Form1 is constructed.
                    Form1.UseServer(connection);
                }

                Form1 window = new Form1();
                FreezeWatch.Step("window made");
                // FreezeWatch starts after the window exists but before Application.Run shows it, as
                // Start requires.
                FreezeWatch.Start(window, development);
                Application.Run(window);
                // Log Out closes the window and goes back to the sign-in.
                if (!window.LoggedOut) return 0;
            }
        }


        internal static void SetFolderNames() {
            // BaseDirectory ends in a backslash, which is trimmed so the stored folder has no
            // trailing separator.
            Environment.SetEnvironmentVariable("OBLEBEX_APP",
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'));
            Environment.SetEnvironmentVariable("OBLEBEX_DOCUMENTS",
                Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        }


        // The scheduled job: make the invoices that came due, write each PDF and email them (a
        // Development copy sends nothing). A failure is written to the invoice email log.
        private static int EmailInvoices(bool development) {
            try {
                // DateTime.Today carries the date only. send is the reverse of development, so
                // only a non-Development copy actually emails.
                InvoiceMailer.Run(DataStore.FromAppConfig(), Form1.InvoicesFolder(), DateTime.Today, !development);
                return 0;
            } catch (Exception ex) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(InvoiceMailer.LogPath));
                    File.AppendAllText(InvoiceMailer.LogPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  The invoice email couldn't run: " + ex.Message + "\r\n");
                } catch (IOException) {
                    // Nowhere to write the record either; the Task Scheduler history still shows it ran.
                } catch (UnauthorizedAccessException) {
                    // No permission to write the record either; the Task Scheduler history still shows it ran.
                }
                return 1;   // the Task Scheduler History tab shows a non-zero exit code
            }
        }
    }
}
