using System;

namespace HanukkahSaver
{
    /// <summary>
    /// Animates a shared pool of instances through three looping scenes. Scene poses are written
    /// into a and b, and Evaluate returns a after blending, so a scene never owns its own array.
    /// </summary>
    class Choreo
    {
        /// <summary>
        /// Seconds of crossfade at the end of each clip. The scene length in settings should be
        /// longer than this, or blend starts at once.
        /// </summary>
        const float TRANS = 4.5f;               // crossfade / hand-over
        public const float CAM_D = 3.0f;        // camera distance for all scenes
        public const int KINDS = 10;
        public const float BAR = 2.2f;          // musical beat
        public const float NIGHT = 6.0f;        // one candle's lit-time
        public float Aspect;
        readonly float dens, sceneLen;
        static Curve dreidelShape;
        // Base positions / rotations (current frame)
        Pose[] a = new Pose[0], b = new Pose[0];  // per-scene poses
        public int[] Kind = new int[0];           // per 3D instance

        static readonly float[] KSIZE = { 1.35f, 0.8f, 0.8f, 0.6f, 0.65f, 0.85f, 0.75f, 0.7f, 0.7f, 0.95f };
        /// <summary>
        /// Weights add up to 1.0, so PickKind maps a hash in [0,1) onto one of the ten kinds. The
        /// fallback to the last kind only absorbs rounding.
        /// </summary>
        static readonly float[] KWEIGHT = { 0.07f, 0.13f, 0.12f, 0.14f, 0.1f, 0.08f, 0.11f, 0.09f, 0.07f, 0.09f };

        public Choreo(float aspect, Settings st)
        {
            Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;
            BuildCurves();
        }

        static float Hash(int i, int salt)
        {
            // Cheap deterministic pseudo-random value in [0,1) per (index, salt). The same inputs
            // always give the same value, so kinds and phases stay stable across frames.
            double v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }
        static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3 - 2 * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Modulo that is always non-negative. For example, Mod(-1, 3) is 2, where % would give -1.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }
        // Candle-like beat: a bright attack then an afterglow tail
        static float Env(float x)
        {
            if (x < 0) return 0;
            // Ramps up over 0.1 s, then decays with a 0.4 s time constant. At x = 0.1 the value is
            // about exp(-0.25) = 0.78.
            return Smooth(x / 0.1f) * (float)Math.Exp(-x / 0.4f);
        }
        static readonly float[] SLOT = { -0.88f, -0.66f, -0.44f, -0.22f, 0, 0.22f, 0.44f, 0.66f, 0.88f };
        /// <summary>
        /// RANK maps slot index to lighting order. The middle slot (index 4) is rank 0 and always
        /// lit, and the outer slots light from right to left, ranks 1 to 8.
        /// </summary>
        static readonly int[] RANK = { 8, 7, 6, 5, 0, 4, 3, 2, 1 };
        /// <summary>
        /// Two pulses per bar, one at 0 and a half-strength one 0.55 s later, repeating every 2.2
        /// s.
        /// </summary>
        public static float Beat(float t) { float b = Mod(t, BAR); return Env(b) + 0.5f * Env(b - 0.55f); }
        // Which candle is currently being lit (1..8) and seconds into that re-lighting
        public static int Night(float t, out float since)
        {
            // The cycle is nine nights of 6 s, so 54 s. The last 6 s clamp to night 8, which holds
            // with all candles lit. Taking t modulo 9990 (185 cycles) first keeps float precision
            // at large times without a jump in the cycle.
            float n = Mod(t % 9990f, NIGHT * 9);
            // Example: n = 13 gives k = 3 and since = 1. When n >= 48, k stays 8 and since grows
            // up to 12.
            int k = Math.Min(8, (int)Math.Floor(n / NIGHT) + 1); since = n - (k - 1) * NIGHT; return k;
        }

        // weighted pick between the kinds
        static int PickKind(float h)
        {
            float acc = 0; for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; }
            return KINDS - 1;
        }
        static bool FrontOn(int k) { return k == 0 || k == 2 || k == 3; }

        // Grow the instance pool; new instances draw a kind
        void Ensure(int n)
        {
            // The pool only grows. Existing kinds are kept, so an instance does not change shape
            // when another scene needs more instances.
            if (a.Length >= n) return;
            // Doubling limits how often the arrays are reallocated as density or aspect grows.
            int nn = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, nn); Array.Resize(ref b, nn);
            int prev = Kind.Length; Array.Resize(ref Kind, nn);
            // A new slot's kind depends only on its index, so growth order does not matter.
            for (int i = prev; i < nn; i++) Kind[i] = PickKind(Hash(i, 1));
            Kind[0] = 0; // always gem at the center
        }
        // Timeline: crossfades between scenes at the end of each clip
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            // Scenes cycle 0, 1, 2. Blend rises from 0 to 1 over the last TRANS seconds of a clip
            // and is 0 before that.
            double seg = Math.Floor(t / sceneLen); scene = (int)(seg % 3);
            local = (float)(t - seg * sceneLen);
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0;
        }

        // ---------------- palette --------
        public float[] Palette(double t)
        {
            int s; float l, bl; Timeline(t, out s, out l, out bl);
            // per scene: color A, color B, background
            float[][] pal = {
                new[]{0.15f,0.4f,1.0f, 1.0f,0.78f,0.30f, 0.004f,0.010f,0.040f},   // lanes: navy / gold flame
                new[]{0.75f,0.85f,1.0f, 0.20f,0.50f,1.0f, 0.004f,0.008f,0.032f},   // nights: pale blue / warm flame
                new[]{1.0f,0.72f,0.25f, 0.10f,0.30f,0.95f, 0.006f,0.008f,0.036f},  // quilt: gold / hot blue candle
            };
            // Nine floats per scene: color A, color B and background, each as RGB. They are
            // blended toward the next scene with the same crossfade weight as the poses.
            float[] c0 = pal[s], c1 = pal[(s + 1) % 3], outv = new float[9];
            for (int i = 0; i < 9; i++) outv[i] = c0[i] + (c1[i] - c0[i]) * bl;
            return outv;
        }

        // ---------------- scene 1: lanes --------------------------
        static void BuildCurves()
        {
            // The shape is static and built once, however many Choreo objects exist.
            if (dreidelShape != null) return;
            dreidelShape = new Curve(new float[]
            {
                -0.08f,1.02f, 0.08f,1.02f, 0.08f,0.62f, 0.50f,0.62f, 0.56f,0.55f, 0.56f,-0.15f,
                0.50f,-0.24f, 0.07f,-0.92f, 0f,-0.99f, -0.07f,-0.92f, -0.50f,-0.24f, -0.56f,-0.15f,
                -0.56f,0.55f, -0.50f,0.62f, -0.08f,0.62f }, 0.9f, -0.02f);
        }

        static bool InTri(float x, float y, float R, float rot)
        {
            float d1 = 0, d2 = 0, d3 = 0;
            for (int k = 0; k < 3; k++)
            {
                float a0 = (float)Math.PI / 2 + rot + k * (2 * (float)Math.PI / 3), a1 = (float)Math.PI / 2 + rot + (k + 1) * (2 * (float)Math.PI / 3);
                float x0 = R * Cos(a0), y0 = R * Sin(a0), x1 = R * Cos(a1), y1 = R * Sin(a1);
                // Signed cross product of the edge with the point. The point is inside when all
                // three edges give the same sign. Points exactly on an edge count as outside.
                float cr = (x1 - x0) * (y - y0) - (y1 - y0) * (x - x0);
                if (k == 0) d1 = cr; else if (k == 1) d2 = cr; else d3 = cr;
            }
            return (d1 > 0 && d2 > 0 && d3 > 0) || (d1 < 0 && d2 < 0 && d3 < 0);
        }
        // star-filled square: 0 none, 1 one triangle, 2 both triangles
        static int StarCell(V3 g)
        {
            // Two triangles, the second turned by pi, together make a six-pointed star. Cells
            // where both overlap form the inner hexagon and return 2.
            bool o1 = InTri(g.X, g.Y, 1.02f, 0), o2 = InTri(g.X, g.Y, 1.02f, (float)Math.PI);
            if (o1 && o2) return 2;
            if (o1 || o2) return 1;
            return 0;
        }

        int SceneLanes(bool toB, float t)
        {
            float A = Aspect, sp = 0.26f * dens, spB = 0.33f * dens;
            // The number of lanes covers a height of 2.3 with spacing sp, plus one extra lane.
            // Higher density scale gives wider spacing and fewer pieces.
            int nl = (int)Math.Ceiling(2.3f / sp) + 1;
            float width = 2 * A + 0.9f; int bpl = (int)Math.Ceiling(width / spB);
            int n = nl * bpl;
            Ensure(n); var B = toB ? b : a;
            V3 cl = new V3(0.65f * A * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0f);
            // eased speed-up and a slow lift in and out
            const float q = (float)(Math.PI / 2 / 4.5);
            // tt speeds up by a factor of 1.6 once the sine term settles. k is a 0 to 1 lift with
            // a period of 18 s (2*pi/q).
            float tt = t + 0.6f * (t - Sin(q * t) / q), k = 0.5f - 0.5f * Cos(q * t);
            for (int l = 0; l < nl; l++)
            {
                float y0 = -1.15f + l * sp, dir = (l % 2 == 0) ? 1f : -1f;
                float speed = (0.08f + 0.04f * Hash(l, 3)) * dir, spacing = width / bpl, sag = 0.12f * Sin(l * 2.1) - 0.04f;
                for (int j = 0; j < bpl; j++)
                {
                    int i = l * bpl + j; int kind = Kind[i];
                    // Position wraps within the lane width, so pieces leaving one side reappear on
                    // the other. The hash offsets each lane's phase.
                    float ox = Mod(j * spacing + tt * speed + Hash(l, 5) * width, width) - width / 2;
                    float ph = ox * 1.7f + l * 1.3f + t * 0.1f, y = y0 + 0.06f * Sin(ph) + 0.02f * Sin(ox * 3.7 - l);
                    float deriv = 0.1f * Cos(ph);
                    V3 p = new V3(ox, y + 0.015f * Sin(t * 1.1 + i * 0.9), sag);
                    // the shockwave travels OUTWARD: read the beat function
                    // back, delayed by travel time
                    float kk = Beat(t - (p - cl).Len * 0.5f);
                    p += new V3(0, 0.015f * kk, 0.06f * kk + 0.03f * Sin(t * 0.4 + i) + 0.05f * k);
                    Q rot = FrontOn(kind)
                        ? Q.Axis(new V3(0, 0, 1), (float)Math.Atan(deriv) * 0.6f + 0.10f * Sin(t * 0.7 + i)) * Q.Axis(new V3(0, 1, 0), 0.18f * Sin(t * 0.3 + i))
                        : Q.Axis(new V3(0, 0, 1), (float)Math.Atan(deriv) * 0.5f) * Q.Axis(new V3(0, 1, 0), dir * 0.3f + 0.15f * Sin(t * 0.3 + i * 0.7))
                          * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(ph) - 0.08f * kk);
                    B[i].P = p; B[i].R = rot; B[i].S = 0.105f / dens * (1 + 0.06f * kk) * (0.92f + 0.16f * Hash(i, 9)); B[i].Glow = 0.9f * kk + 0.4f * k;
                    B[i].Calm = FrontOn(kind) ? 0.8f : 0.4f;
                }
            }
            return n;
        }

        // ---------------- scene 2: nights ----------------------
        int SceneNights(bool toB, float t)
        {
            // 98 instances: 1 centerpiece, 9×7 = 63 trail pieces at indices 1 to 63, and 34 flecks
            // at indices 64 to 97.
            float A = Aspect; const int N = 98;
            Ensure(N); var B = toB ? b : a;
            float beat = Beat(t);  // shared "music": all the nights pulse together
            float since; int night = Night(t, out since);
            V3 R = new V3(0, -0.48f + 0.010f * Sin(t * 0.5), 0.40f);
            float sh = 0.56f;
            B[0].P = R; B[0].R = Q.Axis(new V3(0, 1, 0), 0.10f * Sin(t * 0.2)); B[0].S = sh;
            B[0].Glow = 0.40f + beat; B[0].Calm = 1.0f;
            // nine candle slots, each with a trail of seven rising pieces
            float r = sh * KSIZE[0] * 1.047f;
            for (int s = 0; s < 9; s++)
            {
                int k = RANK[s]; // 0 = the center slot, always lit
                // Candles before tonight's rank are fully on. Tonight's candle grows in over 2.5
                // s, and later candles have scale 0.
                float scale = k == 0 ? 1.0f : (k < night ? 1.0f : k == night ? Smooth(since / 2.5f) : 0f);
                float size = (s == 4 ? 1.10f : 0.92f) - 0.55f;
                V3 c = R + new V3(SLOT[s] * r, size * r + 0.03f, 0);
                for (int i = 0; i < 7; i++) // evenly spaced, time-staggered trails
                {
                    int idx = 1 + s * 7 + i;
                    // Seven pieces evenly spaced in phase u, rising over about 18 s per cycle,
                    // with each slot offset so trails do not move in step.
                    float u = Mod((i / 7f) + t * 0.055f + 0.13f * s, 1f);
                    float v = c.Y + 0.15f + u * (1.25f - c.Y);
                    float side = 0.025f * Sin(t * 1.1 + u * 7 + s) * (0.4f + u);
                    B[idx].P = new V3(c.X * (1 + 0.25f * u) + side, v, c.Z - 0.12f);
                    B[idx].R = Q.Axis(new V3(0, 1, 0), 0.4f * Sin(t * 0.5 + idx)) * Q.Axis(new V3(0, 0, 1), 0.15f * Sin(t * 0.8 + idx));
                    // The piece fades in over the first 12% of its rise and out over the last 20%,
                    // so the wrap from u = 1 back to 0 is not visible.
                    float env = Smooth(u / 0.12f) * (1f - Smooth((u - 0.8f) / 0.2f));
                    B[idx].S = 0.095f / dens * env * scale * (1.05f - 0.35f * u);
                    // pulses on the beat, flare while it's lighting
                    B[idx].Glow = 0.4f + Beat(t - 0.4f * u) + (k == night ? 1.2f * (1f - Smooth(since / 2f)) : 0f);
                    B[idx].Calm = FrontOn(Kind[idx]) ? 0.8f : 0.5f;
                }
            }
            for (int i = 0; i < 34; i++) // tiny flecks drifting down in the background
            {
                int idx = 64 + i;
                float u = Mod(Hash(i, 3) + t * 0.025f * (0.7f + 0.6f * Hash(i, 4)), 1f);
                float x = (Hash(i, 5) * 2 - 1) * (A + 0.2f) + 0.08f * Sin(t * 0.4 + i);
                B[idx].P = new V3(x, 1.20f - 2.4f * u, -0.9f - 0.5f * Hash(i, 6));
                B[idx].R = Q.Axis(new V3(0, 1, 0), t * 0.3f + i) * Q.Axis(new V3(1, 0, 0), 0.3f * Sin(t * 0.4 + i));
                B[idx].S = 0.09f / dens * Smooth(u / 0.08f) * (1f - Smooth((u - 0.92f) / 0.08f));
                B[idx].Glow = 0.3f * beat; B[idx].Calm = 0.5f;
            }
            return N;
        }
        public static V3 Rot(Q q, V3 v)
        {
            // Rotates v by the unit quaternion q using the two-cross-product form. q must be
            // normalized.
            V3 u = new V3(q.X, q.Y, q.Z), t = V3.Cross(u, v) * 2f;
            return v + t * q.W + V3.Cross(u, t);
        }

        // ---------------- scene 3: the quilt --------------
        static V3 Loop(float th, float morph, float t)
        {
            float cA = Sin(th), cB = Cos(th);
            V3 A = new V3(1.55f * cB, 0.62f * cA * (1 + 0.2f * Sin(2 * th + t * 0.6)) + 0.1f * Sin(3 * th - t * 0.8),
                0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            V3 D = dreidelShape.At(th / (2 * (float)Math.PI));
            V3 Bp = new V3(D.X, D.Y, 0.12f * Sin(3 * th));
            // The tilt wobble fades to 30% as morph reaches 1. The spin about y only appears once
            // the shape has formed.
            return Rot(Q.Axis(new V3(0.3f, 1, 0.1f), 0.3f * Sin(t * 0.17) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(0, 1, 0), 0.5f * Sin(t * 0.9) * morph), V3.Lerp(A, Bp, morph));
        }
        // 19s cycle: swim 2.5 | bind 3 | hold 8 | melt 3 | swim 2.5
        const float CYC = 19f;
        static float Morph(float c)
        {
            // Morph is 0 up to 8 s, eases to 1 by 10.5 s, then holds at 1 for the rest of the
            // cycle.
            if (c < 8f) return 0f; if (c < 10.5f) return Smooth((c - 8f) / 2.5f); return 1f;
        }
        // 1 = the merge has held long enough that the page turn can begin
        public float SwoopAmount(float lt)
        {
            float c = Mod(lt, CYC);
            // Runs on the same 19 s cycle as Morph. It rises over 2.5 to 5.5 s, holds until 13.5
            // s, and falls by 16.5 s.
            if (c < 2.5f) return 0; if (c < 5.5f) return Smooth((c - 2.5f) / 3f);
            if (c < 13.5f) return 1f; if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3.0f); return 0;
        }
        int SceneQuilt(bool toB, float t, float lt)
        {
            float A = Aspect, sp = 0.235f * dens;
            // Grid covers width 2*A and height 2 with spacing sp. Both counts round up so the
            // edges are filled.
            int nc = (int)Math.Ceiling(2 * A / sp), nr = (int)Math.Ceiling(2f / sp);
            int n = nc * nr;
            Ensure(n);
            Pose[] B = toB ? b : a;
            // Ceiling of n/3, so every group of three gets a loop position.
            int NL = (n + 3 - 1) / 3;     // positions along the loop, three instances each
            float lcyc = Mod(lt, CYC), morph = Morph(lcyc);
            float diag = (float)Math.Sqrt(A * A + 1); // scales the travel-outward delay
            for (int i = 0; i < n; i++)
            {
                Pose grid = default(Pose), ring = default(Pose);
                int cxi = i % nc, cyi = i / nc;
                V3 home = new V3((cxi - (nc - 1) * 0.5f) * sp, (cyi - (nr - 1) * 0.5f) * sp, 0f);
                float dird = home.Len / diag; // 0 at center .. 1 in the corners
                int star = StarCell(home);
                bool inStar = star > 0;                             // cells inside the star
                bool spark = star == 0 && Hash(i, 61) > 0.86f;     // a few bright twinkles
                // a ripple travels across the grid
                float beat = Beat(t - home.Len * 0.6f);
                float fp = (home.X + A) / (2 * A);
                float s1 = Sin(fp * 6 - t * 1.0 + home.Y * 1.7), c1 = Cos(fp * 6 - t * 1.0 + home.Y * 1.7);
                float twinkle = spark ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0;
                grid.P = home + new V3(0, 0.02f * s1, (inStar ? 0.12f : 0) + 0.08f * s1 + 0.05f * beat);
                // Rotation about z would only spin the piece in the screen plane, so only y and x
                // wobble are applied.
                grid.R = Q.Axis(new V3(0, 1, 0), -0.3f * c1) * Q.Axis(new V3(1,0,0), 0.1f*Sin(t*0.5+i));  // don't spin about view z (plane rotation = invisible)
                grid.S = 0.105f / dens * (inStar ? (1.04f + 0.08f * beat) : (0.92f + 0.12f * twinkle));
                grid.Glow = inStar ? 0.45f + 0.50f * beat : 0.15f + 0.90f * twinkle;
                grid.A = 0;
                // Tint code is 2 × category + 0.85. Inside cells use category 2 or 1, sparks 4,
                // and the rest 3. TintScale later fades the 0.85 remainder.
                grid.Tint = 2f * (star == 2 ? 2 : star == 1 ? 1 : spark ? 4 : 3) + 0.85f;
                // the same instances also form a ring along the loop: two orbiting the path, one on it
                int slot = i % 3;
                float th = (float)((i / 3) / (float)NL * 2 * Math.PI + t * 0.16f);
                V3 p = Loop(th, morph, t);
                // Finite-difference tangent taken 0.01 rad ahead. It becomes degenerate if the
                // loop has a cusp.
                V3 pn = (Loop(th + 0.01f, morph, t) - p).Norm;
                V3 u = V3.Cross(pn, new V3(0, 0, 1)).Norm, v = V3.Cross(pn, u);
                if (slot < 2)
                {
                    float waf = th * 6 + t * 0.8f + slot * 3.14159f;
                    p += (u * Cos(waf) + v * Sin(waf)) * (0.18f - 0.15f * morph);
                }
                ring.P = new V3(p.X * 1.05f, p.Y, p.Z - 0.15f);
                ring.R = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(pn.Y, pn.X) * (1 - morph)) * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(th * 2 + t * 0.4))
                         * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + i)); // clears the view plane
                ring.S = (slot < 2 ? 0.12f : 0.105f) * (1f - 0.28f * morph) / dens;
                ring.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4 - t * 1.6 + slot), 4); // pathway pulses of light
                ring.A = 0; ring.Tint = 0;
                // Going in, the move is staggered by distance from the center (up to 1.4 s). Going
                // out, the stagger is random per instance (up to 1.3 s).
                float back = lcyc < 2.5f ? 0 : lcyc < 13.5f ? Smooth((lcyc - 2.5f - 1.4f * dird) / 1.6f)
                                        : 1f - Smooth((lcyc - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);
                // in: a sweep outward from the center; out: in random order, lifted on the way
                B[i].P = V3.Lerp(grid.P, ring.P, back) + new V3(0, 0, 0.6f * Sin(Math.PI * back));
                B[i].R = Q.Slerp(grid.R, ring.R, back);
                B[i].S = grid.S + (ring.S - grid.S) * back;
                B[i].Glow = grid.Glow + (ring.Glow - grid.Glow) * back;
                B[i].Calm = 0.5f;
                B[i].Tint = TintScale(grid.Tint, 1 - back);
            }
            return n;
        }
        // Keeps the even base of a tint code and scales its remainder by k; codes below 2 give 0
        public static float TintScale(float w, float k)
        {  
            float s = (float)Math.Floor(w / 2);
            // Example: w = 4.85 and k = 0.5 give 4 + 0.85 × 0.5 = 4.425. Any w below 2 returns 0.
            return s > 0 ? s * 2 + (w - s * 2) * Math.Max(0f, Math.Min(1f, k)) : 0;
        }
        int Scene(int id, bool toB, float t, float lt)
        {
            Pose[] B = toB ? b : a;
            // Clears tints left from the last scene so slots the new scene does not write fall
            // back to the base palette.
            for (int i = 0; i < B.Length; i++) B[i].Tint = 0; // inactive -> base palette
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneNights(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        // ---------------- output ------------------------------------------
        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int s; float local, blend; Timeline(time, out s, out local, out blend);
            float t = (float)time;
            int next = (s + 1) % 3;
            // During the last TRANS seconds the quilt's cycle time runs TRANS ahead. The incoming
            // quilt starts its lnx at 0 at the start of the crossfade, so the lifecycle continues
            // across the hand-over.
            float lpv = s == 2 ? local + TRANS : 0;                 // quilt carries its lifecycle over the crossfade
            float lnx = next == 2 ? Math.Max(0, local - (sceneLen - TRANS)) : 0;
            int na = Scene(s, false, t, lpv);
            swoop = s == 2 ? SwoopAmount(lpv) * (1f - blend) : 0;
            if (blend <= 0) { Finish(na, t); outp = a; return na; }
            int nb = Scene(next, true, t, lnx);
            // Both arrays are already grown inside Scene. This keeps the loop indices valid either
            // way.
            int n = Math.Max(na, nb); Ensure(n);
            for (int i = 0; i < n; i++)
            {
                // An instance missing from one scene borrows its pose from the other, with scale
                // forced to 0, so it grows or shrinks in place.
                Pose pa = i < na ? a[i] : b[i], pb = i < nb ? b[i] : a[i];
                float sa = i < na ? pa.S : 0, sb = i < nb ? pb.S : 0; // absent in a scene = 0 (scale flies it off)
                // Each instance starts its move up to 0.35 s of blend later, depending on its
                // hash. The divide by 0.65 still brings every k to 1 when blend reaches 1.
                float k = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);
                float arc = Sin(Math.PI * k);
                a[i].P = V3.Lerp(pa.P, pb.P, k) + new V3(0, 0.15f * arc * arc, 0.5f * arc);
                a[i].R = Q.Slerp(pa.R, pb.R, k);
                a[i].S = sa + (sb - sa) * k;
                a[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * k + 0.6f * arc * arc;
                a[i].Calm = pa.Calm + (pb.Calm - pa.Calm) * k;
                float wa = i < na ? pa.Tint : 0, wb = i < nb ? pb.Tint : 0;
                // The first half of k fades out the old tint remainder and the second half fades
                // in the new one, so two codes never mix.
                a[i].Tint = k < 0.5f ? TintScale(wa, 1 - 2 * k) : TintScale(wb, 2 * k - 1);
            }
            Finish(n, t);
            outp = a;
            return n;
        }
        static Q Spin(int i, float t)
        {
            Q s = Q.Axis(new V3(0, 1, 0), 0.32f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i)) *
                  Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i)) *
                  Q.Axis(new V3(0, 0, 1), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            // occasional full turn about the y axis, in a random direction
            float period = 9f + 8f * Hash(i, 26);
            // A new cycle index gives a new hash seed ch, so whether a flip happens, and its
            // direction, is decided again each period.
            float cyc = t / period + Hash(i, 27) * 7f; int ci = (int)Math.Floor(cyc); float ct = cyc - ci; int ch = ci * 7919 + i * 31; // varied phase per instance so the spins stagger instead of synchronizing
            float cd = (3f + 1.5f * Hash(ch, 28)) / period; // length of the flip within the period
            // About 30% of cycles flip. The flip eases through one full 2*pi turn, so the pose is
            // continuous at both ends.
            if (Hash(ch, 29) < 0.30f && ct < cd)
            {
                float k = 0.5f - 0.5f * Cos(Math.PI * ct / cd);
                s = s * Q.Axis(new V3(0, 1, 0), k * 2 * (float)Math.PI * (Hash(ch, 34) < 0.5f ? -1f : 1f));
            }
            return s;
        }
        void Finish(int n, float t)
        {
            // Orientation: calmer objects face the camera; the rest wobble
            for (int i = 0; i < n; i++)
            {
                int k = Kind[i];
                // face = 1 cancels the idle Spin completely. Lower values let more of the wobble
                // through.
                float face = Math.Max(a[i].Calm, 0.3f);
                if (FrontOn(k)) face = Math.Max(face, 0.8f);
                // The gem at index 0 never wobbles.
                if (i == 0 && k == 0) face = 1;
                a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, face);
                if (k == 1)  // always a real tumble
                    a[i].R = a[i].R * Q.Axis(new V3(0.15f * Sin(t * 1.3 + i), 1, 0.15f * Cos(t * 1.3 + i)), t * (6f + 3f * Hash(i, 55)) + Hash(i,56) * 6.28f);
                else if (k == 3)  // slow twist about its height axis
                    a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), 0.6f * Sin(t * 0.9 + Hash(i, 57) * 6.28));
                else if (k == 2)  // slow roll about the view axis
                    a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), 0.25f * Sin(t * 0.4 + Hash(i, 58) * 6.28));
                a[i].A = 0;
            }
        }
        public float KindSize(int k) { return KSIZE[k]; }
    }
}
