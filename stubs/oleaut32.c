/* Stand-in for Windows' oleaut32.dll on Linux: the one function the bridge imports, VariantClear.
   Mono finds it as liboleaut32.so beside OpcDaBridge.exe; OpcDaStandIn.csproj builds it there. */
#include <stdint.h>

#define VT_EMPTY 0
#define VT_BSTR 8
#define VT_DISPATCH 9
#define VT_UNKNOWN 13
#define E_INVALIDARG ((int32_t)0x80070057)

/* Exported by the mono executable: frees a BSTR that Mono allocated. */
extern void mono_free_bstr(void *bstr);

typedef struct IUnknown IUnknown;
struct IUnknown
{
    struct
    {
        int32_t (*QueryInterface)(IUnknown *self, const void *iid, void **out);
        uint32_t (*AddRef)(IUnknown *self);
        uint32_t (*Release)(IUnknown *self);
    } *vtbl;
};

typedef struct
{
    uint16_t vt, reserved1, reserved2, reserved3;
    union { void *bstr; IUnknown *unknown; int64_t value; } u;
} VARIANT;

int32_t VariantClear(VARIANT *v)
{
    if (v == 0) return E_INVALIDARG;
    if (v->vt == VT_BSTR && v->u.bstr != 0) mono_free_bstr(v->u.bstr);
    else if ((v->vt == VT_UNKNOWN || v->vt == VT_DISPATCH) && v->u.unknown != 0) v->u.unknown->vtbl->Release(v->u.unknown);
    v->vt = VT_EMPTY;
    return 0;
}
