using System;

namespace JollySaver
{
    internal struct V3
    {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }

        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        // A zero vector stays zero rather than turning into NaN.
        public V3 Norm { get { float l = Len; return l > 0 ? this * (1 / l) : this; } }

        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }

    // Unit quaternion
    internal struct Q
    {
        public float X, Y, Z, W;
        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static readonly Q Id = new Q(0, 0, 0, 1);

        // Rotation by angle (radians) about the axis, which need not be of unit length.
        public static Q Axis(V3 axis, float angle)
        {
            V3 n = axis.Norm;
            float s = (float)Math.Sin(angle * 0.5);
            return new Q(n.X * s, n.Y * s, n.Z * s, (float)Math.Cos(angle * 0.5));
        }

        // a * b rotates by b first, then by a.
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        // Spherical interpolation along the shorter arc.
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
            float ka = 1 - t, kb = t;
            // Nearly equal rotations fall back to a normalised linear blend.
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                ka = (float)(Math.Sin((1 - t) * th) / s);
                kb = (float)(Math.Sin(t * th) / s);
            }
            Q q = new Q(a.X * ka + b.X * kb, a.Y * ka + b.Y * kb, a.Z * ka + b.Z * kb, a.W * ka + b.W * kb);
            float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Q(q.X / l, q.Y / l, q.Z / l, q.W / l);
        }
    }

    // 4x4 matrices as float[16] in column-major order: m[col * 4 + row]
    internal static class M4
    {
        public static float[] LookAt(V3 eye, V3 at, V3 up)
        {
            V3 f = (at - eye).Norm, s = V3.Cross(f, up).Norm, u = V3.Cross(s, f);
            return new float[]
            {
                s.X, u.X, -f.X, 0,
                s.Y, u.Y, -f.Y, 0,
                s.Z, u.Z, -f.Z, 0,
                -(s.X * eye.X + s.Y * eye.Y + s.Z * eye.Z), -(u.X * eye.X + u.Y * eye.Y + u.Z * eye.Z), f.X * eye.X + f.Y * eye.Y + f.Z * eye.Z, 1,
            };
        }

        // fovy is the full vertical field of view in radians.
        public static float[] Perspective(float fovy, float aspect, float near, float far)
        {
            float f = 1 / (float)Math.Tan(fovy / 2);
            return new float[]
            {
                f / aspect, 0, 0, 0,
                0, f, 0, 0,
                0, 0, (far + near) / (near - far), -1,
                0, 0, 2 * far * near / (near - far), 0,
            };
        }

        // a * b: b is applied first.
        public static float[] Mul(float[] a, float[] b)
        {
            var m = new float[16];
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    m[c * 4 + r] = a[r] * b[c * 4] + a[4 + r] * b[c * 4 + 1] + a[8 + r] * b[c * 4 + 2] + a[12 + r] * b[c * 4 + 3];
            return m;
        }
    }
}
