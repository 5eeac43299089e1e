/*
 * Gives the rest of the program one static entry point to OpenGL: named enum constants, direct
 * bindings for context setup and the core calls, and public static delegate fields for everything
 * newer. The delegate fields start out null. A caller must create a context with wglCreateContext,
 * make it current with wglMakeCurrent, and only then call LoadAll, which fills each field by name.
 * After that the fields are invoked like static methods. Optional WGL extensions can remain null,
 * so a caller must check them before invoking.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace JollySaver
{
    // opengl32/WGL: the OpenGL 1.1 functions by DllImport, every later one through
    // wglGetProcAddress once a context is current (LoadAll).
#pragma warning disable 0649 // the delegate fields are filled by LoadAll through reflection
    internal static class GL
    {
        /// <summary>
        /// Every DllImport below binds to this one library, so the direct calls and
        /// wglGetProcAddress come from the same OpenGL implementation.
        /// </summary>
        const string DLL = "opengl32.dll";

        public const int GL_TRIANGLES = 0x0004, GL_LEQUAL = 0x0203, GL_DEPTH_BUFFER_BIT = 0x0100, GL_COLOR_BUFFER_BIT = 0x4000,
            GL_DEPTH_TEST = 0x0B71, GL_SCISSOR_TEST = 0x0C11, GL_PACK_ALIGNMENT = 0x0D05, GL_TEXTURE_2D = 0x0DE1,
            GL_UNSIGNED_BYTE = 0x1401, GL_FLOAT = 0x1406, GL_RGBA = 0x1908, GL_BGRA = 0x80E1, GL_RGBA8 = 0x8058, GL_RGBA16F = 0x881A,
            GL_NEAREST = 0x2600, GL_LINEAR = 0x2601, GL_LINEAR_MIPMAP_LINEAR = 0x2703, GL_TEXTURE_MAG_FILTER = 0x2800,
            GL_TEXTURE_MIN_FILTER = 0x2801, GL_TEXTURE_WRAP_S = 0x2802, GL_TEXTURE_WRAP_T = 0x2803, GL_REPEAT = 0x2901,
            GL_CLAMP_TO_EDGE = 0x812F, GL_TEXTURE_MAX_ANISOTROPY_EXT = 0x84FE, GL_TEXTURE0 = 0x84C0,
            GL_ARRAY_BUFFER = 0x8892, GL_STATIC_DRAW = 0x88E4, GL_DYNAMIC_DRAW = 0x88E8,
            GL_FRAGMENT_SHADER = 0x8B30, GL_VERTEX_SHADER = 0x8B31, GL_COMPILE_STATUS = 0x8B81, GL_LINK_STATUS = 0x8B82,
            GL_READ_FRAMEBUFFER = 0x8CA8, GL_DRAW_FRAMEBUFFER = 0x8CA9, GL_FRAMEBUFFER = 0x8D40, GL_RENDERBUFFER = 0x8D41,
            GL_FRAMEBUFFER_COMPLETE = 0x8CD5, GL_COLOR_ATTACHMENT0 = 0x8CE0, GL_DEPTH_ATTACHMENT = 0x8D00,
            GL_DEPTH_COMPONENT24 = 0x81A6, GL_MAX_SAMPLES = 0x8D57;

        [DllImport(DLL)] public static extern IntPtr wglCreateContext(IntPtr dc);
        /// <summary>
        /// Returns false if the context cannot be made current on this thread, and LoadAll depends
        /// on this call succeeding first.
        /// </summary>
        [DllImport(DLL)] public static extern bool wglMakeCurrent(IntPtr dc, IntPtr ctx);
        /// <summary>
        /// The name is marshalled as an ANSI string. The result is only valid for the context
        /// current on the calling thread.
        /// </summary>
        [DllImport(DLL)] public static extern IntPtr wglGetProcAddress(string name);

        [DllImport(DLL, EntryPoint = "glClear")] public static extern void Clear(uint mask);
        [DllImport(DLL, EntryPoint = "glClearColor")] public static extern void ClearColor(float r, float g, float b, float a);
        [DllImport(DLL, EntryPoint = "glViewport")] public static extern void Viewport(int x, int y, int w, int h);
        [DllImport(DLL, EntryPoint = "glScissor")] public static extern void Scissor(int x, int y, int w, int h);
        [DllImport(DLL, EntryPoint = "glEnable")] public static extern void Enable(uint cap);
        [DllImport(DLL, EntryPoint = "glDisable")] public static extern void Disable(uint cap);
        [DllImport(DLL, EntryPoint = "glDepthFunc")] public static extern void DepthFunc(uint func);
        [DllImport(DLL, EntryPoint = "glDrawArrays")] public static extern void DrawArrays(uint mode, int first, int count);
        [DllImport(DLL, EntryPoint = "glBindTexture")] public static extern void BindTexture(uint target, uint tex);
        /// <summary>
        /// The out parameter holds a single name, so n is expected to be 1; DeleteTextures takes
        /// its ref id on the same terms.
        /// </summary>
        [DllImport(DLL, EntryPoint = "glGenTextures")] public static extern void GenTextures(int n, out uint tex);
        [DllImport(DLL, EntryPoint = "glDeleteTextures")] public static extern void DeleteTextures(int n, ref uint tex);
        /// <summary>
        /// With data set to IntPtr.Zero, GL allocates the texture storage without uploading any
        /// pixels.
        /// </summary>
        [DllImport(DLL, EntryPoint = "glTexImage2D")]
        public static extern void TexImage2D(uint target, int level, int ifmt, int w, int h, int border, uint fmt, uint type, IntPtr data);
        [DllImport(DLL, EntryPoint = "glTexParameteri")] public static extern void TexParameteri(uint target, uint name, int value);
        [DllImport(DLL, EntryPoint = "glTexParameterf")] public static extern void TexParameterf(uint target, uint name, float value);
        [DllImport(DLL, EntryPoint = "glPixelStorei")] public static extern void PixelStorei(uint name, int value);
        /// <summary>
        /// Writes w*h pixels into data, with each row padded to GL_PACK_ALIGNMENT. For example,
        /// 100x50 in GL_BGRA/GL_UNSIGNED_BYTE at alignment 4 gives 400-byte rows, which needs 20000
        /// bytes.
        /// </summary>
        [DllImport(DLL, EntryPoint = "glReadPixels")] public static extern void ReadPixels(int x, int y, int w, int h, uint fmt, uint type, IntPtr data);
        [DllImport(DLL, EntryPoint = "glGetIntegerv")] public static extern void GetIntegerv(uint name, out int value);
        [DllImport(DLL, EntryPoint = "glGetString")] static extern IntPtr GetString(uint name);
        [DllImport(DLL, EntryPoint = "glFinish")] public static extern void Finish();

        /// <summary>
        /// Copies the driver-owned NUL-terminated text into a managed string and does not free the
        /// pointer. A null pointer from GetString yields null.
        /// </summary>
        public static string Str(uint name) { return Marshal.PtrToStringAnsi(GetString(name)); }

        // Later functions, by signature
        public delegate void U(uint a);
        /// <summary>
        /// Delegates with no calling-convention attribute marshal as Winapi, which matches the
        /// stdcall GL entry points on 32-bit Windows. Each type is shared by every function with
        /// that native shape.
        /// </summary>
        public delegate void UU(uint a, uint b);
        public delegate uint RetU();
        public delegate uint URetU(uint a);
        public delegate void Gen(int n, out uint id);
        public delegate void Del(int n, ref uint id);
        public delegate void GetIv(uint obj, uint name, out int value);
        /// <summary>
        /// The StringBuilder needs a capacity of at least max, because the driver writes up to max
        /// characters including the terminator.
        /// </summary>
        public delegate void GetLog(uint obj, int max, out int len, StringBuilder log);
        public delegate int GetLoc(uint prog, string name);
        public delegate void Source(uint shader, int count, string[] src, int[] len);
        public delegate void Blit(int sx0, int sy0, int sx1, int sy1, int dx0, int dy0, int dx1, int dy1, uint mask, uint filter);
        public delegate void Data(uint target, IntPtr size, IntPtr data, uint usage);
        public delegate void DrawInst(uint mode, int first, int count, int instances);
        public delegate void FbRb(uint target, uint attach, uint rbTarget, uint rb);
        public delegate void FbTex(uint target, uint attach, uint texTarget, uint tex, int level);
        public delegate void RbStore(uint target, int samples, uint ifmt, int w, int h);
        public delegate void Uf(int loc, float x);
        public delegate void Ui(int loc, int x);
        public delegate void Uff(int loc, float x, float y);
        public delegate void Ufff(int loc, float x, float y, float z);
        /// <summary>
        /// U1 marshals the flag as one byte to match GLboolean, instead of the default four-byte
        /// BOOL.
        /// </summary>
        public delegate void UMat(int loc, int count, [MarshalAs(UnmanagedType.U1)] bool transpose, float[] m);
        public delegate void AttribPtr(uint index, int size, uint type, [MarshalAs(UnmanagedType.U1)] bool norm, int stride, IntPtr offset);
        public delegate bool Interval(int n);
        public delegate IntPtr DXOpen(IntPtr device);
        public delegate IntPtr DXRegister(IntPtr dev, IntPtr obj, uint name, uint type, uint access);
        public delegate bool DXLock(IntPtr dev, int count, IntPtr[] objs);
        public delegate bool DXUnregister(IntPtr dev, IntPtr obj);
        public delegate bool DXClose(IntPtr dev);

        /// <summary>
        /// Each field name is the GL function name without its "gl" prefix, because LoadAll builds
        /// the lookup string from it. Renaming a field changes which function gets loaded.
        /// </summary>
        public static U ActiveTexture, BindVertexArray, CompileShader, EnableVertexAttribArray, GenerateMipmap, LinkProgram, UseProgram;
        public static UU AttachShader, BindBuffer, BindFramebuffer, BindRenderbuffer, VertexAttribDivisor;
        public static RetU CreateProgram;
        public static URetU CreateShader, CheckFramebufferStatus;
        public static Gen GenBuffers, GenFramebuffers, GenRenderbuffers, GenVertexArrays;
        public static Del DeleteFramebuffers, DeleteRenderbuffers;
        public static GetIv GetShaderiv, GetProgramiv;
        public static GetLog GetShaderInfoLog, GetProgramInfoLog;
        public static GetLoc GetUniformLocation;
        public static Source ShaderSource;
        public static Blit BlitFramebuffer;
        public static Data BufferData;
        public static DrawInst DrawArraysInstanced;
        public static FbRb FramebufferRenderbuffer;
        public static FbTex FramebufferTexture2D;
        public static RbStore RenderbufferStorageMultisample;
        public static Uf Uniform1f;
        public static Ui Uniform1i;
        public static Uff Uniform2f;
        public static Ufff Uniform3f;
        public static UMat UniformMatrix4fv;
        public static AttribPtr VertexAttribPointer;
        // WGL extensions; null where the driver lacks them
        public static Interval SwapInterval;               // WGL_EXT_swap_control
        /// <summary>
        /// Looked up as "wgl" + field name + "NV"; for example, DXOpenDevice becomes
        /// wglDXOpenDeviceNV.
        /// </summary>
        public static DXOpen DXOpenDevice;                 // WGL_NV_DX_interop
        public static DXRegister DXRegisterObject;
        public static DXLock DXLockObjects, DXUnlockObjects;
        public static DXUnregister DXUnregisterObject;
        public static DXClose DXCloseDevice;

        // Fills every delegate field from the current context: "gl" + name, and the WGL
        // extensions under their own names.
        public static void LoadAll()
        {
            foreach (FieldInfo f in typeof(GL).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // GetFields also returns the public const ints as static fields, and this check
                // skips them.
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                // For example, SwapInterval maps to wglSwapIntervalEXT, DXLockObjects to
                // wglDXLockObjectsNV, and BindBuffer to glBindBuffer.
                string name = f.Name == "SwapInterval" ? "wglSwapIntervalEXT" : f.Name.StartsWith("DX") ? "wgl" + f.Name + "NV" : "gl" + f.Name;
                IntPtr p = wglGetProcAddress(name);
                // Some drivers answer 1, 2, 3 or -1 instead of null for a missing function.
                long v = p.ToInt64();
                // Pointer values from -1 to 3 leave the field null, so a missing function only
                // fails later with a NullReferenceException when it is called. Any other value is
                // wrapped in the field's own delegate type, so that type must match the native
                // signature exactly.
                f.SetValue(null, v >= -1 && v <= 3 ? null : Marshal.GetDelegateForFunctionPointer(p, f.FieldType));
            }
        }
    }
}
