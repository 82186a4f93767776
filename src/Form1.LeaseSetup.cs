/*
 * Part of the main form that does three jobs: it warns super admins about company databases that
 * are nearly full, it lets a company keep and read in its own lease wording, and it fills in
 * driver fields from a scanned licence. OfferLeaseSetup asks once whether to set up a lease. If
 * the user picks scan or type, it stores that choice in pendingLeaseStart and opens Settings.
 * LeaseWordingBox reads and clears that value when it builds its page, then opens the scan menu or
 * fills in the example. ReadLeaseFromScan gets a file from ScanLeaseToPdf or ChosenLeaseFile,
 * reads its text off the UI thread and asks the server to turn it into wording. The result only
 * goes into the text box; saving is a separate step through CompanyTemplates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Devices;
using OBLEBEX.Documents;
using OBLEBEX.Remote;
using ZXing;

namespace OBLEBEX;

public partial class Form1 : Form
{
	/// <summary>
	/// Tints a space cell by the percentage from SpacePercent and leaves it untouched when that is
	/// null. At 95 or more it is red, from 80 it is orange, and below 80 it is green. For example,
	/// 85 gives orange with bold text and 96 gives red with bold text.
	/// </summary>
	private static void PaintSpace(DataGridViewCell cell, AdminInformation.CompanySize size)
	{
		decimal? percent = SpacePercent(size);
		if (percent.HasValue)
		{
			cell.Style.BackColor = ((!(percent >= 95m)) ? ((!(percent >= 80m)) ? Color.FromArgb(200, 230, 201) : Color.FromArgb(255, 224, 178)) : Color.FromArgb(255, 205, 210));
			// A null font makes the cell inherit its font again, so a cell that was bold turns
			// plain once its value drops below 80.
			cell.Style.Font = ((!(percent >= 80m)) ? null : new Font("Segoe UI", 9f, FontStyle.Bold));
		}
	}

	/// <summary>
	/// Returns an empty list unless a server connection exists and the user is a super admin. If a
	/// RemoteDataException is thrown part-way through the loop, the entries already collected are
	/// still returned.
	/// </summary>
	private static List<string> NearlyFullDatabases()
	{
		List<string> nearlyFull = new List<string>();
		if (Server == null || !Server.User.IsSuperAdmin)
		{
			return nearlyFull;
		}
		try
		{
			// A fixed en-US culture keeps the numbers in the warning text the same whatever the
			// user's regional settings are.
			CultureInfo invariant = CultureInfo.GetCultureInfo("en-US");
			List<string> active = Server.ListCompanies().Where((CompanyEntry c) => c.IsActive).Select((CompanyEntry c) => c.CompanyCode)
				.ToList();
			foreach (AdminInformation.CompanySize size in Server.AdminInfo().Companies)
			{
				// Companies that report a Problem, and companies that are not active, are skipped.
				if (size.Problem == null && active.Contains(size.CompanyCode))
				{
					decimal? percent = SpacePercent(size);
					// A null percentage compares as false here, so a company without a known size
					// is never listed.
					if (percent >= 80m)
					{
						nearlyFull.Add(size.CompanyCode + ": " + SpaceText(size, invariant));
					}
				}
			}
		}
		catch (RemoteDataException)
		{
		}
		return nearlyFull;
	}

	/// <summary>
	/// Shows nothing when no database is at 80% or more.
	/// </summary>
	private void WarnAboutDatabaseSpace()
	{
		List<string> nearlyFull = NearlyFullDatabases();
		if (nearlyFull.Count != 0)
		{
			MessageBox.Show(this, "These company databases are running out of space:\r\n\r\n" + string.Join("\r\n", nearlyFull) + "\r\n\r\nGive them more space in Azure (the database's size), or ask the company to clean up. Admin > Information shows all of them.", "Database space", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}

	/// <summary>
	/// Builds the lease wording editor. The local variable saved, captured by every handler below,
	/// holds the wording last loaded or saved; null means the company has none and new leases use
	/// the template.
	/// </summary>
	private GroupBox LeaseWordingBox()
	{
		GroupBox box = new GroupBox
		{
			Text = "Lease wording",
			Width = 760,
			Height = 560,
			Font = new Font("Segoe UI", 10f, FontStyle.Bold),
			Margin = new Padding(0, 0, 0, 12)
		};
		Label intro = new Label
		{
			Text = "Your own lease, in your own words. Every new lease is printed from it, with the blanks in [square brackets] filled in. A line in CAPITALS is a heading, \"1.\" numbers a paragraph, a line of --- starts a new page. Page 1 always starts with a box with the lessee, car, plate and lease dates, and the last page ends with the signature lines.",
			Font = new Font("Segoe UI", 9.5f),
			Location = new Point(14, 26),
			Size = new Size(730, 58)
		};
		Label status = new Label
		{
			Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
			Location = new Point(14, 86),
			Size = new Size(730, 22)
		};
		Button scan = CreateActionButton("Read from a scan...");
		Button example = CreateActionButton("Start from an example");
		scan.Size = new Size(170, 32);
		example.Size = new Size(180, 32);
		scan.BackColor = Color.FromArgb(21, 101, 192);
		scan.Location = new Point(14, 112);
		example.Location = new Point(192, 112);
		Label blankLabel = new Label
		{
			Text = "Blank:",
			Font = new Font("Segoe UI", 9.5f),
			Location = new Point(388, 118),
			AutoSize = true
		};
		ComboBox blanks = new ComboBox
		{
			DropDownStyle = ComboBoxStyle.DropDownList,
			Font = new Font("Segoe UI", 9.5f),
			Location = new Point(436, 115),
			Width = 200
		};
		// The combo items follow the order of LeaseWording.Blanks, because the handlers look a
		// blank up again by SelectedIndex. Setting index 0 requires that list to have at least one
		// entry.
		foreach (LeaseWording.Blank blank in LeaseWording.Blanks)
		{
			blanks.Items.Add(blank.Token);
		}
		// This runs before SelectedIndexChanged is attached, so that handler does not fire for it;
		// the help text is set by hand further down.
		blanks.SelectedIndex = 0;
		Button insert = CreateActionButton("Insert");
		insert.Size = new Size(90, 32);
		insert.Location = new Point(644, 112);
		Label help = new Label
		{
			Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
			ForeColor = Color.DimGray,
			Location = new Point(388, 146),
			Size = new Size(356, 18)
		};
		TextBox text = new TextBox
		{
			Multiline = true,
			ScrollBars = ScrollBars.Vertical,
			AcceptsReturn = true,
			AcceptsTab = false,
			WordWrap = true,
			Font = new Font("Segoe UI", 10f),
			Location = new Point(14, 168),
			Size = new Size(730, 330),
			MaxLength = 100000
		};
		Button preview = CreateActionButton("Preview");
		Button trySave = CreateActionButton("Save");
		Button remove = CreateActionButton("Stop Using It");
		preview.Size = new Size(110, 34);
		trySave.Size = new Size(100, 34);
		remove.Size = new Size(140, 34);
		trySave.BackColor = Color.FromArgb(46, 125, 50);
		remove.BackColor = Color.FromArgb(120, 134, 142);
		preview.Location = new Point(14, 512);
		trySave.Location = new Point(132, 512);
		remove.Location = new Point(240, 512);
		Label note = new Label
		{
			Font = new Font("Segoe UI", 9f),
			ForeColor = Color.DimGray,
			Location = new Point(392, 520),
			Size = new Size(352, 20)
		};
		box.Controls.AddRange(new Control[]
		{
			intro, status, scan, example, blankLabel, blanks, insert, help, text, preview,
			trySave, remove, note
		});
		string saved = null;
		// Refreshes the status line and the remove button from saved. The example button stays
		// enabled only while the box is empty, so it can never overwrite typed text.
		Action show = delegate
		{
			bool hasWording = !string.IsNullOrWhiteSpace(saved);
			status.Text = (hasWording ? "Every new lease is printed from this wording." : "No wording saved: new leases use the lease template below.");
			status.ForeColor = (hasWording ? Color.FromArgb(46, 125, 50) : Color.DimGray);
			remove.Enabled = hasWording;
			example.Enabled = text.TextLength == 0;
		};
		// If loading fails, saved stays null and the page shows the "no wording saved" state with
		// an empty box.
		TryDbOperation("Load the lease wording", delegate
		{
			saved = CompanyTemplates.GetWording(Db);
		});
		text.Text = saved ?? "";
		show();
		text.TextChanged += delegate
		{
			example.Enabled = text.TextLength == 0;
			// The text is compared with saved, so editing back to the stored wording clears "Not
			// saved yet."
			note.Text = ((text.Text == (saved ?? "")) ? "" : "Not saved yet.");
		};
		blanks.SelectedIndexChanged += delegate
		{
			LeaseWording.Blank blank2 = LeaseWording.Blanks[blanks.SelectedIndex];
			help.Text = "= " + blank2.Help;
		};
		// Sets the help text for the blank selected at index 0, because its change handler was
		// attached after that selection was made.
		help.Text = "= " + LeaseWording.Blanks[0].Help;
		insert.Click += delegate
		{
			LeaseWording.Blank blank3 = LeaseWording.Blanks[blanks.SelectedIndex];
			// SelectedText replaces the current selection, or inserts at the caret when nothing is
			// selected.
			text.SelectedText = blank3.Token;
			text.Focus();
		};
		example.Click += delegate
		{
			text.Text = "This Motor Vehicle Lease Agreement is made on [Today] between [Company Name] (\"Lessor\") and [Driver Name] (\"Lessee\").\r\n\r\nVEHICLE\r\n1. Lessor leases to Lessee the vehicle [Car], VIN [VIN], plate [Plate], from [Start Date] to [End Date].\r\n\r\nPAYMENT\r\n2. Lessee pays [Weekly Rate] every week, in advance, on [Due Day].\r\n\r\nUSE OF THE VEHICLE\r\n3. Only Lessee may drive the vehicle. Lessee keeps the vehicle clean and returns it in the same condition.\r\n4. Lessee pays all tickets, tolls and fines received while the vehicle is leased to Lessee.\r\n";
			text.Focus();
		};
		// A preview renders the unsaved text of the box with sample values built from the company
		// details. If reading the details fails, details stays null and is still passed to Sample.
		preview.Click += delegate
		{
			if (string.IsNullOrWhiteSpace(text.Text))
			{
				MessageBox.Show(this, "Type the lease wording first.", "Lease wording", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else
			{
				CompanyInfo details = null;
				TryDbOperation("Read the company details", delegate
				{
					details = Db.Company.Get();
				});
				try
				{
					byte[] bytes = LeaseWordingPdf.Create(text.Text, LeaseWording.Sample(details));
					// The file name only carries hours, minutes and seconds, so two previews
					// within the same second write to the same file.
					string path = Path.Combine(Path.GetTempPath(), "ObleBex lease preview " + DateTime.Now.ToString("HHmmss") + ".pdf");
					File.WriteAllBytes(path, bytes);
					// Opens the PDF with the program Windows associates with it. If no such
					// program exists, a Win32Exception is raised and caught below.
					Process.Start(path);
				}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception)
				{
					MessageBox.Show(this, "The preview couldn't be opened:\r\n\r\n" + ex.Message, "Lease wording", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
			}
		};
		// Bracketed words that aren't known blanks need a Yes to go ahead, and No is the default
		// button. SaveWording returns a message when it refuses the wording; saved and the status
		// change only when it returns null and the database call succeeded.
		trySave.Click += delegate
		{
			string wording = text.Text;
			List<string> unknown = LeaseWording.UnknownBlanks(wording);
			if (unknown.Count > 0 && MessageBox.Show(this, "These are in square brackets but aren't blanks the program can fill, so they will be printed as they are:\r\n\r\n" + string.Join("   ", unknown) + "\r\n\r\nSave anyway?", "Lease wording", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
			{
				return;
			}
			string problem = null;
			if (TryDbOperation("Save the lease wording", delegate
			{
				problem = CompanyTemplates.SaveWording(Db, wording);
			}))
			{
				if (problem != null)
				{
					MessageBox.Show(this, problem, "Lease wording", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				else
				{
					// Keeps the text as it was at the moment of the click, so later edits show
					// "Not saved yet." again.
					saved = wording;
					note.Text = "Saved. New leases are printed from it.";
					show();
				}
			}
		};
		// Only the stored wording is removed; the box keeps its text, so the user can still save
		// it again.
		remove.Click += delegate
		{
			if (MessageBox.Show(this, "Stop printing new leases from this wording? They will use the lease template below again.\r\n\r\nLeases already made keep their printed copy.", "Lease wording", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes && TryDbOperation("Remove the lease wording", delegate
			{
				CompanyTemplates.RemoveWording(Db);
			}))
			{
				saved = null;
				note.Text = "Removed. The text stays in the box until you leave this page.";
				show();
			}
		};
		ContextMenuStrip menu = new ContextMenuStrip();
		// The file getter is passed in without being called, so scanning or picking a file runs
		// inside ReadLeaseFromScan, where its exceptions are caught.
		Action<Func<string>> read = async delegate(Func<string> getText)
		{
			await ReadLeaseFromScan(getText, text, scan, note, "Lease wording");
		};
		menu.Items.Add("Scan from the document feeder", null, delegate
		{
			read(() => ScanLeaseToPdf(feeder: true));
		});
		menu.Items.Add("Scan from the glass (page by page)", null, delegate
		{
			read(() => ScanLeaseToPdf(feeder: false));
		});
		menu.Items.Add("Choose a PDF or photos of the lease...", null, delegate
		{
			read(ChosenLeaseFile);
		});
		scan.Click += delegate
		{
			menu.Show(scan, new Point(0, scan.Height));
		};
		// The pending choice is read and cleared right away, so only the page built during
		// OfferLeaseSetup's navigation acts on it. BeginInvoke after HandleCreated delays the
		// action until the box exists and messages are being processed. "scan" opens the menu; any
		// other value puts in the example if the box is empty and moves the caret to the start.
		string option = pendingLeaseStart;
		pendingLeaseStart = null;
		if (option != null)
		{
			box.HandleCreated += delegate
			{
				BeginInvoke(new Action(delegate
				{
					if (option == "scan")
					{
						menu.Show(scan, new Point(0, scan.Height));
					}
					else
					{
						if (text.TextLength == 0)
						{
							text.Text = "This Motor Vehicle Lease Agreement is made on [Today] between [Company Name] (\"Lessor\") and [Driver Name] (\"Lessee\").\r\n\r\nVEHICLE\r\n1. Lessor leases to Lessee the vehicle [Car], VIN [VIN], plate [Plate], from [Start Date] to [End Date].\r\n\r\nPAYMENT\r\n2. Lessee pays [Weekly Rate] every week, in advance, on [Due Day].\r\n\r\nUSE OF THE VEHICLE\r\n3. Only Lessee may drive the vehicle. Lessee keeps the vehicle clean and returns it in the same condition.\r\n4. Lessee pays all tickets, tolls and fines received while the vehicle is leased to Lessee.\r\n";
						}
						text.Focus();
						text.SelectionStart = 0;
					}
				}));
			};
		}
		return box;
	}

	/// <summary>
	/// Offers the lease setup at most once per company. It is shown only when the LeaseSetupAsked
	/// setting is empty, no wording is saved and the company has no lease template of its own. Any
	/// error while checking skips the offer.
	/// </summary>
	private void OfferLeaseSetup()
	{
		bool offer;
		try
		{
			offer = string.IsNullOrEmpty(Db.Company.GetSetting(LeaseSetupAsked)) && CompanyTemplates.GetWording(Db) == null && !CompanyTemplates.HasOwn(Db, CompanyTemplates.Kind.Lease);
		}
		catch (Exception)
		{
			offer = false;
		}
		if (!offer)
		{
			return;
		}
		string choice = null;
		Form dialog = new Form
		{
			Text = "Set up your company",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent,
			MinimizeBox = false,
			MaximizeBox = false,
			ShowInTaskbar = false,
			ClientSize = new Size(520, 300),
			BackColor = Color.White
		};
		Label heading = new Label
		{
			Text = "Your lease",
			Font = new Font("Segoe UI Semibold", 14f),
			Location = new Point(20, 16),
			AutoSize = true
		};
		Label message = new Label
		{
			Text = "Every lease the app prints can use your own wording. Scan your paper lease and the app reads it for you, or type or paste it. You can change it any time in Settings > Templates.",
			Font = new Font("Segoe UI", 10f),
			Location = new Point(22, 54),
			Size = new Size(480, 60)
		};
		// Makes one choice button; its Tag holds the value copied into choice before the dialog
		// closes.
		Func<string, string, int, Button> choose = delegate(string label, string tag, int y)
		{
			Button button = new Button
			{
				Text = label,
				Tag = tag,
				Font = new Font("Segoe UI", 10.5f),
				Location = new Point(22, y),
				Size = new Size(476, 42),
				FlatStyle = FlatStyle.Flat,
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(10, 0, 0, 0),
				Cursor = Cursors.Hand
			};
			button.FlatAppearance.BorderColor = Color.FromArgb(180, 190, 200);
			button.Click += delegate(object s, EventArgs e)
			{
				choice = (string)((Button)s).Tag;
				dialog.Close();
			};
			return button;
		};
		dialog.Controls.AddRange(new Control[]
		{
			heading,
			message,
			choose("Scan or choose your lease", "scan", 124),
			choose("Type or paste your lease", "type", 176),
			choose("Use the standard lease for now", "standard", 228)
		});
		using (dialog)
		{
			dialog.ShowDialog(this);
		}
		try
		{
			// The date is saved whatever the choice, including closing the dialog without one, so
			// the offer does not come back. If saving fails, the error is ignored and the offer
			// appears again on the next run.
			Db.Company.SaveSetting(LeaseSetupAsked, DateTime.Today.ToString("yyyy-MM-dd"));
		}
		catch (Exception)
		{
		}
		// Only scan and type lead anywhere; "standard" or no choice just ends here.
		if (choice != "scan" && choice != "type")
		{
			return;
		}
		NavItem navItem = navItems.FirstOrDefault((NavItem n) => n.Title == "Settings");
		if (navItem == null)
		{
			return;
		}
		// This is set before Navigate so the lease box built on the Settings page can read it, and
		// cleared afterwards in case no box used it.
		pendingLeaseStart = choice;
		Navigate(navItem);
		// The Templates tab is selected only when the page holds exactly one control and that
		// control is a TabControl.
		TabControl tabControl = (pageHost.Controls.Count == 1) ? (pageHost.Controls[0] as TabControl) : null;
		TabPage tabPage = tabControl?.TabPages.Cast<TabPage>().FirstOrDefault((TabPage t) => t.Text == "Templates");
		if (tabPage != null)
		{
			tabControl.SelectedTab = tabPage;
		}
		pendingLeaseStart = null;
	}

	/// <summary>
	/// Returns null when scanning produced no pages. Otherwise all scanned pages are joined into a
	/// single picture PDF in the temp folder.
	/// </summary>
	private string ScanLeaseToPdf(bool feeder)
	{
		List<byte[]> pages = ScanSignedPages(feeder, "Lease wording", "your lease");
		if (pages == null || pages.Count == 0)
		{
			return null;
		}
		string pdfPath = Path.Combine(Path.GetTempPath(), "ObleBex scanned lease " + DateTime.Now.ToString("HHmmss") + ".pdf");
		File.WriteAllBytes(pdfPath, ImagePdf.Create(pages, "Scanned lease"));
		return pdfPath;
	}

	/// <summary>
	/// Returns a path to read, or null when the user cancels or the choice is rejected. A single
	/// file, PDF or picture, is returned as it is.
	/// </summary>
	private string ChosenLeaseFile()
	{
		using OpenFileDialog dialog = new OpenFileDialog
		{
			Title = "Choose your lease (a PDF, or photos of every page)",
			Filter = "Lease (PDF or photos)|*.pdf;*.jpg;*.jpeg;*.png;*.heic;*.heif;*.tif;*.tiff;*.bmp|All files (*.*)|*.*",
			Multiselect = true
		};
		if (dialog.ShowDialog(this) != DialogResult.OK)
		{
			return null;
		}
		// Pages are ordered by file name, ignoring case, character by character. So "page10.jpg"
		// comes before "page2.jpg".
		List<string> files = dialog.FileNames.OrderBy((string f) => f, StringComparer.OrdinalIgnoreCase).ToList();
		if (files.Count == 1)
		{
			return files[0];
		}
		if (files.Any((string f) => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
		{
			MessageBox.Show(this, "Choose one PDF, or photos of the pages (not both).", "Lease wording", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return null;
		}
		List<byte[]> pictures = new List<byte[]>();
		foreach (string file in files)
		{
			// PhotoImport.Prepare gives a path whose bytes go into the PDF, or null. One file that
			// isn't a picture cancels the whole choice.
			string picture = PhotoImport.Prepare(file);
			if (picture == null)
			{
				MessageBox.Show(this, "This isn't a picture: " + Path.GetFileName(file), "Lease wording", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return null;
			}
			pictures.Add(File.ReadAllBytes(picture));
		}
		string pdfPath = Path.Combine(Path.GetTempPath(), "ObleBex lease photos " + DateTime.Now.ToString("HHmmss") + ".pdf");
		File.WriteAllBytes(pdfPath, ImagePdf.Create(pictures, "Lease photos"));
		return pdfPath;
	}

	/// <summary>
	/// Gets a file, checks before replacing any text, then reads the text with
	/// TicketReader.ReadText and sends it to Server.ReadLeaseWording on a worker thread. Errors
	/// from either step are caught there and stored in problem rather than thrown, so the UI only
	/// changes after the await, back on the form's thread. Does nothing without a server
	/// connection.
	/// </summary>
	private async Task ReadLeaseFromScan(Func<string> getFile, TextBox text, Button scan, Label note, string title)
	{
		string file;
		if (Server == null)
		{
			return;
		}
		try
		{
			// getFile runs here on the UI thread, because scanning and the file dialog both show
			// windows.
			file = getFile();
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ScannerException)
		{
			MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		if (file == null)
		{
			return;
		}
		if (text.TextLength > 0 && MessageBox.Show(this, "Replace the wording in the box with the one read from your lease?\r\n\r\n(Nothing is saved until you click Save.)", title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
		{
			return;
		}
		// The blank names and help texts are gathered before Task.Run, so the worker does not
		// touch LeaseWording from another thread.
		List<KeyValuePair<string, string>> blanks = LeaseWording.Blanks.Select((LeaseWording.Blank b) => new KeyValuePair<string, string>(b.Name, b.Help)).ToList();
		scan.Enabled = false;
		Cursor = Cursors.AppStarting;
		note.ForeColor = Color.FromArgb(21, 101, 192);
		note.Text = "Reading your lease... this takes a minute or two.";
		string wording = null;
		string problem = null;
		try
		{
			await Task.Run(delegate
			{
				string readText;
				try
				{
					readText = TicketReader.ReadText(file, 40, true);
				}
				catch (Exception ex2) when (ex2 is TicketReaderException || ex2 is IOException || ex2 is UnauthorizedAccessException || ex2 is InvalidOperationException || ex2 is ArgumentException)
				{
					problem = "The lease couldn't be read on this computer:\r\n\r\n" + ex2.Message;
					return;
				}
				try
				{
					wording = Server.ReadLeaseWording(readText, blanks);
				}
				catch (RemoteDataException ex3)
				{
					problem = ex3.Message;
				}
			});
		}
		finally
		{
			scan.Enabled = true;
			Cursor = Cursors.Default;
			note.ForeColor = Color.DimGray;
		}
		// An empty or whitespace-only answer is treated as a failure, so the box is never cleared
		// by a read that found nothing.
		if (problem != null || string.IsNullOrWhiteSpace(wording))
		{
			note.Text = "";
			MessageBox.Show(this, problem ?? "Nothing was read from the lease.", title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
		else
		{
			text.Text = wording;
			note.Text = "Read from your lease: check it, Preview, then Save.";
		}
	}

	/// <summary>
	/// Adds the licence button 12 pixels to the right of the save button, in the same parent. It
	/// works only while the editor is editable, and it shows the message text that FillFromLicense
	/// returns, passing it the save button's caption.
	/// </summary>
	private void AddScanLicenseButton(RecordEditor editor, Button saveButton)
	{
		Button button = CreateActionButton("Scan Licence");
		button.Name = "scanLicenseButton";
		button.BackColor = Color.FromArgb(0, 137, 145);
		button.Location = new Point(saveButton.Right + 12, saveButton.Top);
		new ToolTip().SetToolTip(button, "Fill in the driver's details from the barcode on the back of their licence:\r\nwith the Bluetooth barcode scanner, the scanner glass, or a phone photo.");
		saveButton.Parent.Controls.Add(button);
		button.Click += delegate
		{
			if (!editor.IsEditable)
			{
				MessageBox.Show("Double-click a driver on the List tab first, then Scan Licence.", "Scan Licence", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else
			{
				using ScanLicenseDialog scanLicenseDialog = new ScanLicenseDialog();
				if (scanLicenseDialog.ShowDialog(this) == DialogResult.OK && scanLicenseDialog.Result != null)
				{
					MessageBox.Show(this, FillFromLicense(editor, scanLicenseDialog.Result, saveButton.Text), "Scan Licence", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
		};
	}

	/// <summary>
	/// Maps licence fields to driver column names, with keys that ignore case. Null values and
	/// empty strings are left out of the dictionary, so a City of "" is missing while a City of " "
	/// is kept. Non-string values such as dates are kept whenever they are not null.
	/// </summary>
	internal static Dictionary<string, object> LicenseValues(LicenseData d)
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		Action<string, object> set = delegate(string column, object value)
		{
			if (value != null && (!(value is string text) || text.Length != 0))
			{
				dictionary[column] = value;
			}
		};
		set("FirstName", d.FirstName);
		set("LastName", d.LastName);
		set("DateOfBirth", d.DateOfBirth);
		set("Address", d.Address);
		set("City", d.City);
		set("State", d.State);
		set("ZipCode", d.ZipCode);
		set("DriversLicenseNo", d.LicenseNo);
		set("DriversLicenseExpirationDate", d.Expires);
		return dictionary;
	}
}
