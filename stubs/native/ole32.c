/* Stands in for ole32.dll's CoCreateInstance, and for the shell's ShellLink COM class it
 * creates (IShellLinkW, IPersistFile, IPropertyStore): the shortcut is saved as a text file of
 * five lines: target, arguments, icon, AppUserModelID, ToastActivatorCLSID. Mono creates a
 * [ComImport] class through CoCreateInstance of ole32.dll, found on LD_LIBRARY_PATH. */
#define _GNU_SOURCE
#include "standin.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stddef.h>
#include <errno.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; union { wchar16 *pwszVal; GUID *puuid; void *p; }; void *pad; } PROPVARIANT;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define HRESULT_FROM_WIN32(e) ((HRESULT)(0x80070000u | (e)))
#define VT_LPWSTR 31
#define VT_CLSID 72

static const GUID CLSID_ShellLink   = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUnknown      = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW   = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersist      = {0x0000010c, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile  = {0x0000010b, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPropertyStore = {0x886d8eeb, 0x8cf2, 0x4446, {0x8d, 0x02, 0xcd, 0xba, 0x1d, 0xbd, 0xcf, 0x99}};
static const GUID FMTID_AppUserModel = {0x9F4C2855, 0x9F79, 0x4B39, {0xA8, 0xD0, 0xE1, 0xD4, 0x2D, 0xE1, 0xD5, 0xF3}};
#define PID_AppUserModel_ID 5
#define PID_AppUserModel_ToastActivatorCLSID 26

static int guid_eq(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof *a); }

typedef void *vfn; /* a vtable slot */

typedef struct shell_link {
    vfn *linkVtbl, *persistVtbl, *storeVtbl; /* the three interface pointers */
    volatile int32_t refs;
    wchar16 *path, *args, *icon, *aumid;
    int iconIndex, hasClsid;
    GUID clsid;
} shell_link;

#define FROM(iface, field) ((shell_link *)((char *)(iface) - offsetof(shell_link, field)))

static wchar16 *u16dup(const wchar16 *s)
{
    if (!s) return NULL;
    size_t n = (u16len(s) + 1) * sizeof *s;
    wchar16 *r = malloc(n);
    memcpy(r, s, n);
    return r;
}

static void set_str(wchar16 **field, const wchar16 *s) { free(*field); *field = u16dup(s); }

/* --- IUnknown, shared by the three interfaces --- */

static HRESULT sl_query(shell_link *o, const GUID *riid, void **ppv)
{
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!riid) return E_INVALIDARG;
    if (guid_eq(riid, &IID_IUnknown) || guid_eq(riid, &IID_IShellLinkW)) *ppv = &o->linkVtbl;
    else if (guid_eq(riid, &IID_IPersistFile) || guid_eq(riid, &IID_IPersist)) *ppv = &o->persistVtbl;
    else if (guid_eq(riid, &IID_IPropertyStore)) *ppv = &o->storeVtbl;
    else return E_NOINTERFACE;
    __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}

static uint32_t sl_addref(shell_link *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t sl_release(shell_link *o)
{
    int32_t n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) {
        free(o->path); free(o->args); free(o->icon); free(o->aumid);
        free(o);
    }
    return n;
}

#define IUNKNOWN(prefix, field) \
    static HRESULT prefix##_QueryInterface(void *self, const GUID *riid, void **ppv) { return sl_query(FROM(self, field), riid, ppv); } \
    static uint32_t prefix##_AddRef(void *self) { return sl_addref(FROM(self, field)); } \
    static uint32_t prefix##_Release(void *self) { return sl_release(FROM(self, field)); }

IUNKNOWN(link, linkVtbl)
IUNKNOWN(persist, persistVtbl)
IUNKNOWN(store, storeVtbl)

static HRESULT not_impl(void) { return E_NOTIMPL; } /* for the methods nobody calls */

/* --- IShellLinkW --- */

static HRESULT link_SetArguments(void *self, const wchar16 *args) { set_str(&FROM(self, linkVtbl)->args, args); return S_OK; }
static HRESULT link_SetPath(void *self, const wchar16 *path) { set_str(&FROM(self, linkVtbl)->path, path); return S_OK; }
static HRESULT link_SetIconLocation(void *self, const wchar16 *icon, int index)
{
    shell_link *o = FROM(self, linkVtbl);
    set_str(&o->icon, icon);
    o->iconIndex = index;
    return S_OK;
}

static vfn link_vtbl[] = {
    link_QueryInterface, link_AddRef, link_Release,
    not_impl,             /* GetPath */
    not_impl,             /* GetIDList */
    not_impl,             /* SetIDList */
    not_impl,             /* GetDescription */
    not_impl,             /* SetDescription */
    not_impl,             /* GetWorkingDirectory */
    not_impl,             /* SetWorkingDirectory */
    not_impl,             /* GetArguments */
    link_SetArguments,    /* SetArguments */
    not_impl,             /* GetHotkey */
    not_impl,             /* SetHotkey */
    not_impl,             /* GetShowCmd */
    not_impl,             /* SetShowCmd */
    not_impl,             /* GetIconLocation */
    link_SetIconLocation, /* SetIconLocation */
    not_impl,             /* SetRelativePath */
    not_impl,             /* Resolve */
    link_SetPath,         /* SetPath */
};

/* --- IPersistFile --- */

static HRESULT persist_GetClassID(void *self, GUID *clsid) { (void)self; if (!clsid) return E_POINTER; *clsid = CLSID_ShellLink; return S_OK; }

static int put_line(FILE *f, const wchar16 *s)
{
    char *u = u16_to_utf8(s);
    int r = fprintf(f, "%s\n", u ? u : "");
    free(u);
    return r < 0;
}

static HRESULT persist_Save(void *self, const wchar16 *fileName, int fRemember)
{
    (void)fRemember;
    shell_link *o = FROM(self, persistVtbl);
    if (!fileName || !*fileName) return E_INVALIDARG;
    char *path = u16_to_path(fileName);
    FILE *f = fopen(path, "w");
    free(path);
    if (!f) return errno == ENOENT || errno == ENOTDIR ? HRESULT_FROM_WIN32(3) /* path not found */
                 : errno == EACCES || errno == EPERM || errno == EROFS ? HRESULT_FROM_WIN32(5) /* access denied */
                 : E_FAIL;
    int bad = put_line(f, o->path) | put_line(f, o->args) | put_line(f, o->icon) | put_line(f, o->aumid);
    if (o->hasClsid) {
        const GUID *g = &o->clsid;
        bad |= fprintf(f, "{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}\n", g->d1, g->d2, g->d3,
                       g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]) < 0;
    } else
        bad |= fputs("\n", f) < 0;
    bad |= fclose(f) != 0;
    return bad ? E_FAIL : S_OK;
}

static vfn persist_vtbl[] = {
    persist_QueryInterface, persist_AddRef, persist_Release,
    persist_GetClassID, /* IPersist::GetClassID */
    not_impl,           /* IsDirty */
    not_impl,           /* Load */
    persist_Save,       /* Save */
    not_impl,           /* SaveCompleted */
    not_impl,           /* GetCurFile */
};

/* --- IPropertyStore --- */

static HRESULT store_SetValue(void *self, const PROPERTYKEY *key, const PROPVARIANT *pv)
{
    shell_link *o = FROM(self, storeVtbl);
    if (!key || !pv) return E_POINTER;
    if (!guid_eq(&key->fmtid, &FMTID_AppUserModel)) return S_OK; /* other properties: kept nowhere */
    if (key->pid == PID_AppUserModel_ID) {
        if (pv->vt != VT_LPWSTR) return E_INVALIDARG;
        set_str(&o->aumid, pv->pwszVal);
    } else if (key->pid == PID_AppUserModel_ToastActivatorCLSID) {
        if (pv->vt != VT_CLSID || !pv->puuid) return E_INVALIDARG;
        o->clsid = *pv->puuid;
        o->hasClsid = 1;
    }
    return S_OK;
}

static HRESULT store_Commit(void *self) { (void)self; return S_OK; }

static vfn store_vtbl[] = {
    store_QueryInterface, store_AddRef, store_Release,
    not_impl,       /* GetCount */
    not_impl,       /* GetAt */
    not_impl,       /* GetValue */
    store_SetValue, /* SetValue */
    store_Commit,   /* Commit */
};

/* --- ole32 --- */

EXPORT HRESULT CoCreateInstance(const GUID *rclsid, void *outer, uint32_t clsContext, const GUID *riid, void **ppv)
{
    (void)clsContext;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!rclsid || !guid_eq(rclsid, &CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    shell_link *o = calloc(1, sizeof *o);
    if (!o) return E_OUTOFMEMORY;
    o->linkVtbl = link_vtbl; o->persistVtbl = persist_vtbl; o->storeVtbl = store_vtbl;
    o->refs = 1;
    HRESULT hr = sl_query(o, riid, ppv);
    sl_release(o); /* the object lives on through ppv, or dies on failure */
    return hr;
}
