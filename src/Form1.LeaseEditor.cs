/*
 * Holds the nested helper types that the main window uses for texts, papers, report fields,
 * retiring records and accidents, plus LeaseEditor, the reusable panel for creating or editing one
 * lease. LeaseEditor is fed car and driver lists through SetChoices, then is either cleared for a
 * new lease or filled from a stored lease with LoadLease. Every edit raises Changed, except while
 * a load is running. The caller checks HasChanges against the loaded lease, and TryRead checks the
 * inputs in a fixed order and builds a new Data.Lease. A shared loading flag keeps the event
 * handlers from firing or overwriting values while the code itself fills the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using OBLEBEX.Data;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZXing;

namespace OBLEBEX
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Plain bag of values about one driver and lease, used to fill in text templates; the
		/// nullable fields stay null when there is nothing to show.
		/// </summary>
		internal sealed class TextDetails
		{
			public int DriverId;

			public string FirstName;

			public string FullName;

			public string Phone;

			public string Plate;

			public string Car;

			public decimal? WeeklyRate;

			public decimal? Balance;

			public DateTime? NextDue;

			public int DaysOverdue;

			public DateTime? LeaseEnd;

			public string Company;
		}

		internal sealed class TextTemplate
		{
			public string Name { get; set; }

			public string Text { get; set; }
		}

		/// <summary>
		/// One entry of the papers list; ToString returns Text so a list control shows Text as the
		/// caption.
		/// </summary>
		private sealed class PapersLease
		{
			public Data.Lease Lease;

			public Data.LeaseCar Car;

			public Data.LeaseDriver Driver;

			public string Text;

			public override string ToString()
			{
				return Text;
			}
		}

		private sealed class PapersRow
		{
			public string Title;

			public string Path;

			public string Detail;

			public bool IsCard;

			public bool Print;

			public InsuranceCertificate Certificate;
		}

		private sealed class PickedField
		{
			public ReportField Field;

			/// <summary>
			/// Shows the field as its group and label joined by a colon and two spaces, so one list
			/// can hold fields from every group.
			/// </summary>
			public override string ToString()
			{
				return Field.Group + ":  " + Field.Label;
			}
		}

		private sealed class RetireReason
		{
			public string Reason;

			public string Note;

			public DateTime? Since;
		}

		/// <summary>
		/// Two-column form for one lease; the read-only boxes mirror the chosen car and driver and
		/// only the editable inputs feed TryRead.
		/// </summary>
		private sealed class LeaseEditor : UserControl
		{
			public event EventHandler Changed;

			/// <summary>
			/// Supplies the fee that is suggested when the user ticks No deductible with an empty
			/// fee box; it may be null or return null or zero, in which case nothing is suggested.
			/// </summary>
			public Func<decimal?> UsualNoDeductibleFee { get; set; }

			public Data.Lease LoadedLease { get; private set; }

			/// <summary>
			/// Null when nothing is chosen, because the as cast turns a missing selection into
			/// null.
			/// </summary>
			public LeaseCar SelectedCar => carBox.SelectedItem as LeaseCar;

			public LeaseDriver SelectedDriver => driverBox.SelectedItem as LeaseDriver;

			private readonly Label heading;

			private readonly string emptyHeading;

			private readonly ComboBox carBox = new ComboBox
			{
				DropDownStyle = ComboBoxStyle.DropDownList
			};

			private readonly ComboBox driverBox = new ComboBox
			{
				DropDownStyle = ComboBoxStyle.DropDownList
			};

			private readonly TextBox make = ReadOnlyBox();

			private readonly TextBox model = ReadOnlyBox();

			private readonly TextBox year = ReadOnlyBox();

			private readonly TextBox mileage = new TextBox
			{
				MaxLength = 30
			};

			private readonly TextBox driverName = ReadOnlyBox();

			private readonly TextBox address = ReadOnlyBox();

			private readonly TextBox phone = ReadOnlyBox();

			private readonly TextBox email = ReadOnlyBox();

			private readonly TextBox rate = new TextBox
			{
				MaxLength = 24,
				TextAlign = HorizontalAlignment.Right
			};

			private readonly CheckBox noDeductible = new CheckBox
			{
				Text = "No deductible (extra every week)",
				AutoSize = true
			};

			private readonly TextBox noDeductibleFee = new TextBox
			{
				MaxLength = 24,
				TextAlign = HorizontalAlignment.Right,
				Enabled = false
			};

			private readonly DateTimePicker start = new DateTimePicker
			{
				Format = DateTimePickerFormat.Short
			};

			private readonly DateTimePicker end = new DateTimePicker
			{
				Format = DateTimePickerFormat.Short
			};

			private readonly DateTimePicker startTime = new DateTimePicker
			{
				Format = DateTimePickerFormat.Custom,
				CustomFormat = "h:mm tt",
				ShowUpDown = true,
				ShowCheckBox = true
			};

			private readonly DateTimePicker endTime = new DateTimePicker
			{
				Format = DateTimePickerFormat.Custom,
				CustomFormat = "h:mm tt",
				ShowUpDown = true,
				ShowCheckBox = true
			};

			private List<LeaseCar> cars = new List<LeaseCar>();

			private List<LeaseDriver> drivers = new List<LeaseDriver>();

			/// <summary>
			/// True while code, not the user, is filling controls; RaiseChanged stays silent and
			/// the car handler leaves mileage alone while it is set.
			/// </summary>
			private bool loading;

			/// <summary>
			/// A null time is shown as noon with the box unticked, so the picker always holds a
			/// valid value while the time itself stays unset.
			/// </summary>
			private static void SetTime(DateTimePicker picker, TimeSpan? time)
			{
				picker.Value = DateTime.Today.Add(time ?? new TimeSpan(12, 0, 0));
				picker.Checked = time.HasValue;
			}

			/// <summary>
			/// An unticked picker means no time; a ticked one gives hours and minutes, with seconds
			/// dropped so the result matches stored times.
			/// </summary>
			private static TimeSpan? TimeOf(DateTimePicker picker)
			{
				if (!picker.Checked)
				{
					return null;
				}
				return new TimeSpan(picker.Value.Hour, picker.Value.Minute, 0);
			}

			public LeaseCar FindCar(int id)
			{
				return cars.FirstOrDefault((LeaseCar c) => c.CarId == id);
			}

			public LeaseDriver FindDriver(int id)
			{
				return drivers.FirstOrDefault((LeaseDriver d) => d.DriverId == id);
			}

			public LeaseEditor(string headingText)
			{
				emptyHeading = headingText;
				base.AutoSize = true;
				base.AutoSizeMode = AutoSizeMode.GrowAndShrink;
				// Only the editable inputs get the font here; the read-only boxes get theirs in
				// ReadOnlyBox.
				foreach (Control control in new Control[] { carBox, driverBox, mileage, rate, start, end, startTime, endTime, noDeductible, noDeductibleFee })
				{
					control.Font = new Font("Segoe UI", 10f);
				}
				TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
				{
					AutoSize = true,
					AutoSizeMode = AutoSizeMode.GrowAndShrink,
					ColumnCount = 4,
					Dock = DockStyle.Top,
					Padding = new Padding(4)
				};
				// Four columns make two label and input pairs per row; a span of 3 lets one input
				// take up its own column and the whole second pair.
				tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
				tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
				tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
				tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
				int row = 0;
				heading = Heading(tableLayoutPanel, headingText, 12f, ref row);
				Heading(tableLayoutPanel, "Car", 10.5f, ref row);
				Field(tableLayoutPanel, "Car *", carBox, row, 0, 3);
				row++;
				Field(tableLayoutPanel, "Make", make, row, 0);
				Field(tableLayoutPanel, "Model", model, row, 2);
				row++;
				Field(tableLayoutPanel, "Year", year, row, 0);
				Field(tableLayoutPanel, "Mileage", mileage, row, 2);
				row++;
				Heading(tableLayoutPanel, "Driver", 10.5f, ref row);
				Field(tableLayoutPanel, "Driver *", driverBox, row, 0, 3);
				row++;
				Field(tableLayoutPanel, "Name", driverName, row, 0);
				Field(tableLayoutPanel, "Phone", phone, row, 2);
				row++;
				Field(tableLayoutPanel, "Address", address, row, 0, 3);
				row++;
				Field(tableLayoutPanel, "Email address", email, row, 0);
				row++;
				Heading(tableLayoutPanel, "Lease terms", 10.5f, ref row);
				Field(tableLayoutPanel, "Start date *", start, row, 0);
				Field(tableLayoutPanel, "End date *", end, row, 2);
				row++;
				Field(tableLayoutPanel, "Picked up at", startTime, row, 0);
				Field(tableLayoutPanel, "Returned at", endTime, row, 2);
				row++;
				Field(tableLayoutPanel, "Lease rate *", rate, row, 0);
				row++;
				Field(tableLayoutPanel, "Deductible", noDeductible, row, 0);
				Field(tableLayoutPanel, "Extra per week", noDeductibleFee, row, 2);
				row++;
				Controls.Add(tableLayoutPanel);
				noDeductible.CheckedChanged += delegate
				{
					// The fee box is enabled only when the checkbox is both ticked and editable,
					// so SetEditable(false) keeps the fee box locked.
					noDeductibleFee.Enabled = noDeductible.Checked && noDeductible.Enabled;
					// The usual fee is suggested only when the user ticks the box, the fee box is
					// empty and the callback gives a positive amount; "0.##" shows 30 as "30" and
					// 25.5 as "25.5".
					if (!loading && noDeductible.Checked && noDeductibleFee.Text.Trim().Length == 0 && UsualNoDeductibleFee != null)
					{
						decimal? usualFee = UsualNoDeductibleFee();
						if (usualFee.HasValue && usualFee.Value > 0m)
						{
							noDeductibleFee.Text = usualFee.Value.ToString("0.##", CultureInfo.CurrentCulture);
						}
					}
					RaiseChanged();
				};
				noDeductibleFee.TextChanged += delegate
				{
					RaiseChanged();
				};
				carBox.SelectedIndexChanged += delegate
				{
					LeaseCar selectedCar = SelectedCar;
					make.Text = ((selectedCar == null) ? "" : selectedCar.Make);
					model.Text = ((selectedCar == null) ? "" : selectedCar.Model);
					year.Text = ((selectedCar == null) ? "" : selectedCar.Year);
					// Mileage is copied from the car only when the user picks a car, so a reading
					// that was typed or loaded survives a refresh of the lists in SetChoices.
					if (!loading)
					{
						mileage.Text = ((selectedCar == null) ? "" : selectedCar.Mileage);
					}
					RaiseChanged();
				};
				driverBox.SelectedIndexChanged += delegate
				{
					LeaseDriver selectedDriver = SelectedDriver;
					driverName.Text = ((selectedDriver == null) ? "" : selectedDriver.FullName);
					address.Text = ((selectedDriver == null) ? "" : selectedDriver.FullAddress);
					phone.Text = ((selectedDriver == null) ? "" : selectedDriver.Phone);
					email.Text = ((selectedDriver == null) ? "" : selectedDriver.Email);
					RaiseChanged();
				};
				mileage.TextChanged += delegate
				{
					RaiseChanged();
				};
				rate.TextChanged += delegate
				{
					RaiseChanged();
				};
				start.ValueChanged += delegate
				{
					RaiseChanged();
				};
				end.ValueChanged += delegate
				{
					RaiseChanged();
				};
				startTime.ValueChanged += delegate
				{
					RaiseChanged();
				};
				endTime.ValueChanged += delegate
				{
					RaiseChanged();
				};
				Clear();
			}

			/// <summary>
			/// Swaps in new lists but keeps the current car and driver picked by id; if either is
			/// gone from the new list, that selection is cleared.
			/// </summary>
			public void SetChoices(List<LeaseCar> newCars, List<LeaseDriver> newDrivers)
			{
				int? carId = SelectedCar?.CarId;
				int? driverId = SelectedDriver?.DriverId;
				// Saves and restores the flag rather than resetting it to false, so this can run
				// in the middle of a load without ending it early.
				bool wasLoading = loading;
				loading = true;
				cars = newCars;
				drivers = newDrivers;
				carBox.Items.Clear();
				carBox.Items.AddRange(cars.Cast<object>().ToArray());
				driverBox.Items.Clear();
				driverBox.Items.AddRange(drivers.Cast<object>().ToArray());
				Select(carId, driverId);
				loading = wasLoading;
			}

			/// <summary>
			/// Puts the editor into edit mode for a stored lease; HasChanges compares against this
			/// lease later.
			/// </summary>
			public void LoadLease(Data.Lease lease)
			{
				loading = true;
				LoadedLease = lease;
				heading.Text = "Editing lease " + lease.LeaseId;
				Select(lease.CarId, lease.DriverId);
				mileage.Text = lease.StartMileage ?? "";
				rate.Text = lease.LeaseRate.ToString(CultureInfo.CurrentCulture);
				// A lease flagged NoDeductible must carry a fee, because .Value on an empty
				// nullable throws.
				noDeductibleFee.Text = (lease.NoDeductible ? lease.NoDeductibleFee.Value.ToString("0.##", CultureInfo.CurrentCulture) : "");
				// The fee text is set before the tick so the CheckedChanged handler finds it
				// already filled; with loading set, the handler also suggests nothing.
				noDeductible.Checked = lease.NoDeductible;
				start.Value = lease.StartDate.Date;
				end.Value = lease.EndDate.Date;
				SetTime(startTime, lease.StartTime);
				SetTime(endTime, lease.ReturnTime);
				loading = false;
			}

			/// <summary>
			/// Puts the editor back to new-lease mode: no loaded lease, no choices, a one-month
			/// span from today, and both times ticked at the current minute.
			/// </summary>
			public void Clear()
			{
				loading = true;
				LoadedLease = null;
				heading.Text = emptyHeading;
				carBox.SelectedIndex = -1;
				driverBox.SelectedIndex = -1;
				mileage.Text = "";
				rate.Text = "";
				noDeductibleFee.Text = "";
				noDeductible.Checked = false;
				start.Value = DateTime.Today;
				end.Value = DateTime.Today.AddMonths(1);
				SetTime(startTime, Form1.NowToMinute());
				SetTime(endTime, Form1.NowToMinute());
				loading = false;
			}

			public void SetEditable(bool editable)
			{
				foreach (Control control in new Control[] { carBox, driverBox, mileage, rate, start, end, startTime, endTime })
				{
					control.Enabled = editable;
				}
				noDeductible.Enabled = editable;
				noDeductibleFee.Enabled = editable && noDeductible.Checked;
			}

			/// <summary>
			/// Returns true with a null fee when the box is unticked. When ticked, the fee must
			/// parse, be above 0, have at most two decimals and be under 1,000,000. For example,
			/// "12.345" is refused because rounding gives 12.35. A parsed but out-of-range fee is
			/// still placed in fee, yet the result is false.
			/// </summary>
			private bool TryParseNoDeductibleFee(out decimal? fee)
			{
				fee = null;
				if (!noDeductible.Checked)
				{
					return true;
				}
				if (!decimal.TryParse(noDeductibleFee.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var result))
				{
					return false;
				}
				fee = result;
				if (result > 0m && decimal.Round(result, 2) == result)
				{
					return result < 1000000m;
				}
				return false;
			}

			/// <summary>
			/// With no loaded lease there is nothing to compare, so the answer is false. Otherwise
			/// the fee is checked first, and a fee that won't parse counts as a change. A missing
			/// fee on either side is compared as 0. Next come car, driver, trimmed mileage, rate,
			/// both dates and both times; a rate that won't parse also counts as a change.
			/// </summary>
			public bool HasChanges()
			{
				Data.Lease loadedLease = LoadedLease;
				if (loadedLease == null)
				{
					return false;
				}
				bool rateParsed = TryParseRate(out var value);
				if (!TryParseNoDeductibleFee(out var fee) || fee.GetValueOrDefault() != (loadedLease.NoDeductible ? loadedLease.NoDeductibleFee.Value : 0m))
				{
					return true;
				}
				if (SelectedCar != null && SelectedCar.CarId == loadedLease.CarId && SelectedDriver != null && SelectedDriver.DriverId == loadedLease.DriverId && mileage.Text.Trim() == (loadedLease.StartMileage ?? "").Trim() && rateParsed && !(value != loadedLease.LeaseRate) && !(start.Value.Date != loadedLease.StartDate.Date) && !(end.Value.Date != loadedLease.EndDate.Date) && !(TimeOf(startTime) != loadedLease.StartTime) && !(TimeOf(endTime) != loadedLease.ReturnTime))
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Checks run in screen order and stop at the first problem, which is shown and focused
			/// by Fail; lease stays null unless every check passes.
			/// </summary>
			public bool TryRead(out Data.Lease lease)
			{
				lease = null;
				if (SelectedCar == null)
				{
					return Fail("Choose a car.", carBox);
				}
				if (SelectedDriver == null)
				{
					return Fail("Choose a driver.", driverBox);
				}
				if (rate.Text.Trim().Length == 0)
				{
					return Fail("Lease rate is required.", rate);
				}
				if (!TryParseRate(out var value))
				{
					return Fail("Lease rate must be a number.", rate);
				}
				if (value < 0m)
				{
					return Fail("Lease rate can't be negative.", rate);
				}
				if (decimal.Round(value, 2) != value)
				{
					return Fail("Lease rate can have at most 2 digits after the decimal point.", rate);
				}
				// Rates up to just under 10^16 are accepted, above the 0 limit checked earlier and
				// with at most two decimals.
				if (value >= 10000000000000000m)
				{
					return Fail("Lease rate is too large.", rate);
				}
				if (end.Value.Date < start.Value.Date)
				{
					return Fail("End date can't be before the start date.", end);
				}
				TimeSpan? startTime = TimeOf(this.startTime);
				TimeSpan? returnTime = TimeOf(this.endTime);
				// A same-day return before pick-up is refused only when both times are ticked; an
				// unticked time skips this check.
				if (end.Value.Date == start.Value.Date && returnTime.HasValue && startTime.HasValue && returnTime < startTime)
				{
					return Fail("The car can't come back before it was picked up on the same day.", endTime);
				}
				if (noDeductible.Checked && noDeductibleFee.Text.Trim().Length == 0)
				{
					return Fail("Type the extra amount per week for no deductible (or untick No deductible).", noDeductibleFee);
				}
				if (!TryParseNoDeductibleFee(out var fee))
				{
					return Fail("The no-deductible extra per week must be an amount above 0, with at most 2 digits after the decimal point.", noDeductibleFee);
				}
				lease = new Data.Lease
				{
					CarId = SelectedCar.CarId,
					DriverId = SelectedDriver.DriverId,
					LeaseRate = value,
					NoDeductibleFee = fee,
					StartDate = start.Value.Date,
					EndDate = end.Value.Date,
					StartTime = startTime,
					ReturnTime = returnTime,
					StartMileage = ((mileage.Text.Trim().Length == 0) ? null : mileage.Text.Trim())
				};
				return true;
			}

			private bool TryParseRate(out decimal value)
			{
				return decimal.TryParse(rate.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value);
			}

			/// <summary>
			/// Shows the problem and moves focus to the control at fault, then returns false so
			/// that callers can write return Fail(...).
			/// </summary>
			private bool Fail(string message, Control focus)
			{
				MessageBox.Show(message, "Check lease details", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				focus.Focus();
				return false;
			}

			/// <summary>
			/// After assigning SelectedItem, the selection is forced to -1 when the id is null or
			/// not in the current list, so an earlier pick is not left showing.
			/// </summary>
			private void Select(int? carId, int? driverId)
			{
				carBox.SelectedItem = carId.HasValue ? FindCar(carId.Value) : null;
				if (!carId.HasValue || FindCar(carId.Value) == null)
				{
					carBox.SelectedIndex = -1;
				}
				driverBox.SelectedItem = driverId.HasValue ? FindDriver(driverId.Value) : null;
				if (!driverId.HasValue || FindDriver(driverId.Value) == null)
				{
					driverBox.SelectedIndex = -1;
				}
			}

			/// <summary>
			/// Nothing is raised while loading, so only the user's edits reach listeners.
			/// </summary>
			private void RaiseChanged()
			{
				if (!loading && this.Changed != null)
				{
					this.Changed(this, EventArgs.Empty);
				}
			}

			private static TextBox ReadOnlyBox()
			{
				return new TextBox
				{
					ReadOnly = true,
					TabStop = false,
					Font = new Font("Segoe UI", 10f)
				};
			}

			private static Label Heading(TableLayoutPanel layout, string text, float size, ref int row)
			{
				Label label = new Label
				{
					Text = text,
					AutoSize = true,
					Font = new Font("Segoe UI", size, FontStyle.Bold),
					ForeColor = Color.FromArgb(35, 91, 150),
					Margin = new Padding(4, (row == 0) ? 4 : 14, 4, 6)
				};
				layout.Controls.Add(label, 0, row);
				layout.SetColumnSpan(label, 4);
				row++;
				return label;
			}

			/// <summary>
			/// Puts the label in the given column and the input in the next one; span widens only
			/// the input.
			/// </summary>
			private static void Field(TableLayoutPanel layout, string label, Control input, int row, int column, int span = 1)
			{
				layout.Controls.Add(new Label
				{
					Text = label,
					AutoSize = true,
					Anchor = AnchorStyles.Left,
					Margin = new Padding(4, 9, 8, 4),
					Font = new Font("Segoe UI", 9f, FontStyle.Bold)
				}, column, row);
				input.Dock = DockStyle.Fill;
				input.Margin = new Padding(4, 5, 14, 5);
				layout.Controls.Add(input, column + 1, row);
				if (span > 1)
				{
					layout.SetColumnSpan(input, span);
				}
			}
		}

		private sealed class AccidentDriverItem
		{
			public LeaseDriver Driver;

			/// <summary>
			/// Used as the list caption; a null driver reads as "(no driver)" and an inactive one
			/// is marked, so old drivers can still be shown on past records.
			/// </summary>
			public override string ToString()
			{
				if (Driver == null)
				{
					return "(no driver)";
				}
				return Driver.FullName + (Driver.Active ? "" : "  (inactive)");
			}
		}

		private sealed partial class AccidentEditor
		{
			public readonly TableLayoutPanel Panel;

			public readonly Label Heading;

			private readonly Func<int, DateTime, DriverAtTime> leaseOn;

			private int? leaseId;

			private bool loading;

			private int row;
		}
	}
}
