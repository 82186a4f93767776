/*
 * Provides the nested pieces of Form1: owner-drawn controls (a gradient header, navigation
 * buttons, a round glyph badge, dashboard work cards and launch tiles), a repair entry editor, a
 * driver-or-plate search, and small data holders. The drawn controls paint everything in OnPaint
 * with shared helpers such as RoundedRect, DrawGlyph and Lighten. They hold only display state:
 * setting NavButton.Active or calling WorkCard.Show stores the new values and calls Invalidate, so
 * the next paint uses them. RepairEditor builds its own table of labelled inputs, fills it through
 * Load or Clear, and Read turns it back into a Repair only after every field passes its check.
 * LeaseSearch reduces the typed text and each candidate text to upper-case letters and digits
 * before comparing them, and reports every edit through the callback it was given.
 */
using OBLEBEX.Data;

using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZXing;

namespace OBLEBEX
{
    public partial class Form1
    {
        /// <summary>Set when Log Out closed the window, so the program signs in again.</summary>
        internal bool LoggedOut { get; private set; }

        /// <summary>
        /// In server mode, Change Password and Log Out in the room the header keeps on its right:
        /// 140 and 84 pixels wide, 10 apart, 24 from the edge.
        /// </summary>
        private void AddAccountButtons(HeaderBar header)
        {
            Button change = new Button { Text = "Change Password", Size = new Size(140, 32) };
            Button logOut = new Button { Text = "Log Out", Size = new Size(84, 32) };
            foreach (Button button in new[] { change, logOut })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.White;
                button.BackColor = HeaderEnd;
                button.ForeColor = Color.White;
                button.Font = new Font("Segoe UI", 9.5F);
                button.Cursor = Cursors.Hand;
                button.Top = (header.Height - button.Height) / 2;
                header.Controls.Add(button);
            }
            EventHandler place = delegate
            {
                logOut.Left = header.Width - 24 - logOut.Width;
                change.Left = logOut.Left - 10 - change.Width;
            };
            header.Resize += place;
            place(header, EventArgs.Empty);

            change.Click += delegate
            {
                using (ChangePasswordForm form = new ChangePasswordForm(Server, null, false))
                    form.ShowDialog(this);
            };
            logOut.Click += delegate
            {
                Server.LogOut();
                KeptLogin.Clear();
                LoggedOut = true;
                Close();
            };
        }

        private sealed partial class HeaderBar : PaintedControl
        {
            /// <summary>
            /// Paints back to front: the gradient background first, then the badge, the titles, an
            /// optional development tag, and last the date and user column, so each later step
            /// draws over the earlier ones.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, HeaderStart, HeaderEnd, LinearGradientMode.Horizontal))
                    g.FillRectangle(brush, ClientRectangle);

                // Anti-aliasing is switched on after the rectangular fill, which has no curves,
                // and before the first ellipse.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A 48-pixel translucent white circle is centred vertically, so at a height of 72
                // its top is at (72 - 48) / 2 = 12. The glyph on the next line is centred in the
                // same rectangle.
                using (SolidBrush badge = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                    g.FillEllipse(badge, 18, (Height - 48) / 2, 48, 48);
                DrawGlyph(g, '\uE804', "R", 20, new Rectangle(18, (Height - 48) / 2, 48, 48), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                using (Font title = new Font("Segoe UI Semibold", 19F))
                    TextRenderer.DrawText(g, "ObleBex", title, new Point(76, 10), Color.White);
                using (Font small = new Font("Segoe UI", 9.5F))
                    TextRenderer.DrawText(g, "Car rental management", small, new Point(80, 44), Color.FromArgb(220, 240, 230));
                // The amber tag is drawn only when IsDevelopment is true. It starts at x = 250, to
                // the right of the title text.
                if (IsDevelopment)
                    using (Font tag = new Font("Segoe UI Semibold", 9.5F))
                    {
                        string text = "DEVELOPMENT COPY  ·  test data";
                        Size size = TextRenderer.MeasureText(text, tag);
                        // The box is the measured text width plus 22, which leaves 11 pixels on
                        // each side, and 30 pixels high, centred vertically. The radius of 15 is
                        // half that height.
                        Rectangle box = new Rectangle(250, (Height - 30) / 2, size.Width + 22, 30);
                        using (GraphicsPath path = RoundedRect(box, 15))
                        using (SolidBrush amber = new SolidBrush(Color.FromArgb(239, 125, 0)))
                            g.FillPath(amber, path);
                        TextRenderer.DrawText(g, text, tag, box, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }

                // With nobody signed in, the date alone fills the full height, right-aligned 24
                // pixels from the edge. Otherwise the date sits on a row at y = 12, with the user
                // name on a second row at y = 38.
                using (Font date = new Font("Segoe UI", 10.5F))
                    if (LoggedIn == null)
                        TextRenderer.DrawText(g, DateTime.Today.ToString("dddd, MMMM d, yyyy"), date, new Rectangle(0, 0, Width - 24, Height), Color.White, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    else
                    {
                        // The right edge of the text column is Width - 272, so at a width of 1000
                        // the date and name end at x = 728 and the last 272 pixels receive no
                        // header text.
                        int columnWidth = Width - 24 - 84 - 10 - 140 - 14;
                        TextRenderer.DrawText(g, DateTime.Today.ToString("dddd, MMMM d, yyyy"), date, new Rectangle(0, 12, columnWidth, 24), Color.White, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                        using (Font small = new Font("Segoe UI", 9.5F))
                            TextRenderer.DrawText(g, LoggedIn, small, new Rectangle(0, 38, columnWidth, 22), Color.FromArgb(220, 240, 230), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    }
            }
        }

        /// <summary>
        /// A navigation button sized to its caption. It shows a grey pill while hovered, and a
        /// tinted pill plus a coloured underline while Active.
        /// </summary>
        private sealed class NavButton : PaintedControl
        {
            private static readonly Font TextFont = new Font("Segoe UI Semibold", 10.5F);
            private readonly char glyph;
            private readonly Color color;
            private bool active;

            public NavButton(string text, char glyph, Color color)
            {
                Text = text;
                this.glyph = glyph;
                this.color = color;
                Cursor = Cursors.Hand;
                Height = 46;
                Margin = new Padding(2, 0, 2, 0);
                // Width is the measured caption width plus 58. The glyph sits in x 12–42, the
                // caption starts at 44, and about 14 pixels are left after the caption.
                Width = 58 + TextRenderer.MeasureText(text, TextFont).Width;
                BackColor = Color.White;
            }

            public bool Active
            {
                get { return active; }
                // Invalidate makes the change visible at once. Without it the old highlight would
                // stay until something else repainted the button.
                set { active = value; Invalidate(); }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                // The active state wins over hover for the pill colour. Only an active button gets
                // the caption in its own colour and the 4-pixel bar at the bottom, inset 10 pixels
                // from each side.
                if (active || Hovered)
                    using (GraphicsPath pill = RoundedRect(new Rectangle(2, 4, Width - 5, Height - 11), 8))
                    using (SolidBrush brush = new SolidBrush(active ? Lighten(color, 0.86) : Color.FromArgb(242, 245, 243)))
                        g.FillPath(brush, pill);
                DrawGlyph(g, glyph, Text, 15, new Rectangle(12, 0, 30, Height - 4), color, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, Text, TextFont, new Rectangle(44, 0, Width - 44, Height - 4), active ? color : TextDark, TextFormatFlags.VerticalCenter);
                if (active)
                    using (SolidBrush brush = new SolidBrush(color))
                        g.FillRectangle(brush, 10, Height - 4, Width - 20, 4);
            }
        }

        /// <summary>
        /// A fixed 96 × 96 filled circle with a white glyph in the centre.
        /// </summary>
        private sealed class GlyphBadge : PaintedControl
        {
            private readonly char glyph;
            private readonly Color color;

            public GlyphBadge(char glyph, Color color)
            {
                this.glyph = glyph;
                this.color = color;
                Size = new Size(96, 96);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Clearing to the parent's back colour, when there is a parent, makes the corners
                // outside the circle blend into whatever the badge sits on.
                g.Clear(Parent != null ? Parent.BackColor : BackColor);
                using (SolidBrush brush = new SolidBrush(color))
                    g.FillEllipse(brush, 2, 2, Width - 5, Height - 5);
                DrawGlyph(g, glyph, "?", 34F, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// A clickable dashboard card showing a name, a count and a detail line taken from a
        /// TodayWork. The count stays null, and the card shows "...", until Show receives a
        /// TodayWork.
        /// </summary>
        private sealed class WorkCard : PaintedControl
        {
            private static readonly Font NameFont = new Font("Segoe UI Semibold", 10.5F);
            private static readonly Font NumberFont = new Font("Segoe UI Semibold", 22F);
            private static readonly Font DetailFont = new Font("Segoe UI", 9.5F);
            private static readonly Color Late = Color.FromArgb(198, 40, 40);
            private static readonly Color Done = Color.FromArgb(46, 125, 50);
            private readonly char glyph;
            private readonly bool urgent;
            /// <summary>
            /// These two selectors pick the card's figure and its detail text out of the shared
            /// TodayWork, so one card type can serve every dashboard measure.
            /// </summary>
            private readonly Func<TodayWork, int> number;
            private readonly Func<TodayWork, string> detail;
            private int? count;
            private string line = "";
            public readonly string Explanation;

            public WorkCard(string name, char glyph, bool urgent, string explanation, Func<TodayWork, int> number, Func<TodayWork, string> detail, Action open)
            {
                Text = name;
                this.glyph = glyph;
                this.urgent = urgent;
                this.number = number;
                this.detail = detail;
                Explanation = explanation;
                Size = CardSize;
                Margin = new Padding(8);
                BackColor = WorkspaceBackColor;
                Cursor = Cursors.Hand;
                AccessibleRole = AccessibleRole.PushButton;
                // The open action is captured here, so clicking anywhere on the card runs it.
                Click += delegate { open(); };
                // Starts in the not-loaded state: no count, an empty detail line, and an
                // accessible name that is just the card name.
                Show(null);
            }

            public void Show(TodayWork work)
            {
                // Passing null returns the card to its placeholder state instead of showing a
                // zero.
                count = work == null ? (int?)null : number(work);
                line = work == null ? "" : detail(work);
                // For a card named X with a count of 2 and detail Y, screen readers get "X: 2. Y".
                // With no data they get only "X".
                AccessibleName = Text + (count.HasValue ? ": " + count.Value + ". " + line : "");
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                // The lifted nullable comparisons are false when count is null. So an unloaded
                // card is neither done nor late and falls back to the HeaderStart accent.
                bool done = count == 0;
                // An urgent card with a count of 3 turns red. Any card with a count of 0 turns
                // green and swaps its glyph, on the badge line below, for the completed one. Every
                // other case uses HeaderStart.
                Color accent = urgent && count > 0 ? Late : done ? Done : HeaderStart;
                // When not hovered, the frame is drawn 2 pixels lower. Together with the darker
                // hover shadow (alpha 45 instead of 25), this makes the card look lifted under the
                // mouse.
                Rectangle frame = new Rectangle(1, 1 + (Hovered ? 0 : 2), Width - 3, Height - 7);
                using (GraphicsPath shadow = RoundedRect(new Rectangle(frame.X + 1, frame.Y + 3, frame.Width - 1, frame.Height), 14))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(Hovered ? 45 : 25, 0, 40, 20)))
                    g.FillPath(brush, shadow);
                using (GraphicsPath path = RoundedRect(frame, 14))
                using (Pen pen = new Pen(Hovered ? accent : Color.FromArgb(214, 222, 218)))
                {
                    g.FillPath(Brushes.White, path);
                    g.DrawPath(pen, path);
                }
                Rectangle badge = new Rectangle(frame.X + 16, frame.Y + 14, 42, 42);
                using (SolidBrush brush = new SolidBrush(Lighten(accent, 0.86)))
                    g.FillEllipse(brush, badge);
                DrawGlyph(g, done ? '\uE73E' : glyph, Text, 16F, badge, accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, Text, NameFont, new Point(frame.X + 68, frame.Y + 9), SoftText, TextFormatFlags.NoPadding);
                // The count is formatted with group separators for the current culture, so 1234
                // shows as "1,234" in English. It is dark only when above zero, and soft for zero
                // or while loading.
                TextRenderer.DrawText(g, count.HasValue ? count.Value.ToString("N0", CultureInfo.CurrentCulture) : "...", NumberFont, new Point(frame.X + 66, frame.Y + 25), count > 0 ? TextDark : SoftText, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, line, DetailFont, new Rectangle(frame.X + 17, frame.Y + 69, frame.Width - 30, 22), SoftText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                DrawGlyph(g, '\uE76C', ">", 10F, new Rectangle(frame.Right - 30, frame.Y + 14, 18, 42), Hovered ? accent : Color.FromArgb(160, 174, 181), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// A coloured launch tile with a glyph badge, a title and a wrapped description. When
        /// comingSoon is set, the description is replaced by "Coming soon".
        /// </summary>
        private sealed class Tile : PaintedControl
        {
            private static readonly Font TitleFont = new Font("Segoe UI Semibold", 13F);
            private static readonly Font DescriptionFont = new Font("Segoe UI", 9.5F);
            private readonly string description;
            private readonly char glyph;
            private readonly Color color;

            public Tile(string title, string description, char glyph, Color color, bool comingSoon)
            {
                Text = title;
                this.description = comingSoon ? "Coming soon" : description;
                this.glyph = glyph;
                this.color = color;
                Size = TileSize;
                Margin = new Padding(8);
                Cursor = Cursors.Hand;
                AccessibleRole = AccessibleRole.PushButton;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                Rectangle frame = new Rectangle(1, 1 + (Hovered ? 0 : 2), Width - 3, Height - 7);
                using (GraphicsPath shadow = RoundedRect(new Rectangle(frame.X + 1, frame.Y + 3, frame.Width - 1, frame.Height), 14))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(Hovered ? 60 : 35, 0, 40, 20)))
                    g.FillPath(brush, shadow);
                // The face runs from a lightened tint at the top to the full colour at the bottom.
                // Hovering raises the lightening from 0.08 to 0.18 and brightens the tile.
                Color start = Hovered ? Lighten(color, 0.18) : Lighten(color, 0.08);
                using (GraphicsPath path = RoundedRect(frame, 14))
                using (LinearGradientBrush face = new LinearGradientBrush(frame, start, color, LinearGradientMode.Vertical))
                    g.FillPath(face, path);

                Rectangle badge = new Rectangle(frame.X + 14, frame.Y + 11, 40, 40);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(45, 255, 255, 255)))
                    g.FillEllipse(brush, badge);
                DrawGlyph(g, glyph, Text, 16F, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                TextRenderer.DrawText(g, Text, TitleFont, new Rectangle(frame.X + 62, frame.Y + 11, frame.Width - 68, 40), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                // The description wraps inside a 36-pixel-high box. Text beyond about two lines at
                // this font size is cut off rather than shown with an ellipsis.
                TextRenderer.DrawText(g, description, DescriptionFont, new Rectangle(frame.X + 16, frame.Y + 57, frame.Width - 26, 36), Color.White, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Builds a four-column form for one repair and converts between its inputs and a Repair
        /// object. The caller owns Panel and places it wherever it needs.
        /// </summary>
        private sealed class RepairEditor
        {
            public readonly TableLayoutPanel Panel;
            public readonly Label Heading;
            public readonly ComboBox CarBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
            public readonly DateTimePicker DateBox = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 10F) };
            public readonly TextBox MileageBox = new TextBox { MaxLength = 12, TextAlign = HorizontalAlignment.Right, Font = new Font("Segoe UI", 10F) };
            public readonly TextBox CostBox = new TextBox { MaxLength = 18, TextAlign = HorizontalAlignment.Right, Font = new Font("Segoe UI", 10F) };
            public readonly TextBox CommentsBox = new TextBox { MaxLength = 1000, Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 96, Font = new Font("Segoe UI", 10F), AcceptsReturn = true };

            public RepairEditor(string heading, IEnumerable<LeaseCar> cars)
            {
                CarBox.Items.AddRange(cars.Cast<object>().ToArray());
                // The columns alternate between a fixed 120-pixel label column and an input column
                // taking half of the remaining width.
                Panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, Padding = new Padding(14, 8, 14, 4), BackColor = WorkspaceBackColor };
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                Heading = new Label { Text = heading, AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.FromArgb(121, 85, 72), Margin = new Padding(4, 4, 4, 8) };
                // The heading takes row 0 across all four columns. The fields below fill rows 1 to
                // 4.
                Panel.Controls.Add(Heading, 0, 0);
                Panel.SetColumnSpan(Heading, 4);
                // Car and Comments use span 3, so their inputs reach from column 1 across to
                // column 3. Date and Mileage share row 2 side by side.
                Field("Car *", CarBox, 1, 0, 3);
                Field("Date of repair *", DateBox, 2, 0, 1);
                Field("Mileage", MileageBox, 2, 2, 1);
                Field("Cost * ($)", CostBox, 3, 0, 1);
                Field("Comments", CommentsBox, 4, 0, 3);
            }

            /// <summary>
            /// Puts the label at (column, row) and the input one column to its right. Any span
            /// applies to the input only.
            /// </summary>
            private void Field(string text, Control input, int row, int column, int span)
            {
                Panel.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(4, 9, 8, 4) }, column, row);
                input.Dock = DockStyle.Fill;
                input.Margin = new Padding(4, 5, 14, 5);
                Panel.Controls.Add(input, column + 1, row);
                if (span > 1)
                    Panel.SetColumnSpan(input, span);
            }

            public void Clear()
            {
                CarBox.SelectedIndex = -1;
                DateBox.Value = DateTime.Today;
                MileageBox.Clear();
                CostBox.Clear();
                CommentsBox.Clear();
            }

            public void Load(Repair repair)
            {
                // The matching LeaseCar is looked up by CarId among the loaded items. If the
                // repair's car is not in the list, FirstOrDefault gives null and no car ends up
                // chosen.
                CarBox.SelectedItem = CarBox.Items.Cast<LeaseCar>().FirstOrDefault(c => c.CarId == repair.CarId);
                DateBox.Value = repair.RepairDate;
                // Mileage is shown with group separators, such as "45,210", and Read strips commas
                // and spaces again. A missing mileage becomes an empty box.
                MileageBox.Text = repair.Mileage.HasValue ? repair.Mileage.Value.ToString("N0", CultureInfo.CurrentCulture) : "";
                CostBox.Text = repair.Cost.ToString("N2", CultureInfo.CurrentCulture);
                CommentsBox.Text = repair.Comments;
            }

            public void SetEnabled(bool enabled)
            {
                foreach (Control control in new Control[] { CarBox, DateBox, MileageBox, CostBox, CommentsBox })
                    control.Enabled = enabled;
            }

            /// <summary>
            /// Returns null after warning the user whenever an input is invalid. Callers must treat
            /// null as "stay on the form".
            /// </summary>
            public Repair Read()
            {
                LeaseCar car = CarBox.SelectedItem as LeaseCar;
                var miles = 0;
                // "45,210" and "45 210" both reduce to "45210". A blank box stays empty, which
                // means no mileage rather than zero.
                string raw = MileageBox.Text.Trim().Replace(",", "").Replace(" ", "");
                bool mileageValid = raw.Length == 0 || (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out miles) && miles >= 0);
                decimal amount;
                // An optional leading "$" is dropped, and the amount must be between 0 and just
                // under 10^16 with at most two decimals. For example, 349.99 passes, while 349.999
                // rounds to 350.00, differs from itself, and is refused.
                bool costValid = decimal.TryParse(CostBox.Text.Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.CurrentCulture, out amount) && amount >= 0 && amount < 10000000000000000m && decimal.Round(amount, 2) == amount;
                // Only the first problem is reported, checked in this order: car, then mileage,
                // then cost.
                string problem = car == null ? "Choose the car." : !mileageValid ? "Enter the mileage as a whole number (e.g. 45210), or leave it empty." : !costValid ? "Enter the cost, with at most 2 decimals (e.g. 350 or 349.99)." : null;
                if (problem != null)
                {
                    // After the warning, focus goes to the field named in the message. If the car
                    // is chosen and the mileage is valid, the problem must be the cost.
                    MessageBox.Show(problem, "Repair", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (car == null ? (Control)CarBox : mileageValid ? CostBox : MileageBox).Focus();
                    return null;
                }
                // The date's time of day is dropped, and an empty mileage box is stored as null.
                return new Repair { CarId = car.CarId, RepairDate = DateBox.Value.Date, Mileage = raw.Length == 0 ? (int?)null : miles, Cost = amount, Comments = CommentsBox.Text };
            }
        }

        /// <summary>
        /// A search box with a caption and a Clear button. Its owner is notified through the
        /// changed callback on every edit, including the edit made by Clear.
        /// </summary>
        private sealed class LeaseSearch
        {
            public readonly TextBox Box = new TextBox { Font = new Font("Segoe UI", 10F), Width = 240, Margin = new Padding(0, 6, 6, 0) };
            public readonly Button ClearButton = new Button { Text = "Clear", Width = 60, Height = 27, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Font = new Font("Segoe UI", 9F), Margin = new Padding(0, 6, 14, 0), Cursor = Cursors.Hand };
            public readonly Label Caption = new Label { Text = "Find driver or plate", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(4, 10, 6, 0) };

            public LeaseSearch(Action changed)
            {
                Box.TextChanged += delegate { changed(); };
                // Box.Clear raises TextChanged, so clearing also runs the changed callback and
                // refreshes the filtered view.
                ClearButton.Click += delegate { Box.Clear(); Box.Focus(); };
                new ToolTip().SetToolTip(Box, "Type part of a driver's name or a car's plate number.");
            }

            public void AddTo(Control.ControlCollection controls)
            {
                controls.Add(Caption);
                controls.Add(Box);
                controls.Add(ClearButton);
            }

            /// <summary>
            /// Text made only of punctuation or spaces, such as "--", counts as empty because the
            /// key strips those characters.
            /// </summary>
            public bool IsEmpty { get { return Key(Box.Text).Length == 0; } }

            /// <summary>True if any text in the lease (driver, car, plate) holds the typed letters and digits.</summary>
            public bool Matches(params string[] texts)
            {
                // An empty key matches everything. Otherwise a typed "ab 12" becomes "AB12" and
                // matches the plate "XAB-1234", whose key is "XAB1234". Null texts are treated as
                // empty.
                string wanted = Key(Box.Text);
                return wanted.Length == 0 || texts.Any(t => Key(t).Contains(wanted));
            }

            /// <summary>
            /// Exposed so that callers can normalise other text in exactly the same way as the
            /// search.
            /// </summary>
            public static string KeyOf(string text) { return Key(text); }

            /// <summary>
            /// Keeps only letters and digits, then upper-cases them with the invariant culture, so
            /// "ab-12 c" becomes "AB12C".
            /// </summary>
            private static string Key(string text) { return new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant(); }
        }

        /// <summary>
        /// A row describing a car that is not currently leased, together with its recorded idle
        /// status.
        /// </summary>
        private sealed class FreeCar
        {
            public int CarId;
            public string CarText;
            public string LastLease;
            public CarLeaseStatus Status;

            public string ReasonText
            {
                get
                {
                    // When there is no reason yet, the text prompts the user to give one.
                    // Otherwise it is the reason, then " since " and the date if there is one,
                    // then ": " and the note if there is one. The "/" in the format is the current
                    // culture's date separator.
                    return string.IsNullOrEmpty(Status.IdleReason)
                        ? "Why? (double-click to say)"
                        : Status.IdleReason + (Status.IdleSince.HasValue ? " since " + Status.IdleSince.Value.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture) : "") + (string.IsNullOrEmpty(Status.IdleNote) ? "" : ": " + Status.IdleNote);
                }
            }
        }

        /// <summary>
        /// Holds the lease, driver and car ids and the weekly rate as one group of values.
        /// </summary>
        private sealed class ReceivablePrefill
        {
            public int LeaseId;
            public int DriverId;
            public int CarId;
            public decimal WeeklyRate;
        }

        private sealed class NewTollFile
        {
            public FileInfo File;
            public string Key;
            public List<Toll> Tolls;
            public int Credits;
        }

        /// <summary>
        /// One scanned page held both as raw bytes and as a decoded Image.
        /// </summary>
        private sealed class ScanPage : IDisposable
        {
            public byte[] Data;
            public Image Picture;

            /// <summary>
            /// Only the Image needs releasing. The byte array is left to the garbage collector.
            /// </summary>
            public void Dispose()
            {
                if (Picture != null)
                    Picture.Dispose();
            }
        }

        internal sealed partial class PrintPreviewWindow : Form
        {
            /// <summary>
            /// These read-only fields can be assigned only in a constructor, so the document, page
            /// count and child controls stay fixed for the window's lifetime.
            /// </summary>
            private readonly PrintDocument document;
            private readonly int pageCount;
            private readonly PrintPreviewControl preview;
            private readonly Label pageLabel;
            private readonly Label printerLabel;
            private readonly Button previousButton;
            private readonly Button nextButton;

            /// <summary>
            /// The private setter means only code in this window can change the count of printed
            /// pages. Others can only read it.
            /// </summary>
            public int PagesPrinted { get; private set; }

            /// <summary>
            /// Gives callers direct access to the hosted preview control.
            /// </summary>
            public PrintPreviewControl Preview { get { return preview; } }
        }
    }
}
