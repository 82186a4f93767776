/*
 * Builds a show/hide checkbox for password boxes, and one toggle changes every box passed to
 * Create together, so a single control can serve a whole form. Create needs at least one box,
 * because the button's height is taken from boxes[0] and an empty call throws.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OBLEBEX {
    // One checkbox that shows or hides what was typed in one or more password boxes. Tab order
    // skips it (TabStop = false), so it never gets in the way while typing.
    internal static class PasswordToggle {

        // boxes: the password TextBox or TextBoxes to show or hide together.
        public static CheckBox Create(params TextBox[] boxes) {
            CheckBox toggle = new CheckBox {
                Text = "Show",
                Appearance = Appearance.Button,  // draws as a small button, so it is clearly clickable
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(60, boxes[0].Height + 2),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                Cursor = Cursors.Hand,
                TabStop = false                  // skipped by Tab, so it never gets in the way while typing
            };
            toggle.FlatAppearance.BorderColor = Color.FromArgb(160, 170, 180);
            toggle.FlatAppearance.CheckedBackColor = Color.FromArgb(220, 235, 250);
            new ToolTip().SetToolTip(toggle, "Show or hide the password");
            // Checked means the text is shown, so each box's masking is the opposite of Checked.
            // All boxes change in one pass, and the caption follows: "Show" while masked, "Hide"
            // while shown.
            toggle.CheckedChanged += delegate {
                foreach (TextBox field in boxes) field.UseSystemPasswordChar = !toggle.Checked;
                toggle.Text = toggle.Checked ? "Hide" : "Show";
            };
            return toggle;
        }
    }
}
