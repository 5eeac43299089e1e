/*
 * Builds the settings dialog and writes the user's choices back into the Settings object it was
 * given. The constructor loads the current values into a two-column grid with a density list, a
 * scene-length spinner, an HDR checkbox and a peak-brightness spinner. Only the OK button's click
 * handler copies the values back and calls Save, so Cancel leaves the object untouched.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JollySaver
{
    internal class ConfigForm : Form
    {
        /// <summary>
        /// Kept as a field so the OK handler, which runs after the constructor has returned, can
        /// write the edited values back.
        /// </summary>
        Settings st;
        public ConfigForm(Settings s)
        {
            st = s;
            Text = "Jolly Christmas Screensaver";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);

            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var title = new Label { Text = "Jolly Christmas", Font = new Font(Font.FontFamily, Font.Size * 1.6f, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
            grid.Controls.Add(title, 0, 0); grid.SetColumnSpan(title, 2);

            var density = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Anchor = AnchorStyles.Left };
            density.Items.AddRange(new object[] { "Sparse", "Normal", "Dense" });
            // Setting SelectedIndex outside 0–2 throws, so the stored density must be one of the
            // three entries, in this order.
            density.SelectedIndex = s.Density;
            AddRow(grid, 1, "Crowd density:", density);

            // Minimum and Maximum are assigned before Value in the initializer, so a stored
            // SceneSeconds from 15 to 300 is accepted and anything else makes the Value assignment
            // throw. The peak spinner below has the same rule for 400–10000.
            var secs = new NumericUpDown { Minimum = 15, Maximum = 300, Value = s.SceneSeconds, Width = 90, Anchor = AnchorStyles.Left };
            AddRow(grid, 2, "Seconds per scene:", secs);

            var hdr = new CheckBox { Text = "HDR10 output (when Windows HDR is on)", Checked = s.Hdr, AutoSize = true, Margin = new Padding(3, 10, 3, 6) };
            grid.Controls.Add(hdr, 0, 3); grid.SetColumnSpan(hdr, 2);
            var peak = new NumericUpDown { Minimum = 400, Maximum = 10000, Increment = 100, Value = s.PeakNits, Width = 90, Anchor = AnchorStyles.Left };
            AddRow(grid, 4, "HDR peak (nits):", peak);
            hdr.CheckedChanged += (a, b) => peak.Enabled = hdr.Checked;
            // Checked was set in the initializer before the handler was attached, so the handler
            // never ran for it and the initial enabled state has to be set here.
            peak.Enabled = hdr.Checked;

            // With right-to-left flow, Cancel is added first and so sits at the far right, with OK
            // to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 14, 0, 0) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 0) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(80, 0) };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            grid.Controls.Add(buttons, 0, 5); grid.SetColumnSpan(buttons, 2);

            Controls.Add(grid);
            AcceptButton = ok; CancelButton = cancel;
            // Peak is saved even while its control is disabled, so a peak value chosen earlier is
            // kept when HDR is turned off.
            ok.Click += (a, b) => { st.Density = density.SelectedIndex; st.SceneSeconds = (int)secs.Value; st.Hdr = hdr.Checked; st.PeakNits = (int)peak.Value; st.Save(); };
        }

        static void AddRow(TableLayoutPanel g, int row, string label, Control c)
        {
            var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 6) };
            c.Margin = new Padding(3, 4, 3, 4);
            g.Controls.Add(l, 0, row); g.Controls.Add(c, 1, row);
        }
    }
}
