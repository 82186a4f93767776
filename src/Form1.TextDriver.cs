/*
 * Builds the modal window for texting one driver, plus a one-line text prompt and a lazily cached
 * insurance accessor. The saved wordings are loaded once into a list that every button handler
 * shares. The combo box lists the wordings in the same order as that list, so a combo index is
 * also a list index. Picking a wording runs FillTextTemplate, which puts text in the message box.
 * Every change to the message or phone box re-runs refreshQr, which rebuilds the QR code from
 * PhoneForText and TextQrContent. Saving or deleting a wording changes the shared list, writes it
 * with SaveTextTemplates, and refills the combo only when that write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        // A pop-up for writing a text to a driver; the QR code holds
        // whichever number is in the box, so the driver's number can be
        // typed in when none was saved for them yet.
        private void ShowTextDriver(TextDetails details)
        {
            // FindIndex, Add and Remove are used on this collection further down, so it is a List.
            // It is loaded once per window, and all handlers change this same instance.
            var templates = LoadTextTemplates();
            using (var dialog = new Form
            {
                Text = "Text " + (string.IsNullOrEmpty(details.FullName) ? "driver" : details.FullName),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1000, 640),
                MinimumSize = new Size(900, 600),
                ShowInTaskbar = false,
                MinimizeBox = false,
                Font = new Font("Segoe UI", 10F),
                BackColor = WorkspaceBackColor
            })
            {
                // One bold font shared by every label that Field makes.
                var bold = new Font("Segoe UI", 10F, FontStyle.Bold);
                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    Padding = new Padding(14, 12, 8, 8)
                };
                // The left column is a fixed 110 px for the field names, and the right column
                // takes the rest of the width.
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

                Label Field(string text) => new Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = bold,
                    Margin = new Padding(0, 6, 6, 0)
                };

                var toLabel = new Label
                {
                    Text = details.FullName,
                    AutoSize = true,
                    Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                    ForeColor = ColorTranslator.FromHtml("#235B96"),
                    Margin = new Padding(0, 4, 0, 6)
                };

                // A null phone shows as an empty box. From here on, the QR code and Copy Number
                // use what is in the box, not details.Phone.
                var phoneBox = new TextBox { Text = details.Phone ?? "", Width = 220 };
                var phoneNote = new Label
                {
                    AutoSize = true,
                    ForeColor = MissingColor,
                    Margin = new Padding(8, 6, 0, 0)
                };
                var phoneRow = new FlowLayoutPanel
                {
                    AutoSize = true,
                    WrapContents = false,
                    Margin = new Padding(0)
                };
                phoneRow.Controls.Add(phoneBox);
                phoneRow.Controls.Add(phoneNote);

                // Ready-made message wordings.
                var templateBox = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 300
                };

                var messageBox = new TextBox
                {
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 11F)
                };

                // Shows how long the message is.
                var lengthLabel = new Label
                {
                    AutoSize = true,
                    ForeColor = Color.DimGray,
                    Margin = new Padding(0, 4, 0, 0)
                };
                // This hint text is fixed and is not checked against the placeholders
                // FillTextTemplate actually replaces.
                var holdersNote = new Label
                {
                    AutoSize = true,
                    ForeColor = Color.DimGray,
                    MaximumSize = new Size(540, 0),
                    Margin = new Padding(0, 6, 0, 0),
                    Text = "In a template, these are filled in: {first} {name} {plate} {car} "
                        + "{rate} {balance} {nextdue} {days} {leaseend} {company}"
                };

                // UseVisualStyleBackColor must be false or the white BackColor would be ignored.
                Button MakeButton(string text, int width) => new Button
                {
                    Text = text,
                    Size = new Size(width, 32),
                    Margin = new Padding(0, 6, 8, 0),
                    BackColor = Color.White,
                    UseVisualStyleBackColor = false
                };
                var saveTemplate = MakeButton("Save as Template", 150);
                var deleteTemplate = MakeButton("Delete Template", 140);
                var copyMessage = MakeButton("Copy Message", 130);
                var copyNumber = MakeButton("Copy Number", 120);

                // WrapContents lets the four buttons drop onto a second line when the window is
                // narrow.
                var actionRow = new FlowLayoutPanel
                {
                    AutoSize = true,
                    WrapContents = true,
                    Margin = new Padding(0)
                };
                actionRow.Controls.AddRange(new Control[] { saveTemplate, deleteTemplate, copyMessage, copyNumber });

                layout.Controls.Add(Field("To"), 0, 0);
                layout.Controls.Add(toLabel, 1, 0);
                layout.Controls.Add(Field("Phone"), 0, 1);
                layout.Controls.Add(phoneRow, 1, 1);
                layout.Controls.Add(Field("Template"), 0, 2);
                layout.Controls.Add(templateBox, 1, 2);
                layout.Controls.Add(Field("Message"), 0, 3);
                layout.Controls.Add(messageBox, 1, 3);
                layout.Controls.Add(lengthLabel, 1, 4);
                layout.Controls.Add(holdersNote, 1, 5);
                layout.Controls.Add(actionRow, 1, 6);
                // Seven rows, 0 to 6, match the Add calls above. Only row 3, the message, gets a
                // percent size so it takes the leftover height, and the others size to their
                // content. Adding a row means raising this bound.
                for (int rowIndex = 0; rowIndex < 7; rowIndex++)
                    layout.RowStyles.Add(new RowStyle(rowIndex == 3 ? SizeType.Percent : SizeType.AutoSize, 100F));

                // Right side: the QR code box, where the code appears once
                // there is a number and some text.
                var qrSide = new Panel { Dock = DockStyle.Right, Width = 420, Padding = new Padding(10, 12, 14, 8) };
                var qrBox = new PictureBox
                {
                    Dock = DockStyle.Top,
                    Height = 390,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle
                };
                var qrNote = new Label
                {
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 10.5F),
                    Padding = new Padding(2, 10, 2, 0),
                    Text = "On your iPhone: open the Camera, point it at the code, and tap the yellow banner. Messages opens with the number and the text filled in; check it and press Send."
                };
                // Docking runs from the last-added control back, so qrBox (Top) is placed first
                // and qrNote (Fill) takes the space below it. Swapping these two adds would break
                // the layout.
                qrSide.Controls.Add(qrNote);
                qrSide.Controls.Add(qrBox);

                var closeButton = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(100, 34) };
                var bottom = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 50,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(10, 6, 14, 0)
                };
                bottom.Controls.Add(closeButton);
                dialog.CancelButton = closeButton;

                // By the same rule, bottom docks first across the full width, then qrSide on the
                // right, then layout fills what is left. As a result, the Close bar runs under
                // both halves.
                dialog.Controls.Add(layout);
                dialog.Controls.Add(qrSide);
                dialog.Controls.Add(bottom);

                // Each run recomputes the note and length label, then clears the picture before
                // disposing the old bitmap, so the PictureBox never paints a disposed image and no
                // bitmap is leaked between keystrokes. With no number, or only blank message text,
                // the box stays empty.
                Action refreshQr = () =>
                {
                    var number = PhoneForText(phoneBox.Text);
                    phoneNote.Text = number.Length == 0
                        ? "No phone number: type it here (and save it on the Drivers page)."
                        : "";
                    lengthLabel.Text = TextLengthNote(messageBox.Text);
                    var oldImage = qrBox.Image;
                    qrBox.Image = null;
                    if (oldImage != null)
                        oldImage.Dispose();
                    if (number.Length == 0 || messageBox.Text.Trim().Length == 0)
                        return;
                    try
                    {
                        qrBox.Image = QrCode.FromText(TextQrContent(number, messageBox.Text.Trim())).ToBitmap(8);
                    }
                    catch (ArgumentException err)
                    {
                        // An ArgumentException from building the content or the code is shown in
                        // the phone note in place of a picture. The note is empty at this point
                        // because a number exists.
                        phoneNote.Text = err.Message;
                    }
                };

                // Rebuilds the names from the list in its current order. After a save or delete,
                // the combo is left with no selection, and the handler's negative-index guard
                // keeps the typed message.
                Action fillTemplates = () =>
                {
                    templateBox.Items.Clear();
                    foreach (var template in templates)
                        templateBox.Items.Add(template.Name);
                };
                // This fill runs before the handler below is attached, so it loads no wording. The
                // first wording is chosen at the end.
                fillTemplates();
                templateBox.SelectedIndexChanged += (s, e) =>
                {
                    if (templateBox.SelectedIndex < 0)
                        return;
                    // Choosing a wording replaces whatever was typed, then puts the caret at the
                    // end.
                    messageBox.Text = FillTextTemplate(templates[templateBox.SelectedIndex].Text, details);
                    messageBox.SelectionStart = messageBox.Text.Length;
                };
                messageBox.TextChanged += (s, e) => refreshQr();
                phoneBox.TextChanged += (s, e) => refreshQr();

                saveTemplate.Click += (s, e) =>
                {
                    // The name of the selected wording is suggested, so keeping it leads to the
                    // replace prompt. AskText returns null on cancel, and IsNullOrWhiteSpace
                    // treats that the same as a blank name.
                    string name = AskText("Save as template", "A name for this template (e.g. \"Tolls added\"). Tip: write {first}, {plate}, {balance} etc. in the message so they fill in for each driver.",
                        templateBox.SelectedIndex >= 0 ? templateBox.Text : "");
                    if (string.IsNullOrWhiteSpace(name))
                        return;
                    // The match is trimmed and ignores case, so "tolls added" finds "Tolls Added",
                    // and the existing name keeps its casing.
                    var existing = templates.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        if (MessageBox.Show(dialog, "Replace the template \"" + existing.Name + "\" with this message?",
                                            "Save as template", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                        // The change is made to the object inside the list, so it stays in memory
                        // even when SaveTextTemplates returns false.
                        existing.Text = messageBox.Text;
                    }
                    else
                    {
                        // New wordings go at the end of the list, so after the refill they are
                        // last in the combo.
                        templates.Add(new TextTemplate { Name = name.Trim(), Text = messageBox.Text });
                    }
                    if (SaveTextTemplates(templates))
                        fillTemplates();
                };
                deleteTemplate.Click += (s, e) =>
                {
                    if (templateBox.SelectedIndex < 0)
                        return;
                    // The list item is taken by combo index, which relies on both sharing one
                    // order.
                    var doomed = templates[templateBox.SelectedIndex];
                    if (MessageBox.Show(dialog, "Delete the template \"" + doomed.Name + "\"?",
                                        "Delete template", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    templates.Remove(doomed);
                    if (SaveTextTemplates(templates))
                        fillTemplates();
                };

                copyMessage.Click += (s, e) =>
                {
                    // Clipboard.SetText throws on an empty string, so an empty message is skipped.
                    if (messageBox.Text.Length > 0)
                        Clipboard.SetText(messageBox.Text);
                };
                copyNumber.Click += (s, e) =>
                {
                    // Copies the number as PhoneForText returns it, not the raw text in the box.
                    var number = PhoneForText(phoneBox.Text);
                    if (number.Length > 0)
                        Clipboard.SetText(number);
                };

                // Open with the wording that fits them: a payment a week or
                // more overdue is late, an amount owed with a coming date is
                // due, anything else is a general message to start from.
                int opening;
                // For example, 10 days overdue gives "Payment late" whatever the balance. Three
                // days overdue with a balance of 250 and a next due date gives "Payment due". A
                // zero or missing balance gives "General message". These names are matched exactly
                // and with case, unlike the save lookup.
                if (details.DaysOverdue >= 7)
                    opening = templates.FindIndex(t => t.Name == "Payment late");
                else if (details.NextDue == null || details.Balance == null || details.Balance <= 0M)
                    opening = templates.FindIndex(t => t.Name == "General message");
                else
                    opening = templates.FindIndex(t => t.Name == "Payment due");
                // If the named wording is not found, the first one is used. With no wordings the
                // index is -1 and the message stays empty. A real selection fires the handler,
                // which fills the message and so runs refreshQr.
                templateBox.SelectedIndex = opening >= 0 ? opening
                                          : (templates.Count > 0 ? 0 : -1);
                // Called directly because no TextChanged fires when nothing was filled in, and the
                // phone note and length label still need setting.
                refreshQr();

                // Blocks until Close, Escape or the window's close box.
                dialog.ShowDialog(this);
                // refreshQr only disposes bitmaps it replaces, so the last one is released here.
                if (qrBox.Image != null)
                    qrBox.Image.Dispose();
            }
        }

        // A small box asking for one line of text; null when cancelled.
        private string AskText(string title, string prompt, string initial)
        {
            using (var dialog = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(520, 210),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Font = new Font("Segoe UI", 10F)
            })
            {
                var label = new Label { Text = prompt, Location = new Point(14, 12), Size = new Size(480, 60) };
                // A null initial value shows as an empty box.
                var box = new TextBox { Text = initial ?? "", Location = new Point(14, 76), Width = 476 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(300, 116), Size = new Size(90, 32) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(400, 116), Size = new Size(90, 32) };
                dialog.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // Enter clicks OK and Escape clicks Cancel.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // The text comes back as typed, without trimming, so callers trim it. Cancel,
                // Escape and the close box all give null.
                return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }

        /// <summary>
        /// Db.LeaseInsurance is read on the first use and kept in leaseInsurance. If it returns
        /// null, it is read again on the next access.
        /// </summary>
        private OBLEBEX.Data.ILeaseInsurance Insurance => leaseInsurance ?? (leaseInsurance = Db.LeaseInsurance);
    }
}
