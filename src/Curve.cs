using System;

namespace JollySaver
{
    // A closed curve, measured by arc length once, so points can be spaced evenly along it
    internal class Curve
    {
        const int SAMPLES = 2048;
        // Sample points, each with the curve's own parameter and the arc length up to it.
        // The last sample closes the curve onto the first.
        float[] xs, ys, ps, cum;
        public float Len;

        // Polar curve (sx*r(th)*cos th, sy*r(th)*sin th + oy)
        public Curve(Func<double, double> r, float sx, float sy, float oy)
        {
            xs = new float[SAMPLES + 1]; ys = new float[SAMPLES + 1]; ps = new float[SAMPLES + 1];
            for (int i = 0; i <= SAMPLES; i++)
            {
                double th = 2 * Math.PI * i / SAMPLES;
                double rr = r(th);
                xs[i] = (float)(sx * rr * Math.Cos(th)); ys[i] = (float)(sy * rr * Math.Sin(th)) + oy; ps[i] = (float)th;
            }
            Measure();
        }

        // Polygon through the x,y pairs; the parameter is the vertex index
        public Curve(float[] xy, float scale, float oy)
        {
            int n = xy.Length / 2;
            xs = new float[n + 1]; ys = new float[n + 1]; ps = new float[n + 1];
            for (int i = 0; i <= n; i++)
            {
                xs[i] = scale * xy[2 * (i % n)]; ys[i] = scale * xy[2 * (i % n) + 1] + oy; ps[i] = i;
            }
            Measure();
        }

        void Measure()
        {
            cum = new float[xs.Length];
            for (int i = 1; i < xs.Length; i++)
                cum[i] = cum[i - 1] + (float)Math.Sqrt((xs[i] - xs[i - 1]) * (xs[i] - xs[i - 1]) + (ys[i] - ys[i - 1]) * (ys[i] - ys[i - 1]));
            Len = cum[cum.Length - 1];
        }

        // The point at fraction u of the perimeter; u is in cycles and wraps, negative too.
        public V3 At(float u, out float e)
        {
            float d = (float)(u - Math.Floor(u)) * Len;
            int i = Array.BinarySearch(cum, d);
            if (i < 0) i = ~i;
            i = Math.Max(1, Math.Min(cum.Length - 1, i));
            float seg = cum[i] - cum[i - 1];
            float f = seg > 0 ? (d - cum[i - 1]) / seg : 0f;
            e = ps[i - 1] + (ps[i] - ps[i - 1]) * f;
            return new V3(xs[i - 1] + (xs[i] - xs[i - 1]) * f, ys[i - 1] + (ys[i] - ys[i - 1]) * f, 0f);
        }
    }
}
