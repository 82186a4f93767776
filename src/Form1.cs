/*
 * Sets up the staff's main window: a single page host sits under the top menu strip, the window
 * emblem is chosen from the Environment setting, and the constructor builds the shell and welcome
 * page before attaching Shown handlers. Those handlers send an admin-only login to the Admin page,
 * offer lease setup to an owner who has just set a password, and otherwise read the old-lease and
 * expired-inspection counts off the window's thread before showing them. Each page replaces the
 * previous one inside the host. A tab can be built lazily: a Func<Control> waits in its Tag until
 * first opened, and once built, an Action in the page's Tag refreshes it. Grids sort numbers,
 * dates and text by kind, with empty cells last. The Admin page lists each client company's counts
 * and database space as the server reports them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OBLEBEX
{
public partial class Form1 : Form
    {
        private const string LeaseSetupAsked = "LeaseSetupAsked";
        private string pendingLeaseStart;

        private static Data.DataStore db;

        private const string DeveloperPageTitle = "Developer Use";
        private const string AdminPageTitle = "Admin";

        private readonly Panel pageHost = new Panel();
        private readonly Dictionary<Data.TableDefinition, Data.ITableRepository> repositories =
            new Dictionary<Data.TableDefinition, Data.ITableRepository>();
        private readonly List<NavItem> navItems = new List<NavItem>();
        private readonly List<string> allPageTitles = new List<string>();
        private readonly Dictionary<NavItem, Control> keptPages = new Dictionary<NavItem, Control>();
        private NavItem homeItem;
        private NavItem shownItem;
        Data.TodayWork todayWork;
        DateTime todayWorkRead, todayWorkTried;
        string todayWorkProblem;
        bool readingTodayWork;
        System.Action showTodayWork;
        System.Action<int> showLeaseDue;
        System.Action<int> showTolls;
        System.Action showTodaysInvoices;
        const int HomeGap = 8;
        const int HomeWidth = 1180;

        private Data.IReportsRepository reportsRepository;
        private Data.ITicketRepository ticketRepository;
        private Data.IRepairRepository repairRepository;
        private Data.IInvoiceRepository invoiceRepository;
        private const int LeaseDueLate = 2;
        private const int LeaseDueFreeCars = 3;
        private Data.IAccountRepository accountRepository;
        private Data.ITollRepository tollRepository;
        private System.Action<ReceivablePrefill> fillReceivableForLease;
        private System.Action<ReceivablePrefill> showReceivableForLease;
        private const string NoneItem = "(none)";
        private const int TollsWaitingChoice = 1;
        private bool lookingForTollFile;
        /// <summary>
        /// DefaultEmailSubject carries this same token.
        /// </summary>
        private const string TicketPlaceholder = "{ticket}";
        private const string DefaultEmailSubject = "Request to Transfer the ticket no {ticket}";
        private const string StandardEmailBody = "Hello,\r\nThis is a request to transfer the ticket to the name of the lessee of the car at the time the ticket was given.\r\nThank you\r\nExample Car Services";
        /// <summary>
        /// Static, so the last scan choices are shared by every Form1 in the process rather than
        /// kept per window.
        /// </summary>
        private static int lastScanSource;
        private static int lastScanColor;
        private static string lastScannerId;
        /// <summary>
        /// Three of the five choices share the *.pdf extension, so the chosen entry can only be
        /// told apart by the dialog's 1-based filter index, not by the file name.
        /// </summary>
        private const string SaveChoices = "PDF, all pages in one file (*.pdf)|*.pdf|PDF, this page only (*.pdf)|*.pdf|PDF, each page in its own file (*.pdf)|*.pdf|JPEG picture, this page (*.jpg)|*.jpg|PNG picture, this page (*.png)|*.png";
        private Data.ILeaseArchive leaseArchive;
        private const string StandardIpassWebsite = "https://www.getipass.com";
        private Data.ILeaseInsurance leaseInsurance;
        private const string UnmatchedFolderName = "Unmatched signed leases";
        private Data.ICategoryRepository categoryRepository;
        private Data.IPartyRepository partyRepository;
        private Data.ILeaseRepository leaseRepository;
        private Documents.LeaseDocuments leaseDocuments;
        private Data.IAccidentRepository accidentRepository;
        /// <summary>
        /// Case-insensitive, so two paths that differ only in letter case count as the same toll
        /// file.
        /// </summary>
        private readonly HashSet<string> tollFilesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ScanPage> scanPages = new List<ScanPage>();

        /// <summary>
        /// Nothing here waits for the network. Every server-dependent step is either queued through
        /// a Shown handler or guarded by the Server null checks.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            Text = "ObleBex";
            try
            {
                // a development copy carries its own emblem, so its
                // window can be told apart from the live copy
                bool development = string.Equals(
                    System.Configuration.ConfigurationManager.AppSettings["Environment"],
                    "Development", StringComparison.OrdinalIgnoreCase);
                // GetManifestResourceStream returns null for a name the assembly does not hold,
                // and the null check then leaves the form's default icon in place.
                using (Stream emblem = typeof(Form1).Assembly.GetManifestResourceStream(
                    development ? "OBLEBEX.Resources.ObleBex-Dev.ico" : "OBLEBEX.Resources.ObleBex.ico"))
                {
                    if (emblem != null) Icon = new Icon(emblem);
                }
            }
            catch (System.ArgumentException) { }   // an emblem that cannot be read is not worth stopping the window for
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new System.Drawing.Size(1000, 640);
            // ClientSize is the size the window returns to when it is restored from the maximized
            // state set on the next line.
            ClientSize = new Size(1200, 680);
            WindowState = FormWindowState.Maximized;
            BackColor = WorkspaceBackColor;

            pageHost.Dock = DockStyle.Fill;
            pageHost.BackColor = WorkspaceBackColor;
            Controls.Add(pageHost);
            pageHost.BringToFront();   // the menu strip is docked to the top of the form; the page must not go under it
            ComboFilter.Watch(pageHost);

            // The shell and the welcome page are in place before the window first appears;
            // everything below only queues work for after that.
            BuildShell();
            ShowWelcomePage();
            WatchTodayWork();

            // With no Server object, none of the role-based branches run and the constructor goes
            // straight to the startup checks.
            if (Server != null && Server.User.IsSuperAdmin)
            {
                // the disk warning waits until the window is on screen
                Shown += delegate { BeginInvoke(new Action(WarnAboutDatabaseSpace)); };
            }
            // an admin-only login goes straight to the Admin page
            if (Server != null && Server.User.IsAdminOnly)
            {
                // When no Admin item exists, nothing is queued, yet the return below still runs.
                // An admin-only login therefore never gets the lease offer or the startup checks.
                NavItem admin = navItems.FirstOrDefault(n => n.Title == AdminPageTitle);
                if (admin != null)
                {
                    // StartupDone is called here because the return skips the handler further down
                    // that would otherwise call it.
                    Shown += delegate { FreezeWatch.StartupDone(); Navigate(admin); };
                }
                return;
            }

            // an owner who has just chosen a new password is offered
            // lease setup once the window comes up
            if (Server != null && Server.User.IsOwner && LoginForm.JustChoseNewPassword)
            {
                // Shown handlers run in the order they were attached, so this queued offer runs
                // ahead of the startup checks queued by the next handler.
                Shown += delegate { BeginInvoke(new Action(OfferLeaseSetup)); };
            }

            // the old-lease and expired-inspection checks are read off
            // the window's thread, then shown one after the other
            Shown += delegate
            {
                FreezeWatch.Step("window shown");
                BeginInvoke(new Action(async () =>
                {
                    // The date is taken once, so both reads and both dialogs agree on the same day
                    // even if the checks run past midnight.
                    DateTime today = DateTime.Today;
                    // The two reads run one after the other on pool threads. Each continuation
                    // resumes on the window's thread, which the two dialogs that follow need.
                    int oldLeases = await System.Threading.Tasks.Task.Run(() => LeaseArchiveDueThisMonth(today));
                    var inspections = await System.Threading.Tasks.Task.Run(() => ExpiredInspectionsToday(today));
                    FreezeWatch.StartupDone();
                    AskToArchiveOldLeases(oldLeases, today);
                    ShowExpiredInspections(inspections, today);
                }));
            };
        }

        /// <summary>
        /// The title becomes the control's Name, which AddTab and AddLateTab pass to MayOpenTab as
        /// the page name.
        /// </summary>
        private static TabControl CreatePageTabs(string title)
        {
            return new TabControl { Name = title, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), Padding = new Point(14, 5) };
        }

        /// <summary>
        /// The content is built at once. A null return means MayOpenTab refused the tab, and
        /// callers must allow for that.
        /// </summary>
        private static TabPage AddTab(TabControl tabs, string title, Func<Control> content)
        {
            if (!MayOpenTab(tabs.Name, title)) return null;
            var tab = new TabPage(title);
            tab.Controls.Add(content());
            tabs.TabPages.Add(tab);
            return tab;
        }

        // A tab whose page is only built when it is first opened
        private static TabPage AddLateTab(TabControl tabs, string title, Func<Control> content)
        {
            if (!MayOpenTab(tabs.Name, title)) return null;
            // The builder waits in Tag. TabOpened treats a Func<Control> in Tag as the mark of a
            // tab that has not been built yet.
            var tab = new TabPage(title) { Tag = content };
            tabs.TabPages.Add(tab);
            return tab;
        }

        // Builds a late tab the first time it is opened; a tab that is
        // already built is refreshed through the Action in its page's Tag
        private static void TabOpened(TabPage tab)
        {
            if (tab == null) return;
            var build = tab.Tag as Func<Control>;
            if (build != null)
            {
                Control page = build();
                if (page == null) return;   // could not be opened, and the reason was shown
                // Tag is cleared only after a page was built. A build that returns null keeps its
                // builder, so the next opening tries again.
                tab.Tag = null;
                tab.Controls.Add(page);
            }
            else if (tab.Controls.Count > 0) (tab.Controls[0].Tag as Action)?.Invoke();
        }

        /// <summary>
        /// Every page is docked to fill the host and given the workspace colour, whatever it was
        /// built with.
        /// </summary>
        private void ShowPage(Control page)
        {
            page.Dock = DockStyle.Fill;
            page.BackColor = WorkspaceBackColor;
            var tabs = page as TabControl;
            if (tabs != null)
            {
                foreach (TabPage tabPage in tabs.TabPages) tabPage.BackColor = WorkspaceBackColor;
                tabs.SelectedIndexChanged += delegate { TabOpened(tabs.SelectedTab); };
            }
            // The previous page is removed from the host before the new one goes in, so the host
            // holds one page at a time.
            pageHost.Controls.Clear();
            pageHost.Controls.Add(page);
            // the tab that came up
            if (tabs != null && tabs.TabPages.Count > 0 && tabs.TabPages[0].Tag is Func<Control>)
                TabOpened(tabs.TabPages[0]);
        }

        /// <summary>
        /// The save bar lives inside the scrolling panel, so a tall editor scrolls it out of view.
        /// CreateEditorPageWithBar keeps its buttons outside the scroll instead.
        /// </summary>
        private Control CreateEditorPage(Control editor, Button saveButton)
        {
            var editorHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18), BackColor = WorkspaceBackColor };
            editor.Dock = DockStyle.Top;            // fixed height, scrolls if the window is small
            editorHost.Controls.Add(editor);

            var buttonBar = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(0, 10, 0, 0) };
            saveButton.Location = new Point(0, 8);
            buttonBar.Controls.Add(saveButton);
            editorHost.Controls.Add(buttonBar);
            buttonBar.BringToFront();               // so the buttons appear above the editor, not behind it

            return editorHost;
        }

        // Page with a fixed row of buttons across the top
        private static Control CreateEditorPageWithBar(Control editor, params Button[] buttons)
        {
            var editorHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18, 0, 18, 18), BackColor = WorkspaceBackColor };
            editor.Dock = DockStyle.Top;            // fixed height, scrolls if the window is small
            editorHost.Controls.Add(editor);

            var buttonBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(28, 12, 10, 0), WrapContents = false, BackColor = WorkspaceBackColor };
            foreach (Button b in buttons) { b.Margin = new Padding(0, 0, 12, 0); buttonBar.Controls.Add(b); }

            // The bar is added after the fill panel, which places it further back in z-order.
            // Docking lays out back-most controls first, so the bar takes the top strip and the
            // scrolling editor fills the rest.
            return new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor, Controls = { editorHost, buttonBar } };
        }

        // A primary button, greyed out when disabled
        private static Button CreateActionButton(string text)
        {
            Color enabledColor = Color.FromArgb(35, 91, 150);
            var button = new Button
            {
                Text = text,
                Size = new System.Drawing.Size(140, 36),
                BackColor = enabledColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // The colour and cursor follow every change of Enabled in both directions, so the
            // button's look always matches its current state.
            button.EnabledChanged += delegate
            {
                button.BackColor = button.Enabled ? enabledColor : Color.FromArgb(170, 178, 186);
                button.Cursor = button.Enabled ? Cursors.Hand : Cursors.Default;
            };
            return button;
        }

        /// <summary>
        /// Read-only and single full-row selection. SortCompare is raised only while the grid has
        /// no DataSource, so rows must be added one by one, as the admin tab does.
        /// </summary>
        private static DataGridView CreateGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                ColumnHeadersHeight = 28,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.Fixed3D
            };
            grid.SortCompare += delegate(object sender, DataGridViewSortCompareEventArgs e)
            {
                // empty values always last: in ascending order gaps first would
                // hide real data the user is looking for; descending flips the
                // rule so the empties sink to the bottom again
                int result = CompareCellValues(e.CellValue1, e.CellValue2,
                    grid.SortOrder == SortOrder.Descending);
                // a tie breaks on the first column so the order is the same every time
                if (result == 0 && e.Column.Index != 0)
                    result = CompareCellValues(grid.Rows[e.RowIndex1].Cells[0].Value,
                        grid.Rows[e.RowIndex2].Cells[0].Value, false);
                e.SortResult = result;
                e.Handled = true;
            };
            return grid;
        }

        // sorting by plain text would line up 9 before 10 before 100; this
        // compares numbers as numbers, dates as dates, and anything else as
        // text - and an empty value is neither, so it always goes at the
        // bottom (which end "bottom" is of course depends on the direction)
        private static int CompareCellValues(object a, object b, bool descending)
        {
            // Values are compared as trimmed text in the current culture, so a cell holding only
            // spaces counts as empty.
            string textA = a == null ? "" : Convert.ToString(a, System.Globalization.CultureInfo.CurrentCulture).Trim();
            string textB = b == null ? "" : Convert.ToString(b, System.Globalization.CultureInfo.CurrentCulture).Trim();
            bool emptyA = textA.Length == 0, emptyB = textB.Length == 0;
            if (emptyA || emptyB)
            {
                if (emptyA && emptyB) return 0;
                // Empty against "5" gives 1 in ascending order, placing the empty after; in
                // descending order it gives -1.
                return (emptyA ? 1 : -1) * (descending ? -1 : 1);
            }
            decimal numberA, numberB;
            var numbers = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite |
                          System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign |
                          System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands |
                          System.Globalization.NumberStyles.AllowCurrencySymbol;
            // Currency symbols, thousands separators and signs are accepted. Under en-US,
            // "$1,200.50" reads as 1200.50, and "9", "10" and "100" compare as 9 < 10 < 100.
            bool aIsNumber = decimal.TryParse(textA, numbers, System.Globalization.CultureInfo.CurrentCulture, out numberA);
            bool bIsNumber = decimal.TryParse(textB, numbers, System.Globalization.CultureInfo.CurrentCulture, out numberB);
            if (aIsNumber && bIsNumber) return numberA.CompareTo(numberB);
            // A mixed pair such as "9" against "apple" returns -1, so the number comes first.
            if (aIsNumber != bIsNumber) return aIsNumber ? -1 : 1;   // numbers sort before text
            DateTime dateA, dateB;
            // Dates are compared only when both sides parse. A date paired with plain text falls
            // through to the text comparison below.
            if (DateTime.TryParse(textA, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None, out dateA) &&
                DateTime.TryParse(textB, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None, out dateB)) return dateA.CompareTo(dateB);
            return string.Compare(textA, textB, StringComparison.CurrentCultureIgnoreCase);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            mainMenu = new MenuStrip();
            carsMenu = new ToolStripMenuItem();
            driversMenu = new ToolStripMenuItem();
            leaseMenu = new ToolStripMenuItem();
            accountsMenu = new ToolStripMenuItem();
            reportsMenu = new ToolStripMenuItem();
            scanMenu = new ToolStripMenuItem();
            mainMenu.SuspendLayout();
            this.SuspendLayout();
            //
            // mainMenu
            //
            mainMenu.Dock = DockStyle.Top;
            mainMenu.Font = new Font("Segoe UI", 10F);
            mainMenu.Items.AddRange(new ToolStripItem[] {
            carsMenu,
            driversMenu,
            leaseMenu,
            accountsMenu,
            reportsMenu,
            scanMenu});
            mainMenu.Location = new System.Drawing.Point(0, 0);
            mainMenu.Name = "mainMenu";
            mainMenu.Size = new System.Drawing.Size(800, 29);
            //
            // carsMenu
            //
            carsMenu.Name = "carsMenu";
            carsMenu.Size = new System.Drawing.Size(56, 25);
            carsMenu.Text = "Cars";
            //
            // driversMenu
            //
            driversMenu.Name = "driversMenu";
            driversMenu.Size = new System.Drawing.Size(69, 25);
            driversMenu.Text = "Drivers";
            //
            // leaseMenu
            //
            leaseMenu.Name = "leaseMenu";
            leaseMenu.Size = new System.Drawing.Size(53, 25);
            leaseMenu.Text = "Lease";
            //
            // accountsMenu
            //
            accountsMenu.Name = "accountsMenu";
            accountsMenu.Size = new System.Drawing.Size(78, 25);
            accountsMenu.Text = "Accounts";
            //
            // reportsMenu
            //
            reportsMenu.Name = "reportsMenu";
            reportsMenu.Size = new System.Drawing.Size(71, 25);
            reportsMenu.Text = "Reports";
            //
            // scanMenu
            //
            scanMenu.Name = "scanMenu";
            scanMenu.Size = new System.Drawing.Size(52, 25);
            scanMenu.Text = "Scan";
            //
            // Form1
            //
            this.AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(mainMenu);
            MainMenuStrip = mainMenu;
            this.Text = "ObleBex";
            mainMenu.ResumeLayout(false);
            mainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// InitializeComponent gives the six top menus only their names and texts; it adds no
        /// sub-items to them.
        /// </summary>
        private MenuStrip mainMenu;
        private ToolStripMenuItem carsMenu;
        private ToolStripMenuItem driversMenu;
        private ToolStripMenuItem leaseMenu;
        private ToolStripMenuItem accountsMenu;
        private ToolStripMenuItem reportsMenu;
        private ToolStripMenuItem scanMenu;

        #endregion

        /// <summary>
        /// Both tabs are built at once with plain TabPages rather than AddTab, so they skip
        /// MayOpenTab. The Information tab calls the server as soon as it is built.
        /// </summary>
        void ShowAdminPage()
        {
            var tabs = CreatePageTabs(AdminPageTitle);
            var info = new System.Windows.Forms.TabPage("Information");
            info.Controls.Add(CreateAdminInfoTab());
            var companies = new System.Windows.Forms.TabPage("Companies");
            companies.Controls.Add(CreateCompaniesTab());
            tabs.TabPages.Add(info);
            tabs.TabPages.Add(companies);
            ShowPage(tabs);
        }

        // Per company: cars, drivers, leases, logins, database size and
        // design version, as counted by the server, with a summary of the
        // server itself above the list.
        private Control CreateAdminInfoTab()
        {
            // Counts, sizes and times are always written in en-US form, whatever the machine's
            // regional settings are.
            var us = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            var page = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            var summary = new System.Windows.Forms.Label
            {
                AutoSize = false, Dock = DockStyle.Top, Height = 118,
                Padding = new Padding(16, 10, 16, 0), Font = new Font("Segoe UI", 10F)
            };
            var refresh = CreateActionButton("Refresh");
            refresh.Size = new System.Drawing.Size(110, 32);
            refresh.Margin = new Padding(0, 4, 14, 0);
            var totals = new System.Windows.Forms.Label
            {
                AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150), Margin = new Padding(4, 10, 0, 0)
            };
            var strip = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 2, 10, 0),
                WrapContents = false, BackColor = WorkspaceBackColor
            };
            strip.Controls.Add(refresh);
            strip.Controls.Add(totals);
            var grid = CreateGrid();
            grid.Name = "adminInfoGrid";
            // AllCells replaces CreateGrid's DisplayedCells, so column widths fit every row, not
            // just the rows in view.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Each pair is a column name and its header text. The name is what the alignment loop
            // and the Cells["Space"] lookup use.
            foreach (string[] c in new[]
                { new[] { "Code", "Company code" }, new[] { "Name", "Name" }, new[] { "Status", "Status" },
                  new[] { "CarsInUse", "Cars in use" }, new[] { "Cars", "All cars" }, new[] { "Drivers", "Active drivers" },
                  new[] { "Leases", "Running leases" }, new[] { "Logins", "Logins" }, new[] { "LastLogin", "Last login" },
                  new[] { "Lease", "Lease" }, new[] { "Size", "Database size" }, new[] { "Space", "Space used" },
                  new[] { "Design", "Design version" }, new[] { "Database", "Database" } })
                grid.Columns.Add(c[0], c[1]);
            foreach (string counted in new[] { "CarsInUse", "Cars", "Drivers", "Leases", "Logins", "Size", "Space", "Design" })
                grid.Columns[counted].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["CarsInUse"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // A null time reads "never"; otherwise the UTC value is shown in local time.
            Func<DateTime?, string> day = d => d.HasValue ? d.Value.ToLocalTime()
                .ToString("MM/dd/yyyy h:mm tt", us) : "never";
            // The same load runs when the tab is built and on every Refresh click. It clears the
            // rows first, so a reload replaces them rather than adding more.
            Action load = () => TryDbOperation("Load the admin information", () =>
            {
                var info = Server.AdminInfo();
                var companies = Server.ListCompanies();
                grid.Rows.Clear();
                foreach (var c in companies)
                {
                    // Sizes are matched by company code. If there is no match or a Problem, the
                    // counted columns stay blank, and the size column shows the Problem text, or
                    // nothing when there was no match.
                    var size = info.Companies.FirstOrDefault(x => x.CompanyCode == c.CompanyCode);
                    bool measured = size != null && size.Problem == null;
                    int row = grid.Rows.Add(
                        c.CompanyCode, c.Name, c.IsActive ? "On" : "Off",
                        measured ? size.CarsInUse.ToString(us) : "",
                        measured ? size.Cars.ToString(us) : "",
                        measured ? size.Drivers.ToString(us) : "",
                        measured ? size.RunningLeases.ToString(us) : "",
                        c.Users.ToString(us), day(c.LastLoginAtUtc), c.LeaseKind ?? "",
                        measured ? size.DatabaseMegabytes.ToString("N1", us) + " MB" : (size == null ? "" : size.Problem),
                        measured ? SpaceText(size, us) : "",
                        measured ? size.DesignVersion + (size.DesignVersion < info.LatestCompanyVersion ? " (upgraded at next login)" : "") : "",
                        c.DatabaseName);
                    // The company code stays with the row itself, independent of any column the
                    // user has moved.
                    grid.Rows[row].Tag = c.CompanyCode;
                    if (!c.IsActive) grid.Rows[row].DefaultCellStyle.ForeColor = Color.Gray;
                    // A problem beginning with "Switched off" gets one background, and any other
                    // problem gets another. Inactive companies are also greyed through the
                    // foreground colour set above.
                    if (size != null && size.Problem != null)
                        grid.Rows[row].DefaultCellStyle.BackColor = size.Problem.StartsWith("Switched off") ?
                            Color.FromArgb(240, 240, 240) : Color.FromArgb(255, 235, 238);
                    if (measured) PaintSpace(grid.Rows[row].Cells["Space"], size);
                }
                grid.ClearSelection();
                // Only companies that are on and measured without a problem count. For example,
                // two on with 4 and 6 cars in use and one off with 10 gives 10.
                int carsInUse = info.Companies.Where(x => companies.Where(n => n.IsActive).Select(n => n.CompanyCode).Contains(x.CompanyCode) && x.Problem == null).Sum(x => x.CarsInUse);
                // The singular is used only for exactly one company, so zero reads "0 companies".
                totals.Text = companies.Count + (companies.Count == 1 ? " company" : " companies")
                    + " (" + companies.Count(n => n.IsActive) + " on)" + "   ·   "
                    + carsInUse + " cars in use in the companies that are on";
                // An unknown start time gives zero, shown as "(0 h)". A server up for 2 days and
                // 5.5 hours shows "2 days 5 h"; under a day, only hours appear.
                var running = info.ServerStartedAtUtc.HasValue ? DateTime.UtcNow - info.ServerStartedAtUtc.Value : TimeSpan.Zero;
                summary.Text = "Server:  " + Server.Address + "  on " + info.ServerMachine
                    + "   ·   running since " + day(info.ServerStartedAtUtc) + " (" + (running.TotalDays >= 1 ? ((int)running.TotalDays).ToString() + " days " : "") + running.Hours.ToString() + " h)\r\n"
                    + "Program:  " + VersionText() + "   ·   logins used in the last hour: " + info.ActiveLoginsLastHour + "\r\n"
                    + "Databases:  logins database version " + info.AccountsVersion
                    + (info.AccountsVersion < info.AccountsLatestVersion ? " (out of date)" : "") + ";  company databases are made and upgraded to version " + info.LatestCompanyVersion + ".\r\n"
                    + "Email:  " + (info.EmailMode == "Azure" ?
                        "on (welcome@ and noreply@mailer.example)" : info.EmailMode == "Folder" ?
                        "test mode: emails go to a folder on the server, nobody gets them" : "off: nothing is emailed")
                    + "   ·   space used: green below " + 80m + "%, orange from " + 80m + "%, red from " + 95m + "%";
            });
            refresh.Click += delegate { load(); };
            new ToolTip().SetToolTip(grid, "Cars in use = active cars (what company billing will count). Only counts are read, never a company's records.");
            // Docking goes from the last added inward, so the summary takes the very top, the
            // strip sits below it and the grid fills the rest.
            page.Controls.Add(grid);
            page.Controls.Add(strip);
            page.Controls.Add(summary);
            // The first load happens while the tab is being built, before the page is on screen.
            load();
            return page;
        }

        // how full the company's database is, or null when it has no
        // recorded size limit
        static decimal? SpacePercent(Remote.AdminInformation.CompanySize size)
        {
            if (!size.MaxMegabytes.HasValue || size.MaxMegabytes.Value <= 0) return null;
            return Math.Round(size.UsedMegabytes * 100m / size.MaxMegabytes.Value, 1);
        }

        /// <summary>
        /// The percent is printed with N0, so 33.3 shows as "33%", as in "450 of 1,000 MB (45%)".
        /// Without a limit the text reads "450 MB (no limit)".
        /// </summary>
        static string SpaceText(Remote.AdminInformation.CompanySize size, System.Globalization.CultureInfo us)
        {
            decimal? percent = SpacePercent(size);
            return percent.HasValue
                ? size.UsedMegabytes.ToString("N0", us) + " of " + size.MaxMegabytes.Value.ToString("N0", us) + " MB (" + percent.Value.ToString("N0", us) + "%)"
                : size.UsedMegabytes.ToString("N0", us) + " MB (no limit)";
        }
    }
}
