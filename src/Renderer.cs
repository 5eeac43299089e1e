/*
 * Renders a choreographed scene of instanced meshes over a procedural backdrop into one or more
 * viewports, then grades the frame for SDR or HDR output. Init compiles three GL programs and
 * uploads eight gzip-packed meshes, so it must run on a current GL context before any Draw. Each
 * Draw renders every viewport into a multisampled half-float target, resolves it into a mipmapped
 * texture, and runs a full-screen post pass that adds bloom from those mips and tone-maps into the
 * caller's framebuffer. DrawView asks a per-aspect Choreo for poses and a palette, culls them, and
 * packs them into per-kind instance arrays that feed one instanced draw per mesh kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace JollySaver
{
    /// <summary>
    /// Owns every GL object it creates: programs, mesh buffers and the offscreen targets. It keeps
    /// scratch instance arrays and cached Choreo objects between frames, so one instance should
    /// serve one GL context.
    /// </summary>
    internal class Renderer
    {
        /// <summary>
        /// The number of mesh kinds. It sizes the mesh, instance and count arrays, and DrawView
        /// uses a kind index from Choreo.Kind to index all three.
        /// </summary>
        private const int KINDS = 8;
        /// <summary>
        /// Resource name stems, loaded as "&lt;name&gt;.mesh". The position in this array is the
        /// kind index passed to the object shader as "kind", and that shader adds the morph offset
        /// only for kinds 0, 2 and 5.
        /// </summary>
        private static readonly string[] NAMES = new[] { "santa", "tree", "elf", "ornament", "wreath", "reindeer", "sleigh", "hearth" };
        private Mesh[] meshes = new Mesh[KINDS];
        private uint objProg, bgProg;
        private uint bgVao;
        // MSAA target, resolved into an HDR colour buffer that the post pass tone-maps
        private uint msFbo, msColor, msDepth, hdrFbo, hdrTex, postProg;
        /// <summary>
        /// The size of the offscreen targets at their last creation, which EnsureTargets compares
        /// to skip rebuilding. samples is the MSAA count clamped to 0..4 at the end of Init.
        /// </summary>
        private int fbW, fbH, samples;
        private readonly Settings st;
        /// <summary>
        /// Caches uniform locations under "program:name" keys, so each name is queried from the
        /// driver only once per program.
        /// </summary>
        private Dictionary<string, int> uni = new Dictionary<string, int>();
        /// <summary>
        /// One growable float array per kind, with 20 floats (80 bytes) per instance: a 4x4 model
        /// matrix in column order, then hue, glow, morph amount and a zero pad. instN holds how
        /// many instances of each kind are filled this view.
        /// </summary>
        private float[][] inst = new float[KINDS][];
        private int[] instN = new int[KINDS];
        /// <summary>
        /// Choreo instances keyed by a quantised aspect ratio and height, so viewports of the same
        /// shape share choreography state and differently shaped ones get their own.
        /// </summary>
        private Dictionary<int, Choreo> choreos = new Dictionary<int, Choreo>();
        /// <summary>
        /// Peak display luminance in nits for the HDR path. The post shader compresses highlights
        /// toward four times this value, then hard-clips at it.
        /// </summary>
        public float PeakNits = 2000f;

        /// <summary>
        /// Starts each kind's instance array with room for 64 instances (64 × 20 floats). DrawView
        /// doubles an array whenever it runs out.
        /// </summary>
        public Renderer(Settings s) { st = s; for (int k = 0; k < KINDS; k++) inst[k] = new float[20 * 64]; }

        /// <summary>
        /// Opens an embedded resource stream and throws, naming the resource, instead of returning
        /// null when it is absent.
        /// </summary>
        private static Stream Res(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                ?? throw new Exception("missing resource " + name);

        /// <summary>
        /// Compiles one shader stage. On failure it reads up to 8192 characters of the driver's
        /// info log into the exception, so the GLSL error text reaches the caller.
        /// </summary>
        private uint Shader(uint type, string src)
        {
            uint s = GL.CreateShader(type);
            GL.ShaderSource(s, 1, new[] { src }, null);
            GL.CompileShader(s);
            int ok; GL.GetShaderiv(s, GL.GL_COMPILE_STATUS, out ok);
            if (ok == 0) { var log = new StringBuilder(8192); int len; GL.GetShaderInfoLog(s, 8192, out len, log); throw new Exception("shader compile failed:\n" + log); }
            return s;
        }

        /// <summary>
        /// Links a vertex and fragment source pair into a program and throws with the link log on
        /// failure. Compile errors surface first from Shader.
        /// </summary>
        private uint Program(string vs, string fs)
        {
            uint p = GL.CreateProgram();
            GL.AttachShader(p, Shader(GL.GL_VERTEX_SHADER, vs));
            GL.AttachShader(p, Shader(GL.GL_FRAGMENT_SHADER, fs));
            GL.LinkProgram(p);
            int ok; GL.GetProgramiv(p, GL.GL_LINK_STATUS, out ok);
            if (ok == 0) { var log = new StringBuilder(8192); int len; GL.GetProgramInfoLog(p, 8192, out len, log); throw new Exception("shader link failed:\n" + log); }
            return p;
        }

        /// <summary>
        /// The cached location for a uniform. A location of -1 for a name the program optimised
        /// away is cached too, and GL ignores uniform calls at location -1.
        /// </summary>
        private int U(uint prog, string name)
        {
            string key = prog + ":" + name;
            int loc;
            if (!uni.TryGetValue(key, out loc)) { loc = GL.GetUniformLocation(prog, name); uni[key] = loc; }
            return loc;
        }

        /// <summary>
        /// Uploads a bitmap as a mipmapped, repeating RGBA8 texture. LockBits in 32bpp ARGB gives
        /// memory ordered B,G,R,A on little-endian hosts, which is why the source format is BGRA.
        /// </summary>
        private uint Texture(Bitmap bmp)
        {
            uint tex; GL.GenTextures(1, out tex); GL.BindTexture(GL.GL_TEXTURE_2D, tex);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            GL.TexImage2D(GL.GL_TEXTURE_2D, 0, GL.GL_RGBA8, bmp.Width, bmp.Height, 0, GL.GL_BGRA, GL.GL_UNSIGNED_BYTE, data.Scan0);
            bmp.UnlockBits(data);
            GL.GenerateMipmap(GL.GL_TEXTURE_2D);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MIN_FILTER, GL.GL_LINEAR_MIPMAP_LINEAR);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAG_FILTER, GL.GL_LINEAR);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_S, GL.GL_REPEAT);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_T, GL.GL_REPEAT);
            // Requests 8× anisotropic filtering through the EXT enum, which sharpens oblique mip
            // sampling.
            GL.TexParameterf(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAX_ANISOTROPY_EXT, 8f);
            return tex;
        }

        /// <summary>
        /// Sets up all GPU state once. It compiles the object, background and post programs,
        /// creates the empty VAO both full-screen passes draw with, loads each mesh into its own
        /// VAO with vertex and instance layouts, and finally queries the supported MSAA sample
        /// count that EnsureTargets uses.
        /// </summary>
        public void Init()
        {
            // Function pointers must be loaded before the first GL call below. The object program
            // that follows reads per-vertex position, normal, auxiliary vector and material id,
            // plus five per-instance vec4s. The material id is a float, and the fragment shader
            // picks a shading branch by comparing it against half-integer thresholds, so id 12
            // lands in the "m < 12.5" fairy-light branch. Vertices with material 33 also wobble in
            // the vertex shader, scaled by the square of in_aux.x.
            GL.LoadAll();
            // ================= meshes =================
            objProg = Program(
@"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z;
    if (kind == 0 || kind == 2 || kind == 5) p += in_aux*A;
    if (in_mat > 32.5 && in_mat < 33.5) {
        float w = in_aux.x, ph = i4.x*40.0;
        p.x += w*w*0.06*sin(T*6.0 + in_pos.y*8.0 + in_pos.z*5.0 + ph);
        p.z += w*w*0.04*sin(T*5.3 + in_pos.y*7.0 + ph);
        p.y += w*0.07*sin(T*8.0 + in_pos.x*11.0 + ph);
    }
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A;
    gl_Position = proj*q;
}",
@"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a;
out vec4 frag;
const vec3 KEY = vec3(0.4472, 0.7454, 0.4969);
const vec3 KEY2 = vec3(-0.62, 0.45, 0.64);
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.15, c0*0.8, smoothstep(0.2, 1.0, y)) + c1*0.6*pow(max(R.z, 0.0), 3.0);
    e += vec3(12.0, 11.0, 9.5)*pow(max(dot(R, KEY), 0.0), 300.0);
    e += vec3(8.0, 0.8, 0.6)*pow(max(dot(R, normalize(vec3(-0.8, 0.1, 0.5))), 0.0), 160.0);   // red and green studio strips
    e += vec3(0.6, 7.0, 1.5)*pow(max(dot(R, normalize(vec3(0.8, -0.1, 0.5))), 0.0), 160.0);
    e += c1*3.0*smoothstep(0.985, 1.0, abs(sin(atan(R.y, R.x)*3.0 + T*0.4)))*smoothstep(0.0, 0.3, R.z);
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0 - k) + k))*(NdV/(NdV*(1.0 - k) + k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, KEY, vec3(1.6, 1.5, 1.35), alb, rough, metal);
    col += light(N, V, normalize(KEY2), vec3(1.0, 0.95, 0.9)*0.9, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*2.0*(1.0 + 1.2*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c1*1.4, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2, c0, N.y*0.5 + 0.5)*0.16;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
// a hot specular glint off the key lights that reaches the 2000-nit peak; tint keeps it coloured
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw) + 0.6*pow(max(dot(R, normalize(KEY2)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*30.0*sp*(1.0 + tw);
}
// sparkle: tiny glitter cells that flash to the peak
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
vec3 pick4(float h, vec3 a, vec3 b, vec3 c, vec3 d){ return h < 0.25 ? a : h < 0.5 ? b : h < 0.75 ? c : d; }
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    vec3 col;
    const vec3 RED = vec3(0.80, 0.01, 0.025), GRN = vec3(0.02, 0.55, 0.12), GLD = vec3(1.0, 0.70, 0.20), BLU = vec3(0.05, 0.20, 0.85);
    if (m < 0.5) {                                   // Santa's suit: deep velvet red with a red sheen
        col = shade(N, V, vec3(0.75, 0.01, 0.02), 0.45, 0.0) + vec3(2.2, 0.08, 0.06)*rim*0.7*pulse;
        col += glint(N, V, 60.0, v_hue, vec3(1.0, 0.25, 0.2))*0.15;
    } else if (m < 1.5) {                            // white fur, frosty sparkle
        col = shade(N, V, vec3(0.92, 0.92, 0.90), 0.8, 0.0) + vec3(0.8, 0.9, 1.1)*rim*0.35;
        col += glitter(v_obj, 90.0, 0.03, vec3(0.8, 0.9, 1.0))*0.5;
    } else if (m < 2.5) {
        col = shade(N, V, vec3(0.90, 0.64, 0.50), 0.5, 0.0) + vec3(0.9, 0.45, 0.35)*rim*0.35;
    } else if (m < 3.5) {                            // glossy black leather
        col = shade(N, V, vec3(0.015), 0.22, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0))*0.25;
    } else if (m < 4.5) {                            // polished gold
        col = shade(N, V, GLD, 0.16, 1.0) + glint(N, V, 90.0, v_hue, vec3(1.0, 0.72, 0.25))*0.8*(0.6 + 0.8*v_w);
    } else if (m < 5.5) {
        col = shade(N, V, vec3(0.01), 0.05, 0.0) + glint(N, V, 200.0, v_hue, vec3(1.0))*0.3;
    } else if (m < 6.5) {
        col = shade(N, V, vec3(0.98, 0.40, 0.40), 0.6, 0.0);
    } else if (m < 7.5) {
        col = vec3(0.08, 0.01, 0.01);
    } else if (m < 8.5) {                            // rosy nose with a shine
        col = shade(N, V, vec3(0.95, 0.30, 0.28), 0.25, 0.0) + glint(N, V, 80.0, v_hue, vec3(1.0, 0.8, 0.8))*0.3;
    } else if (m < 9.5) {                            // pine needles: rich green, frosted on top, glints of frost
        float fr = smoothstep(0.55, 0.95, N.y)*(0.5 + 0.5*h13(floor(v_obj*40.0)));
        vec3 alb = mix(vec3(0.015, 0.30, 0.07), vec3(0.85, 0.92, 0.95), fr*0.35);
        col = shade(N, V, alb, 0.5, 0.0) + vec3(0.1, 1.2, 0.3)*rim*0.35*pulse;
        col += glitter(v_obj, 70.0, 0.02, vec3(0.7, 1.0, 0.8))*0.4;
    } else if (m < 10.5) {
        col = shade(N, V, vec3(0.30, 0.15, 0.06), 0.65, 0.0);
    } else if (m < 11.5) {                           // the star: blazing gold, hits the peak
        col = shade(N, V, GLD, 0.1, 1.0) + vec3(14.0, 8.5, 1.8)*(0.75 + 0.35*kick + 0.2*sin(T*2.0));
        col += glint(N, V, 40.0, v_hue, vec3(1.0, 0.8, 0.3));
    } else if (m < 12.5) {                           // fairy-light bulbs, each its own colour, twinkling
        float h = h13(v_aux*7.31);
        vec3 lc = h < 0.2 ? vec3(12.0, 0.5, 0.4) : h < 0.4 ? vec3(0.6, 10.0, 1.2) : h < 0.6 ? vec3(12.0, 6.5, 0.6)
                : h < 0.8 ? vec3(0.8, 2.0, 12.0) : vec3(10.0, 0.6, 5.0);
        float tw = 0.35 + 0.65*smoothstep(-0.3, 0.8, sin(T*1.7 + h*40.0));
        col = lc*tw*(0.8 + 0.4*v_w) + shade(N, V, lc*0.05, 0.1, 0.0);
    } else if (m < 13.5) {                           // glossy baubles in red, green, gold and blue
        float h = h13(v_aux*3.17);
        vec3 alb = pick4(h, RED, GRN, GLD, BLU);
        col = shade(N, V, alb, 0.12, 0.85) + alb*rim*1.2*pulse + glint(N, V, 110.0, h, mix(alb, vec3(1.0), 0.3))*0.8;
    } else if (m < 14.5) {                           // gold tinsel, glittering
        col = shade(N, V, GLD, 0.3, 1.0) + glitter(v_obj, 120.0, 0.08, vec3(1.0, 0.75, 0.3)) + glint(N, V, 50.0, v_hue, GLD)*0.3;
    } else if (m < 15.5) {                           // elf green
        col = shade(N, V, vec3(0.02, 0.48, 0.10), 0.5, 0.0) + vec3(0.1, 1.6, 0.3)*rim*0.45*pulse;
    } else if (m < 16.5) {                           // elf red
        col = shade(N, V, vec3(0.80, 0.02, 0.04), 0.45, 0.0) + vec3(1.8, 0.1, 0.1)*rim*0.45*pulse;
    } else if (m < 17.5) {                           // silver caps
        col = shade(N, V, vec3(0.90, 0.91, 0.94), 0.12, 1.0) + glint(N, V, 120.0, v_hue, vec3(0.9, 0.95, 1.0))*0.6;
    } else if (m < 18.5) {                           // glass ornament: mirror-glossy colour with a glitter band and gold rings
        vec3 alb = v_hue < 0.34 ? RED : v_hue < 0.62 ? GRN : v_hue < 0.84 ? BLU : GLD;
        float y = v_obj.y + 0.11;
        float band = smoothstep(0.13, 0.11, abs(y));
        float ring = smoothstep(0.022, 0.012, abs(abs(y) - 0.20));
        float zig = smoothstep(0.03, 0.0, abs(y - 0.40 - 0.05*sin(atan(v_obj.z, v_obj.x)*10.0)));
        col = shade(N, V, alb, 0.06, 0.7) + alb*(0.25 + 1.5*rim)*pulse;
        col = mix(col, shade(N, V, vec3(0.95), 0.4, 0.0) + glitter(v_obj, 160.0, 0.18, vec3(1.0, 0.95, 0.9)), band);
        col = mix(col, shade(N, V, GLD, 0.12, 1.0) + glint(N, V, 80.0, v_hue, GLD), max(ring, zig));
        col += glint(N, V, 260.0, v_hue, vec3(1.0, 0.95, 0.9))*1.2;
    } else if (m < 19.5) {                           // satin ribbon
        col = shade(N, V, vec3(0.85, 0.01, 0.03), 0.22, 0.0) + vec3(2.5, 0.1, 0.12)*rim*0.6*pulse + glint(N, V, 50.0, v_hue, vec3(1.0, 0.3, 0.3))*0.3;
    } else if (m < 20.5) {                           // holly berries, glossy, glowing from inside
        col = shade(N, V, vec3(0.75, 0.0, 0.02), 0.06, 0.0) + vec3(2.0, 0.02, 0.05)*pow(1.0 - nv, 1.5)*0.6*pulse;
        col += glint(N, V, 160.0, v_hue, vec3(1.0, 0.8, 0.8))*0.7;
    } else if (m < 21.5) {                           // glossy holly leaves
        col = shade(N, V, vec3(0.01, 0.25, 0.05), 0.15, 0.0) + glint(N, V, 90.0, v_hue, vec3(0.6, 1.0, 0.6))*0.4;
    } else if (m < 22.5) {
        float sc = 0.5 + 0.5*sin(atan(v_obj.y, v_obj.x)*16.0)*sin(v_obj.z*50.0);
        col = shade(N, V, mix(vec3(0.22, 0.12, 0.05), vec3(0.45, 0.28, 0.12), sc), 0.7, 0.0);
    } else if (m < 23.5) {                           // reindeer fur
        col = shade(N, V, vec3(0.42, 0.21, 0.08), 0.6, 0.0) + vec3(1.0, 0.55, 0.25)*rim*0.35;
    } else if (m < 24.5) {
        col = shade(N, V, vec3(0.88, 0.75, 0.58), 0.7, 0.0) + vec3(0.6, 0.5, 0.4)*rim*0.3;
    } else if (m < 25.5) {
        col = shade(N, V, vec3(0.75, 0.62, 0.42), 0.45, 0.0);
    } else if (m < 26.5) {                           // shiny black nose and hooves
        col = shade(N, V, vec3(0.02), 0.1, 0.0) + glint(N, V, 150.0, v_hue, vec3(1.0))*0.5;
    } else if (m < 27.5) {                           // red leather harness
        col = shade(N, V, vec3(0.65, 0.01, 0.03), 0.3, 0.0) + vec3(1.5, 0.05, 0.05)*rim*0.4 + glint(N, V, 80.0, v_hue, vec3(1.0, 0.4, 0.4))*0.2;
    } else if (m < 28.5) {                           // candy-apple lacquer: deep red, mirror coat, hot glints
        col = shade(N, V, vec3(0.80, 0.0, 0.02), 0.08, 0.0) + vec3(2.5, 0.05, 0.08)*rim*0.8*pulse;
        col += glint(N, V, 200.0, v_hue, vec3(1.0, 0.85, 0.85))*1.0;
    } else if (m < 29.5) {                           // burlap sack
        float w = 0.85 + 0.15*sin(v_obj.x*140.0)*sin(v_obj.y*140.0);
        col = shade(N, V, vec3(0.55, 0.35, 0.16)*w, 0.85, 0.0);
    } else if (m < 30.5) {                           // wrapped presents, some with stripes
        float h = h13(v_aux*5.13);
        vec3 alb = pick4(h, RED, GRN, BLU, vec3(0.85, 0.05, 0.55));
        float st = step(0.5, fract((v_obj.x + v_obj.y)*10.0))*step(0.5, fract(h*7.0));
        alb = mix(alb, vec3(0.95), st*0.85);
        col = shade(N, V, alb, 0.25, 0.0) + alb*rim*0.8*pulse + glint(N, V, 70.0, h, mix(alb, vec3(1.0), 0.4))*0.3;
    } else if (m < 31.5) {                           // bricks with mortar, warmed by the fire
        vec2 uv = abs(v_on.z) > 0.5 ? v_obj.xy : abs(v_on.x) > 0.5 ? v_obj.zy : v_obj.xz;
        float row = floor(uv.y/0.11);
        vec2 bp = vec2(fract(uv.x/0.26 + 0.5*mod(row, 2.0)), fract(uv.y/0.11));
        float mortar = 1.0 - step(0.06, bp.x)*step(0.10, bp.y);
        float h = h13(vec3(floor(uv.x/0.26 + 0.5*mod(row, 2.0)), row, 3.0));
        vec3 alb = mix(mix(vec3(0.45, 0.07, 0.03), vec3(0.70, 0.18, 0.06), h), vec3(0.62, 0.58, 0.54), mortar);
        col = shade(N, V, alb, 0.85, 0.0);
        col += vec3(1.6, 0.5, 0.08)*0.25*(0.8 + 0.2*sin(T*7.0))*exp(-2.5*length(v_obj.xy - vec2(0.0, -0.75)));
    } else if (m < 32.5) {
        col = shade(N, V, vec3(0.70, 0.68, 0.64), 0.55, 0.0) + vec3(1.0, 0.4, 0.1)*0.15*exp(-2.0*length(v_obj.xy - vec2(0.0, -0.75)));
    } else if (m < 33.5) {                           // fire: hot gold at the base to red tips, flickering
        float w = clamp(v_aux.x, 0.0, 1.0);
        vec3 f = mix(vec3(12.0, 6.5, 1.0), vec3(9.0, 1.2, 0.1), smoothstep(0.1, 0.9, w));
        col = f*(0.85 + 0.25*sin(T*13.0 + v_obj.x*25.0 + v_hue*30.0))*(1.0 - 0.5*w*w)*(0.9 + 0.3*kick);
    } else if (m < 34.5) {                           // charred logs with glowing cracks
        float cr = pow(0.5 + 0.5*sin(v_obj.x*45.0 + 3.0*sin(v_obj.z*30.0 + v_obj.y*20.0)), 10.0);
        col = shade(N, V, vec3(0.10, 0.05, 0.03), 0.8, 0.0) + vec3(7.0, 1.6, 0.15)*cr*(0.7 + 0.3*sin(T*3.0 + v_obj.x*10.0)) + vec3(1.2, 0.3, 0.03)*0.4;
    } else if (m < 35.5) {                           // red knit stocking
        float k = 0.85 + 0.15*abs(sin(v_obj.y*110.0));
        col = shade(N, V, vec3(0.78, 0.01, 0.03)*k, 0.7, 0.0) + vec3(1.8, 0.05, 0.05)*rim*0.4;
    } else if (m < 36.5) {
        col = shade(N, V, vec3(0.95), 0.12, 0.0) + glint(N, V, 150.0, v_hue, vec3(1.0))*0.3;
    } else if (m < 37.5) {                           // candy cane stripes
        float s = step(0.5, fract((v_obj.x + v_obj.y + v_obj.z)*8.0));
        col = shade(N, V, mix(vec3(0.95, 0.93, 0.92), RED, s), 0.12, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0))*0.5;
    } else if (m < 38.5) {                           // sooty firebox, lit by the fire
        col = shade(N, V, vec3(0.03, 0.025, 0.02), 0.9, 0.0) + vec3(1.4, 0.45, 0.06)*0.3*(0.8 + 0.2*sin(T*8.0));
    } else {                                         // wax candle glowing near the flame
        col = shade(N, V, vec3(0.95, 0.88, 0.75), 0.4, 0.0) + vec3(1.2, 0.6, 0.15)*0.4*smoothstep(-0.2, 0.3, v_obj.y);
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}");
            // ================= background =================
            bgProg = Program(
@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }",
@"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 5; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
vec3 lightCol(float h){
    return h < 0.25 ? vec3(1.0, 0.06, 0.05) : h < 0.5 ? vec3(0.06, 1.0, 0.18) : h < 0.75 ? vec3(1.0, 0.62, 0.08) : vec3(0.15, 0.35, 1.0);
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    vec3 col = mix(c2*0.40, c0*0.10, smoothstep(-0.9, 1.0, q.y));
    float f1 = fbm(q*1.4 + vec2(T*0.02, -T*0.015));
    float f2 = fbm(q*2.6 - vec2(T*0.03, T*0.01) + f1);
    col += c0*0.10*f2*f2 + c1*0.07*pow(f1, 3.0);
    col += c1*0.018*smoothstep(0.12, 0.0, abs(fract((q.x - q.y)*0.9 + T*0.01) - 0.5) - 0.10);   // candy-ribbon bands
    col += c0*0.09*exp(-3.0*length(q - vec2(0.0, -0.8)));                                    // a warm glow from below
    // bokeh: three layers of soft coloured light discs drifting slowly
    for (int L = 0; L < 3; L++) {
        float fl = float(L);
        float sc = 2.6 + 1.9*fl;
        vec2 uv = q*sc + vec2(fl*5.1 + T*0.025*(1.0 + fl), -T*(0.02 + 0.012*fl));
        vec2 cell = floor(uv), f = fract(uv) - 0.5;
        float r = h21(cell + fl*17.0);
        if (r > 0.55) {
            float sz = 0.16 + 0.20*h21(cell + 3.1);
            vec2 jit = (vec2(h21(cell + 5.3), h21(cell + 8.9)) - 0.5)*(0.9 - 2.0*sz);
            float d = length(f - jit)/sz;
            float soft = 0.10 + 0.15*(2.0 - fl);
            float a = smoothstep(1.0, 1.0 - soft, d)*(0.75 + 0.25*smoothstep(0.6, 0.95, d));
            float tw = 0.65 + 0.35*sin(T*0.7 + r*40.0);
            col += lightCol(h21(cell + 11.0))*a*(0.08 + 0.05*fl)*tw;
        }
    }
    // falling snow: a far layer of soft dots and a near layer of six-armed flakes
    for (int S = 0; S < 2; S++) {
        float fs = float(S);
        float sc = 22.0 - 10.0*fs;
        vec2 uv = q*sc + vec2(0.5*sin(T*0.4 + q.y*3.0 + fs*2.0), T*(1.0 + 0.7*fs));
        vec2 cell = floor(uv), f = fract(uv) - 0.5;
        float h = h21(cell + 31.0*fs);
        if (h > 0.78) {
            vec2 jit = (vec2(h21(cell + 2.2), h21(cell + 6.6)) - 0.5)*0.5;
            vec2 d2 = f - jit;
            float ro = T*(0.3 + h) + h*20.0;
            d2 = mat2(cos(ro), sin(ro), -sin(ro), cos(ro))*d2;
            float d = length(d2);
            float dot_ = smoothstep(0.09, 0.0, d);
            float arms = pow(abs(cos(3.0*atan(d2.y, d2.x))), 24.0)*smoothstep(0.30, 0.02, d);
            col += vec3(0.85, 0.92, 1.0)*(dot_*0.35 + arms*0.28*fs);
        }
    }
    // a swag of fairy lights along the top
    float swW = 0.55;
    float yS = 0.46 - 0.07*sin(PI*fract(q.x/swW));
    col = mix(col, vec3(0.01, 0.04, 0.015), smoothstep(0.0035, 0.0, abs(q.y - yS)));
    float b0 = floor(q.x/0.11 + 0.5);
    for (int k = -2; k <= 2; k++) {                  // neighbours too, so the halos overlap without seams
        float bi = b0 + float(k), bx = bi*0.11;
        vec2 bc = vec2(bx, 0.46 - 0.07*sin(PI*fract(bx/swW)) - 0.02);
        float d = length(q - bc);
        float hb = fract(bi*0.25 + 0.01);
        float tw = 0.4 + 0.6*smoothstep(-0.4, 0.8, sin(T*1.6 + bi*2.3));
        col += lightCol(hb)*(smoothstep(0.016, 0.006, d)*2.5 + exp(-d*30.0)*0.30)*tw;
    }
    col *= 1.0 - 0.45*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}");
            // Post program. It samples the resolved HDR texture at base level and adds bloom from
            // three blurred mip levels (3, 4.5, 6, weighted 0.25/0.35/0.40, which sum to 1). With
            // sdr set, it applies a rational filmic curve to col×1.1 and a 1/2.2 gamma. Otherwise,
            // scene value 1.0 maps to 203 nits, highlights compress as n/(1+n/(4·peak)), colour
            // converts to BT.2020 primaries, saturation scales about luminance, values clip to
            // peak, and the result is PQ-encoded for HDR10. For example, with peak 2000 a value of
            // 10 gives 2030 nits, which compresses to about 1619.
            postProg = Program(
@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }",
@"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
vec2 uv;
vec3 blur(float lod){            // 9-tap tent on a mip level, so the wide glow has no blocky texel edges
    vec2 ts = 1.0/vec2(textureSize(hdr, int(lod)));
    vec3 s = textureLod(hdr, uv, lod).rgb*0.25;
    s += (textureLod(hdr, uv + ts*vec2(1.0, 0.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, 0.0), lod).rgb +
          textureLod(hdr, uv + ts*vec2(0.0, 1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(0.0, 1.0), lod).rgb)*0.125;
    s += (textureLod(hdr, uv + ts, lod).rgb + textureLod(hdr, uv - ts, lod).rgb +
          textureLod(hdr, uv + ts*vec2(1.0, -1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, -1.0), lod).rgb)*0.0625;
    return s;
}
void main(){
    uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = blur(3.0)*0.25 + blur(4.5)*0.35 + blur(6.0)*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}");
            // Both full-screen programs bind this attribute-less VAO. Their vertex shaders build
            // one oversized triangle from gl_VertexID, at (-1,-1), (3,-1) and (-1,3), which covers
            // the whole viewport. The background program draws a vertical gradient with two fbm
            // noise layers, bands, drifting bokeh discs, two snow layers and a lit swag along the
            // top, all driven by res, off, T and the palette colours.
            GL.GenVertexArrays(1, out bgVao);


            // Each mesh resource is gzip-compressed. It holds an ASCII tag, a vertex count, a
            // normalising scale, then 40-byte vertices: position, normal and auxiliary vector as
            // three floats each, plus one material float.
            for (int k = 0; k < NAMES.Length; k++)
            {
                Mesh m = new Mesh();
                using (GZipStream gz = new GZipStream(Res(NAMES[k] + ".mesh"), CompressionMode.Decompress))
                using (BinaryReader br = new BinaryReader(gz))
                {
                    // A wrong tag means the stream is not a mesh in this format, so loading stops
                    // with the mesh name before any counts are trusted.
                    if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "LOVM") throw new Exception("bad mesh " + NAMES[k]);
                    m.Verts = br.ReadInt32();
                    // Norm is later sent as the "norm" uniform, and the vertex shader multiplies
                    // model positions by it before the instance transform.
                    m.Norm = br.ReadSingle();
                    byte[] data = br.ReadBytes(m.Verts * 40);
                    GL.GenVertexArrays(1, out m.Vao); GL.BindVertexArray(m.Vao);
                    GL.GenBuffers(1, out m.Vbo); GL.BindBuffer(GL.GL_ARRAY_BUFFER, m.Vbo);
                    // The byte array is pinned so its address stays fixed while BufferData copies
                    // it. The handle is freed right after the copy.
                    GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
                    GL.BufferData(GL.GL_ARRAY_BUFFER, new IntPtr(data.Length), h.AddrOfPinnedObject(), GL.GL_STATIC_DRAW);
                    h.Free();
                }
                // Vertex layout at a 40-byte stride: position at 0, normal at 12, auxiliary vector
                // at 24, and the material float at 36. These match shader locations 0–3.
                GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, GL.GL_FLOAT, false, 40, new IntPtr(0));
                GL.EnableVertexAttribArray(1); GL.VertexAttribPointer(1, 3, GL.GL_FLOAT, false, 40, new IntPtr(12));
                GL.EnableVertexAttribArray(2); GL.VertexAttribPointer(2, 3, GL.GL_FLOAT, false, 40, new IntPtr(24));
                GL.EnableVertexAttribArray(3); GL.VertexAttribPointer(3, 1, GL.GL_FLOAT, false, 40, new IntPtr(36));
                // Attribute pointers capture the buffer bound at the time they are set, so the
                // instance buffer must be bound here before the loop. DrawView later refills this
                // same buffer.
                GL.GenBuffers(1, out m.InstanceVbo); GL.BindBuffer(GL.GL_ARRAY_BUFFER, m.InstanceVbo);
                // Five per-instance vec4 attributes at locations 4–8 share the 80-byte instance
                // record at offsets 0, 16, 32, 48 and 64. A divisor of 1 advances them once per
                // instance rather than per vertex. The first four form the model matrix columns
                // and the fifth carries hue, glow and morph amount.
                for (uint a = 0; a < 5; a++)
                {
                    GL.EnableVertexAttribArray(4 + a);
                    GL.VertexAttribPointer(4 + a, 4, GL.GL_FLOAT, false, 80, new IntPtr(a * 16));
                    GL.VertexAttribDivisor(4 + a, 1);
                }
                meshes[k] = m;
            }
            // Unbinding the VAO keeps later buffer binds from altering the last mesh's recorded
            // state.
            GL.BindVertexArray(0);
            { int s; GL.GetIntegerv(GL.GL_MAX_SAMPLES, out s); samples = Math.Max(0, Math.Min(4, s)); }
        }

        // (Re)creates the MSAA and HDR targets at the given size
        private void EnsureTargets(int w, int h)
        {
            // Targets are rebuilt only when the size changes or none exist yet. msFbo being 0
            // marks the first call.
            if (w == fbW && h == fbH && msFbo != 0) return;
            // Old attachments and framebuffers are deleted before regenerating, so resizing does
            // not accumulate GPU memory.
            if (msFbo != 0) { GL.DeleteFramebuffers(1, ref msFbo); GL.DeleteFramebuffers(1, ref hdrFbo); GL.DeleteRenderbuffers(1, ref msColor); GL.DeleteRenderbuffers(1, ref msDepth); GL.DeleteTextures(1, ref hdrTex); }
            fbW = w; fbH = h;
            int s = samples;
            // Above 9,000,000 pixels the sample count drops to at most 2. A 3840×2160 target
            // (about 8.3 million pixels) keeps its full count, while 5120×2880 (about 14.7
            // million) uses 2.
            if ((long)w * h > 9000000) s = Math.Min(s, 2);          // very large targets use at most 2 samples to stay fast
            GL.GenRenderbuffers(1, out msColor); GL.BindRenderbuffer(GL.GL_RENDERBUFFER, msColor);
            // Half-float colour storage keeps scene values above 1.0, such as the emissive fire
            // and glints, intact for the later tone mapping. An 8-bit target would clip them.
            GL.RenderbufferStorageMultisample(GL.GL_RENDERBUFFER, s, GL.GL_RGBA16F, w, h);
            GL.GenRenderbuffers(1, out msDepth); GL.BindRenderbuffer(GL.GL_RENDERBUFFER, msDepth);
            GL.RenderbufferStorageMultisample(GL.GL_RENDERBUFFER, s, GL.GL_DEPTH_COMPONENT24, w, h);
            GL.GenFramebuffers(1, out msFbo); GL.BindFramebuffer(GL.GL_FRAMEBUFFER, msFbo);
            GL.FramebufferRenderbuffer(GL.GL_FRAMEBUFFER, GL.GL_COLOR_ATTACHMENT0, GL.GL_RENDERBUFFER, msColor);
            GL.FramebufferRenderbuffer(GL.GL_FRAMEBUFFER, GL.GL_DEPTH_ATTACHMENT, GL.GL_RENDERBUFFER, msDepth);
            // An incomplete framebuffer, for example from an unsupported sample count or format,
            // fails here instead of producing silent black frames.
            if (GL.CheckFramebufferStatus(GL.GL_FRAMEBUFFER) != GL.GL_FRAMEBUFFER_COMPLETE) throw new Exception("MSAA framebuffer incomplete");
            // single-sample HDR colour the post pass tone-maps (resolve target); mipmapped so
            // the bloom reads progressively wider blurs of it
            GL.GenTextures(1, out hdrTex); GL.BindTexture(GL.GL_TEXTURE_2D, hdrTex);
            // The HDR texture gets its full mip chain allocated here. Draw regenerates the mip
            // contents each frame after the resolve, and the bloom samples up to level 6.
            GL.TexImage2D(GL.GL_TEXTURE_2D, 0, GL.GL_RGBA16F, w, h, 0, GL.GL_RGBA, GL.GL_FLOAT, IntPtr.Zero);
            GL.GenerateMipmap(GL.GL_TEXTURE_2D);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MIN_FILTER, GL.GL_LINEAR_MIPMAP_LINEAR);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAG_FILTER, GL.GL_LINEAR);
            // Clamping stops bloom taps near the edges from wrapping to the opposite side of the
            // frame.
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_S, GL.GL_CLAMP_TO_EDGE);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_WRAP_T, GL.GL_CLAMP_TO_EDGE);
            // This leaves hdrFbo bound as the current framebuffer unbound again (0), because
            // FboForTexture resets the binding.
            hdrFbo = FboForTexture(hdrTex);
        }

        // An FBO that renders (linear-light or HDR) into the given texture
        public uint FboForTexture(uint tex)
        {
            // Attaches level 0 of the texture as the only colour target, with no depth. The
            // binding is restored to 0 before returning, so callers must bind the returned FBO
            // themselves.
            uint f; GL.GenFramebuffers(1, out f); GL.BindFramebuffer(GL.GL_FRAMEBUFFER, f);
            GL.FramebufferTexture2D(GL.GL_FRAMEBUFFER, GL.GL_COLOR_ATTACHMENT0, GL.GL_TEXTURE_2D, tex, 0);
            if (GL.CheckFramebufferStatus(GL.GL_FRAMEBUFFER) != GL.GL_FRAMEBUFFER_COMPLETE) throw new Exception("output framebuffer incomplete");
            GL.BindFramebuffer(GL.GL_FRAMEBUFFER, 0);
            return f;
        }

        /// <summary>
        /// Allocates an uninitialised 2D texture of the given format. Its filters use no mipmaps,
        /// so it is complete with only level 0.
        /// </summary>
        public static uint MakeTexture(int w, int h, uint ifmt, uint fmt, uint type)
        {
            uint t; GL.GenTextures(1, out t); GL.BindTexture(GL.GL_TEXTURE_2D, t);
            GL.TexImage2D(GL.GL_TEXTURE_2D, 0, (int)ifmt, w, h, 0, fmt, type, IntPtr.Zero);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MIN_FILTER, GL.GL_LINEAR);
            GL.TexParameteri(GL.GL_TEXTURE_2D, GL.GL_TEXTURE_MAG_FILTER, GL.GL_LINEAR);
            return t;
        }

        // Renders every viewport into the MSAA target at the scaled size, resolves it into
        // the HDR texture, then tone-maps that with bloom into the output target
        public void Draw(int w, int h, List<Rectangle> vps, double t, uint target, float scale, bool hdr, bool flipY)
        {
            // The render size is the output size times scale, floored to at least 2×2. For
            // example, 1920×1080 at scale 0.5 renders at 960×540, and the post pass then upsamples
            // into the full w×h target.
            int tw = Math.Max(2, (int)(w * scale)), th = Math.Max(2, (int)(h * scale));
            EnsureTargets(tw, th);
            GL.BindFramebuffer(GL.GL_FRAMEBUFFER, msFbo);
            GL.Viewport(0, 0, tw, th);
            GL.ClearColor(0f, 0f, 0f, 1f);
            // The whole MSAA target, colour and depth, is cleared once. Each viewport then draws
            // only inside its scissor rectangle, so the full-screen background of one view cannot
            // paint over another.
            GL.Clear(GL.GL_COLOR_BUFFER_BIT | GL.GL_DEPTH_BUFFER_BIT);
            GL.Enable(GL.GL_SCISSOR_TEST);
            foreach (Rectangle vp in vps)
            {
                // Viewport rectangles come in output pixels and are scaled to render pixels. Both
                // edges are truncated separately, so adjacent viewports share a boundary without
                // gaps or overlap.
                int x0 = (int)(vp.X * scale), y0 = (int)(vp.Y * scale),
                    x1 = (int)((vp.X + vp.Width) * scale), y1 = (int)((vp.Y + vp.Height) * scale);
                GL.Viewport(x0, y0, x1 - x0, y1 - y0);
                GL.Scissor(x0, y0, x1 - x0, y1 - y0);
                DrawView(x0, y0, x1 - x0, y1 - y0, t);
            }
            GL.Disable(GL.GL_SCISSOR_TEST);
            // The blit resolves the multisampled colour into the single-sample HDR texture at the
            // same size. Because no scaling happens, NEAREST filtering is valid and exact.
            GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, msFbo);
            GL.BindFramebuffer(GL.GL_DRAW_FRAMEBUFFER, hdrFbo);
            GL.BlitFramebuffer(0, 0, tw, th, 0, 0, tw, th, GL.GL_COLOR_BUFFER_BIT, GL.GL_NEAREST);
            GL.ActiveTexture(GL.GL_TEXTURE0); GL.BindTexture(GL.GL_TEXTURE_2D, hdrTex);
            // Mips are rebuilt from the freshly resolved image every frame. Without this step the
            // bloom would read stale or empty levels.
            GL.GenerateMipmap(GL.GL_TEXTURE_2D);                            // mip levels the bloom reads
            GL.BindFramebuffer(GL.GL_FRAMEBUFFER, target);
            GL.Viewport(0, 0, w, h);
            // Depth testing was left on by DrawView. It is turned off so the full-screen triangle
            // is not rejected by a depth buffer that the target may not even have.
            GL.Disable(GL.GL_DEPTH_TEST);
            GL.UseProgram(postProg);
            GL.Uniform1i(U(postProg, "hdr"), 0);
            GL.Uniform2f(U(postProg, "outRes"), w, h);
            // The shader flag means SDR, so it is the inverse of the hdr argument.
            GL.Uniform1i(U(postProg, "sdr"), hdr ? 0 : 1);
            GL.Uniform1i(U(postProg, "flipY"), flipY ? 1 : 0);
            GL.Uniform1f(U(postProg, "peak"), PeakNits);
            // Saturation is only read in the HDR branch of the post shader. The SDR curve ignores
            // it.
            GL.Uniform1f(U(postProg, "sat"), 1.28f);
            // Bloom strength pulses with the beat: 0.08 plus 0.05 times whatever Choreo.Beat
            // returns for this time.
            GL.Uniform1f(U(postProg, "bloomAmt"), 0.08f + 0.05f * Choreo.Beat((float)t));
            GL.BindVertexArray(bgVao);
            GL.DrawArrays(GL.GL_TRIANGLES, 0, 3);
            GL.BindVertexArray(0);
        }

        // The choreographed scene for one viewport, drawn into the MSAA target
        private void DrawView(int ox, int oy, int w, int h, double t)
        {
            // Guarding the height against 0 keeps the aspect finite for degenerate viewports.
            float asp = (float)w / Math.Max(1, h);
            // Quantises the aspect to thousandths and the height to 8-pixel steps, capped at 999,
            // then packs both into one int. For example, a 1.7778 aspect at 1080 pixels high gives
            // 1778×1000 + 135 = 1778135.
            int key = (int)Math.Round(asp * 1000) * 1000 + Math.Min(999, h / 8);
            Choreo co;
            // A Choreo is built lazily for each new shape key and reused on later frames, so its
            // state carries over between frames for that shape.
            if (!choreos.TryGetValue(key, out co)) { co = new Choreo(asp, st); choreos[key] = co; }
            // The palette holds nine floats, read as three RGB colours c0, c1 and c2. Both the
            // background and the object shaders receive the same three.
            float[] pal = co.Palette(t);
            Pose[] pose; float zr;
            // Evaluate fills pose with n entries. zr scales how far the camera orbits below.
            int n = co.Evaluate(t, out pose, out zr);
            // With depth testing off, the background writes no depth, so the cleared depth remains
            // for the actors drawn after it.
            GL.Disable(GL.GL_DEPTH_TEST);
            GL.UseProgram(bgProg);
            GL.Uniform2f(U(bgProg, "res"), w, h);
            // The shader subtracts this offset from gl_FragCoord, so its coordinates are local to
            // this viewport rather than to the whole target.
            GL.Uniform2f(U(bgProg, "off"), ox, oy);
            // Wrapping time at 10000 seconds keeps float precision in the shader's sin(T·k) terms.
            // It causes a jump once per wrap.
            GL.Uniform1f(U(bgProg, "T"), (float)(t % 10000));
            GL.Uniform3f(U(bgProg, "c0"), pal[0], pal[1], pal[2]);
            GL.Uniform3f(U(bgProg, "c1"), pal[3], pal[4], pal[5]);
            GL.Uniform3f(U(bgProg, "c2"), pal[6], pal[7], pal[8]);
            GL.BindVertexArray(bgVao);
            GL.DrawArrays(GL.GL_TRIANGLES, 0, 3);
            // camera
            float tt = (float)t;
            float camD = Choreo.CAM_D;
            // The eye orbits on slow sinusoids in x and y and pulls back in z, with every
            // excursion scaled by zr, while always looking at the origin.
            V3 eye = new V3(1.1f * zr * (float)Math.Sin(tt * 0.23), 0.6f * zr * (float)Math.Sin(tt * 0.17 + 1), camD + 0.3f * zr);
            float[] view = M4.LookAt(eye, new V3(0f, 0f, 0f), new V3(0f, 1f, 0f));
            // This field of view makes a half-height of 1 at distance camD exactly fill the view
            // vertically, since tan(fov/2) = 1/camD.
            float fov = 2 * (float)Math.Atan(1 / camD);
            float[] proj = M4.Perspective(fov, asp, 0.1f, 30f);
            float[] vp = M4.Mul(proj, view);
            // Counts are reset per view because the instance arrays are shared by all viewports in
            // a frame and are uploaded before the next view refills them.
            for (int k = 0; k < KINDS; k++) instN[k] = 0;
            for (int i = 0; i < n; i++)
            {
                Pose p = pose[i];
                // Near-zero scales are dropped so collapsed actors cost no draw work.
                if (p.S < 0.001f) continue;
                int k = co.Kind[i];
                float s = p.S * co.KindSize(k);
                // Only the actor's centre is projected, into clip x, y and w, using the
                // column-major view-projection matrix.
                float cx = vp[0] * p.P.X + vp[4] * p.P.Y + vp[8] * p.P.Z + vp[12];
                float cy = vp[1] * p.P.X + vp[5] * p.P.Y + vp[9] * p.P.Z + vp[13];
                float cw = vp[3] * p.P.X + vp[7] * p.P.Y + vp[11] * p.P.Z + vp[15];
                // A clip w below 0.15 means the centre is behind or very near the eye. Skipping it
                // avoids dividing by a tiny or negative w in the bounds test.
                if (cw < 0.15f) continue;
                // The allowed NDC range grows beyond 1 in proportion to the actor's scaled size
                // over its depth, so actors whose centre is off-screen but whose body still
                // overlaps the view are kept. The x bound is divided by the aspect to match the
                // horizontal NDC scale.
                float rx = 1 + 2.6f * s * 1.6f / cw * camD / asp, ry = 1 + 2.6f * s * 1.6f / cw * camD;
                if (Math.Abs(cx / cw) > rx || Math.Abs(cy / cw) > ry) continue;
                // The instance array doubles when full, so a kind's capacity goes 64, 128, 256
                // instances and is kept across frames.
                if (inst[k].Length < (instN[k] + 1) * 20) Array.Resize(ref inst[k], inst[k].Length * 2);
                float[] a = inst[k]; int o = instN[k] * 20;
                Q q = p.R;
                // These are the standard unit-quaternion products used to build a rotation matrix.
                // The quaternion is assumed to be normalised, since no normalisation happens here.
                float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z, xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z, wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;
                // Writes the rotation matrix column by column, each column multiplied by the
                // uniform scale s. GL reads these as mat4 columns i0, i1 and i2, with a zero w.
                a[o] = (1 - 2 * (yy + zz)) * s; a[o + 1] = 2 * (xy + wz) * s; a[o + 2] = 2 * (xz - wy) * s; a[o + 3] = 0;
                a[o + 4] = 2 * (xy - wz) * s; a[o + 5] = (1 - 2 * (xx + zz)) * s; a[o + 6] = 2 * (yz + wx) * s; a[o + 7] = 0;
                a[o + 8] = 2 * (xz + wy) * s; a[o + 9] = 2 * (yz - wx) * s; a[o + 10] = (1 - 2 * (xx + yy)) * s; a[o + 11] = 0;
                // The fourth column is the translation, with w = 1, giving a full model matrix
                // that the vertex shader premultiplies by view.
                a[o + 12] = p.P.X; a[o + 13] = p.P.Y; a[o + 14] = p.P.Z; a[o + 15] = 1;
                // Hue steps by 0.618 per actor index modulo 1, so consecutive actors get
                // well-spread values: index 1 gives 0.618, index 2 gives 0.236, index 3 gives
                // 0.854. Glow becomes v_w in the shader, and A scales the in_aux morph offset for
                // the morphing kinds.
                a[o + 16] = i * 0.618f % 1; a[o + 17] = p.Glow; a[o + 18] = p.A; a[o + 19] = 0;
                instN[k]++;
            }
            // actors are drawn in linear light; the post pass grades the whole frame at once
            GL.Enable(GL.GL_DEPTH_TEST);
            // LEQUAL lets fragments at equal depth pass against the cleared buffer and against
            // coincident surfaces.
            GL.DepthFunc(GL.GL_LEQUAL);
            GL.UseProgram(objProg);
            GL.UniformMatrix4fv(U(objProg, "view"), 1, false, view);
            GL.UniformMatrix4fv(U(objProg, "proj"), 1, false, proj);
            GL.Uniform1f(U(objProg, "T"), (float)(t % 10000));
            // The beat kick is scaled down to 30% here, whereas the bloom in Draw uses the raw
            // beat.
            GL.Uniform1f(U(objProg, "kick"), 0.3f * Choreo.Beat((float)t));
            // camD also drives the shader's distance fade, which dims fragments from 0.8 to 3.0
            // units beyond camD down to 35%.
            GL.Uniform1f(U(objProg, "camD"), camD);
            GL.Uniform3f(U(objProg, "c0"), pal[0], pal[1], pal[2]);
            GL.Uniform3f(U(objProg, "c1"), pal[3], pal[4], pal[5]);
            GL.Uniform3f(U(objProg, "c2"), pal[6], pal[7], pal[8]);
            for (int k = 0; k < KINDS; k++)
            {
                if (instN[k] == 0) continue;
                Mesh m = meshes[k];
                GL.BindVertexArray(m.Vao);
                // The instance buffer is rebound explicitly because BufferData targets the current
                // ARRAY_BUFFER binding, which the VAO bind does not set.
                GL.BindBuffer(GL.GL_ARRAY_BUFFER, m.InstanceVbo);
                GCHandle gh = GCHandle.Alloc(inst[k], GCHandleType.Pinned);
                // Only the filled part, at 80 bytes per instance, is uploaded. Reallocating with
                // DYNAMIC_DRAW each view replaces the previous view's data.
                GL.BufferData(GL.GL_ARRAY_BUFFER, new IntPtr(instN[k] * 80), gh.AddrOfPinnedObject(), GL.GL_DYNAMIC_DRAW);
                gh.Free();
                // The kind selects whether the vertex shader applies the morph offset, which
                // happens only for kinds 0, 2 and 5.
                GL.Uniform1i(U(objProg, "kind"), k);
                GL.Uniform1f(U(objProg, "norm"), m.Norm);
                // One instanced draw per kind covers every visible actor of that mesh.
                GL.DrawArraysInstanced(GL.GL_TRIANGLES, 0, m.Verts, instN[k]);
            }
            GL.BindVertexArray(0);
        }

        // Reads the framebuffer back into a bitmap
        public Bitmap ReadBack(uint fbo, int w, int h)
        {
            // Reads from the given framebuffer's colour attachment. A pack alignment of 1 removes
            // row padding assumptions, although 4-byte pixels are already aligned.
            GL.BindFramebuffer(GL.GL_READ_FRAMEBUFFER, fbo);
            GL.PixelStorei(GL.GL_PACK_ALIGNMENT, 1);
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // BGRA unsigned bytes match the memory order of a 32bpp ARGB bitmap on little-endian
            // hosts, so no per-pixel swizzle is needed.
            GL.ReadPixels(0, 0, w, h, GL.GL_BGRA, GL.GL_UNSIGNED_BYTE, d.Scan0);
            bmp.UnlockBits(d);
            // GL rows start at the bottom. Rotating 180° and then mirroring in X nets out to a
            // vertical flip, which puts row 0 at the top.
            bmp.RotateFlip(RotateFlipType.Rotate180FlipX);   // GL bottom-up -> top-down
            return bmp;
        }
    }
}
