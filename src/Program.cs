/*
 * Holds the GLSL 330 source for a three-stage renderer. ObjVS and ObjFS draw instanced meshes into
 * linear scene light. BgVS and BgFS paint a full-screen procedural backdrop. PostFS reads that
 * light from the `hdr` texture, adds bloom and writes either tone-mapped, gamma-encoded SDR or
 * PQ-encoded HDR10. The object and background fragment shaders share the uniforms `T` (time) and
 * the palette `c0`, `c1`, `c2`, so the backdrop and the lit objects move and tint together. PostFS
 * samples `hdr` at mip levels up to 6, so those levels must exist before the post pass runs.
 */
namespace JollySaver {
    /// <summary>
    /// Every member is a `const string`, so C# bakes each shader text into the code that references
    /// it at compile time. Each text is a verbatim string, so its line breaks reach the GLSL
    /// compiler as written. Inside these strings a double quote would have to be doubled; none of
    /// the shaders contain one.
    /// </summary>
    internal static class Shaders {
        /// <summary>
        /// Instanced vertex stage. Attributes 0–3 are per vertex: position, normal, an auxiliary
        /// vector and a float material id. Attributes 4–7 carry the model matrix as four columns,
        /// and `i4` packs hue (x), a weight passed on as `v_w` (y) and an amplitude `A` (z). For
        /// `kind` 0, 2 or 5, `A` pushes each vertex along `in_aux`. Material 33 is the fire: it
        /// sways by `in_aux.x` squared on x and z and linearly on y. For example, with w = 0.5 the
        /// x sway is 0.25·0.06 = 0.015. The position is scaled by `norm` before the model matrix,
        /// and outputs are in view space.
        /// </summary>
        public const string ObjVS = @"#version 330 core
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
}";
        /// <summary>
        /// Object fragment stage. The flat `v_mat` picks a material through half-offset thresholds
        /// (m &lt; 0.5, m &lt; 1.5, …), so a whole-number id lands in its branch even with float
        /// error; any id above 38.5 falls to the final branch. `shade` sums four directional
        /// lights, each a GGX microfacet term with Schlick Fresnel and a Smith-style shadowing
        /// factor using k = a/2. It then adds an environment reflection and a palette ambient.
        /// `glint` and `glitter` add values of roughly 30 and 28 so highlights exceed 1.0 and reach
        /// the post pass bright. `pulse` = 1 + 0.8·kick + 0.8·v_w, for example 1.6 when kick = 0.5
        /// and v_w = 0.25. Depth past `camD` + 0.8 fades smoothly to 35 % by `camD` + 3.0.
        /// </summary>
        public const string ObjFS = @"#version 330 core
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
}";
        /// <summary>
        /// Attribute-free full-screen triangle. Vertex ids 0, 1 and 2 become (−1,−1), (3,−1) and
        /// (−1,3), one triangle whose overlap with clip space is the whole viewport. Draw it with
        /// exactly three vertices and no vertex buffer; any other id lands on (−1,−1).
        /// </summary>
        public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";
        /// <summary>
        /// Procedural backdrop. `off` removes the viewport origin, then `q` is centred and divided
        /// by height, so q.y spans ±0.5 and q.x spans ±0.5·aspect. The layers are added in order: a
        /// palette gradient, two stacked fbm clouds, diagonal ribbons, a low glow, three bokeh
        /// layers (cells with hash &gt; 0.55 get a disc), two snow layers (hash &gt; 0.78), then a
        /// swag of bulbs every 0.11 units along a sag of 0.07 per 0.55 width. Each bulb's colour
        /// comes from fract(bi·0.25 + 0.01): bi 0 gives 0.01 (red), 1 gives 0.26 (green), 2 gives
        /// 0.51 (amber) and 3 gives 0.76 (blue). The last step is a vignette, which at q = (0.5,
        /// 0.5) scales by 1 − 0.45·0.32 ≈ 0.86.
        /// </summary>
        public const string BgFS = @"#version 330 core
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
}";
        /// <summary>
        /// Post pass. `uv` comes from `gl_FragCoord`/`outRes`, flipped when `flipY` is 1. Bloom
        /// mixes 9-tap tent blurs from mip 3, 4.5 and 6; the tap weights (0.25 + 4·0.125 +
        /// 4·0.0625) and the level weights (0.25 + 0.35 + 0.40) each sum to 1. When `sdr` is 1, the
        /// colour is scaled by 1.1, passed through a rational filmic curve, clamped and raised to
        /// 1/2.2. Otherwise 1.0 maps to 203 nits and a roll-off approaches 4·`peak`; with peak
        /// 1000, 203 becomes about 193. The matrix converts BT.709 to BT.2020 primaries, `sat`
        /// scales chroma around BT.2020 luma, values are capped at `peak` and the SMPTE ST 2084
        /// curve encodes them over 10000 nits.
        /// </summary>
        public const string PostFS = @"#version 330 core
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
}";
    }
}
