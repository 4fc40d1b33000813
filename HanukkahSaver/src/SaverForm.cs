using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace HanukkahSaver
{
    // Full screen over the primary screen; any key, click or real mouse move ends it
    class SaverForm : Form
    {
        readonly Choreo choreo;
        readonly Renderer renderer = new Renderer();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Timer timer = new Timer();
        readonly Point mouseStart = Cursor.Position;

        public SaverForm(Settings st)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            TopMost = true; ShowInTaskbar = false;
            BackColor = Color.Black;
            DoubleBuffered = true;
            choreo = new Choreo((float)Width / Height, st);
            timer.Interval = 33;    // about 30 frames a second
            timer.Tick += delegate { Invalidate(); };
            Shown += delegate { Cursor.Hide(); timer.Start(); };
            FormClosed += delegate { timer.Dispose(); Cursor.Show(); };
            KeyDown += delegate { Close(); };
            MouseDown += delegate { Close(); };
            // Windows sends a move when the window appears, so only a move of a few pixels counts.
            MouseMove += delegate
            {
                Point p = Cursor.Position;
                if (Math.Abs(p.X - mouseStart.X) + Math.Abs(p.Y - mouseStart.Y) > 8) Close();
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            double t = clock.Elapsed.TotalSeconds;
            choreo.Aspect = (float)ClientSize.Width / Math.Max(1, ClientSize.Height);
            Pose[] poses; float swoop;
            int n = choreo.Evaluate(t, out poses, out swoop);
            renderer.Draw(e.Graphics, ClientSize, choreo, poses, n, choreo.Palette(t));
            base.OnPaint(e);
        }
    }
}
