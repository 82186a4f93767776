/*
 * A modal window that shows a finished PrintDocument one page at a time, with buttons and keys for
 * paging, zooming and printing. The caller gives the page count, because the preview control does
 * not report it. ShowPage keeps the current page inside that count and updates the label and the
 * arrow buttons. PrintNow opens the printer dialog with every page chosen, prints, records in
 * PagesPrinted how many sheets were sent, and closes the window when it succeeds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Data = OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
	public partial class Form1
	{
		internal sealed partial class PrintPreviewWindow : Form
		{
			public PrintPreviewWindow(PrintDocument document, int pageCount, string title)
			{
				this.document = document;
				// At least one page is assumed, so ShowPage always has a valid last page.
				this.pageCount = Math.Max(1, pageCount);
				base.Text = "Print preview - " + title;
				base.StartPosition = FormStartPosition.CenterParent;
				base.Size = new Size(900, 1000);
				base.MinimumSize = new Size(560, 500);
				base.ShowInTaskbar = false;
				// KeyPreview lets the window see Esc, paging and Ctrl+P before the focused control
				// does.
				base.KeyPreview = true;
				base.Font = new Font("Segoe UI", 10f);
				FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel
				{
					Dock = DockStyle.Top,
					Height = 54,
					Padding = new Padding(10, 8, 10, 0),
					BackColor = Color.FromArgb(244, 249, 242),
					WrapContents = false
				};
				Button print = Button("Print…", Color.FromArgb(35, 91, 150), Color.White, 120);
				print.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
				previousButton = Button("◀", SystemColors.Control, Color.Black, 40);
				nextButton = Button("▶", SystemColors.Control, Color.Black, 40);
				pageLabel = new Label
				{
					AutoSize = true,
					Margin = new Padding(6, 10, 6, 0)
				};
				ComboBox zoom = new ComboBox
				{
					DropDownStyle = ComboBoxStyle.DropDownList,
					Width = 120,
					Margin = new Padding(14, 6, 0, 0)
				};
				zoom.Items.AddRange(new object[] { "Whole page", "50%", "75%", "100%", "150%" });
				Button close = Button("Close", SystemColors.Control, Color.Black, 90);
				printerLabel = new Label
				{
					AutoSize = true,
					ForeColor = Color.FromArgb(84, 110, 122),
					Margin = new Padding(14, 10, 0, 0)
				};
				flowLayoutPanel.Controls.AddRange(new Control[] { print, previousButton, pageLabel, nextButton, zoom, close, printerLabel });
				preview = new PrintPreviewControl
				{
					Dock = DockStyle.Fill,
					Document = document,
					AutoZoom = true,
					UseAntiAlias = true,
					BackColor = Color.FromArgb(205, 214, 208)
				};
				Controls.Add(preview);
				Controls.Add(flowLayoutPanel);
				print.Click += delegate
				{
					PrintNow();
				};
				close.Click += delegate
				{
					Close();
				};
				previousButton.Click += delegate
				{
					ShowPage(preview.StartPage - 1);
				};
				nextButton.Click += delegate
				{
					ShowPage(preview.StartPage + 1);
				};
				zoom.SelectedIndexChanged += delegate
				{
					if (zoom.SelectedIndex == 0)
					{
						preview.AutoZoom = true;
					}
					else
					{
						// Index 0 is never used from this array, because "Whole page" turns
						// AutoZoom on; setting Zoom for the other entries switches AutoZoom off.
						preview.Zoom = new double[] { 0.0, 0.5, 0.75, 1.0, 1.5 }[zoom.SelectedIndex];
					}
				};
				zoom.SelectedIndex = 0;
				KeyDown += delegate(object _, KeyEventArgs args)
				{
					if (args.KeyCode == Keys.Escape)
					{
						Close();
					}
					else if (args.KeyCode == Keys.Next || args.KeyCode == Keys.Right)
					{
						ShowPage(preview.StartPage + 1);
					}
					else if (args.KeyCode == Keys.Prior || args.KeyCode == Keys.Left)
					{
						ShowPage(preview.StartPage - 1);
					}
					else if (args.Control && args.KeyCode == Keys.P)
					{
						PrintNow();
					}
				};
				ShowPage(0);
				UpdatePrinterLabel();
			}

			/// <summary>
			/// Clamps to the valid range, for example -1 becomes 0 and pageCount becomes pageCount
			/// - 1, so the arrows and keys can't move past either end.
			/// </summary>
			private void ShowPage(int index)
			{
				index = Math.Max(0, Math.Min(pageCount - 1, index));
				preview.StartPage = index;
				pageLabel.Text = "Page " + (index + 1) + " of " + pageCount;
				previousButton.Enabled = index > 0;
				nextButton.Enabled = index < pageCount - 1;
			}

			private void UpdatePrinterLabel()
			{
				printerLabel.Text = "Printer: " + document.PrinterSettings.PrinterName;
			}

			private void PrintNow()
			{
				using (PrintDialog printDialog = new PrintDialog())
				{
					printDialog.UseEXDialog = false;
					// The page range is reset to all pages each time, so a range picked before a
					// cancelled dialog does not carry over.
					printDialog.AllowSomePages = pageCount > 1;
					printDialog.Document = document;
					document.PrinterSettings.MinimumPage = 1;
					document.PrinterSettings.MaximumPage = pageCount;
					document.PrinterSettings.FromPage = 1;
					document.PrinterSettings.ToPage = pageCount;
					document.PrinterSettings.PrintRange = PrintRange.AllPages;
					if (printDialog.ShowDialog(this) != DialogResult.OK)
					{
						return;
					}
					UpdatePrinterLabel();
					Cursor = Cursors.WaitCursor;
					try
					{
						PrintPages.Range(document.PrinterSettings, pageCount, out var first, out var last);
						// StandardPrintController sends the pages without the usual
						// printing-progress dialog.
						document.PrintController = new StandardPrintController();
						document.Print();
						// Counts sheets as pages in the range times copies, with 0 copies treated
						// as 1; pages 2 to 4 with 2 copies gives 3 × 2 = 6.
						PagesPrinted = Math.Max(0, last - first + 1) * Math.Max((short)1, document.PrinterSettings.Copies);
						MessageBox.Show(this, "Sent to " + document.PrinterSettings.PrinterName + ".", "Print", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						Close();
					}
					catch (Exception ex) when (ex is InvalidPrinterException || ex is Win32Exception || ex is ExternalException || ex is PdfRendererException || ex is IOException)
					{
						MessageBox.Show(this, "Printing didn't work.\r\n\r\n" + ex.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
					finally
					{
						Cursor = Cursors.Default;
					}
				}
			}

			private static Button Button(string text, Color back, Color fore, int width)
			{
				return new Button
				{
					Text = text,
					Width = width,
					Height = 34,
					BackColor = back,
					ForeColor = fore,
					FlatStyle = FlatStyle.Flat,
					Margin = new Padding(0, 2, 8, 0),
					Cursor = Cursors.Hand
				};
			}
		}
	}
}
