/*
 * Creates a Direct3D 11 device and a flip-model DXGI swapchain in the HDR10 colour space on a
 * given window, then hands GL a framebuffer whose contents reach that swapchain each frame. Init
 * checks every output of the device's adapter for HDR10 and stops early unless one has it or force
 * is set. Otherwise it builds the swapchain, sets the colour space and static metadata, and
 * creates an intermediate texture. GL writes to that texture either directly through WGL D3D
 * interop or through a CPU readback buffer. Each frame, the caller brackets drawing with Begin and
 * End, and End copies the texture to the back buffer and presents it.
 */
using System;
using System.Runtime.InteropServices;

namespace JollySaver
{
    // D3D11 + DXGI flip-model swapchain in R10G10B10A2 with colorspace HDR10 (ST.2084).
    // Feeding it the BT.2020 PQ signal from our shader means Windows sends real HDR10 to
    // the panel - TVs map BT.2100 PQ straight up, unlike the scRGB/FP16 path.
    internal class Hdr10 : IDisposable
    {
        const uint FMT_R10G10B10A2 = 24;
        const uint CS_HDR10 = 12; // DXGI_COLOR_SPACE_RGB_FULL_G2084_NONE_P2020

        IntPtr dev, ctx, sc, back, tex, glDev, glObj;
        public string Info = "";

        // COM object: first word of the object is the vtable pointer
        static T Fn<T>(IntPtr obj, int slot) where T : class
        {
            // The vtable address is read from offset 0 of the object, and the function pointer
            // from slot * IntPtr.Size within the vtable; slot 7 in a 64-bit process is byte 56. T
            // must match that method's native signature.
            IntPtr vt = Marshal.ReadIntPtr(obj);
            IntPtr fp = Marshal.ReadIntPtr(vt, slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(fp, typeof(T));
        }

        // QueryInterface always sits in slot 0
        delegate int QIFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        static IntPtr QI(IntPtr obj, string iid)
        {
            Guid g = new Guid(iid);
            IntPtr p;
            int hr = Fn<QIFn>(obj, 0)(obj, ref g, out p);
            // A failing HRESULT yields IntPtr.Zero rather than an exception, so each caller
            // decides whether a missing interface is fatal.
            return hr < 0 ? IntPtr.Zero : p;
        }
        delegate uint RelFn(IntPtr self);
        static void Rel(ref IntPtr p)
        {
            // Slot 2 is IUnknown's Release. Zeroing the caller's field afterwards means a second
            // release of the same field does nothing.
            if (p != IntPtr.Zero) { Fn<RelFn>(p, 2)(p); p = IntPtr.Zero; }
        }

        [DllImport("d3d11.dll")]
        static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr sw, uint flags,
            IntPtr levels, uint nLevels, uint sdk, out IntPtr device, out int level, out IntPtr context);

        static void Check(int hr, string what)
        {
            // A negative HRESULT throws with its code as eight hex digits; for example,
            // -2147024809 appears as 0x80070057.
            if (hr < 0) throw new Exception(what + " failed (0x" + hr.ToString("X8") + ")");
        }

        // ---- COM structs (sequential layout matching the native structs) ----
        [StructLayout(LayoutKind.Sequential)]
        struct SWAPDESC1 { public uint Width, Height, Format; public int Stereo; public uint SampleCount,
            SampleQuality, BufferUsage, BufferCount, Scaling, SwapEffect, AlphaMode, Flags; }
        [StructLayout(LayoutKind.Sequential)]
        struct TEXDESC { public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality,
            Usage, BindFlags, CPUAccessFlags, MiscFlags; }

        public bool UsesInterop { get { return interop; } }
        uint glTex, fbo;
        bool interop;
        IntPtr staging;
        int W, H;
        /// <summary>
        /// Looked up once in Init and cached, so End does not read vtables every frame.
        /// </summary>
        PresentFn present;
        CopyFn copy;
        UpdateFn update;

        delegate int PresentFn(IntPtr self, uint sync, uint flags);
        delegate int GetBufFn(IntPtr self, uint idx, ref Guid iid, out IntPtr surf);
        delegate int CreateTexFn(IntPtr self, ref TEXDESC d, IntPtr init, out IntPtr tex);
        delegate int SetCSFn(IntPtr self, uint cs);
        delegate int CheckCSFn(IntPtr self, uint cs, out uint support);
        delegate int MetaFn(IntPtr self, uint type, uint size, byte[] data);
        delegate void CopyFn(IntPtr self, IntPtr dst, IntPtr src);
        delegate void UpdateFn(IntPtr self, IntPtr dst, uint sub, IntPtr box, IntPtr data, uint rowPitch, uint depthPitch);
        delegate int CreateSCFn(IntPtr self, IntPtr device, IntPtr hwnd, ref SWAPDESC1 d, IntPtr fs, IntPtr restrict, out IntPtr sc);
        delegate int GetParentFn(IntPtr self, ref Guid iid, out IntPtr p);
        delegate int MWAFn(IntPtr self, IntPtr hwnd, uint flags);
        delegate int GetPtrFn(IntPtr self, out IntPtr p);
        delegate int EnumFn(IntPtr self, uint i, out IntPtr p);
        delegate int DescFn(IntPtr self, IntPtr desc);

        public bool Init(IntPtr hwnd, int w, int h, float peak, Renderer r, bool force)
        {
            // W and H are kept for the readback in End. The swapchain, texture and staging buffer
            // are sized only here, at Init.
            W = w; H = h;
            int level;
            Check(D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7, out dev, out level, out ctx),
                "D3D11CreateDevice");
            IntPtr dxgiDev = QI(dev, "54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            IntPtr adapter;
            // The DXGI device interface is needed only to reach the adapter, so it is released
            // straight away.
            Check(Fn<GetPtrFn>(dxgiDev, 7)(dxgiDev, out adapter), "GetAdapter");
            Rel(ref dxgiDev);

            // is any display in HDR mode?
            bool anyHdr = false;
            IntPtr desc = Marshal.AllocHGlobal(160); // DXGI_OUTPUT_DESC1: name[32], coords, attached, monitor, rotation, enc, bitsPerColor, csSpace, r,g,b,a,white,min,max
            uint oi = 0;
            // Enumeration ends at the first failing HRESULT, which marks the end of the output
            // list. One description buffer is reused for every output.
            while (Fn<EnumFn>(adapter, 7)(adapter, oi, out var outP) >= 0)
            {
                IntPtr out1 = QI(outP, "068346e8-aaec-4b84-add7-137f513f77a1"); // IDXGIOutput1
                if (out1 != IntPtr.Zero && Fn<DescFn>(out1, 27)(out1, desc) >= 0)
                {
                    uint cs = (uint)Marshal.ReadInt32(desc, 100);
                    // The 32-bit value is reinterpreted as a float through its bytes, not
                    // converted numerically.
                    float max = BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(desc, 140)), 0);
                    string name = Marshal.PtrToStringUni(desc, 32).TrimEnd('\0');
                    Info += "display " + name + ": " + (cs == CS_HDR10 ? "HDR on" : "SDR") + ", panel peak ~" + max.ToString("0") + " nits\n";
                    if (cs == CS_HDR10) anyHdr = true;
                }
                Rel(ref out1); Rel(ref outP);
                oi++;
            }
            Marshal.FreeHGlobal(desc);
            // Returning false here leaves dev and ctx held; the caller's Dispose releases them.
            if (!anyHdr && !force)
            {
                Rel(ref adapter);
                Info += "no display has Windows HDR on -> SDR\n";
                return false;
            }

            Guid IIDFactory2 = new Guid("50c83a1c-e072-4c48-87b0-3630fa36a6d0");
            Check(Fn<GetParentFn>(adapter, 6)(adapter, ref IIDFactory2, out IntPtr factoryP), "GetParent(IDXGIFactory2)");
            Rel(ref adapter);

            var sd = new SWAPDESC1
            {
                Width = (uint)w, Height = (uint)h, Format = FMT_R10G10B10A2,
                SampleCount = 1, BufferUsage = 0x20, BufferCount = 2, Scaling = 0,
                SwapEffect = 4, AlphaMode = 0, Flags = 0
            };
            Check(Fn<CreateSCFn>(factoryP, 15)(factoryP, dev, hwnd, ref sd, IntPtr.Zero, IntPtr.Zero, out IntPtr sc1),
                "CreateSwapChainForHwnd");
            Fn<MWAFn>(factoryP, 8)(factoryP, hwnd, 3); // no window association - we handle Esc ourselves
            Rel(ref factoryP);

            // QueryInterface adds its own reference, so sc stays valid after sc1 is released.
            sc = QI(sc1, "94d99bdb-f1f8-4ab0-b236-7da0170edab1"); // IDXGISwapChain3
            Rel(ref sc1);
            if (sc == IntPtr.Zero) throw new Exception("IDXGISwapChain3 unavailable");
            uint support;
            Fn<CheckCSFn>(sc, 37)(sc, CS_HDR10, out support);
            // Missing present support only adds a warning. SetColorSpace1 on the next line is the
            // call whose failure aborts Init.
            if ((support & 1) == 0) Info += "warning: swapchain reports no HDR10 present support\n";
            Check(Fn<SetCSFn>(sc, 38)(sc, CS_HDR10), "SetColorSpace1(HDR10)");

            // HDR10 static metadata (SMPTE ST.2086 + CTA-861.3): primaries+D65, max/min lum, MaxCLL/MaxFALL
            IntPtr mIface = QI(sc, "3d585d5a-bd4a-489e-b1f4-3dbcb6452ffb"); // IDXGISwapChain4
            if (mIface != IntPtr.Zero)
            {
                // The 28-byte block holds eight 16-bit chromaticity values at offsets 0–15, a
                // 32-bit max luminance at 16, a 32-bit min luminance at 20, and 16-bit MaxCLL and
                // MaxFALL at 24 and 26. A 1000-nit peak is written as 1000 both at offset 16 and
                // as MaxCLL.
                byte[] s = new byte[28];
                ushort[] mastering = { 35400, 14600, 8500, 39850, 6550, 2300, 15635, 16450 }; // BT.2020 0.0001 units
                for (int i = 0; i < 8; i++) BitConverter.GetBytes(mastering[i]).CopyTo(s, i * 2);
                BitConverter.GetBytes((uint)peak).CopyTo(s, 16);
                BitConverter.GetBytes(50u).CopyTo(s, 20);
                BitConverter.GetBytes((ushort)peak).CopyTo(s, 24);
                BitConverter.GetBytes((ushort)400).CopyTo(s, 26);
                Fn<MetaFn>(mIface, 40)(mIface, 1 /* HDR10 */, 28, s);
                Rel(ref mIface);
            }

            Guid IIDTex = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c"); // ID3D11Texture2D
            // GL never draws into the back buffer directly. It draws into tex, which End copies
            // into buffer 0 every frame.
            Check(Fn<GetBufFn>(sc, 9)(sc, 0, ref IIDTex, out back), "GetBuffer");
            var td = new TEXDESC
            {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = FMT_R10G10B10A2,
                SampleCount = 1, SampleQuality = 0, Usage = 0, BindFlags = 0x8 | 0x20 // shader resource | RT (for interop)
            };
            Check(Fn<CreateTexFn>(dev, 5)(dev, ref td, IntPtr.Zero, out tex), "CreateTexture2D");

            present = Fn<PresentFn>(sc, 8);
            copy = Fn<CopyFn>(ctx, 47);     // CopyResource
            update = Fn<UpdateFn>(ctx, 48); // UpdateSubresource

            // try to expose the texture as a GL texture directly (WGL interop)
            if (GL.DXOpenDevice != null && GL.DXRegisterObject != null)
            {
                glDev = GL.DXOpenDevice(dev);
                if (glDev != IntPtr.Zero)
                {
                    GL.GenTextures(1, out glTex);
                    // 0x0002 is WGL_ACCESS_WRITE_DISCARD_NV. GL only writes, so prior contents need
                    // not be preserved.
                    glObj = GL.DXRegisterObject(glDev, tex, glTex, GL.GL_TEXTURE_2D, 0x0002);
                    // If registration fails, the GL texture name is deleted and glTex is reset, so
                    // the fallback below creates its own texture.
                    interop = glObj != IntPtr.Zero;
                    if (!interop) { GL.DeleteTextures(1, ref glTex); glTex = 0; }
                }
            }
            if (!interop)
            {
                // fallback: ReadPixels staging + UpdateSubresource (slower, but works everywhere)
                glTex = Renderer.MakeTexture(w, h, 0x8059, GL.GL_RGBA, 0x8368);
                // Four bytes per pixel, matching the row pitch used in End; 1920 by 1080 needs
                // 8,294,400 bytes.
                staging = Marshal.AllocHGlobal(w * h * 4);
            }

            // A registered interop object must be locked while GL uses it, so building the FBO is
            // bracketed the same way drawing is in Begin and End.
            if (interop) GL.DXLockObjects(glDev, 1, new IntPtr[] { glObj });
            fbo = r.FboForTexture(glTex);
            if (interop) GL.DXUnlockObjects(glDev, 1, new IntPtr[] { glObj });
            Info += "HDR10 swapchain " + w + "x" + h + " (BT.2020 PQ, peak " + peak + " nits), "
                + (interop ? "GL/D3D interop" : "readback copy") + "\n";
            return true;
        }

        // call each frame before drawing; returns the FBO to draw into
        public uint Begin()
        {
            // In interop mode the texture stays locked to GL from here until End, so the caller
            // must draw between the two calls and must always call End.
            if (interop) GL.DXLockObjects(glDev, 1, new IntPtr[] { glObj });
            return fbo;
        }

        public void End()
        {
            // Unlocking hands tex back to Direct3D before CopyResource reads it.
            if (interop) GL.DXUnlockObjects(glDev, 1, new IntPtr[] { glObj });
            else
            {
                GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, fbo);
                // At four bytes per pixel, an alignment of 4 adds no row padding. Each row is
                // exactly W * 4 bytes, the pitch passed to UpdateSubresource: 7680 for a width of
                // 1920.
                GL.PixelStorei(GL.GL_PACK_ALIGNMENT, 4);
                GL.ReadPixels(0, 0, W, H, GL.GL_RGBA, 0x8368, staging);
                update(ctx, tex, 0, IntPtr.Zero, staging, (uint)(W * 4), 0);
            }
            copy(ctx, back, tex);
            present(sc, 1, 0);
        }

        public void Dispose()
        {
            // GL-side objects go first: the interop object and device still refer to tex and dev.
            if (glObj != IntPtr.Zero) { GL.DXUnregisterObject(glDev, glObj); glObj = IntPtr.Zero; }
            if (glDev != IntPtr.Zero) { GL.DXCloseDevice(glDev); glDev = IntPtr.Zero; }
            // fbo and glTex are deleted through GL, so a GL context must be current when Dispose
            // runs.
            if (fbo != 0) { GL.DeleteFramebuffers(1, ref fbo); fbo = 0; }
            if (glTex != 0) { GL.DeleteTextures(1, ref glTex); glTex = 0; }
            Rel(ref back); Rel(ref tex); Rel(ref sc); Rel(ref ctx); Rel(ref dev);
            if (staging != IntPtr.Zero) { Marshal.FreeHGlobal(staging); staging = IntPtr.Zero; }
        }
    }
}
