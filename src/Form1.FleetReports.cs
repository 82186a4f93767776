/*
 * Builds several back-office views for the main form: a grid of drivers with a lease running
 * today, a printable grid of financed cars with their payment day, a modal dialog that picks which
 * of several same-day leases had a car at a given moment, and the repairs page. Each report
 * creates its controls and fills its grid through a local load action wrapped in TryDbOperation.
 * The Refresh button reruns that same action. The grid is added to the host before the top-docked
 * button strip, so the strip docks first and the grid fills the remaining space. Printing turns
 * the visible grid cells into text rows for a TablePrintDocument shown in preview.
 */
using OBLEBEX.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace OBLEBEX
{
	public partial class Form1 : System.Windows.Forms.Form
	{

		/// <summary>
		/// Path to the company record's signature file, in the image library.
		/// </summary>
		private string CompanySignaturePath()
		{
			ITableRepository companies = RepositoryFor(Tables.Company);
			// The record with the lowest Id counts as the company, so with several company rows
			// the earliest one wins.
			Record first = companies.GetAll().OrderBy((Record r) => r.Id).FirstOrDefault();
			if (first == null)
			{
				return null;
			}

			// A missing or non-string SignaturePath turns into null through the as cast, and blank
			// text also yields null.
			string stored = companies.Get(first.Id)["SignaturePath"] as string;
			return string.IsNullOrWhiteSpace(stored) ? null : Pictures.FullPath(stored.Trim());
		}


	/// <summary>
	/// Shows each lease running today as one row, with a summary line above the grid that the
	/// Refresh button rebuilds.
	/// </summary>
	private Control CreateDriversAndCarsReport()
	{
		Label summary = new Label
		{
			AutoSize = true,
			Font = new Font("Segoe UI", 11f, FontStyle.Bold),
			ForeColor = Color.FromArgb(35, 91, 150),
			Margin = new Padding(0, 8, 16, 0)
		};
		Button refresh = CreateActionButton("Refresh");
		refresh.Width = 110;
		FlowLayoutPanel actions = new FlowLayoutPanel
		{
			Dock = DockStyle.Top,
			Height = 52,
			Padding = new Padding(12, 8, 12, 0),
			WrapContents = false,
			BackColor = WorkspaceBackColor
		};
		actions.Controls.Add(summary);
		actions.Controls.Add(refresh);
		DataGridView grid = CreateGrid();
		grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
		grid.Columns.Add("Driver", "Driver");
		grid.Columns.Add("Car", "Car");
		grid.Columns.Add("LeaseAmount", "Lease amount");
		grid.Columns.Add("LeaseId", "Lease ID");
		grid.Columns.Add("StartDate", "Start date");
		grid.Columns.Add("EndDate", "End date");
		grid.Columns["Driver"].DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
		grid.Columns["LeaseAmount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
		grid.Columns["LeaseId"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
		Action load = delegate
		{
			TryDbOperation("Load the drivers and cars report", delegate
			{
				List<DriverCarRow> rows = Reports.DriversAndCurrentCars();
				// Rows are cleared before refilling, so repeated refreshes replace the contents
				// instead of appending duplicates.
				grid.Rows.Clear();
				foreach (DriverCarRow row in rows)
				{
					int newRow = grid.Rows.Add(row.DriverName, row.Car, row.LeaseAmount.ToString("N2", CultureInfo.CurrentCulture), row.LeaseId, row.StartDate.ToShortDateString(), row.EndDate.ToShortDateString());
					grid.Rows[newRow].Tag = row.LeaseId;
				}
				// This only draws the arrow on the header and does not reorder the rows.
				grid.Columns["Driver"].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
				// Drivers are counted distinctly because one driver can hold several leases today;
				// rows for drivers 7, 7 and 9 give "2 drivers driving now (3 leases running
				// today)".
				int drivers = rows.Select((DriverCarRow r) => r.DriverId).Distinct().Count();
				summary.Text = drivers.ToString() + ((drivers == 1) ? " driver" : " drivers") + " driving now (" + rows.Count.ToString() + ((rows.Count == 1) ? " lease" : " leases") + " running today)   ·   lease amounts total " + rows.Sum((DriverCarRow r) => r.LeaseAmount).ToString("C2", CultureInfo.CurrentCulture);
			});
		};
		refresh.Click += delegate
		{
			load();
		};
		Panel host = new Panel();
		host.Dock = DockStyle.Fill;
		host.BackColor = WorkspaceBackColor;
		host.Controls.Add(grid);
		host.Controls.Add(actions);
		load();
		return host;
	}

		private void PrintGrid(DataGridView grid, string title, string subtitle)
		{
			// An empty grid shows a notice and builds no print document.
			if (grid.Rows.Count == 0)
			{
				MessageBox.Show("There is nothing to print.", title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}

			// Only visible columns are printed, in their on-screen display order, so hidden or
			// rearranged columns print the way the user sees them.
			List<DataGridViewColumn> columns = (from c in grid.Columns.Cast<DataGridViewColumn>()
				where c.Visible
				orderby c.DisplayIndex
				select c).ToList();
			string[] header = columns.Select((DataGridViewColumn c) => c.HeaderText).ToArray();
			// A printed column is right-aligned exactly when its grid column uses MiddleRight.
			bool[] rightAlign = columns.Select((DataGridViewColumn c) => c.DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight).ToArray();
			// Cell values are converted to text in the current culture, and a null cell becomes an
			// empty string.
			IEnumerable<string[]> rows = from DataGridViewRow r in grid.Rows
				select columns.Select((DataGridViewColumn column) => Convert.ToString(r.Cells[column.Index].Value, CultureInfo.CurrentCulture)).ToArray();
			try
			{
			// The document is disposed as soon as ShowPrintPreview returns.
			using (OBLEBEX.Documents.TablePrintDocument document = new OBLEBEX.Documents.TablePrintDocument(title, subtitle, header, rightAlign, rows))
			{
				ShowPrintPreview(document, document.PageCount, title);
			}
		}
		catch (InvalidPrinterException ex)
			{
				// The system's printer message is appended to the notice shown to the user.
				MessageBox.Show("No printer is available.\r\n\r\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

	// --- Cars by payment date ------------------------------------------------------------------------------

	private Control CreatePaymentDateReport()
	{
		// Builds the financed-cars report, which has the same layout as the drivers report plus a
		// Print button.
		Label summary = new Label
		{
			AutoSize = true,
			Font = new Font("Segoe UI", 11f, FontStyle.Bold),
			ForeColor = Color.FromArgb(35, 91, 150),
			Margin = new Padding(0, 8, 16, 0)
		};
		Button refresh = CreateActionButton("Refresh");
		refresh.Width = 110;
		Button print = CreateActionButton("Print…");
		print.Width = 110;
		print.Margin = new Padding(8, 3, 3, 3);
		FlowLayoutPanel actions = new FlowLayoutPanel
		{
			Dock = DockStyle.Top,
			Height = 52,
			Padding = new Padding(12, 8, 12, 0),
			WrapContents = false
		};
		actions.Controls.Add(summary);
		actions.Controls.Add(refresh);
		actions.Controls.Add(print);
		DataGridView grid = CreateGrid();
		grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
		grid.Columns.Add("PaymentDay", "Payment day");
		grid.Columns.Add("CarId", "Car ID");
		grid.Columns.Add("PlateNo", "Plate number");
		grid.Columns.Add("Car", "Car");
		grid.Columns.Add("FinancedBy", "Financed by");
		grid.Columns.Add("InstalmentAmount", "Instalment amount");
		grid.Columns.Add("FinanceAccountNumber", "Finance account no.");
		grid.Columns["PaymentDay"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
		grid.Columns["CarId"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
		grid.Columns["InstalmentAmount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
		grid.Columns["PaymentDay"].DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
		Action load = delegate
		{
			TryDbOperation("Load the payment date report", delegate
			{
				List<PaymentDayRow> rows = Reports.CarsByPaymentDay();
				grid.Rows.Clear();
				foreach (PaymentDayRow row in rows)
				{
					// Builds the car label from the non-blank parts only, trimmed; "2019", " Ford
					// " and null give "2019 Ford".
					string car = string.Join(" ", new string[]
					{
						row.Year,
						row.Make,
						row.Model
					}.Where((string s) => !string.IsNullOrWhiteSpace(s)).Select((string s) => s.Trim()));
					// A car with no instalment amount shows an empty cell rather than zero.
					int newRow = grid.Rows.Add(row.PaymentDay, row.CarId, row.PlateNo, car, row.FinancedBy, row.InstalmentAmount.HasValue ? row.InstalmentAmount.Value.ToString("N2", CultureInfo.CurrentCulture) : "", row.FinanceAccountNumber);
					grid.Rows[newRow].Tag = row.CarId;
				}
				grid.Columns["PaymentDay"].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
				// Null instalments are skipped, so the total covers only cars that have an amount.
				decimal instalments = rows.Where((PaymentDayRow r) => r.InstalmentAmount.HasValue).Sum((PaymentDayRow r) => r.InstalmentAmount.Value);
				summary.Text = rows.Count.ToString() + ((rows.Count == 1) ? " car" : " cars") + " with a payment day from 1 to 31   ·   instalments total " + instalments.ToString("C2", CultureInfo.CurrentCulture);
			});
		};
		refresh.Click += delegate
		{
			load();
		};
		print.Click += delegate
		{
			// The summary becomes the print subtitle, with the wide separator spacing narrowed to
			// two spaces on each side.
			PrintGrid(grid, "Car Payment Dates", summary.Text.Replace("   ·   ", "  ·  "));
		};
		Panel host = new Panel();
		host.Dock = DockStyle.Fill;
		host.BackColor = WorkspaceBackColor;
		host.Controls.Add(grid);
		host.Controls.Add(actions);
		actions.BackColor = WorkspaceBackColor;
		load();
		return host;
	}

	private DriverAtTime AskWhichDriver(DriverAtTime lease, DateTime @when, LeaseCar car, IEnumerable<LeaseDriver> drivers)
	{
		// The given lease comes first, followed by its same-day leases, and each candidate gets
		// one button.
		List<DriverAtTime> candidates = new DriverAtTime[] { lease }.Concat(lease.SameDay).ToList();
		List<LeaseDriver> driverList = drivers.ToList();
		Func<DriverAtTime, string> driverName = delegate(DriverAtTime l)
		{
			// If a driver is not found in the list, the label falls back to the Id, for example
			// "Driver 12".
			string name = driverList.Where((LeaseDriver d) => d.DriverId == l.DriverId).Select((LeaseDriver d) => d.FullName).FirstOrDefault();
			return name ?? ("Driver " + l.DriverId.ToString());
		};
		// The dialog grows 64 pixels per candidate; three candidates give a client height of 150 +
		// 192 = 342.
		using (Form dialog = new Form
		{
			Text = "Who had the car?",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent,
			MinimizeBox = false,
			MaximizeBox = false,
			ShowInTaskbar = false,
			Font = new Font("Segoe UI", 10f),
			ClientSize = new Size(520, 150 + candidates.Count * 64)
		})
		{
			Label prompt = new Label
			{
				AutoSize = false,
				Location = new Point(16, 12),
				Size = new Size(490, 84),
				Text = "Car " + car?.ToString() + " changed hands on " + @when.ToShortDateString() + ".\r\n\r\nThe ticket is at " + @when.ToString("h:mm tt", CultureInfo.InvariantCulture) + ". Which driver had the car then?\r\n(Entering the pick-up and return times on the Lease page lets the app decide by itself.)"
			};
			dialog.Controls.Add(prompt);
			DriverAtTime chosen = null;
			// The buttons start below the prompt, which ends at 12 + 84 = 96, and each step adds
			// 56 for the height plus an 8-pixel gap.
			int top = 104;
			foreach (DriverAtTime candidate in candidates)
			{
				Button choice = new Button
				{
					Location = new Point(16, top),
					Size = new Size(488, 56),
					TextAlign = ContentAlignment.MiddleLeft,
					Text = driverName(candidate) + "\r\nLease " + candidate.LeaseId.ToString() + ":  " + LeaseRepository.DateAndTime(candidate.LeaseStart, candidate.StartTime) + "  to  " + LeaseRepository.DateAndTime(candidate.LeaseEnd, candidate.ReturnTime)
				};
				choice.Click += delegate
				{
					// Each foreach iteration captures its own candidate, so each button records
					// its own lease. Setting DialogResult closes the modal dialog.
					chosen = candidate;
					dialog.DialogResult = DialogResult.OK;
				};
				dialog.Controls.Add(choice);
				top += 64;
			}
			// The button sits 6 pixels below the last choice and is also the CancelButton, so Esc
			// has the same effect.
			Button later = new Button
			{
				Text = "I'll choose later",
				DialogResult = DialogResult.Cancel,
				Location = new Point(354, top + 6),
				Size = new Size(150, 32)
			};
			dialog.Controls.Add(later);
			dialog.CancelButton = later;
			// Closing the window, pressing Esc or choosing later all return null.
			if (dialog.ShowDialog(this) != DialogResult.OK || chosen == null)
			{
				return null;
			}
			// The chosen object is the caller's own instance from lease or SameDay, so clearing
			// Parked is visible to the caller.
			chosen.Parked = false;
			return chosen;
		}
	}

	/// <summary>
	/// The repository is read from Db only on first access and reused afterwards.
	/// </summary>
	private IRepairRepository Repairs
	{
		get
		{
			if (repairRepository == null)
			{
				repairRepository = Db.Repairs;
			}
			return repairRepository;
		}
	}

	private void ShowRepairsPage()
	{
		TabControl tabs = CreatePageTabs("Repairs");
		// If the List tab may open but AddRepairTabs fails, the page is not shown. If it may not
		// open, the repair tabs are skipped and the page still opens with Accidents.
		if (MayOpenTab(tabs.Name, "List") && !AddRepairTabs(tabs))
		{
			return;
		}
		// The Accidents tab receives a factory method instead of a ready-built control.
		AddLateTab(tabs, "Accidents", new Func<Control>(CreateAccidentsTab));
		ShowPage(tabs);
	}

	}
}
