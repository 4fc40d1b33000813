using System;

namespace HanukkahSaver
{
    struct V3
    {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        // A zero vector stays zero instead of turning into NaNs.
        public V3 Norm { get { float l = Len; return l > 0 ? this * (1f / l) : this; } }
        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static V3 Lerp(V3 a, V3 b, float k) { return a + (b - a) * k; }
    }

    // Unit quaternion; (a * b) turns by b first, then by a, as Choreo.Rot applies it.
    struct Q
    {
        public float X, Y, Z, W;
        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Q Id = new Q(0, 0, 0, 1);
        public static Q Axis(V3 axis, float angle)
        {
            V3 n = axis.Norm; float s = (float)Math.Sin(angle / 2);
            return new Q(n.X * s, n.Y * s, n.Z * s, (float)Math.Cos(angle / 2));
        }
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
        public static Q Slerp(Q a, Q b, float k)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and -q are the same turn; flipping b takes the shorter arc.
            if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
            float wa = 1 - k, wb = k;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                wa = (float)(Math.Sin((1 - k) * th) / s); wb = (float)(Math.Sin(k * th) / s);
            }
            // Nearly equal turns blend linearly; renormalising keeps the result a unit quaternion.
            Q r = new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
            float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return new Q(r.X / l, r.Y / l, r.Z / l, r.W / l);
        }
    }

    // One instance's pose for the frame
    struct Pose
    {
        public V3 P;
        public Q R;
        public float S, Glow, Calm, A, Tint;
    }

    // Closed outline through (x, y) pairs, scaled and shifted in y; At(u) walks it by arc length
    class Curve
    {
        readonly V3[] pts;      // the first point repeats at the end, closing the outline
        readonly float[] acc;   // arc length from the start to each point

        public Curve(float[] xy, float scale, float shiftY)
        {
            int n = xy.Length / 2;
            pts = new V3[n + 1]; acc = new float[n + 1];
            for (int i = 0; i <= n; i++)
            {
                int j = i % n;
                pts[i] = new V3(xy[2 * j] * scale, xy[2 * j + 1] * scale + shiftY, 0);
                if (i > 0) acc[i] = acc[i - 1] + (pts[i] - pts[i - 1]).Len;
            }
        }

        public V3 At(float u)
        {
            // u wraps, since Loop's angle grows past one turn.
            float d = (u - (float)Math.Floor(u)) * acc[acc.Length - 1];
            int i = 1;
            while (i < acc.Length - 1 && acc[i] < d) i++;
            float seg = acc[i] - acc[i - 1];
            return V3.Lerp(pts[i - 1], pts[i], seg > 0 ? (d - acc[i - 1]) / seg : 0);
        }
    }
}
