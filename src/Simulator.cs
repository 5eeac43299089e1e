/*
 * Entry point for a Windows screensaver. It reads the screensaver command line, where the first
 * argument is a mode switch followed by either ":value" or a second argument. It then loads
 * settings and hands control to fullscreen, preview, the config dialog, or one of two console
 * diagnostics. Fullscreen and preview both create a GLForm, call InitGL once the window exists,
 * and then pump messages and call Frame until the form stops running. Probe and shot modes render
 * offscreen through the form's renderer, and shot mode prints HDR10 luminance statistics decoded
 * with the PQ curve. Errors are appended to a log file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace JollySaver;

internal static class Program
{
    private static void Log(string msg)
    {
        // Every exception is swallowed, so a failed log write never breaks the saver.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "jolly_saver.log"), DateTime.Now + " " + msg + Environment.NewLine); } catch { }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Asks for a DPI awareness context and falls back to the older process-wide call if
            // that returns false or throws.
            if (!Win.SetProcessDpiAwarenessContext((IntPtr)(-4))) Win.SetProcessDPIAware();
        }
        catch
        {
            try { Win.SetProcessDPIAware(); } catch { }
        }
        System.Windows.Forms.Application.EnableVisualStyles();
        // With no arguments the mode stays "/c", and any unrecognised mode falls to the default
        // branch, which opens the config dialog.
        string mode = "/c"; string hwStr = null;
        List<string> rest = new();
        if (args.Length > 0)
        {
            string a = args[0].Trim();
            int ci = a.IndexOf(':');
            // For "/P:1234", ci is 2, so mode is "/p" and hwStr is "1234". For "/p 1234", hwStr
            // comes from args[1]. A colon at index 0 is not treated as a separator.
            mode = (ci > 0 ? a.Substring(0, ci) : a).ToLowerInvariant();
            if (ci > 0) hwStr = a.Substring(ci + 1); else if (args.Length > 1) hwStr = args[1];
            for (int i = 1; i < args.Length; i++) rest.Add(args[i]);
        }
        Settings st = Settings.Load();
        try
        {
            switch (mode)
            {
                case "/s": return RunFullscreen(st);
                // long.Parse throws on a missing or bad handle, and the catch below turns that
                // into exit code 1.
                case "/p": return RunPreview(st, (IntPtr)long.Parse(hwStr));
                case "/shot": return RunShots(st, rest);
                case "/probe": return RunProbe(st);
                default: using (var cf = new ConfigForm(st)) cf.ShowDialog(); return 0;
            }
        }
        catch (Exception e)
        {
            Log(e.ToString());
            // Only fullscreen mode shows a dialog; "/shot" also writes to stderr, and every other
            // mode just logs.
            if (mode == "/s")
                System.Windows.Forms.MessageBox.Show("Jolly Christmas could not start:\n\n" + e.Message, "Screensaver", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            if (mode == "/shot") Console.Error.WriteLine(e);
            return 1;
        }
    }

    private static void Loop(GLForm f)
    {
        while (f.Running && !f.IsDisposed)
        {
            System.Windows.Forms.Application.DoEvents();
            // Running is checked again because DoEvents may have run handlers that stopped the
            // form.
            if (!f.Running) break;
            // In preview mode the loop ends once the host window is destroyed.
            if (f.PreviewParent != IntPtr.Zero && !Win.IsWindow(f.PreviewParent)) break;
            f.Frame();
        }
    }

    private static int RunFullscreen(Settings st)
    {
        var virt = System.Windows.Forms.SystemInformation.VirtualScreen;
        var f = new GLForm { Fullscreen = true, TopMost = true, Bounds = virt };
        var views = new List<Rectangle>();
        foreach (var sc in System.Windows.Forms.Screen.AllScreens)
        {
            var b = sc.Bounds;
            // Turns screen bounds into offsets inside the virtual screen with Y measured from the
            // bottom. For example, with a virtual screen from y 0 to 1200, a 1080-high screen at
            // top 0 gets y = 1200 - 1080 = 120.
            views.Add(new Rectangle(b.X - virt.X, virt.Bottom - b.Bottom, b.Width, b.Height));
        }
        f.SetViewports(views);
        f.Show();
        f.Bounds = virt;
        f.Activate();
        // InitGL runs only after Show, so the window is live; HDR follows the saved setting.
        f.InitGL(st, st.Hdr);
        Log(f.HdrInfo.Length > 0 ? f.HdrInfo.TrimEnd() : "SDR (HDR disabled in settings)");
        System.Windows.Forms.Cursor.Hide();
        Loop(f);
        f.Close();
        return 0;
    }

    private static int RunPreview(Settings st, IntPtr parent)
    {
        var f = new GLForm { PreviewParent = parent };
        IntPtr h = f.Handle;
        Win.SetParent(h, parent);
        Win.SetWindowLong(h, -16, 0x50000000); // WS_CHILD | WS_VISIBLE
        Win.GetClientRect(parent, out var rc);
        f.Location = new Point(0, 0);
        // Sizes the form to fill the parent's client area.
        f.ClientSize = new Size(rc.R - rc.L, rc.B - rc.T);
        f.Show();
        // Preview always renders without HDR.
        f.InitGL(st, false);
        Loop(f);
        return 0;
    }

    private static int RunProbe(Settings st)
    {
        var f = new GLForm();
        f.ClientSize = new Size(256, 144);
        // Reading Handle creates the window so GL can initialise without the form ever being
        // shown.
        _ = f.Handle;
        f.InitGL(st, true);
        Console.WriteLine("GL " + GL.Str(0x1F02) + " | " + GL.Str(0x1F01));
        Console.WriteLine("interop functions: " + (GL.DXOpenDevice != null ? "present" : "missing"));
        Console.Write(f.HdrInfo);
        if (f.Hdr != null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int k = 0; k < 30; k++)
            {
                uint fbo = f.Hdr.Begin();
                f.R.Draw(256, 144, new List<Rectangle> { new(0, 0, 256, 144) }, 10 + k / 60.0, fbo, 1, true, true);
                f.Hdr.End();
            }
            // The time printed is the average over 30 begin, draw and end cycles.
            Console.WriteLine("30 HDR10 frames presented OK (" + (sw.Elapsed.TotalMilliseconds / 30).ToString("0.0") + " ms each)");
        }
        return 0;
    }

    private static int RunShots(Settings st, List<string> rest)
    {
        // rest must hold the directory, the width, the height and comma-separated times. Missing
        // items throw and give exit code 1.
        string dir = rest[0];
        int w = int.Parse(rest[1]), h = int.Parse(rest[2]);
        // Replaces the loaded settings with defaults, so shots don't depend on saved preferences.
        st = new Settings();
        Directory.CreateDirectory(dir);
        var f = new GLForm();
        f.ClientSize = new Size(64, 64);
        _ = f.Handle;
        f.InitGL(st, false);
        Console.WriteLine("GL " + GL.Str(0x1F02) + " | " + GL.Str(0x1F01));
        // Rendering goes into a w by h 8-bit target for PNGs and a 16-bit float target for HDR
        // statistics, so the form itself stays 64 by 64.
        uint fboSdr = f.R.FboForTexture(Renderer.MakeTexture(w, h, GL.GL_RGBA8, GL.GL_RGBA, GL.GL_UNSIGNED_BYTE));
        uint fboHdr = f.R.FboForTexture(Renderer.MakeTexture(w, h, GL.GL_RGBA16F, GL.GL_RGBA, GL.GL_FLOAT));
        var views = new List<Rectangle> { new(0, 0, w, h) };
        float[] linear = new float[w * h * 4];
        foreach (string tt in rest[3].Split(','))
        {
            double t = double.Parse(tt, System.Globalization.CultureInfo.InvariantCulture);
            // This first draw and Finish happen before timing; then five frames are timed and
            // averaged, and a final draw at t gives the image that is saved.
            f.R.Draw(w, h, views, t, fboSdr, 1, false, false);
            GL.Finish();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int k = 0; k < 5; k++) f.R.Draw(w, h, views, t + k / 60.0, fboSdr, 1, false, false);
            GL.Finish();
            double ms = sw.Elapsed.TotalMilliseconds / 5;
            f.R.Draw(w, h, views, t, fboSdr, 1, false, false);
            using (var bmp = f.R.ReadBack(fboSdr, w, h))
                bmp.Save(Path.Combine(dir, "t" + tt.Replace('.', '_') + ".png"), System.Drawing.Imaging.ImageFormat.Png);

            f.R.Draw(w, h, views, t, fboHdr, 1, true, false);
            GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, fboHdr);
            // Pinning stops the garbage collector from moving the array while ReadPixels writes
            // into it.
            var gch = GCHandle.Alloc(linear, GCHandleType.Pinned);
            GL.ReadPixels(0, 0, w, h, GL.GL_RGBA, GL.GL_FLOAT, gch.AddrOfPinnedObject());
            gch.Free();
            var lum = new float[w * h];
            double sum = 0;
            float maxc = 0;
            int over = 0;
            for (int i = 0; i < w * h; i++)
            {
                float r = Pq(linear[i * 4]), g = Pq(linear[i * 4 + 1]), b = Pq(linear[i * 4 + 2]);
                maxc = Math.Max(maxc, Math.Max(r, Math.Max(g, b)));
                // Luminance uses the BT.2020 weights on PQ-decoded nit values.
                lum[i] = 0.2627f * r + 0.6780f * g + 0.0593f * b;
                sum += lum[i];
                if (lum[i] > 1000) over++;
            }
            // Sorting lets percentiles be read by index; 1920 by 1080 pixels gives 99.9% at index
            // 2071526.
            Array.Sort(lum);
            Console.WriteLine("t=" + tt + "  frame " + ms.ToString("0.0") + " ms | HDR10: peak channel " + maxc.ToString("0") +
                              " nits, 99.9% luminance " + lum[(int)(lum.Length * 0.999)].ToString("0") +
                              " nits, median " + lum[lum.Length / 2].ToString("0.0") + ", mean " +
                              (sum / lum.Length).ToString("0.0") + ", >1000 nits " + (100.0 * over / lum.Length).ToString("0.00") + "% of pixels");
        }
        return 0;
    }

    private static float Pq(float e)
    {
        // Inverse PQ: e = 1 gives p = 1 and a ratio of 0.1640625 / 0.1640625 = 1, so 10000 nits.
        // Inputs of 0 or below give 0.
        double p = Math.Pow(Math.Max(e, 0), 1 / 78.84375);
        return (float)(10000 * Math.Pow(Math.Max(p - 0.8359375, 0) / (18.8515625 - 18.6875 * p), 1 / 0.1593017578125));
    }
}

/// <summary>
/// Value type, so assigning a Pose copies all of its fields.
/// </summary>
internal struct Pose
{
    public V3 P;
    public Q R;
    public float S, Glow, A, Calm;
}
