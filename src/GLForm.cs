/*
 * Hosts the full-screen or preview window and drives its rendering one frame at a time. InitGL
 * must run first. It creates a WGL context, on a hidden helper window when HDR is requested,
 * builds the Renderer, and tries to put an Hdr10 swapchain on this window; if that fails, it falls
 * back to plain GL presentation on this window's DC. Frame then draws through the Renderer into
 * either the FBO from Hdr10.Begin or the default framebuffer, and lowers the render scale when
 * frames are slow. Input and form closing clear Running, the stop flag that callers read.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

namespace JollySaver
{
    // screensaver window: OpenGL rendering, optionally presented through an HDR10 swapchain
    internal class GLForm : Form
    {
        public IntPtr Dc, Ctx;
        public Renderer R;
        public bool Fullscreen;
        Point? mouseStart;
        public Hdr10 Hdr;
        Form glHost;
        Stopwatch clock = Stopwatch.StartNew();
        double lastFrame, accum; int frames;
        float scale = 1f;

        public GLForm()
        {
            // Together with the empty paint overrides below, these styles stop Windows Forms from
            // erasing or painting the client area, so nothing is drawn over the GL or swapchain
            // output.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Text = "Jolly Christmas";
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }

        public void InitGL(Settings st, bool tryHdr)
        {
            IntPtr target = Handle;
            if (tryHdr)
            {
                glHost = new Form();          // GL/interop context bound to a throwaway window
                glHost.ShowInTaskbar = false;
                target = glHost.Handle;
            }
            Dc = Win.GetDC(target);
            var pfd = new Win.PFD();
            pfd.nSize = (ushort)Marshal.SizeOf(typeof(Win.PFD));
            pfd.nVersion = 1; pfd.dwFlags = 0x25; pfd.cColorBits = 32; pfd.cDepthBits = 24; pfd.cAlphaBits = 8;
            int fmt = Win.ChoosePixelFormat(Dc, ref pfd);
            if (fmt == 0 || !Win.SetPixelFormat(Dc, fmt, ref pfd)) throw new Exception("no OpenGL pixel format");
            Ctx = GL.wglCreateContext(Dc);
            if (Ctx == IntPtr.Zero || !GL.wglMakeCurrent(Dc, Ctx)) throw new Exception("cannot create OpenGL context");
            // The context is current at this point. The Renderer and the Hdr10 setup both need
            // this because both issue GL calls.
            R = new Renderer(st);
            R.Init();
            R.PeakNits = st.PeakNits;
            if (tryHdr)
            {
                var h = new Hdr10();
                bool ok = false;
                // The swapchain goes on this form's window while GL is bound to the helper window.
                // Both a throw and a false return lead to the fallback below.
                try { ok = h.Init(Handle, ClientSize.Width, ClientSize.Height, st.PeakNits, R, false); }
                catch (Exception ex) { h.Info += "HDR init error: " + ex.Message + "\n"; }
                HdrInfo = h.Info;
                if (ok) Hdr = h;
                else
                {
                    h.Dispose();
                    // The fallback gives this window's DC the pixel format already chosen and
                    // makes the existing context current on it, so the Renderer built above keeps
                    // working without being rebuilt.
                    IntPtr dc = Win.GetDC(Handle);
                    if (!Win.SetPixelFormat(dc, fmt, ref pfd) || !GL.wglMakeCurrent(dc, Ctx))
                        throw new Exception("SDR fallback failed");
                    Dc = dc;
                }
            }
            if (GL.SwapInterval != null) GL.SwapInterval(1);
        }

        public string HdrInfo = "";

        void Exit() { Running = false; }
        /// <summary>
        /// Input ends the saver only in full-screen mode. A preview or windowed instance ignores
        /// keys, clicks and mouse movement.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (Fullscreen) Exit(); base.OnKeyDown(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (Fullscreen) Exit(); base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Fullscreen)
            {
                // The first move event only records a reference point. Exit happens once the
                // Manhattan distance from that point exceeds 10 pixels; for example, 6 right plus
                // 5 down is 11.
                if (mouseStart == null) mouseStart = e.Location;
                else if (Math.Abs(e.X - mouseStart.Value.X) + Math.Abs(e.Y - mouseStart.Value.Y) > 10) Exit();
            }
            base.OnMouseMove(e);
        }
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); }
        protected override void OnFormClosing(FormClosingEventArgs e) { Running = false; base.OnFormClosing(e); }

        public bool Running = true;
        public IntPtr PreviewParent = IntPtr.Zero;   // /p attaches us to the Display Properties preview box
        List<Rectangle> viewports = new List<Rectangle>();
        public void SetViewports(List<Rectangle> v) { viewports = v; }

        // one frame: draw + present
        public void Frame()
        {
            int cw = ClientSize.Width, ch = ClientSize.Height;
            if (PreviewParent != IntPtr.Zero)
            {
                Win.GetClientRect(PreviewParent, out var rc);
                // In preview mode the form is resized each frame to the parent's client rectangle,
                // so it follows the host box.
                cw = rc.R - rc.L; ch = rc.B - rc.T;
                if (ClientSize.Width != cw || ClientSize.Height != ch)
                    ClientSize = new Size(cw, ch);
            }
            // A client area under 2 pixels in either direction skips the frame, including the
            // quality bookkeeping below.
            if (cw < 2 || ch < 2) return;
            List<Rectangle> vr = viewports.Count > 0 ? viewports : new List<Rectangle> { new Rectangle(0, 0, cw, ch) };
            double now = clock.Elapsed.TotalSeconds;
            if (Hdr != null)
            {
                uint fbo = Hdr.Begin();
                R.Draw(cw, ch, vr, now, fbo, scale, true, true);
                Hdr.End();
            }
            else
            {
                R.Draw(cw, ch, vr, now, 0, scale, false, false);
                Win.SwapBuffers(Dc);
            }
            // adaptive quality: if we're slow, drop the render scale a notch (down to 0.55)
            {
                // frame is the wall time since the previous call, so it includes time spent
                // outside Frame. Frames in the first 2 seconds, and gaps of 0.5 s or more, are
                // left out of the average.
                double frame = clock.Elapsed.TotalSeconds - lastFrame;
                lastFrame = clock.Elapsed.TotalSeconds;
                if (now > 2.0 && frame < 0.5) { accum += frame; frames++; }
                if (accum > 2.0)
                {
                    double avg = accum / frames;
                    // An average above 1/45 s, meaning below 45 fps, lowers the scale by 0.15 with
                    // a floor of 0.55: 1.0, then 0.85, 0.70 and 0.55. Nothing here raises it
                    // again.
                    if (avg > 1.0 / 45.0 && scale > 0.55f) scale = Math.Max(0.55f, scale - 0.15f);
                    accum = 0; frames = 0;
                }
            }
        }
    }
}
