using System;
using System.Drawing;
using System.Windows.Forms;

namespace HanukkahSaver
{
    // The /c dialog: OK saves both values for the next /s
    class SettingsForm : Form
    {
        public SettingsForm(Settings st)
        {
            Text = "Festival of Lights Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = SystemFonts.MessageBoxFont;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            TableLayoutPanel page = new TableLayoutPanel();
            page.ColumnCount = 2; page.AutoSize = true; page.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            page.Dock = DockStyle.Fill;
            // Higher density scale spaces the pieces wider, so fewer of them fill the screen.
            NumericUpDown density = Row(page, "Density scale", 0.5m, 2m, (decimal)st.DensityScale, 2);
            density.Increment = 0.1m;
            // The minimum stays above Choreo's 4.5 s crossfade, or a scene would blend at once.
            NumericUpDown scene = Row(page, "Scene length (seconds)", 5m, 600m, (decimal)st.SceneSeconds, 0);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.FlowDirection = FlowDirection.RightToLeft; buttons.AutoSize = true;
            buttons.Dock = DockStyle.Fill; buttons.Margin = new Padding(0, 12, 0, 0);
            Button cancel = new Button(); cancel.Text = "Cancel"; cancel.Click += delegate { Close(); };
            Button ok = new Button(); ok.Text = "OK";
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            page.Controls.Add(buttons); page.SetColumnSpan(buttons, 2);
            Controls.Add(page);
            AcceptButton = ok; CancelButton = cancel;
            ok.Click += delegate
            {
                st.DensityScale = (float)density.Value; st.SceneSeconds = (float)scene.Value;
                st.Save();
                Close();
            };
        }

        static NumericUpDown Row(TableLayoutPanel page, string label, decimal min, decimal max, decimal value, int decimals)
        {
            Label l = new Label(); l.Text = label; l.AutoSize = true; l.Margin = new Padding(3, 6, 8, 3);
            NumericUpDown n = new NumericUpDown();
            n.Minimum = min; n.Maximum = max; n.DecimalPlaces = decimals; n.Width = 80;
            // A value edited by hand outside the range would make NumericUpDown throw.
            n.Value = Math.Max(min, Math.Min(max, value));
            page.Controls.Add(l); page.Controls.Add(n);
            return n;
        }
    }
}
