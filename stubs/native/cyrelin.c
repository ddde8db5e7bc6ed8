/* Stands in for CyreLin.dll, the vendor's native library (package info, app and driver
 * updaters, driver versions, theme watcher, anonymous user id), over the plain state files of
 * the stand-in folder (see stubs/README.md). The Analytics_* exports are not stood in for. */
#define _GNU_SOURCE
#include "standin.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>

typedef void (*callback_fn)(void);

/* --- one-line state files --- */

static wchar16 *state_line(const char *sub, const wchar16 *name, int n)
{
    if (!name || !*name) return NULL;
    char *p = standin_path(sub, name), *line = read_line(p, n);
    free(p);
    wchar16 *r = line && *line ? utf8_to_u16(line) : NULL;
    free(line);
    return r;
}

EXPORT wchar16 *Driver_GetVersion(const wchar16 *catFilename)
{
    return state_line("drivers", catFilename, 0);
}

/* --- PackageInfo --- */

/* A PackageInfo or ThemeWatcher instance: the watcher it started, if any. */
typedef struct { watcher *w; } watching;

static void watching_destroy(void *inst)
{
    watching *i = inst;
    if (!i) return;
    watcher_stop(i->w);
    free(i);
}

static void watching_start(void *inst, sig_fn sig, char *path, callback_fn callback)
{
    watching *i = inst;
    if (!i || !path) { free(path); return; }
    watcher_stop(i->w);
    i->w = watcher_start(sig, path, callback);
}

EXPORT void *PackageInfo_Create(void) { return calloc(1, sizeof(watching)); }

EXPORT void PackageInfo_Destroy(void *inst) { watching_destroy(inst); }

EXPORT wchar16 *PackageInfo_GetPackageVersion(void *inst, const wchar16 *pfn)
{
    (void)inst;
    return state_line("packages", pfn, 0);
}

EXPORT void PackageInfo_MonitorPackageInstallation(void *inst, callback_fn callback)
{
    watching_start(inst, sig_dir, standin_path("packages", NULL), callback);
}

/* --- AppUpdater / DriverUpdater --- */

typedef struct { char *appData; } updater;

static void *updater_create(const wchar16 *appDataPath)
{
    updater *u = calloc(1, sizeof *u);
    u->appData = appDataPath ? u16_to_path(appDataPath) : strdup(".");
    return u;
}

static void updater_destroy(void *inst)
{
    updater *u = inst;
    if (!u) return;
    free(u->appData);
    free(u);
}

static char *download_path(updater *u, const wchar16 *id)
{
    char *n = u16_to_path(id), *dl = path_join(u->appData, "downloads"), *r = path_join(dl, n);
    free(n); free(dl);
    return r;
}

static int updater_download(void *inst, const wchar16 *id)
{
    updater *u = inst;
    if (!u || !id || !*id) return 0;
    char *src = standin_path("updates", id), *version = read_line(src, 0);
    int ok = 0;
    if (version && *version) {
        char *dst = download_path(u, id);
        ok = copy_file(src, dst) == 0;
        free(dst);
    }
    free(version); free(src);
    return ok;
}

/* Installs the download: its version goes to <sub>/<line 1 of it> (apps) or <sub>/<id>. */
static int updater_update(void *inst, const wchar16 *id, const char *sub, int nameFromLine1)
{
    updater *u = inst;
    if (!u || !id || !*id) return 0;
    char *dl = download_path(u, id), *version = read_line(dl, 0), *target = NULL;
    if (version && *version) {
        if (nameFromLine1) {
            char *family = read_line(dl, 1);
            if (family && *family) {
                wchar16 *f16 = utf8_to_u16(family);
                target = standin_path(sub, f16);
                free(f16);
            }
            free(family);
        } else
            target = standin_path(sub, id);
    }
    int ok = 0;
    if (target) {
        char *text;
        if (asprintf(&text, "%s\n", version) >= 0) { ok = write_file(target, text) == 0; free(text); }
    }
    free(target); free(version); free(dl);
    return ok;
}

EXPORT void *AppUpdater_Create(const wchar16 *appDataPath) { return updater_create(appDataPath); }
EXPORT void AppUpdater_Destroy(void *inst) { updater_destroy(inst); }
EXPORT wchar16 *AppUpdater_GetUpdateVersion(void *inst, const wchar16 *appId) { (void)inst; return state_line("updates", appId, 0); }
EXPORT int AppUpdater_Download(void *inst, const wchar16 *appId) { return updater_download(inst, appId); }
EXPORT int AppUpdater_Update(void *inst, const wchar16 *appId) { return updater_update(inst, appId, "packages", 1); }

EXPORT void *DriverUpdater_Create(const wchar16 *appDataPath) { return updater_create(appDataPath); }
EXPORT void DriverUpdater_Destroy(void *inst) { updater_destroy(inst); }
EXPORT wchar16 *DriverUpdater_GetUpdateVersion(void *inst, const wchar16 *driverName) { (void)inst; return state_line("updates", driverName, 0); }
EXPORT int DriverUpdater_Download(void *inst, const wchar16 *driverName) { return updater_download(inst, driverName); }
EXPORT int DriverUpdater_Update(void *inst, const wchar16 *driverName) { return updater_update(inst, driverName, "drivers", 0); }

/* --- ThemeWatcher: HKCU\...\Themes\Personalize as Mono's registry keeps it --- */

EXPORT void *ThemeWatcher_Create(void) { return calloc(1, sizeof(watching)); }

EXPORT void ThemeWatcher_Destroy(void *inst) { watching_destroy(inst); }

EXPORT void ThemeWatcher_StartThemeWatcher(void *inst, callback_fn callback)
{
    const char *home = getenv("HOME");
    char *path;
    if (asprintf(&path, "%s/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/themes/personalize/values.xml",
                 home && *home ? home : "") < 0) return;
    watching_start(inst, sig_file, path, callback);
}

/* --- User_GetAnonymousId --- */

static pthread_mutex_t id_lock = PTHREAD_MUTEX_INITIALIZER;

EXPORT wchar16 *User_GetAnonymousId(void)
{
    pthread_mutex_lock(&id_lock);
    char *p = standin_path("anonymous_id", NULL), *id = read_line(p, 0);
    if (!id || !*id) {
        unsigned char b[16] = {0};
        int fd = open("/dev/urandom", O_RDONLY);
        if (fd >= 0) { if (read(fd, b, sizeof b) != sizeof b) { /* keep what was read */ } close(fd); }
        b[6] = (b[6] & 0x0F) | 0x40; /* version 4 */
        b[8] = (b[8] & 0x3F) | 0x80; /* RFC 4122 variant */
        free(id);
        id = malloc(37);
        snprintf(id, 37, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
                 b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
        char *text;
        if (asprintf(&text, "%s\n", id) >= 0) { write_file(p, text); free(text); }
    }
    pthread_mutex_unlock(&id_lock);
    free(p);
    wchar16 *r = utf8_to_u16(id);
    free(id);
    return r;
}
