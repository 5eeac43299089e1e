/* Plain stand-in for Windows' d3d11.dll and the DXGI objects reached from it, so that JollySaver's
 * HDR10 path (Hdr10.cs) runs under Mono. It is not part of the product, and it draws nothing.
 * Each object is a COM object whose vtable fills only the slots Hdr10.cs calls. Textures hold their
 * bytes, UpdateSubresource and CopyResource move them, and Present counts frames. There is one
 * output; it is in HDR mode (colour space HDR10) only while STUB_DISPLAY_HDR=1. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOINTERFACE ((int32_t)0x80004002)
#define DXGI_ERROR_NOT_FOUND ((int32_t)0x887A0002)
#define CS_HDR10 12

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID IID_DXGIDevice = { 0x54ec77fa, 0x1377, 0x44e6, { 0x8c, 0x32, 0x88, 0xfd, 0x5f, 0x44, 0xc8, 0x4c } };
static const GUID IID_DXGIOutput6 = { 0x068346e8, 0xaaec, 0x4b84, { 0xad, 0xd7, 0x13, 0x7f, 0x51, 0x3f, 0x77, 0xa1 } };
static const GUID IID_SwapChain3 = { 0x94d99bdb, 0xf1f8, 0x4ab0, { 0xb2, 0x36, 0x7d, 0xa0, 0x17, 0x0e, 0xda, 0xb1 } };
static const GUID IID_SwapChain4 = { 0x3d585d5a, 0xbd4a, 0x489e, { 0xb1, 0xf4, 0x3d, 0xbc, 0xb6, 0x45, 0x2f, 0xfb } };

typedef struct Obj Obj;
struct Obj {
    void **vtbl;
    int refs;
    Obj *held;              /* an object this one keeps a reference on (a swap chain's back buffer) */
    uint32_t w, h;          /* textures */
    uint8_t *bytes;         /* textures: 4 bytes a pixel */
    long frames;            /* swap chains */
};

static Obj *make(void **vtbl)
{
    Obj *o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    o->refs = 1;
    return o;
}

static uint32_t Release(Obj *o)
{
    uint32_t left = (uint32_t)--o->refs;
    if (left == 0) {
        if (o->held) Release(o->held);
        free(o->bytes);
        free(o);
    }
    return left;
}

/* QueryInterface for objects that are their own further interfaces */
static int32_t self_if(Obj *o, const GUID *iid, const GUID *a, const GUID *b, Obj **out)
{
    if (memcmp(iid, a, sizeof *iid) && (!b || memcmp(iid, b, sizeof *iid))) { *out = NULL; return E_NOINTERFACE; }
    o->refs++;
    *out = o;
    return S_OK;
}

static int32_t no_if(Obj *o, const GUID *iid, Obj **out) { (void)o; (void)iid; *out = NULL; return E_NOINTERFACE; }

/* ---- texture ---- */
static void *tex_vt[3] = { no_if, NULL, Release };

static Obj *texture(uint32_t w, uint32_t h)
{
    Obj *t = make(tex_vt);
    t->w = w; t->h = h;
    t->bytes = calloc((size_t)w * h, 4);
    return t;
}

/* ---- output: IDXGIOutput6 ---- */
static int32_t out_qi(Obj *o, const GUID *iid, Obj **out) { return self_if(o, iid, &IID_DXGIOutput6, NULL, out); }

/* DXGI_OUTPUT_DESC1: DeviceName (32 UTF-16 units) at 0, ColorSpace at 100, MaxLuminance at 140 */
static int32_t out_desc1(Obj *o, uint8_t *d)
{
    static const char name[] = "\\\\.\\DISPLAY1";
    int hdr = getenv("STUB_DISPLAY_HDR") && strcmp(getenv("STUB_DISPLAY_HDR"), "1") == 0;
    uint32_t cs = hdr ? CS_HDR10 : 0;
    float max = hdr ? 1000.0f : 270.0f;
    (void)o;
    memset(d, 0, 148);
    for (size_t i = 0; i < sizeof name; i++) { d[2 * i] = (uint8_t)name[i]; d[2 * i + 1] = 0; }
    memcpy(d + 100, &cs, 4);
    memcpy(d + 140, &max, 4);
    return S_OK;
}

static void *out_vt[28] = { out_qi, NULL, Release, [27] = out_desc1 };

/* ---- swap chain: IDXGISwapChain1 to 4 ---- */
static int32_t sc_qi(Obj *o, const GUID *iid, Obj **out) { return self_if(o, iid, &IID_SwapChain3, &IID_SwapChain4, out); }
static int32_t sc_present(Obj *o, uint32_t sync, uint32_t flags) { (void)sync; (void)flags; o->frames++; return S_OK; }

static int32_t sc_getbuffer(Obj *o, uint32_t idx, const GUID *iid, Obj **out)
{
    (void)idx; (void)iid;
    o->held->refs++;
    *out = o->held;
    return S_OK;
}

static int32_t sc_check_cs(Obj *o, uint32_t cs, uint32_t *support) { (void)o; *support = cs == CS_HDR10 ? 1 : 0; return S_OK; }
static int32_t sc_set_cs(Obj *o, uint32_t cs) { (void)o; return cs == CS_HDR10 ? S_OK : E_NOINTERFACE; }
static int32_t sc_metadata(Obj *o, uint32_t type, uint32_t size, const void *data) { (void)o; (void)type; (void)size; (void)data; return S_OK; }

static void *sc_vt[41] = { sc_qi, NULL, Release, [8] = sc_present, [9] = sc_getbuffer,
                           [37] = sc_check_cs, [38] = sc_set_cs, [40] = sc_metadata };

/* ---- factory: IDXGIFactory2 ---- */
typedef struct { uint32_t w, h; } SwapDesc;  /* the leading fields of DXGI_SWAP_CHAIN_DESC1 */

static int32_t fac_mwa(Obj *o, void *hwnd, uint32_t flags) { (void)o; (void)hwnd; (void)flags; return S_OK; }

static int32_t fac_create_sc(Obj *o, Obj *dev, void *hwnd, const SwapDesc *d, void *fs, void *restrict_to, Obj **out)
{
    (void)o; (void)dev; (void)hwnd; (void)fs; (void)restrict_to;
    Obj *sc = make(sc_vt);
    sc->held = texture(d->w, d->h);
    *out = sc;
    return S_OK;
}

static void *fac_vt[16] = { no_if, NULL, Release, [8] = fac_mwa, [15] = fac_create_sc };

/* ---- adapter ---- */
static int32_t ad_parent(Obj *o, const GUID *iid, Obj **out) { (void)o; (void)iid; *out = make(fac_vt); return S_OK; }

static int32_t ad_enum(Obj *o, uint32_t i, Obj **out)
{
    (void)o;
    if (i > 0) { *out = NULL; return DXGI_ERROR_NOT_FOUND; }
    *out = make(out_vt);
    return S_OK;
}

static void *ad_vt[8] = { no_if, NULL, Release, [6] = ad_parent, [7] = ad_enum };

/* ---- IDXGIDevice ---- */
static int32_t dd_adapter(Obj *o, Obj **out) { (void)o; *out = make(ad_vt); return S_OK; }
static void *dd_vt[8] = { no_if, NULL, Release, [7] = dd_adapter };

/* ---- device ---- */
typedef struct { uint32_t w, h; } TexDesc;  /* the leading fields of D3D11_TEXTURE2D_DESC */

static int32_t dev_qi(Obj *o, const GUID *iid, Obj **out)
{
    (void)o;
    if (memcmp(iid, &IID_DXGIDevice, sizeof *iid)) { *out = NULL; return E_NOINTERFACE; }
    *out = make(dd_vt);
    return S_OK;
}

static int32_t dev_create_tex(Obj *o, const TexDesc *d, const void *init, Obj **out)
{
    (void)o; (void)init;
    *out = texture(d->w, d->h);
    return S_OK;
}

static void *dev_vt[6] = { dev_qi, NULL, Release, [5] = dev_create_tex };

/* ---- immediate context ---- */
static void ctx_copy(Obj *o, Obj *dst, Obj *src)
{
    (void)o;
    if (dst->w == src->w && dst->h == src->h) memcpy(dst->bytes, src->bytes, (size_t)dst->w * dst->h * 4);
}

static void ctx_update(Obj *o, Obj *dst, uint32_t sub, const void *box, const uint8_t *data, uint32_t pitch, uint32_t depth)
{
    (void)o; (void)sub; (void)box; (void)depth;
    for (uint32_t y = 0; y < dst->h; y++) memcpy(dst->bytes + (size_t)y * dst->w * 4, data + (size_t)y * pitch, (size_t)dst->w * 4);
}

static void *ctx_vt[49] = { no_if, NULL, Release, [47] = ctx_copy, [48] = ctx_update };

int32_t D3D11CreateDevice(void *adapter, int type, void *sw, uint32_t flags, const void *levels, uint32_t n,
                          uint32_t sdk, Obj **device, int *level, Obj **context)
{
    (void)adapter; (void)type; (void)sw; (void)flags; (void)levels; (void)n; (void)sdk;
    *device = make(dev_vt);
    *level = 0xb000;  /* D3D_FEATURE_LEVEL_11_0 */
    *context = make(ctx_vt);
    return S_OK;
}
