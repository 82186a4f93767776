/*
 * Drives this form's navigation to a named Accounts tab, builds the version label text from
 * application settings, assembles the Reports page from three tabs and fetches the report and
 * ticket stores from Db on first use. OpenAccounts needs Navigate to leave a TabControl in
 * pageHost before it looks up the tab.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>Opens the Accounts page, switches to the tab named <paramref name="title"/> and then runs <paramref name="choose"/>.</summary>
        private void OpenAccounts(string title, Action choose)
        {
            NavItem accounts = navItems.FirstOrDefault(n => n.Title == "Accounts");
            if (accounts == null) return;

            // Computed before Navigate, because after navigating shownItem already equals
            // accounts.
            bool needsFirstActivation = shownItem != accounts && !keptPages.ContainsKey(accounts);
            if (shownItem != accounts) Navigate(accounts);

            // Only the first TabControl in pageHost is searched, and tabs are matched by exact
            // text.
            TabControl tabs = pageHost.Controls.OfType<TabControl>().FirstOrDefault();
            TabPage tab = tabs == null ? null : tabs.TabPages.Cast<TabPage>().FirstOrDefault(t => t.Text == title);
            if (tab == null) return;

            // When the tab is already selected, TabOpened is called directly unless the page is
            // newly built; choose always runs last, once the tab is current.
            if (tabs.SelectedTab != tab) tabs.SelectedTab = tab;
            else if (!needsFirstActivation) TabOpened(tab);

            choose();
        }

        private static string VersionText()
        {
            NameValueCollection settings = System.Configuration.ConfigurationManager.AppSettings;
            string version = (settings["AppVersion"] ?? "").Trim();
            string released = (settings["AppReleased"] ?? "").Trim();

            // A missing or blank AppVersion gives a fixed label and ignores AppReleased.
            if (version.Length == 0)
                return IsDevelopment ? "Development copy" : "Version not set";

            // A released value not in yyyy-MM-dd form drops the released part. Invariant culture
            // keeps the month name in English.
            return DateTime.TryParseExact(released, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.None, out DateTime when)
                ? "Version " + version + "  ·  released " + when.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : "Version " + version;
        }

        // ---------------- Reports page ----------------

        /// <summary>The reports store, taken from the shared data store on first use.</summary>
        private IReportsRepository Reports
        {
            get
            {
                // Db.Reports is read once, and later calls return the cached field.
                if (reportsRepository == null) reportsRepository = Db.Reports;
                return reportsRepository;
            }
        }

        private void ShowReportsPage()
        {
            TabControl tabs = CreatePageTabs("Reports");
            // Tabs appear in the order they are added here.
            AddTab(tabs, "Car Loans", CreatePaymentDateReport);
            AddTab(tabs, "Drivers & Cars", CreateDriversAndCarsReport);
            AddTab(tabs, "Master Reports", CreateMasterReportsTab);
            ShowPage(tabs);
        }

        /// <summary>The ticket store, taken from the shared data store on first use.</summary>
        private ITicketRepository Tickets
        {
            get
            {
                // Db.Tickets is read once and then cached, like Reports.
                if (ticketRepository == null) ticketRepository = Db.Tickets;
                return ticketRepository;
            }
        }
    }
}
