/*
 * Builds the company-settings side of the main form: the owner's first-login dialog with its
 * welcome email, the template tab with PDF template boxes and the toll website box, and the
 * helpers that turn texting templates into reminder texts. Settings are read and written through
 * Db, per company when Db.UsesServer is set and otherwise from app.config or a JSON file under the
 * user's AppData folder. Database work in the tab runs through TryDbOperation, and each template
 * box refreshes its own status after every change. LoadTextDetails gathers a driver's names, car
 * and lease figures, FillTextTemplate puts them into a template, and TextQrContent wraps the
 * result with the dialable phone number for the QR code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;
using OBLEBEX.Remote;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Hands the owner their login, shows it, and lets you send the welcome email again (or
        /// copy it).
        /// </summary>
        private void ShowOwnerLogin(string title, OwnerLogin login)
        {
            // The dialog sits in a using block, so it and its controls are disposed when
            // ShowDialog returns; the final height is set further down, once every row is placed.
            using (var dialog = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(600, 360),
                Font = new Font("Segoe UI", 10F)
            })
            {
                dialog.Controls.Add(new Label
                {
                    AutoSize = false,
                    Location = new Point(16, 14),
                    Size = new Size(568, 44),
                    Text = "The company's owner logs in with these. The password is shown only now and works "
                        + "once: at their first login they choose their own."
                });

                // y is the running top edge of the next row. Three credential rows at 36 pixels
                // each move it from 66 to 174, where the email row goes.
                var y = 66;
                // Each credential goes into a read-only text box, so it can be selected and copied
                // but not changed.
                foreach (var row in new[]
                {
                    Tuple.Create("Company code", login.CompanyCode),
                    Tuple.Create("User name", login.OwnerUserName),
                    Tuple.Create("Password", login.Password),
                })
                {
                    // The label sits 3 pixels lower than its text box so the two texts line up.
                    dialog.Controls.Add(new Label { Text = row.Item1, AutoSize = true, Location = new Point(16, y + 3) });
                    dialog.Controls.Add(new TextBox
                    {
                        Text = row.Item2,
                        ReadOnly = true,
                        Location = new Point(150, y),
                        Width = 260,
                        Font = new Font("Consolas", 11F)
                    });
                    y += 36;
                }

                dialog.Controls.Add(new Label { Text = "Owner's email", AutoSize = true, Location = new Point(16, y + 3) });
                // The email box is editable, so a missing or wrong address from the server can be
                // corrected before sending.
                var email = new TextBox { Text = login.Email ?? "", Location = new Point(150, y), Width = 300 };
                dialog.Controls.Add(email);
                y += 38;

                // The status label stays empty when the server reports neither a sent email nor a
                // problem.
                var status = new Label { AutoSize = false, Location = new Point(16, y), Size = new Size(568, 44) };
                // Green text means the email went out and red means it did not. Every status
                // message in the dialog goes through this.
                Action<string, bool> say = (text, ok) =>
                {
                    status.Text = text;
                    status.ForeColor = ok ? Color.FromArgb(46, 125, 50) : Color.FromArgb(198, 40, 40);
                };
                // The server may have sent it already, when the company was started.
                if (login.WelcomeSent)
                {
                    say("The welcome email was sent to " + login.Email + ".", true);
                }
                else if (login.WelcomeProblem != null)
                {
                    say("The welcome email was NOT sent: " + login.WelcomeProblem, false);
                }
                dialog.Controls.Add(status);
                y += 52;

                // When the email already went out, the button reads "Send again", so a second
                // click sends a second copy.
                var send = new Button
                {
                    Text = login.WelcomeSent ? "Send again" : "Send welcome email",
                    Size = new Size(170, 34),
                    Location = new Point(16, y)
                };
                var outlook = new Button { Text = "Open in Outlook", Size = new Size(140, 34), Location = new Point(194, y) };
                var copy = new Button { Text = "Copy all", Size = new Size(110, 34), Location = new Point(352, y) };
                var close = new Button
                {
                    Text = "Close",
                    DialogResult = DialogResult.OK,
                    Size = new Size(100, 34),
                    Location = new Point(484, y)
                };
                new ToolTip().SetToolTip(send, "Sends it from welcome@welcome-mail.example; when they reply, it comes to your Gmail.");
                new ToolTip().SetToolTip(outlook, "Opens it in your Outlook, to send from your own email address.");
                send.Click += (s, e) =>
                {
                    // The address is taken from the box at click time, not from login.Email, so a
                    // typed correction is used.
                    var to = email.Text.Trim();
                    if (!LooksLikeEmail(to))
                    {
                        say("Type the owner's email address first.", false);
                        return;
                    }
                    // The send call blocks the UI thread, so the wait cursor is the only sign of
                    // progress. The finally block always restores the cursor.
                    dialog.Cursor = Cursors.WaitCursor;
                    try
                    {
                        // Only RemoteDataException is caught and shown in the status line; any
                        // other exception from this call leaves the handler.
                        Server.SendWelcomeEmail(login.CompanyCode, login.OwnerUserName, login.Password, to);
                        say("The welcome email was sent to " + to + ".", true);
                        send.Text = "Send again";
                    }
                    catch (RemoteDataException error)
                    {
                        say("Not sent: " + error.Message, false);
                    }
                    finally
                    {
                        dialog.Cursor = Cursors.Default;
                    }
                };
                // The mail is opened with the typed address and the subject and text the server
                // prepared; nothing is sent from the app itself.
                outlook.Click += (s, e) => OutlookMail.Open(
                    email.Text.Trim(), login.WelcomeSubject, login.WelcomeText, null);
                copy.Click += (s, e) =>
                {
                    // The copied text has the company code, user name and one-time password but
                    // not the email address.
                    Clipboard.SetText(
                        "Company code: " + login.CompanyCode + "\r\n" +
                        "User name: " + login.OwnerUserName + "\r\n" +
                        "Password: " + login.Password);
                    copy.Text = "Copied";
                };
                dialog.Controls.AddRange(new Control[] { send, outlook, copy, close });
                // Close is the accept button, so pressing Enter anywhere in the dialog, including
                // the email box, closes it.
                dialog.AcceptButton = close;
                // With three rows, y ends at 264 after the status block, which gives a client
                // height of 316 and leaves room for the button row.
                dialog.ClientSize = new Size(600, y + 52);
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// The address of the I-PASS website. Saved per company in the database (the server shares one
        /// database between companies), with the app.config setting kept as a fallback.
        /// </summary>
        internal static string IpassWebsite()
        {
            // The lookup order is the company's database setting (only with a server), then the
            // app.config value, then StandardIpassWebsite. A blank or whitespace-only value at any
            // step moves on to the next.
            string url = null;
            if (Db.UsesServer)
            {
                // Data errors are swallowed, so an unreachable server falls back to app.config
                // instead of failing the toll button.
                try { url = Db.Company.GetSetting("IpassWebsite"); }
                catch (Exception error) when (DataError.Is(error)) { }
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                url = System.Configuration.ConfigurationManager.AppSettings["IpassWebsite"];
            }
            // The value is trimmed before use, so a config value of spaces also ends at the
            // standard address.
            var trimmed = (url ?? "").Trim();
            return trimmed.Length > 0 ? trimmed : StandardIpassWebsite;
        }

        private Control CreateTemplatesTab()
        {
            // The panel scrolls, and the stack inside is docked to the top and sizes itself, so a
            // stack taller than the window becomes scrollable.
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = WorkspaceBackColor,
                AutoScroll = true
            };
            var stack = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                Padding = new Padding(14, 10, 14, 10)
            };
            panel.Controls.Add(stack);

            // The lease wording box appears only for the owner and only when a server connection
            // exists; Server is checked for null first.
            if (Server != null && Server.User.IsOwner)
            {
                stack.Controls.Add(LeaseWordingBox());
            }
            // The two template boxes differ only in kind, title and help text; TemplateBox builds
            // the same buttons and behaviour for both.
            stack.Controls.Add(TemplateBox(
                CompanyTemplates.Kind.Lease,
                "Lease template",
                "The PDF the app fills in for every new lease when there is no lease wording above. " +
                "It must have fillable boxes named T1 to T14 (the standard Lakeview Fleet template has them)."));
            stack.Controls.Add(TemplateBox(
                CompanyTemplates.Kind.Letter,
                "Ticket letter template",
                "The letter that asks the city to transfer a ticket. The driver's name, licence, address " +
                "and the ticket number are written after the labels \"Name :\", \"Driver License No :\", " +
                "\"Resident of\" and \"Ticket Number is\", at the same spots as on the standard Chicago letter."));
            stack.Controls.Add(IpassBox());
            return panel;
        }

        /// <summary>
        /// Each box keeps its own status label and "Use Standard" button in sync with the database
        /// through the show action, which runs once at build time and again after every upload or
        /// reset.
        /// </summary>
        private GroupBox TemplateBox(CompanyTemplates.Kind kind, string title, string help)
        {
            var group = new GroupBox
            {
                Text = title,
                Width = 760,
                Height = 150,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 12)
            };
            var note = new Label
            {
                Text = help,
                Font = new Font("Segoe UI", 9.5F),
                Location = new Point(14, 26),
                Size = new Size(730, 42)
            };
            var status = new Label
            {
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Location = new Point(14, 70),
                Size = new Size(730, 22)
            };
            var upload = CreateActionButton("Upload...");
            var open = CreateActionButton("Open");
            var standard = CreateActionButton("Use Standard");
            upload.Size = new Size(120, 34);
            open.Size = new Size(100, 34);
            standard.Size = new Size(140, 34);
            upload.BackColor = Color.FromArgb(46, 125, 50);
            standard.BackColor = Color.FromArgb(120, 134, 142);
            upload.Location = new Point(14, 100);
            open.Location = new Point(144, 100);
            standard.Location = new Point(254, 100);
            group.Controls.AddRange(new Control[] { note, status, upload, open, standard });

            // Reads the database, so it runs under the standard database guard.
            Action show = () => TryDbOperation("Check the " + title.ToLowerInvariant(), () =>
            {
                // HasOwn decides both the status wording and whether "Use Standard" can be
                // pressed, since there is nothing to remove while the standard template is in use.
                var own = CompanyTemplates.HasOwn(Db, kind);
                status.Text = own ? "This company's own template is used." : "The standard template is used.";
                status.ForeColor = own ? Color.FromArgb(46, 125, 50) : Color.DimGray;
                standard.Enabled = own;
            });
            show();

            upload.Click += (s, e) =>
            {
                using (var dialog = new OpenFileDialog
                {
                    Title = "Choose the " + title.ToLowerInvariant(),
                    Filter = "PDF files (*.pdf)|*.pdf"
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // problem stays null when the upload was accepted. A non-null value is either
                    // the reason Upload returned or the message of a file-access exception.
                    string problem = null;
                    try
                    {
                        // Cursor here is the main form's cursor, restored in finally whether the
                        // upload succeeded or threw.
                        Cursor = Cursors.WaitCursor;
                        TryDbOperation("Upload the " + title.ToLowerInvariant(),
                            () => problem = CompanyTemplates.Upload(Db, kind, dialog.FileName));
                    }
                    catch (IOException error)
                    {
                        // File errors are caught here, around TryDbOperation, and are reported the
                        // same way as a rejected file.
                        problem = error.Message;
                    }
                    catch (UnauthorizedAccessException error)
                    {
                        problem = error.Message;
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                    if (problem != null)
                    {
                        MessageBox.Show(this, "This file can't be used:\r\n\r\n" + problem,
                            title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // show runs even after a failed upload, so the status always reflects what the
                    // database holds now.
                    show();
                }
            };

            open.Click += (s, e) =>
            {
                // path stays null when the lookup failed inside TryDbOperation or PathFor returned
                // null, and the click then does nothing.
                string path = null;
                TryDbOperation("Open the " + title.ToLowerInvariant(), () => path = CompanyTemplates.PathFor(Db, kind));
                if (path == null)
                {
                    return;
                }
                // The file is checked before opening, so a stored path whose file has gone gets a
                // clear message instead of a shell error.
                if (!File.Exists(path))
                {
                    MessageBox.Show(this, "The template wasn't found:\r\n" + path, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                try
                {
                    // The PDF opens in whatever program Windows associates with the file; launch
                    // failures of the two listed kinds become a warning.
                    Process.Start(path);
                }
                catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is InvalidOperationException)
                {
                    MessageBox.Show(this, "The template couldn't be opened:\r\n\r\n" + error.Message,
                        title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            standard.Click += (s, e) =>
            {
                // The default button is No, so pressing Enter keeps the company's own template.
                if (MessageBox.Show(this, "Remove this company's own " + title.ToLowerInvariant() +
                        " and use the standard one again?",
                    title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                TryDbOperation("Use the standard " + title.ToLowerInvariant(), () => CompanyTemplates.UseStandard(Db, kind));
                show();
            };

            return group;
        }

        private GroupBox IpassBox()
        {
            var group = new GroupBox
            {
                Text = "I-PASS website",
                Width = 760,
                Height = 120,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
            var note = new Label
            {
                Text = "The page the Open I-PASS button on Accounts > Tolls opens. " +
                       "Empty = " + StandardIpassWebsite + ".",
                Font = new Font("Segoe UI", 9.5F),
                Location = new Point(14, 26),
                Size = new Size(730, 22)
            };
            var site = new TextBox { Font = new Font("Segoe UI", 10F), Location = new Point(14, 54), Width = 560 };
            var save = CreateActionButton("Save");
            save.Size = new Size(100, 32);
            save.Location = new Point(586, 52);
            var status = new Label
            {
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.DimGray,
                Location = new Point(14, 88),
                Size = new Size(730, 20)
            };
            group.Controls.AddRange(new Control[] { note, site, save, status });

            // The box shows only the database value, even when the app falls back to app.config or
            // the standard address; an empty box means no company setting.
            TryDbOperation("Load the I-PASS website", () => site.Text = Db.Company.GetSetting("IpassWebsite") ?? "");
            save.Click += (s, e) =>
            {
                var typed = site.Text.Trim();
                // An empty entry skips validation and is saved as empty, which makes IpassWebsite
                // fall back to app.config and then the standard address.
                if (typed.Length > 0)
                {
                    Uri parsed;
                    if (!Uri.TryCreate(typed, UriKind.Absolute, out parsed)
                        || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
                    {
                        MessageBox.Show(this, "Type a full web address, starting with https://",
                            "I-PASS website", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                // The status text changes only when TryDbOperation reports success; on failure it
                // keeps its previous text.
                if (TryDbOperation("Save the I-PASS website", () => Db.Company.SaveSetting("IpassWebsite", typed)))
                {
                    status.Text = typed.Length == 0
                        ? "Saved: the standard I-PASS website is used."
                        : "Saved.";
                }
            };
            return group;
        }

        /// <summary>
        /// The local file lives under the user's roaming AppData folder, so each Windows user has a
        /// separate copy; it is used only when Db.UsesServer is false.
        /// </summary>
        private static string TextTemplatesPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ObleBex",
                "Text messages.json");
        }

        /// <summary>
        /// The texting templates each company wrote. Saved per company in the database (the
        /// server shares one database between companies); the file beside the other data is the
        /// fallback for a desktop running on its own database.
        /// </summary>
        internal static List<TextTemplate> LoadTextTemplates()
        {
            // With a server, the database setting is the only source and the local file is never
            // read.
            try
            {
                if (Db.UsesServer)
                {
                    var saved = Db.Company.GetSetting("TextMessages");
                    // A blank setting or an empty list gives fresh copies of the built-in texts. A
                    // list whose entries all lack a name ends as an empty list, not the defaults.
                    var fromDb = string.IsNullOrWhiteSpace(saved)
                        ? null
                        : new System.Web.Script.Serialization.JavaScriptSerializer()
                            .Deserialize<List<TextTemplate>>(saved);
                    if (fromDb != null && fromDb.Count > 0)
                    {
                        return fromDb.Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name)).ToList();
                    }
                    // The defaults are copied one by one, so a caller that edits the returned
                    // templates never changes DefaultTextTemplates.
                    return DefaultTextTemplates.Select(t => new TextTemplate { Name = t.Name, Text = t.Text }).ToList();
                }

                // A missing file, or a file holding an empty list, falls through to the built-in
                // texts at the end.
                var path = TextTemplatesPath();
                if (File.Exists(path))
                {
                    var loaded = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<List<TextTemplate>>(File.ReadAllText(path, System.Text.Encoding.UTF8));
                    if (loaded != null && loaded.Count > 0)
                    {
                        return loaded.Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name)).ToList();
                    }
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                || error is ArgumentException || error is InvalidOperationException || DataError.Is(error))
            {
                // Fall back to the built-in texts.
            }
            // Read, parse and data errors of the listed kinds also end here, so the caller always
            // gets a list.
            return DefaultTextTemplates.Select(t => new TextTemplate { Name = t.Name, Text = t.Text }).ToList();
        }

        private static bool SaveTextTemplates(List<TextTemplate> templates)
        {
            try
            {
                // The whole list is stored as one JSON string under the "TextMessages" setting,
                // the same key LoadTextTemplates reads.
                if (Db.UsesServer)
                {
                    Db.Company.SaveSetting("TextMessages",
                        new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(templates));
                    return true;
                }

                var path = TextTemplatesPath();
                // The ObleBex folder may not exist yet on first save, so it is created first;
                // this does nothing if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(templates),
                    System.Text.Encoding.UTF8);
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || DataError.Is(error))
            {
                // The warning has no owner window because the method is static. The false return
                // tells the caller nothing was stored.
                MessageBox.Show("The templates couldn't be saved:\r\n\r\n" + error.Message,
                    "Text Driver", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Fills in the named fields of a texting template: {first}, {name}, {plate}, {car},
        /// {rate}, {balance}, {nextdue}, {days}, {leaseend}, {company}. Unknown {words} stay as
        /// typed.
        /// </summary>
        internal static string FillTextTemplate(string template, TextDetails d)
        {
            // Money and dates always use en-US formats whatever the Windows region: a rate of 250
            // becomes "$250.00", and a date becomes a short weekday then month/day. Missing values
            // become empty text.
            var us = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            Func<decimal?, string> money = v => v.HasValue ? v.Value.ToString("C2", us) : "";
            Func<DateTime?, string> date = v => v.HasValue ? v.Value.ToString("ddd MM/dd", us) : "";

            // Keys match case-insensitively here and the regex also ignores case, so "{Plate}" and
            // "{PLATE}" are filled like "{plate}".
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "first", d.FirstName ?? "" },
                { "name", d.FullName ?? "" },
                { "plate", d.Plate ?? "" },
                { "car", d.Car ?? "" },
                { "rate", money(d.WeeklyRate) },
                { "balance", money(d.Balance) },
                { "nextdue", date(d.NextDue) },
                { "days", d.DaysOverdue.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "leaseend", date(d.LeaseEnd) },
                { "company", d.Company ?? "" }
            };
            var text = template ?? "";
            foreach (var field in fields)
            {
                // Each field's value goes into a regex replacement, where "$" starts a
                // substitution. Doubling it inserts a balance such as "$120.00" literally. Braces
                // that match no key are left untouched.
                text = System.Text.RegularExpressions.Regex.Replace(
                    text, @"\{" + field.Key + @"\}", field.Value.Replace("$", "$$"),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return text;
        }

        /// <summary>The phone number made into what the Text button dials (+1 then 10 digits).</summary>
        internal static string PhoneForText(string phone)
        {
            // Examples: "(555) 123-4567" gives "+15551234567"; "1 555 123 4567" has 11 digits
            // starting with 1 and gives "+15551234567"; "+44 20 7946 0000" keeps its plus and
            // gives "+442079460000".
            if (string.IsNullOrWhiteSpace(phone))
            {
                return "";
            }
            var digits = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(phone, char.IsDigit)));
            if (digits.Length == 10)
            {
                return "+1" + digits;
            }
            if (digits.Length == 11 && digits[0] == '1')
            {
                return "+" + digits;
            }
            // Any other digit count is returned as bare digits, with a "+" only if the input began
            // with one. Input with no digits gives an empty string.
            return digits.Length == 0 ? "" : (phone.TrimStart().StartsWith("+") ? "+" : "") + digits;
        }

        /// <summary>
        /// What the QR code in a reminder holds: an SMS link ("SMSTO:+15551234567:the text").
        /// </summary>
        internal static string TextQrContent(string phone, string message)
        {
            // A blank phone gives "SMSTO::" followed by the message, and a null message gives an
            // empty text part.
            return "SMSTO:" + PhoneForText(phone) + ":" + (message ?? "");
        }

        /// <summary>How long a text is and what it costs, for the note under the message box: a text
        /// is 160 characters, or 70 if it has any non-English character; past that each part costs
        /// another text.</summary>
        private static string TextLengthNote(string message)
        {
            // Any character with a code of 128 or more switches the count to 70 per text, and to
            // 67 per part once the message is split.
            message = message ?? "";
            var simple = message.All(c => c < 128);
            var perText = simple ? 160 : 70;
            var perPart = simple ? 153 : 67;
            // Example: 200 plain characters give (200 + 152) / 153 = 2 texts; exactly 160 stay one
            // text; 71 characters with an accented letter give (71 + 66) / 67 = 2 texts.
            var texts = message.Length <= perText ? 1 : (message.Length + perPart - 1) / perPart;
            return message.Length + " characters"
                + (texts > 1 ? ", sent as " + texts + " texts" : "");
        }

        /// <summary>
        /// The first name and readable vehicle name for a driver, title case ("2023 Nissan
        /// Altima"); the database has plenty of all-caps names. When the driver's lease isn't given,
        /// the latest running one supplies the rest, with its payment figures worked out.
        /// </summary>
        private TextDetails LoadTextDetails(int driverId, LeasePayment lease)
        {
            // Every read runs inside one TryDbOperation, so a failure partway returns whatever
            // fields were already filled and leaves the rest at their defaults, such as
            // DaysOverdue 0.
            var details = new TextDetails { DriverId = driverId };
            TryDbOperation("Load the driver", () =>
            {
                var driver = RepositoryFor(Tables.Drivers).Get(driverId);
                if (driver != null)
                {
                    details.FirstName = ToTitle(driver["FirstName"] as string);
                    details.FullName = ToTitle(((driver["FirstName"] as string) + " " + (driver["LastName"] as string)).Trim());
                    details.Phone = driver["Phone"] as string;
                }
                // A lease passed in is used as it stands. Only a lease found here is recalculated
                // for today, so its balance, next due date and days overdue are current.
                if (lease == null)
                {
                    var today = DateTime.Today;
                    // Among the driver's leases running today, the one with the latest start date
                    // is taken.
                    lease = Db.LeasePayments.RunningLeases(today)
                        .Where(l => l.DriverId == driverId)
                        .OrderByDescending(l => l.StartDate)
                        .FirstOrDefault();
                    if (lease != null)
                    {
                        lease.Calculate(today);
                    }
                }
                if (lease != null)
                {
                    var car = RepositoryFor(Tables.Cars).Get(lease.CarId);
                    if (car != null)
                    {
                        details.Plate = ((car["PlateNo"] as string) ?? "").Trim();
                        // Each part is read with "as string", so a part stored as another type
                        // drops out, and the joined text is trimmed, so "2023 NISSAN ALTIMA"
                        // becomes "2023 Nissan Altima".
                        details.Car = ToTitle(((car["Year"] as string) + " " + (car["Make"] as string) + " "
                            + (car["Model"] as string)).Trim());
                    }
                    details.WeeklyRate = lease.WeeklyRate;
                    details.Balance = lease.Balance;
                    details.NextDue = lease.NextDue;
                    details.DaysOverdue = lease.DaysOverdue;
                    details.LeaseEnd = lease.EndDate;
                }
                var company = LoadCompanyInfo();
                details.Company = company == null ? "" : (company.Name ?? "").Trim();
            });
            return details;
        }

        private static string ToTitle(string text)
        {
            // Null gives an empty string, but whitespace-only text comes back unchanged.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text ?? "";
            }
            text = text.Trim();
            // Only all-caps text is recased; mixed-case text such as "McKenzie" is kept as typed,
            // because title-casing would lower its inner capital.
            return text == text.ToUpperInvariant()
                ? System.Globalization.CultureInfo.GetCultureInfo("en-US").TextInfo.ToTitleCase(text.ToLowerInvariant())
                : text;
        }
    }
}
