/*
 * Gives every drop-down-list combo box with more than eight entries a type-to-search popup. Watch
 * walks a control tree, hooks KeyPress on each combo and ControlAdded on each container so
 * controls added later are hooked too, and two static sets keep any control from being hooked
 * twice. A letter or digit typed on such a combo opens a drop-down holding a search box seeded
 * with that character and a list that is refiltered as the box changes. Matching ignores case and
 * everything but letters and digits, and picking an entry selects that same item object on the
 * combo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        private enum SignedFrom
        {
            Feeder,
            Glass,
            File,
        }
    }

    /// <summary>A combo box with many entries opens a search box plus a list as soon as a letter or digit is
    /// typed, so whatever you type is what you get: typing "ben" lists every entry with ben in it.</summary>
    internal static class ComboFilter
    {
        /// <summary>The shortest list that is worth a search box; short lists are already on screen.</summary>
        public const int MinItems = 8;

        /// <summary>
        /// Controls already hooked for ControlAdded. An entry is removed when its control is
        /// disposed, so the set holds no disposed controls.
        /// </summary>
        private static readonly HashSet<Control> watched = new HashSet<Control>();
        /// <summary>
        /// Combos that already have the KeyPress handler, so watching the same tree again or
        /// re-adding a combo does not attach the handler a second time.
        /// </summary>
        private static readonly HashSet<ComboBox> attached = new HashSet<ComboBox>();

        /// <summary>Looks after every list already on the form and every one added to it later.</summary>
        public static void Watch(Control root)
        {
            if (root == null) return;
            AttachTree(root);
        }

        private static void AttachTree(Control control)
        {
            var list = control as ComboBox;
            if (list != null && !attached.Contains(list))
            {
                attached.Add(list);
                list.KeyPress += OnKeyPress;
                list.Disposed += delegate { attached.Remove(list); };
            }
            if (!watched.Contains(control))
            {
                watched.Add(control);
                // controls added after the form is made are fitted up as they arrive
                control.ControlAdded += delegate(object s, ControlEventArgs e) { AttachTree(e.Control); };
                control.Disposed += delegate { watched.Remove(control); };
            }
            // Children are walked even when the parent was seen before, which is how nested
            // controls added earlier are reached.
            foreach (Control child in control.Controls) AttachTree(child);
        }

        private static void OnKeyPress(object sender, KeyPressEventArgs e)
        {
            var combo = (ComboBox)sender;
            // Only enabled pick-only lists qualify, so an editable combo keeps ordinary typing.
            // With MinItems at 8, a list needs at least 9 entries.
            if (combo.DropDownStyle != ComboBoxStyle.DropDownList || !combo.Enabled) return;
            if (combo.Items.Count <= MinItems) return;
            if (!char.IsLetterOrDigit(e.KeyChar)) return;

            // Handled stops the combo's own first-letter jump, so the typed character only seeds
            // the search box.
            e.Handled = true;
            Show(combo, e.KeyChar.ToString());
        }

        private static string Key(string text)
        {
            // Reduces text to its letters and digits in upper case, so "Ben-Z 12" becomes "BENZ12"
            // and typing "benz1" matches it. Null counts as empty.
            return new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>The combo opened at once, a box to search in and its list already filtered by whatever
        /// has been typed. Enter or a click picks and selects that entry on the combo.</summary>
        private static void Show(ComboBox combo, string typed)
        {
            // Closes the combo's own list first so it and the popup are not open together.
            if (combo.DroppedDown) combo.DroppedDown = false;

            Font font = combo.Font;
            var box = new TextBox { Font = font, Text = typed, Dock = DockStyle.Top };
            var list = new ListBox { Font = font, Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 20,
                ForeColor = Color.DimGray,
                Font = new Font("Segoe UI", 8.5f),
                Text = "Enter or click to pick, Esc to close",
                Padding = new Padding(4, 3, 0, 0),
            };

            var panel = new Panel { Size = new Size(Math.Max(combo.Width, 320), 260), BackColor = Color.White };
            // The fill-docked list is added first, so the top box and the bottom hint added after
            // it are laid out first and the list takes the space left between them.
            panel.Controls.Add(list);
            panel.Controls.Add(hint);
            panel.Controls.Add(box);

            // what is being searched through: the combo's own entries, whatever they look like
            List<object> items = combo.Items.Cast<object>().ToList();

            // Rebuilds the list from the snapshot on every change to the box. An empty key lists
            // everything; otherwise an entry stays when its display text, reduced the same way,
            // contains the key. The first match is preselected so Enter picks it at once.
            Action filter = delegate
            {
                string key = Key(box.Text);
                list.BeginUpdate();
                list.Items.Clear();
                foreach (object item in items)
                {
                    string text = combo.GetItemText(item);
                    if (key.Length == 0 || Key(text).Contains(key)) list.Items.Add(new Entry(item, text));
                }
                if (list.Items.Count > 0) list.SelectedIndex = 0;
                list.EndUpdate();
                // The hint shows the match count, or the raw typed text when nothing matches.
                hint.Text = list.Items.Count == 0 ? "Nothing matches \"" + box.Text + "\"" : list.Items.Count + " found.  Enter or click to pick, Esc to close";
            };

            // shown as a drop-down, so there's no margin, and clicks in it land on it
            var host = new ToolStripControlHost(panel) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = panel.Size };
            var drop = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
            drop.Items.Add(host);

            // Guarded because pick, Escape and the automatic close can all reach it, and by then
            // the drop-down may already be closed or disposed.
            Action close = delegate { if (!drop.IsDisposed && drop.Visible) drop.Close(); };

            Action pick = delegate
            {
                Entry chosen = list.SelectedItem as Entry;
                close();
                if (chosen == null) return;

                // Entry holds the combo's own item object, so this selects exactly that item even
                // when two items show the same text.
                combo.SelectedItem = chosen.Item;
                combo.Focus();
            };

            box.TextChanged += delegate { filter(); };
            box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Down && list.Items.Count > 0)
                {
                    // The arrow keys move the selection while focus stays in the search box,
                    // clamped at both ends, so typing and choosing need no focus change.
                    list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1);
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Up && list.Items.Count > 0)
                {
                    list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0);
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Return)
                {
                    pick();
                    // SuppressKeyPress keeps Enter and Esc from reaching the text box as
                    // characters.
                    e.Handled = e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    close();
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
            list.MouseDown += delegate(object s, MouseEventArgs e)
            {
                int at = list.IndexFromPoint(e.Location);
                // IndexFromPoint is negative for the empty area below the last entry; only a left
                // click on an entry picks.
                if (e.Button != MouseButtons.Left || at < 0) return;

                list.SelectedIndex = at;
                pick();
            };
            list.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                pick();
                e.Handled = true;
            };

            drop.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e)
            {
                // destroying the drop down while it is still closing would throw, so do it once that is over
                combo.BeginInvoke(new Action(delegate { if (!drop.IsDisposed) drop.Dispose(); }));
            };

            filter();
            // Opens just below the combo, aligned with its left edge.
            drop.Show(combo, new Point(0, combo.Height));
            box.Focus();
            // Puts the caret after the seeded character so the next keystroke extends the search
            // instead of replacing it.
            box.SelectionStart = box.Text.Length;
        }

        /// <summary>One line of the filtered list; shows its text, picks its item.</summary>
        private sealed class Entry
        {
            /// <summary>
            /// The combo's original item, handed back when the entry is picked.
            /// </summary>
            public readonly object Item;
            private readonly string text;

            public Entry(object item, string text)
            {
                Item = item;
                this.text = text;
            }

            /// <summary>
            /// The ListBox shows ToString, so each line shows the combo's display text for its
            /// item.
            /// </summary>
            public override string ToString() { return text; }
        }
    }
}
