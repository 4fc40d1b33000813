/*
 * Tests the saver's math, scene timing, window behaviour, settings dialog and mode switch; the
 * window and dialog tests run real forms, pump their messages by hand, and read and delete the
 * settings key under the current user.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HanukkahSaver;
using Microsoft.Win32;
using Xunit;

// Forms and the user's registry are shared by every test here.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SaverTests
{
    // Setup's uninstall deletes this key, so the saver keeps its settings under the same one.
    const string Key = HanukkahSetup.Paths.SettingsKey;

    /// <summary>
    /// Every pose value and the swoop must avoid NaN and infinity.
    /// </summary>
    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

    [Fact]
    public void ChoreographyRunsThroughEveryScene()
    {
        // With 10 s scenes, the six sample times cover one full 30 s cycle of three scenes and
        // their crossfades.
        var ch = new Choreo(16f / 9, new Settings { DensityScale = 1, SceneSeconds = 10 });
        // lanes, lanes into nights, nights, nights into quilt, quilt, quilt into lanes
        foreach (double t in new[] { 2.0, 8.0, 12.0, 18.0, 22.0, 28.5 })
        {
            Pose[] p; float swoop;
            int n = ch.Evaluate(t, out p, out swoop);
            Assert.True(n > 0 && p.Length >= n);
            // At 12 s the test expects the nights scene to hold exactly 98 instances.
            if (t == 12.0) Assert.Equal(98, n);
            Assert.True(Finite(swoop));
            for (int i = 0; i < n; i++)
                Assert.True(new[] { p[i].P.X, p[i].P.Y, p[i].P.Z, p[i].R.X, p[i].R.Y, p[i].R.Z, p[i].R.W, p[i].S, p[i].Glow, p[i].Tint }.All(Finite), "pose " + i + " at " + t);
            // Nine floats: Renderer reads two colours from indices 0–5 and the background from
            // 6–8.
            Assert.Equal(9, ch.Palette(t).Length);
        }
    }

    /// <summary>
    /// Runs the message loop for the given time so that timer ticks, paints and closes happen
    /// during a test.
    /// </summary>
    static void Pump(int ms)
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(5)) Application.DoEvents();
    }

    static void Raise(Control c, string name, EventArgs e)
    {
        // Calls the protected On* handler by reflection, which raises the event that SaverForm
        // subscribes to in its constructor.
        typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
    }

    [Fact]
    public void SaverWindowAnimatesAndClosesOnAKey()
    {
        var f = Assert.IsType<SaverForm>(HanukkahSaver.Program.MakeForm(new[] { "/s" }));
        int frames = 0;
        f.Paint += delegate { frames++; };
        f.Show();
        Pump(1000);
        // The 33 ms timer should give about 30 paints a second, so 5 is a loose floor.
        Assert.True(frames >= 5, frames + " frames in a second");
        Bitmap a = new Bitmap(f.Width, f.Height), b = new Bitmap(f.Width, f.Height);
        f.DrawToBitmap(a, new Rectangle(Point.Empty, f.Size));
        Pump(300);
        f.DrawToBitmap(b, new Rectangle(Point.Empty, f.Size));
        // Samples 400 scattered pixels, stepping 7 and 13 modulo the size; at least one must
        // change between the two snapshots.
        Assert.Contains(Enumerable.Range(0, 400), i => a.GetPixel(i * 7 % f.Width, i * 13 % f.Height) != b.GetPixel(i * 7 % f.Width, i * 13 % f.Height));
        // A move that leaves the mouse where it was keeps the saver; a key ends it.
        Raise(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 1, 1, 0));
        // SaverForm compares Cursor.Position with where the cursor started and ignores the event's
        // coordinates, so this move is 0 pixels and stays under 8.
        Assert.False(f.IsDisposed);
        Raise(f, "OnKeyDown", new KeyEventArgs(Keys.A));
        Pump(100);
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void SettingsDialogSavesWhatTheNextStartLoads()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        var f = Assert.IsType<SettingsForm>(HanukkahSaver.Program.MakeForm(new string[0]));
        f.Show();
        // Controls[0] is the layout panel; its spinners come in the order they were added:
        // density, then scene length.
        var spins = f.Controls[0].Controls.OfType<NumericUpDown>().ToArray();
        spins[0].Value = 1.5m; spins[1].Value = 12m;
        ((Button)f.AcceptButton).PerformClick();
        Settings st = Settings.Load();
        Assert.Equal(1.5f, st.DensityScale);
        Assert.Equal(12f, st.SceneSeconds);
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        // With the key deleted, Load falls back to the defaults of 1 and 30.
        st = Settings.Load();
        Assert.Equal(1f, st.DensityScale);
        Assert.Equal(30f, st.SceneSeconds);
        // Cancel closes the dialog and saves nothing.
        f = (SettingsForm)HanukkahSaver.Program.MakeForm(new string[0]);
        f.Show();
        f.Controls[0].Controls.OfType<NumericUpDown>().First().Value = 2m;
        ((Button)f.CancelButton).PerformClick();
        Assert.True(f.IsDisposed);
        // The value set before Cancel was never written, so the default density is still read
        // back.
        Assert.Equal(1f, Settings.Load().DensityScale);
    }

    [Fact]
    public void ModeSwitch()
    {
        Assert.Null(HanukkahSaver.Program.MakeForm(new[] { "/p", "123" }));
        // The switch is lowercased before matching, so "/S" also opens the full-screen saver.
        using (Form f = HanukkahSaver.Program.MakeForm(new[] { "/S" })) Assert.IsType<SaverForm>(f);
        // "/c:1234" matches neither "/s" nor "/p" and falls through to the settings dialog.
        using (Form f = HanukkahSaver.Program.MakeForm(new[] { "/c:1234" })) Assert.IsType<SettingsForm>(f);
    }

    [Fact]
    public void NightLightsOneMoreCandleEverySixSeconds()
    {
        float since;
        Assert.Equal(3, Choreo.Night(13f, out since)); Assert.Equal(1f, since, 3);
        // the ninth slot of the cycle holds night 8 with all candles lit
        Assert.Equal(8, Choreo.Night(50f, out since)); Assert.Equal(8f, since, 3);
        // 54 s is nine six-second slots, so 55 s starts the cycle again at night 1 with 1 s
        // elapsed.
        Assert.Equal(1, Choreo.Night(54f + 1f, out since)); Assert.Equal(1f, since, 3);
    }

    [Fact]
    public void TimelineBlendsOnlyAtTheEndOfEachScene()
    {
        var ch = new Choreo(1, new Settings { SceneSeconds = 10 });
        int s; float local, blend;
        ch.Timeline(5, out s, out local, out blend); Assert.Equal(0, s); Assert.Equal(0f, blend);
        ch.Timeline(9.9, out s, out local, out blend); Assert.Equal(0, s); Assert.InRange(blend, 0.9f, 1f);
        // At 25 s, two 10 s scenes have passed, so scene 2 is 5 s in.
        ch.Timeline(25, out s, out local, out blend); Assert.Equal(2, s); Assert.Equal(5f, local, 3);
        // 31 s is past all three 10 s scenes, so the timeline wraps back to scene 0.
        ch.Timeline(31, out s, out local, out blend); Assert.Equal(0, s);
    }

    [Fact]
    public void TintScaleKeepsTheBaseAndScalesTheRest()
    {
        Assert.Equal(4.425f, Choreo.TintScale(4.85f, 0.5f), 4);
        Assert.Equal(4.85f, Choreo.TintScale(4.85f, 3f), 4);
        Assert.Equal(0f, Choreo.TintScale(1.5f, 1f));
    }

    [Fact]
    public void CurveWrapsAndStartsAtItsFirstPoint()
    {
        // The unit square scaled by 2 and shifted down 1 gives corners (0,-1), (2,-1), (2,1) and
        // (0,1), with a perimeter of 8.
        var c = new Curve(new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }, 2f, -1f);
        V3 a = c.At(0.25f), b = c.At(1.25f), start = c.At(0), back = c.At(-0.75f);
        // At 0.25 the distance is 2, exactly the end of the first edge, so At returns the corner
        // (2,-1).
        Assert.Equal(2f, a.X, 4); Assert.Equal(-1f, a.Y, 4);
        Assert.Equal(a.X, b.X, 4); Assert.Equal(a.Y, b.Y, 4);
        // At(-0.75) wraps to 0.25, since -0.75 minus floor(-0.75) is 0.25.
        Assert.Equal(a.X, back.X, 4); Assert.Equal(a.Y, back.Y, 4);
        Assert.Equal(0f, start.X, 4); Assert.Equal(-1f, start.Y, 4);
        // three quarters along: the closing edge's start
        Assert.Equal(0f, c.At(0.75f).X, 4); Assert.Equal(1f, c.At(0.75f).Y, 4);
    }

    [Fact]
    public void QuaternionsTurnAndComposeRightFirst()
    {
        // Axis normalises (0,0,2), so a quarter turn about z takes the x axis to the y axis.
        V3 v = Choreo.Rot(Q.Axis(new V3(0, 0, 2), (float)Math.PI / 2), new V3(1, 0, 0));
        Assert.Equal(0f, v.X, 4); Assert.Equal(1f, v.Y, 4);
        Q a = Q.Axis(new V3(0, 0, 1), 0.7f), b = Q.Axis(new V3(1, 0, 0), 1.1f);
        V3 both = Choreo.Rot(a * b, new V3(0.3f, 0.5f, 0.8f)), step = Choreo.Rot(a, Choreo.Rot(b, new V3(0.3f, 0.5f, 0.8f)));
        Assert.Equal(step.X, both.X, 4); Assert.Equal(step.Y, both.Y, 4); Assert.Equal(step.Z, both.Z, 4);
        // halfway along the shorter arc, even when one end is given as its negative
        Q half = Q.Slerp(Q.Id, new Q(-a.X, -a.Y, -a.Z, -a.W), 0.5f);
        V3 h = Choreo.Rot(half, new V3(1, 0, 0));
        // Slerp flips -a to a and stops halfway along 0.7 rad about z, so x turns by 0.35 rad.
        Assert.Equal(Math.Cos(0.35), h.X, 4); Assert.Equal(Math.Sin(0.35), h.Y, 4);
    }
}
