using System;

namespace JollySaver
{
    // Kinds of models, with relative weights.
    // 0 gift, 1 long gift, 2 round gift, 3 bauble, 4 star, 5 candle, 6 wreath, 7 poinsettia
    // size multipliers are relative to the ball size of the density scale.
    internal class Choreo
    {
        static readonly float[] KSIZE =    { 1.15f, 1.2f, 1.1f, 0.8f, 0.95f, 1.2f, 1.3f, 1.15f };
        static readonly float[] KWEIGHT =  { 0.14f, 0.14f, 0.14f, 0.15f, 0.12f, 0.12f, 0.09f, 0.10f };

        // Camera: fixed, looking at -Z, distance CAM_D. fov and aspect in the renderer.
        public const float CAM_D = 3f;
        public const int KINDS = 8;
        const float TRANS = 4.5f;   // transition overlap, s
        const float HS = 0.86f;     // tree scale
        const float HOY = -0.02f;   // vertical offset of the tree
        const float CYC = 19f;      // garland choreography cycle, s

        public float Aspect;        // width/height, set by the renderer
        readonly float dens;        // density scale
        readonly float sceneLen;
        static Curve star;
        static Curve tree;

        // Two scratch pose buffers (current and next), grown on demand
        Pose[] a = new Pose[0];
        Pose[] b = new Pose[0];
        public int[] Kind = new int[0];

        public Choreo(float aspect, Settings st) { Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds; BuildCurves(); }

        // Deterministic pseudo-random from the index and a salt
        static float Hash(int i, int salt)
        {
            // Classic sine-fract hash: the same (i, salt) always gives the same value in [0,1), so
            // layouts and kinds repeat every frame without stored state.
            double x = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(x - Math.Floor(x));
        }
        static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3 - 2 * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        // A heartbeat: twice softly, and then a strong stroke at the end.
        public static float Beat(float t)
        {
            // One beat lasts 1.6 s; two softer peaks at 0.05 and 0.33 of the phase, the stronger
            // and wider one at 0.65, so the sum can slightly exceed 1 where peaks overlap.
            float ph = Mod(t, 1.6f);
            return (float)(0.75 * Math.Exp(-Math.Pow((ph - 0.05) / 0.07, 2))
                         + 0.75 * Math.Exp(-Math.Pow((ph - 0.33) / 0.07, 2))
                         + Math.Exp(-Math.Pow((ph - 0.65) / 0.12, 2)));
        }

        static int PickKind(float h)
        {
            // Walks the cumulative weights; they sum to 1.0, and a hash just under 1 or rounding
            // past the last sum falls back to the last kind.
            float acc = 0;
            for (int t = 0; t < KINDS; t++)
            {
                acc += KWEIGHT[t];
                if (h < acc) return t;
            }
            return KINDS - 1;
        }

        // Enough space - rounded upwards, and a random kind to all who lack one
        void Ensure(int n)
        {
            if (a.Length >= n) return;
            // Grows at least to double, so repeated small increases do not reallocate every frame;
            // a, b and Kind always share one length.
            int m = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, m);
            Array.Resize(ref b, m);
            int old = Kind.Length;
            Array.Resize(ref Kind, m);
            // Only new slots get a kind, so existing models keep theirs when the buffers grow.
            for (int j = old; j < m; j++) Kind[j] = PickKind(Hash(j, 1));
            // Slot 0 is forced to kind 4 (star), the centre model of the star scene.
            Kind[0] = 4;
        }

        // Time line: which scene, the time in the scene and the blend factor 0..1 (smooth)
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            double pos = t / sceneLen;
            // Scenes cycle 0,1,2 by whole scene lengths; time is assumed non-negative, otherwise
            // the modulo would be negative.
            scene = (int)Math.Floor(pos) % 3;
            local = (float)(t - Math.Floor(pos) * sceneLen);
            // Blend rises from 0 to 1 over the last TRANS seconds of a scene, e.g. with 20 s
            // scenes it starts at local 15.5 and stays 0 before.
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
        }

        // Wash and tree colour at the time, blended between scenes
        public float[] Palette(double t)
        {
            int s; float lt, k;
            Timeline(t, out s, out lt, out k);
            float[][] pal = {
                new float[]{0.10f,0.85f,0.22f, 1f,0.10f,0.10f, 0.02f,0.22f,0.06f},  // green-red
                new float[]{1.00f,0.08f,0.10f, 0.12f,0.90f,0.25f, 0.30f,0.02f,0.04f}, // red-green
                new float[]{0.05f,0.80f,0.30f, 1.00f,0.66f,0.12f, 0.30f,0.02f,0.04f}, // green-gold
            };
            // Each palette blends toward the next scene's palette by the same factor as the poses,
            // so colour and motion change together.
            float[] p = pal[s], q = pal[(s + 1) % 3];
            float[] o = new float[9];
            for (int i = 0; i < 9; i++) o[i] = p[i] + (q[i] - p[i]) * k;
            return o; // back 012, mid 345, glow 678
        }

        // Measured curves of the later scenes
        public static double StarR(double th) { return 0.84 + 0.16 * Math.Cos(5 * (th - Math.PI / 2)); }
        // The tree outline as a polygon of x,y pairs.
        static readonly float[] TREE =
        {
            0, 1.0f,    0.46f, 0.50f,   0.15f, 0.50f,   0.7f, 0f,
            0.28f, 0f,  0.94f, -0.52f,  0.16f, -0.52f,  0.16f, -0.8f,
            -0.16f, -0.8f, -0.16f, -0.52f, -0.94f, -0.52f, -0.28f, 0f,
            -0.70f, 0f, -0.15f, 0.5f, -0.46f, 0.5f,
        };
        // Inside / outside: even-odd ray crossing
        static bool InTree(float px, float py)
        {
            // Undoes the tree's scale and offset so grid points are tested against the unscaled
            // outline.
            px /= HS; py = (py - HOY) / HS;
            bool r = false;
            int n = TREE.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float xi = TREE[2 * i], yi = TREE[2 * i + 1];
                float xj = TREE[2 * j], yj = TREE[2 * j + 1];
                // A crossing counts only when the edge straddles py, so the division never hits yj
                // equal to yi.
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) r = !r;
            }
            return r;
        }
        static void BuildCurves()
        {
            // Curves are static and built once for all instances.
            if (star != null) return;
            star = new Curve(StarR, 1.1789473f, 0.9263158f, 0.0f);
            // The tree - measured once.
            tree = new Curve(TREE, HS, HOY);
        }

        // First scene: lanes of models drifting diagonally, pulsing with the beat
        int SceneRide(bool toB, float t)
        {
            float A = Aspect, D = 1f;
            V3 dir = new V3(1f, 0.10f, 0f).Norm;      // drift direction
            V3 perp = new V3(-dir.Y, dir.X, 0f);
            float along = 0.31f * dens, across = 0.30f * dens;
            // Half-extent of the screen along the drift, plus margin, so lanes cover the view when
            // rotated.
            float L = A * Math.Abs(dir.X) + D * Math.Abs(dir.Y) + 0.45f;
            float H = A * Math.Abs(perp.X) + D * Math.Abs(perp.Y) + 0.35f;
            int cols = (int)Math.Ceiling(2 * H / across);
            int rows = (int)Math.Ceiling(2 * L / along);
            int n = cols * rows;
            Ensure(n);
            Pose[] o = toB ? b : a;
            float segLen = rows * along;
            V3 drift = new V3(0.55f * A * Sin(0.13 * t), 0.50f * Sin(0.09 * t + 2), 0f);
            for (int j = 0; j < n; j++)
            {
                int c = j / rows, r = j % rows;
                float speed = 0.10f + 0.10f * Hash(c, 3);
                // Wraps each model within its lane's segment, centred on zero, so it reappears at
                // the far end; the per-lane hash offset keeps lanes out of step.
                float cooff = Mod(r * along + t * speed + Hash(c, 5) * segLen, segLen) - segLen / 2;
                float sway = Sin(t * (0.9 + 0.4 * Hash(c, 6)) + Hash(j, 8) * 6.28);
                float lane = (c - (cols - 1) * 0.5f) * across;
                V3 p = dir * cooff + perp * lane + new V3(0, 0.025f * sway, 0);
                // The beat is delayed by distance from a moving centre, so a pulse ripples outward
                // across the lanes.
                float bt = Beat(t - (p - drift).Len * 0.55f);
                p += new V3(0, 0, 0.14f * bt - 0.05f + 0.04f * Sin(t * 0.5 + j));
                Q q = Q.Axis(new V3(0, 0, 1), 0.07f * sway) *
                      Q.Axis(new V3(0, 1, 0), 0.25f * Sin(t * 0.35 + j * 0.9)) *
                      Q.Axis(new V3(1, 0, 0), 0.10f * Cos(t * 0.45 + j) - 0.12f * bt);
                o[j].P = p; o[j].R = q;
                o[j].S = 0.105f / dens * (1 + 0.14f * bt) * (0.92f + 0.16f * Hash(j, 9));
                o[j].Glow = 0.9f * bt; o[j].Calm = 0.4f;
            }
            return n;
        }

        // Second scene: a big star in the middle, rings of smaller models circling it
        // along star-shaped paths, alternating direction, pulsing ring by ring.
        int SceneStar(bool toB, float t)
        {
            float A = Aspect;
            V3 drift = new V3(0.28f * A * Sin(0.09 * t), 0.18f * Sin(0.13 * t + 1), 0f);
            float step = 0.36f * dens;
            float r0 = 0.54f;               // end of the centre model
            // Radius needed for the outer ring to reach the screen corners even with the drift, in
            // star-curve units.
            float maxR = ((float)Math.Sqrt(A * A + 1) + 0.28f * A + 0.3f) / 0.5f;
            int rings = (int)Math.Ceiling((maxR - r0) / step) + 1;
            int n = 1;
            float circ0 = star.Len;
            for (int i = 0; i < rings; i++)
            {
                float r = r0 + i * step;
                // Count grows with ring circumference so spacing stays near 0.25*dens; at least 6
                // per ring. The placing loop below must count the same, or idx runs past n.
                int cnt = Math.Max(6, (int)Math.Round(circ0 * r / (0.25f * dens)));
                n += cnt;
            }
            Ensure(n);
            Pose[] o = toB ? b : a;
            // Centre star
            float gm = Beat(t);
            o[0].P = drift + new V3(0, HOY, 0.2f);
            o[0].R = Q.Axis(new V3(0, 1, 0), 0.3f * Sin(t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.08f * Sin(t * 0.3));
            o[0].S = 0.36f * (1 + 0.05f * gm); o[0].Glow = gm; o[0].Calm = 1f;
            int idx = 1;
            for (int i = 0; i < rings; i++)
            {
                float r = r0 + i * step;
                int cnt = Math.Max(6, (int)Math.Round(circ0 * r / (0.25f * dens)));
                // Dividing by circumference keeps linear speed similar across rings; even rings go
                // one way, odd the other.
                float rate = (0.08f + 0.12f * Hash(i, 7)) / (circ0 * r) * (i % 2 == 0 ? 1 : -1);
                float e0 = Hash(i, 11);
                float fe = Beat(t - 0.08f * i);    // each ring pulses slightly after the one inside it
                float ringR = r * (1 + 0.015f * fe);
                for (int k = 0; k < cnt; k++)
                {
                    float e;
                    // Curve parameter is in cycles; k/cnt spreads the ring's models evenly around
                    // it.
                    V3 rim = star.At(e0 + rate * t + (float)k / cnt, out e);
                    // gentle bobbing
                    float bob = Sin(t * 1.2 + k * 0.9 + i);
                    o[idx].P = drift + rim * ringR + new V3(0, 0.015f * bob, 0.05f * Sin(e * 3f + t * 0.6 + k) + 0.14f * fe);
                    o[idx].R = Q.Axis(new V3(0, 0, 1), 0.1f * Sin(e + t * 0.5)) *
                               Q.Axis(new V3(0, 1, 0), (rate > 0 ? 0.35f : -0.35f) + 0.2f * Sin(t * 0.5 + k * 1.3 + i)) *
                               Q.Axis(new V3(1, 0, 0), -0.15f * fe);
                    o[idx].S = 0.10f / dens * (1 + 0.12f * fe) * (0.92f + 0.16f * Hash(idx, 9));
                    o[idx].Glow = fe; o[idx].Calm = 0.6f;
                    idx++;
                }
            }
            return n;
        }

        // Rotation of one vector by a quaternion
        public static V3 Rot(Q q, V3 v)
        {
            V3 u = new V3(q.X, q.Y, q.Z);
            // Standard fast form of q v q* for a unit quaternion, two cross products instead of a
            // full product.
            V3 t = V3.Cross(u, v) * 2f;
            return v + t * q.W + V3.Cross(u, t);
        }
        // Path of the garland: a wavy loop that morphs into the tree outline
        static V3 Loop(float th, float morph, float t)
        {
            float sn = Sin(th), cs = Cos(th);
            V3 spiral = new V3(1.5f * cs, 0.68f * sn + 0.10f * Sin(3 * th + t * 0.6), 0.40f * sn + 0.18f * Cos(2 * th));
            float a;
            // The quarter-cycle offset lines the tree parameter up with the loop angle.
            V3 c = tree.At(th / (2 * (float)Math.PI) + 0.25f, out a);
            V3 tr = new V3(c.X, c.Y, 0.15f * Sin(2 * th));
            V3 m = V3.Lerp(spiral, tr, morph);
            Q rot = Q.Axis(new V3(0.3f, 1, 0.1f), 0.25f * Sin(t * 0.17) * (1 - 0.7f * morph)) *
                    Q.Axis(new V3(1, 0, 0), 0.18f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph));
            return Rot(rot, m);
        }
        // How far the garland has swooped in, over the 19-second cycle.
        public float SwoopAmount(float lt)
        {
            // Cycle: rest 0 to 2.5 s, swoop in to 5.5, hold until 13.5, swoop out to 16.5, rest to
            // 19.
            float s = Mod(lt, CYC);
            if (s < 2.5f) return 0f;
            if (s < 5.5f) return Smooth((s - 2.5f) / 3f);
            if (s < 13.5f) return 1f;
            if (s < 16.5f) return 1f - Smooth((s - 13.5f) / 3f);
            return 0f;
        }
        static float Morph(float c)
        {
            if (c < 8f) return 0f;
            if (c < 10.5f) return Smooth((c - 8f) / 2.5f);
            return 1f;
        }
        // Third scene: a grid of models covering the whole screen.
        // The models then fly into a garland that morphs into the tree.
        // Local time lt is given by the caller: 0 when the scene begins, small on the incoming side of the blend.
        int SceneGarland(bool toB, float t, float lt)
        {
            float A = Aspect, D = 1f;
            float pitch = 0.255f * dens;
            int cols = (int)Math.Ceiling(2 * A / pitch);
            int rows = (int)Math.Ceiling(2 * D / pitch);
            int n = cols * rows;
            Ensure(n);
            Pose[] o = toB ? b : a;
            // Models are dealt round-robin onto three arms; ceiling division so every index gets a
            // chase position below 1.
            int armLen = (n + 3 - 1) / 3;
            float cyc = Mod(lt, CYC);
            float m = Morph(cyc);
            float halfDiag = (float)Math.Sqrt(A * A + D * D);
            for (int j = 0; j < n; j++)
            {
                int c = j % cols, r = j / cols;
                V3 p = new V3((c - (cols - 1) * 0.5f) * pitch, (r - (rows - 1) * 0.5f) * pitch, 0f);
                float rd = p.Len / halfDiag;
                bool inT = InTree(p.X, p.Y);
                float bt = Beat(t - p.Len * 0.6f);
                Pose s = new Pose();
                s.P = p + new V3(0, 0, (inT ? 0.12f : 0f) + 0.05f * bt);
                s.R = Q.Axis(new V3(1, 0, 0), 0.14f * Sin(5 * rd - 1.4 * t)) * Q.Axis(new V3(0, 1, 0), 0.12f * Sin(t * 0.5 + j));
                s.S = 0.105f / dens * (inT ? 1.1f + 0.08f * bt : 1f);
                s.Glow = inT ? .5f + .5f * bt : .2f * bt;
                s.A = 0f;
                int arm = j % 3;
                // Fraction along the loop for this model's arm slot.
                float chase = (float)(j / 3) / armLen;
                // Position along the garland loop
                float th = chase * (float)(2 * Math.PI) + t * 0.16f;
                V3 loop = Loop(th, m, t); V3 d2 = Loop(th + 0.01f, m, t) - loop;
                V3 tan = d2.Norm, rad = V3.Cross(tan, new V3(0, 0, 1)).Norm; V3 outw = V3.Cross(tan, rad);
                // The first two arms wind around the loop in opposite phase; the wrap shrinks as
                // the loop becomes the tree.
                if (arm < 2) { float ang = th * 6 + t * 0.8f + arm * 3.14159f; loop += (rad * Cos(ang) + outw * Sin(ang)) * (0.18f - 0.15f * m); }
                Pose q = new Pose();
                q.P = new V3(loop.X * 1.05f, loop.Y, loop.Z - 0.15f);
                q.R = Q.Axis(new V3(0, 1, 0), 0.4f * Sin(th * 2 + t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + j));
                q.S = (arm < 2 ? 0.12f : 0.105f) * (1 - 0.25f * m) / dens;
                q.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4 - t * 1.8 + arm), 4);
                q.A = 0f;
                // Swoop in is staggered by distance from the centre, swoop out by a per-model
                // hash, so the grid never moves as one block.
                float P = cyc < 2.5f ? 0f : cyc < 13.5f ? Smooth((cyc - 2.5f - 1.4f * rd) / 1.6f) : 1f - Smooth((cyc - 13.5f - 1.3f * Hash(j, 13)) / 1.7f);
                // The sine lift makes each model arc toward the camera while travelling.
                o[j].P = V3.Lerp(s.P, q.P, P) + new V3(0, 0, 0.6f * Sin(Math.PI * P));
                o[j].R = Q.Slerp(s.R, q.R, P);
                o[j].S = s.S + (q.S - s.S) * P;
                o[j].Glow = s.Glow + (q.Glow - s.Glow) * P;
                o[j].Calm = 0.45f;
            }
            return n;
        }

        int Scene(int id, bool toB, float t, float lt)
        {
            return id == 0 ? SceneRide(toB, t) : id == 1 ? SceneStar(toB, t) : SceneGarland(toB, t, lt);
        }

        // Poses at the time t. Returns how many of them are usable.
        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int cur; float loc, k;
            Timeline(time, out cur, out loc, out k);
            float t = (float)time;
            int nx = (cur + 1) % 3;
            // The current scene's local time is shifted by TRANS, so a garland scene entered via
            // blend continues from where its incoming side ended.
            float teA = cur == 2 ? loc + TRANS : 0f;
            // Next scene's time counts from the start of the blend, beginning at 0.
            float teB = nx == 2 ? Math.Max(0f, loc - (sceneLen - TRANS)) : 0f;
            int nA = Scene(cur, false, t, teA);
            // Swoop amount for the renderer - only while the main model is the tree.
            swoop = cur == 2 ? SwoopAmount(teA) * (1 - k) : 0f;
            if (k <= 0f)
            {
                Finish(nA, t);
                outp = a;
                return nA;
            }
            int nB = Scene(nx, true, t, teB);
            int n = Math.Max(nA, nB);
            Ensure(n);
            for (int j = 0; j < n; j++)
            {
                // If one scene has fewer models, the missing side copies the other's pose and its
                // size is set to 0, so extra models grow in or shrink out.
                Pose pa = j < nA ? a[j] : b[j];
                Pose pb = j < nB ? b[j] : a[j];
                float sa = j < nA ? pa.S : 0f, sb = j < nB ? pb.S : 0f;
                // A bit of stagger, so not all models swap at once.
                float f = Smooth((k - 0.35f * Hash(j, 17)) / 0.65f);
                // Results go back into a, which is also read through pa; each index is read before
                // it is written, so this is in order.
                a[j].P = V3.Lerp(pa.P, pb.P, f) + new V3(0, 0, 0.5f * Sin(Math.PI * f));
                a[j].R = Q.Slerp(pa.R, pb.R, f);
                a[j].S = sa + (sb - sa) * f;
                a[j].Glow = pa.Glow + (pb.Glow - pa.Glow) * f;
                a[j].Calm = pa.Calm + (pb.Calm - pa.Calm) * f;
            }
            Finish(n, t);
            outp = a;
            return n;
        }

        // Tumbling - steady, unique and with decorative flips from time to time
        static Q Spin(int i, float t)
        {
            Q q = Q.Axis(new V3(0, 1, 0), 0.35f * Sin(t * (0.45 + 0.35 * Hash(i, 21)) + i)) *
                  Q.Axis(new V3(1, 0, 0), 0.12f * Sin(t * (0.40 + 0.30 * Hash(i, 22)) + 2 * i)) *
                  Q.Axis(new V3(0, 0, 1), 0.08f * Sin(t * (0.35 + 0.30 * Hash(i, 31)) + 3 * i));
            float period = 9f + 8 * Hash(i, 26);
            // Each model has its own period of 9 to 17 s and a random phase; a whole flip turn
            // happens in 35% of periods.
            float e = t / period + Hash(i, 27) * 7;
            int cycle = (int)Math.Floor(e);
            float u = e - cycle;
            int h = cycle * 7919 + i * 31;
            float dur = (2.6f + 1.4f * Hash(h, 28)) / period;
            if (Hash(h, 29) < 0.35f && u < dur)
            {
                // Eased from 0 to 1 over dur, so the flip is a full turn and ends where it began.
                float ph = 0.5f - 0.5f * Cos(Math.PI * u / dur);
                q = q * Q.Axis(new V3(0, 1, 0), ph * (float)(2 * Math.PI) * (Hash(h, 34) < 0.5f ? -1 : 1));
            }
            return q;
        }

        // Occasional short wobble, once per period for each model
        static float Wave(int i, float t)
        {
            float per = 4.5f + 3f * Hash(i, 46);
            // Period is 4.5 to 7.5 s; the wobble lasts the first 2.6 s of it with 0.4 s fades at
            // each end.
            float u = Mod(t + Hash(i, 47) * per, per);
            if (u > 2.6f) return 0f;
            float env = Smooth(u / 0.4f) * Smooth((2.6f - u) / 0.4f);
            return env * Sin(u * 6.0);
        }

        void Finish(int n, float t)
        {
            for (int j = 0; j < n; j++)
            {
                int k = Kind[j];
                Q s = Spin(j, t);
                // Some kinds tumble less than others
                float pin = Math.Max(a[j].Calm, 0.3f);
                // Calm and kind set a floor on how far the tumble is pulled back toward identity;
                // higher pin means steadier.
                if (k == 0 || k == 2 || k == KINDS - 1) pin = Math.Max(pin, 0.6f);
                else if (k == 1 || k == 5 || k == 6) pin = Math.Max(pin, 0.45f);
                s = Q.Slerp(s, Q.Id, pin);
                // Tumble is applied after the scene rotation, so it turns about the model's own
                // axes.
                a[j].R = a[j].R * s;
                if (k == 0 || k == 2) a[j].A = Wave(j, t);
                else if (k == 5) a[j].A = 0.85f * Sin(t * 2.4 + Hash(j, 48) * 6.28); // twinkling
                else a[j].A = 0f;
            }
        }

        public float KindSize(int k) { return KSIZE[k]; }
    }
}
