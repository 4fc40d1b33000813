// Stand-in for the saver's GPU renderer (Mesh is a part of the real one). It draws each instance
// as a flat disc with GDI+, enough to watch the choreography run; meshes, lighting, the swoop and
// HDR are the real renderer's.
using System;
using System.Drawing;

namespace HanukkahSaver
{
    class Renderer
    {
        public void Draw(Graphics g, Size size, Choreo choreo, Pose[] p, int n, float[] pal)
        {
            g.Clear(Rgb(pal[6], pal[7], pal[8]));
            // Camera at (0, 0, CAM_D) looking at the origin; y from -1 to 1 spans the height there.
            float half = size.Height / 2f;
            int[] order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            Array.Sort(order, (x, y) => p[x].P.Z.CompareTo(p[y].P.Z));   // back to front
            foreach (int i in order)
            {
                float depth = Choreo.CAM_D - p[i].P.Z;
                if (depth < 0.1f || p[i].S <= 0) continue;
                float f = half * Choreo.CAM_D / depth, r = p[i].S * choreo.KindSize(choreo.Kind[i]) * f;
                float x = size.Width / 2f + p[i].P.X * f, y = half - p[i].P.Y * f;
                float m = (float)choreo.Kind[i] / (Choreo.KINDS - 1), lit = 0.5f + 0.5f * p[i].Glow;
                using (Brush b = new SolidBrush(Rgb((pal[0] + (pal[3] - pal[0]) * m) * lit, (pal[1] + (pal[4] - pal[1]) * m) * lit, (pal[2] + (pal[5] - pal[2]) * m) * lit)))
                    g.FillEllipse(b, x - r, y - r, 2 * r, 2 * r);
            }
        }

        static Color Rgb(float r, float g, float b) { return Color.FromArgb(Byte(r), Byte(g), Byte(b)); }
        static int Byte(float v) { return (int)(255 * Math.Max(0f, Math.Min(1f, v))); }
    }
}
