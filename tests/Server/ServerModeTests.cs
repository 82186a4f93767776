/*
 * Runs the program's server mode end to end against a host started on a free loopback port with
 * its own data folder. ServerFixture starts that host once per test class and creates companies
 * through the admin login. It also sets up one shared company on first use, whose owner swaps the
 * welcome password for a fixed one. The tests sign in with ServerConnection, work through
 * DataStore repositories, and open Form1 through InWindow for window checks. InWindow then puts
 * the main window back into local mode.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;
using OBLEBEX.Remote;
using Xunit;

namespace OBLEBEX.Tests.Server
{
    /// <summary>The server stand-in on a free port with its own data folder, and one company whose owner has chosen a password.
    /// Each company database may have 1 MB, so every one is past the space warning.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// The host is started with the admin password; the shared company's owner is switched to
        /// the owner password.
        /// </summary>
        internal const string AdminPassword = "admin-pass-1", OwnerPassword = "owner-pass-1";
        /// <summary>
        /// Each fixture gets a fresh temp folder, so mail files, downloads and test files from
        /// different runs do not mix.
        /// </summary>
        internal readonly string Url, Data = Path.Combine(Path.GetTempPath(), "oblebex-server-" + Guid.NewGuid().ToString("N"));
        private readonly ObleBexServer.Host host;
        /// <summary>
        /// Built on the first read of Code, so tests that only make their own companies never set
        /// up the shared one.
        /// </summary>
        private readonly Lazy<string> company;

        public ServerFixture()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the host
            // can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The one-megabyte limit is what the start-up space warning test matches in its "of 1
            // MB" text.
            host = ObleBexServer.Host.Start(new[] { "--port", port.ToString(), "--data", Data, "--admin-password", AdminPassword, "--max-megabytes", "1" });
            Url = host.Address;
            company = new Lazy<string>(() =>
            {
                string code = NewCompany(out string password);
                // The owner must first sign in with the welcome password and change it; after
                // that, Owner() can sign in with OwnerPassword.
                ServerConnection.LogIn(Url, code, "boss", password).ChangePassword(password, OwnerPassword);
                return code;
            });
        }

        internal ServerConnection Admin() { return ServerConnection.LogIn(Url, "ADMIN", "admin", AdminPassword); }

        internal string NewCompany(out string ownerPassword)
        {
            // "T" plus the first eight hex digits of a new GUID, upper-cased, gives each test its
            // own company code, such as TA1B2C3D4.
            string code = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // The returned Password is the owner's welcome password; it is also written into the
            // mail folder, as the first test checks.
            ownerPassword = Admin().CreateCompany(code, "Test Cars " + code, "boss", "Boss", "boss@example.com", true).Password;
            return code;
        }

        internal string Code { get { return company.Value; } }

        /// <summary>
        /// keep is passed straight to LogInWith; the kept-login test sets it to true before saving
        /// the login.
        /// </summary>
        internal ServerConnection Owner(bool keep = false) { return ServerConnection.LogInWith(Url, Code, "boss", OwnerPassword, keep); }

        public void Dispose()
        {
            // The companies' databases go with the test server.
            var master = new SqlConnectionStringBuilder(TableRepository.AppConfigConnectionString()) { InitialCatalog = "master" };
            try
            {
                using (var connection = new SqlConnection(master.ConnectionString))
                {
                    connection.Open();
                    // Databases are found through the admin's company list, which needs the host
                    // to be up; that is why the host is only disposed in finally.
                    foreach (CompanyEntry company in Admin().ListCompanies())
                        using (var drop = new SqlCommand("DROP DATABASE IF EXISTS [" + company.DatabaseName + "]", connection)) drop.ExecuteNonQuery();
                }
            }
            finally
            {
                host.Dispose();
                // An IOException while removing the folder is ignored, so a file still in use does
                // not fail disposal.
                try { Directory.Delete(Data, true); } catch (IOException) { }
            }
        }
    }

    /// <summary>The server-mode jobs through the program's own client classes. Windows are made on the one
    /// window thread, never beside another window test.</summary>
    [Collection("Main window")]
    public class ServerModeTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;
        public ServerModeTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void A_new_company_owner_signs_in_once_with_the_welcome_password_and_must_choose_a_new_one()
        {
            Assert.True(server.Admin().User.IsAdminOnly);
            string code = server.NewCompany(out string oneTime);
            // Some file in the mail folder must contain the welcome password.
            Assert.Contains(Directory.GetFiles(Path.Combine(server.Data, "mail")), f => File.ReadAllText(f).Contains(oneTime));

            // Company code in lower case and user name in upper case: sign-in is expected to
            // ignore case for both.
            ServerConnection owner = ServerConnection.LogIn(server.Url, code.ToLowerInvariant(), "BOSS", oneTime);
            Assert.True(owner.User.MustChangePassword);
            Assert.True(owner.User.IsOwner);
            // Even on a forced change, a wrong current password is refused.
            Assert.Throws<RemoteDataException>(() => owner.ChangePassword("not it", "chosen-pass-1"));
            owner.ChangePassword(oneTime, "chosen-pass-1");

            Assert.False(ServerConnection.LogIn(server.Url, code, "boss", "chosen-pass-1").User.MustChangePassword);
            // Once changed, the welcome password no longer signs in.
            Assert.Throws<RemoteDataException>(() => ServerConnection.LogIn(server.Url, code, "boss", oneTime));
            // Users == 1 because the new company has only its owner.
            Assert.Contains(server.Admin().ListCompanies(), c => c.CompanyCode == code && c.IsActive && c.Users == 1);
        }

        [Fact]
        public void A_forgotten_password_is_mailed_as_a_one_time_password_that_makes_the_user_choose_a_new_one()
        {
            string code = server.NewCompany(out string welcome);
            // The welcome password is changed first, so the later must-change flag can only come
            // from the forgotten-password reset.
            ServerConnection.LogIn(server.Url, code, "boss", welcome).ChangePassword(welcome, "chosen-pass-1");
            Assert.Contains("temporary password", ServerConnection.ForgotPassword(server.Url, code, "boss"));
            // Other tests write to the same mail folder, so the mail is picked out by its company
            // code line and its temporary-password line.
            string mail = Directory.GetFiles(Path.Combine(server.Data, "mail")).Select(File.ReadAllText)
                .Single(m => m.Contains("Company code: " + code) && m.Contains("Temporary password: "));
            // Takes the run of non-space characters after the label as the one-time password.
            string oneTime = Regex.Match(mail, "Temporary password: (\\S+)").Groups[1].Value;

            ServerConnection signedIn = ServerConnection.LogIn(server.Url, code, "boss", oneTime);
            Assert.True(signedIn.User.MustChangePassword);
            signedIn.ChangePassword(oneTime, "chosen-pass-2");
            Assert.Throws<RemoteDataException>(() => ServerConnection.LogIn(server.Url, code, "boss", oneTime));
            Assert.False(ServerConnection.LogIn(server.Url, code, "boss", "chosen-pass-2").User.MustChangePassword);
        }

        [Fact]
        public void An_owner_who_has_just_chosen_a_password_is_offered_the_lease_setup_once()
        {
            string code = server.NewCompany(out string welcome);
            ServerConnection owner = ServerConnection.LogIn(server.Url, code, "boss", welcome);
            owner.ChangePassword(welcome, "chosen-pass-1");
            // Setting this static flag by reflection makes the main window act as right after a
            // password change. finally clears it so later windows do not offer the setup.
            PropertyInfo justChose = typeof(LoginForm).GetProperty("JustChoseNewPassword", BindingFlags.NonPublic | BindingFlags.Static);
            justChose.SetValue(null, true);
            try
            {
                InWindow(owner, window =>
                {
                    bool offered = false;
                    // This WinForms timer ticks on the window thread while the loop below pumps
                    // messages, so it can find and answer the setup window that Show opens.
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += delegate
                    {
                        Form offer = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Set up your company");
                        if (offer == null) return;
                        offered = true;
                        ((Button)All(offer).Single(c => c.Text == "Use the standard lease for now")).PerformClick();
                    };
                    timer.Start();
                    window.Show();
                    // Pumps messages for up to 30 seconds, stopping as soon as the offer has been
                    // seen; the assertion fails if it never came.
                    for (DateTime until = DateTime.Now.AddSeconds(30); !offered && DateTime.Now < until; System.Threading.Thread.Sleep(10)) Application.DoEvents();
                    timer.Dispose();
                    Assert.True(offered);
                });
            }
            finally { justChose.SetValue(null, false); }
            // Answering the offer stores today's date in yyyy-MM-dd form under the lease-setup
            // setting.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), new DataStore(owner).Company.GetSetting(CompanyRepository.LeaseSetupAsked));
        }

        [Fact]
        public void A_login_added_with_page_rights_gets_those_rights_and_no_more()
        {
            ServerConnection owner = server.Owner();
            // The clerk gets rights to the Cars page and to the Tolls tab under Accounts, and
            // nothing else.
            owner.AddUser(new StaffLogin { UserName = "clerk", DisplayName = "Clerk", Pages = new List<string> { "Cars", "Accounts > Tolls" }, IsActive = true },
                          "clerk-pass-1", false);

            StaffLogin listed = owner.ListUsers().Single(u => u.UserName == "clerk");
            // The pages are sorted before comparing, so the order in which the server lists them
            // does not matter.
            Assert.Equal(new[] { "Accounts > Tolls", "Cars" }, listed.Pages.OrderBy(p => p));
            ServerConnection clerk = ServerConnection.LogIn(server.Url, server.Code, "clerk", "clerk-pass-1");
            Assert.Equal(listed.Pages, clerk.User.Pages);
            Assert.False(clerk.User.CanDelete);
            // Rights to pages still do not let the clerk list users or delete rows; the server
            // refuses both.
            Assert.Throws<RemoteDataException>(() => clerk.ListUsers());
            Assert.Throws<RemoteDataException>(() => new DataStore(clerk).Repairs.Delete(1));
            // Navigation shows Home plus the top-level pages the rights reach; Accounts appears
            // because one of its tabs is allowed.
            InWindow(clerk, window => Assert.Equal(new[] { "Home", "Accounts", "Cars" },
                All(window).Where(c => c.GetType().Name == "NavButton").Select(c => c.Text)));

            // Switching the login off must end its open session too, not just block new sign-ins.
            listed.IsActive = false;
            owner.UpdateUser(listed);
            Assert.Throws<RemoteDataException>(() => new DataStore(clerk).Parties.GetAll());
            Assert.Throws<RemoteDataException>(() => ServerConnection.LogIn(server.Url, server.Code, "clerk", "clerk-pass-1"));
        }

        [Fact]
        public void A_car_driver_and_lease_added_through_the_repositories_read_back_and_are_in_the_change_log()
        {
            DataStore db = new DataStore(server.Owner());
            // Generic table rows are added as dictionaries of column name to value, and the call
            // returns the new row's id.
            int car = db.Table(Tables.Cars).Add(new Dictionary<string, object> { { "Make", "Toyota" }, { "Model", "Camry" }, { "PlateNo", "AB 123" } });
            int driver = db.Table(Tables.Drivers).Add(new Dictionary<string, object> { { "FirstName", "Ann" }, { "LastName", "Lee" }, { "DateAdded", DateTime.Today } });
            int lease = db.Leases.Add(new Lease { CarId = car, DriverId = driver, LeaseRate = 250m, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(28) });

            Assert.Equal("AB 123", db.Table(Tables.Cars).Get(car)["PlateNo"]);
            Assert.Equal(250m, db.Leases.Get(lease).LeaseRate);
            Program.SetFolderNames();
            LeaseDocuments papers = LeaseDocuments.For(db);
            // Writing the lease paper also stores it on the server; the bytes read back through
            // Files must equal the local file.
            string paper = papers.Write(db.Leases.Get(lease), db.Leases.GetCars().Single(c => c.CarId == car),
                                        db.Leases.GetDrivers().Single(d => d.DriverId == driver), db.Company.Get());
            Assert.Equal(File.ReadAllBytes(paper), db.Files.Read("Leases", papers.ToStoredPath(paper)));
            // The local copies folder is removed so this test's files do not stay behind.
            Directory.Delete(db.CopiesFolder, true);
            db.Categories.AddCategory(Category.Payable, "Fuel");
            // A second category with the same kind and name is refused.
            Assert.Throws<DuplicateNameException>(() => db.Categories.AddCategory(Category.Payable, "Fuel"));

            // Today's change log, filtered to user boss and capped at 1000 lines, must hold the
            // car, driver and lease just added.
            List<ChangeLogLine> log = server.Owner().ChangeLog(DateTime.Today, DateTime.Today, "boss", null, 1000);
            Assert.Contains(log, l => l.Area == "Car" && l.Action == "I" && l.RecordId == car);
            Assert.Contains(log, l => l.Area == "Driver" && l.RecordId == driver);
            Assert.Contains(log, l => l.Area == "Lease" && l.RecordId == lease);
            // Filtered to the Category area for any user, exactly one line is expected: the
            // refused duplicate leaves none.
            Assert.Single(server.Owner().ChangeLog(DateTime.Today, DateTime.Today, null, "Category", 1000));
        }

        [Fact]
        public void A_picture_travels_to_the_server_and_back()
        {
            DataStore db = new DataStore(server.Owner());
            string source = Path.Combine(server.Data, "photo.jpg");
            File.WriteAllBytes(source, new byte[] { 0xFF, 0xD8, 1, 2, 3 });
            string stored = db.Pictures.Import(source, Path.Combine("Cars", "AB 123"), "Photo");
            // With the local file gone, FullPath has to bring it back from the server, which the
            // byte comparison then proves.
            File.Delete(db.Pictures.FullPath(stored));

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(db.Pictures.FullPath(stored)));
            // A stored path that climbs out of its folder is refused, and a folder name the store
            // does not know is an argument error.
            Assert.Throws<InvalidOperationException>(() => db.Files.Read("Pictures", "../../escape.jpg"));
            Assert.Throws<ArgumentException>(() => db.Files.Read("Nowhere", "x"));
            // The kept file's log line names it with a "Photo-" prefix, taken from the name passed
            // to Import.
            Assert.Contains(server.Owner().ChangeLog(DateTime.Today, DateTime.Today, null, "Kept file", 1000), l => l.What.Contains("Photo-"));
            Directory.Delete(db.CopiesFolder, true);
        }

        [Fact]
        public void A_lease_template_is_kept_only_with_the_fields_T1_to_T14()
        {
            DataStore db = new DataStore(server.Owner());
            string file = Path.Combine(server.Data, "template.pdf");
            // Builds a minimal PDF-like text with one text field per object, named T1 up to Tn;
            // with 13 fields, T14 is missing.
            Func<int, string> pdf = fields => "%PDF-1.4\n" + string.Concat(Enumerable.Range(1, fields)
                .Select(i => i + " 0 obj << /FT /Tx /T (T" + i + ") /Rect [0 0 100 20] >> endobj\n"));

            File.WriteAllText(file, pdf(13), Encoding.ASCII);
            // An upload that lacks a field returns a message naming it and keeps no template. A
            // complete one returns null and is stored byte for byte.
            Assert.Contains("T14", CompanyTemplates.Upload(db, CompanyTemplates.Kind.Lease, file));
            Assert.False(CompanyTemplates.HasOwn(db, CompanyTemplates.Kind.Lease));

            File.WriteAllText(file, pdf(14), Encoding.ASCII);
            Assert.Null(CompanyTemplates.Upload(db, CompanyTemplates.Kind.Lease, file));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(CompanyTemplates.PathFor(db, CompanyTemplates.Kind.Lease)));
            // UseStandard drops the company's own template again.
            CompanyTemplates.UseStandard(db, CompanyTemplates.Kind.Lease);
            Assert.False(CompanyTemplates.HasOwn(db, CompanyTemplates.Kind.Lease));
            Directory.Delete(db.CopiesFolder, true);
        }

        [Fact]
        public void A_switched_off_company_cannot_sign_in_and_its_logins_end()
        {
            string code = server.NewCompany(out string password);
            // The login is kept so its token can be tried with Resume after the company is
            // switched off.
            ServerConnection owner = ServerConnection.LogInWith(server.Url, code, "boss", password, true);
            server.Admin().SetCompanyActive(code, false);

            Assert.Throws<RemoteDataException>(() => ServerConnection.LogIn(server.Url, code, "boss", password));
            // Resume returns null rather than throwing when the token has ended.
            Assert.Null(ServerConnection.Resume(server.Url, owner.Token, code, "boss"));
            server.Admin().SetCompanyActive(code, true);
            Assert.NotNull(ServerConnection.LogIn(server.Url, code, "boss", password).Token);
        }

        [Fact]
        public void A_new_company_uses_its_own_email_until_email_through_the_server_is_switched_on()
        {
            string code = server.NewCompany(out string password);
            // New companies start without email through the server.
            Assert.False(server.Admin().ListCompanies().Single(c => c.CompanyCode == code).AllowObleBexEmail);
            ServerConnection owner = ServerConnection.LogIn(server.Url, code, "boss", password);
            // With server mail off, ResetPassword returns null and leaves the reason in
            // EmailProblem; once it is switched on, the call returns the address it mailed.
            Assert.Null(owner.ResetPassword("boss", "reset-pass-1", false, true));
            Assert.Contains("switched off", owner.EmailProblem);

            server.Admin().SetCompanyEmail(code, true);
            Assert.Equal("boss@example.com", owner.ResetPassword("boss", "reset-pass-2", false, true));
        }

        [Fact]
        public void A_kept_login_resumes_on_the_next_start_until_Log_Out_in_the_header()
        {
            // The kept-login file path is static, so it is pointed into the test folder and
            // restored in finally.
            string kept = KeptLogin.FilePath;
            KeptLogin.FilePath = Path.Combine(server.Data, "kept-login.dat");
            try
            {
                KeptLogin.Save(server.Url, server.Owner(true));
                KeptLogin.Entry entry = KeptLogin.Load(server.Url);
                ServerConnection resumed = ServerConnection.Resume(server.Url, entry.Token, entry.CompanyCode, entry.UserName);
                Assert.True(resumed.User.IsOwner);

                InWindow(resumed, window =>
                {
                    Assert.Contains(All(window), c => c is Button && c.Text == "Change Password");
                    // The window is not shown here, so the Log Out handler is run through Button's
                    // protected OnClick instead of a real click.
                    typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(All(window).Single(c => c is Button && c.Text == "Log Out"), new object[] { EventArgs.Empty });
                    Assert.True(window.LoggedOut);
                });
                // Logging out removes the kept entry and also ends its token on the server.
                Assert.Null(KeptLogin.Load(server.Url));
                Assert.Null(ServerConnection.Resume(server.Url, entry.Token, entry.CompanyCode, entry.UserName));
            }
            finally { KeptLogin.FilePath = kept; }
        }

        [Fact]
        public void The_super_admin_is_warned_on_start_of_a_company_database_running_out_of_space()
        {
            string code = server.Code;
            List<string> boxes = null;
            InWindow(server.Admin(), window =>
            {
                // Box watching starts before Show, so the warning raised at start is caught and
                // closed.
                boxes = OBLEBEX.Tests.Shell.MainWindowTests.WatchBoxes();
                window.Show();
                // Pumps up to 100 times 100 ms, about ten seconds, until any box has appeared.
                for (int i = 0; i < 100 && boxes.Count == 0; i++) OBLEBEX.Tests.Shell.MainWindowTests.Pump(100);
            });
            // Expects a line such as "TAB12CD34: 1.2 of 1 MB (120%)" for the shared company.
            Assert.Contains(boxes, b => b.StartsWith("Database space: ") && Regex.IsMatch(b, code + ": [0-9.,]+ of 1 MB \\([0-9,]+%\\)"));
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Walks the control tree depth first, listing each control before its children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>The main window as the program opens it for this login; local mode again after.</summary>
        private static void InWindow(ServerConnection login, Action<Form1> check)
        {
            // Form1 keeps the server connection and its data store in statics. Both are cleared by
            // reflection afterwards so later windows open in local mode.
            Form1.UseServer(login);
            try
            {
                // The window is disposed when the check ends, even if the check throws.
                OBLEBEX.Tests.Shell.MainWindowTests.OnWindowThread(window => { using (window) check(window); });
            }
            finally
            {
                typeof(Form1).GetProperty("Server", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                typeof(Form1).GetField("db", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void A_download_that_does_not_match_its_checksum_is_refused_with_its_size()
        {
            // The host serves update files from the download folder under its data folder, so the
            // setup file and its version file are written there.
            string folder = Directory.CreateDirectory(Path.Combine(server.Data, "download")).FullName;
            File.WriteAllBytes(Path.Combine(folder, "setup.exe"), new byte[] { 1, 2, 3 });
            // The offered version is newer than the one given to Check. The setupsha256 value
            // cannot be the hash of the three setup bytes.
            File.WriteAllText(Path.Combine(folder, "download-version.txt"), "version=2099.01-3-gabc1234\nsetup=setup.exe\nsetupsha256=00ff\n");

            Updater.Offer offer = Updater.Check(server.Url, "2026.12", 5000);
            Assert.Equal("2099.01-3-gabc1234", offer.Version);
            // The refused download raises InvalidDataException, and its message gives the size of
            // what was received.
            var refused = Assert.Throws<InvalidDataException>(() => Updater.Download(offer, folder));
            Assert.Contains("(size 3)", refused.Message);
        }
    }
}
