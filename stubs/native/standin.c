/* Stand-in helpers shared by the native stand-ins (for the vendor's Windows DLLs): see standin.h. */
#define _GNU_SOURCE
#include "standin.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <time.h>
#include <unistd.h>
#include <dirent.h>
#include <sys/stat.h>

size_t u16len(const wchar16 *s) { size_t n = 0; while (s[n]) n++; return n; }

char *u16_to_utf8(const wchar16 *s)
{
    if (!s) return NULL;
    size_t n = u16len(s);
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

wchar16 *utf8_to_u16(const char *s)
{
    if (!s) return NULL;
    const unsigned char *p = (const unsigned char *)s;
    wchar16 *out = malloc((strlen(s) + 1) * sizeof(wchar16)), *o = out;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 + (c >> 10); *o++ = 0xDC00 + (c & 0x3FF); }
        else *o++ = c;
    }
    *o = 0;
    return out;
}

char *u16_to_path(const wchar16 *s)
{
    char *p = u16_to_utf8(s);
    for (char *c = p; c && *c; c++) if (*c == '\\') *c = '/';
    return p;
}

char *path_join(const char *a, const char *b)
{
    char *r;
    if (asprintf(&r, "%s/%s", a, b) < 0) return NULL;
    return r;
}

char *standin_dir(void)
{
    const char *d = getenv("STANDIN_DIR");
    if (d && *d) return strdup(d);
    const char *home = getenv("HOME");
    return path_join(home && *home ? home : "/tmp", ".standin");
}

char *standin_path(const char *sub, const wchar16 *name)
{
    char *dir = standin_dir(), *a = path_join(dir, sub), *r = a;
    free(dir);
    if (name) {
        char *n = u16_to_path(name);
        r = path_join(a, n);
        free(a); free(n);
    }
    return r;
}

char *read_line(const char *path, int n)
{
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    char *line = NULL; size_t cap = 0; ssize_t len = -1;
    for (int i = 0; i <= n; i++)
        if ((len = getline(&line, &cap, f)) < 0) break;
    fclose(f);
    if (len < 0) { free(line); return NULL; }
    while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) line[--len] = 0;
    return line;
}

int mkdirs(const char *dir)
{
    char *p = strdup(dir);
    for (char *c = p + 1; *c; c++)
        if (*c == '/') { *c = 0; mkdir(p, 0777); *c = '/'; }
    int r = mkdir(p, 0777) == 0 || errno == EEXIST ? 0 : -1;
    free(p);
    return r;
}

static int mkparent(const char *path)
{
    char *p = strdup(path), *slash = strrchr(p, '/');
    int r = 0;
    if (slash && slash != p) { *slash = 0; r = mkdirs(p); }
    free(p);
    return r;
}

int write_file(const char *path, const char *text)
{
    if (mkparent(path)) return -1;
    /* Written beside the stand-in folder's root, then renamed, so a watcher sees one change. */
    char *dir = standin_dir(), *tmp;
    mkdirs(dir);
    if (asprintf(&tmp, "%s/.tmp.%d.%lu", dir, (int)getpid(), (unsigned long)pthread_self()) < 0) { free(dir); return -1; }
    free(dir);
    FILE *f = fopen(tmp, "w");
    int ok = f && fputs(text, f) >= 0;
    if (f && fclose(f)) ok = 0;
    if (ok && rename(tmp, path)) {
        /* another file system: write in place */
        FILE *g = fopen(path, "w");
        ok = g && fputs(text, g) >= 0;
        if (g && fclose(g)) ok = 0;
    }
    unlink(tmp);
    free(tmp);
    return ok ? 0 : -1;
}

int copy_file(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb");
    if (!in) return -1;
    if (mkparent(to)) { fclose(in); return -1; }
    FILE *out = fopen(to, "wb");
    if (!out) { fclose(in); return -1; }
    char buf[8192]; size_t n; int ok = 1;
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
        if (fwrite(buf, 1, n, out) != n) { ok = 0; break; }
    fclose(in);
    if (fclose(out)) ok = 0;
    return ok ? 0 : -1;
}

static uint64_t fnv(uint64_t h, const void *data, size_t n)
{
    const unsigned char *p = data;
    for (size_t i = 0; i < n; i++) { h ^= p[i]; h *= 1099511628211ULL; }
    return h;
}

static uint64_t stat_sig(const struct stat *st, uint64_t h)
{
    int64_t v[3] = { st->st_mtim.tv_sec, st->st_mtim.tv_nsec, st->st_size };
    return fnv(h, v, sizeof v);
}

uint64_t sig_file(const char *file)
{
    struct stat st;
    if (stat(file, &st)) return 0;
    return stat_sig(&st, 14695981039346656037ULL) | 1;
}

uint64_t sig_dir(const char *dir)
{
    DIR *d = opendir(dir);
    if (!d) return 0;
    uint64_t sum = 1, count = 0; /* order-independent: a sum of per-file hashes */
    struct dirent *e;
    while ((e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        char *p = path_join(dir, e->d_name);
        struct stat st;
        if (p && !stat(p, &st)) {
            sum += stat_sig(&st, fnv(14695981039346656037ULL, e->d_name, strlen(e->d_name)));
            count++;
        }
        free(p);
    }
    closedir(d);
    return sum ^ (count << 56);
}

struct watcher {
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int stop;
    sig_fn sig;
    char *path;
    void (*cb)(void);
    uint64_t last; /* taken when watching starts, so a change right after it counts */
    pthread_t cb_thread;
    int in_cb;
};

/* Each callback runs on a thread of its own that then ends: Mono keeps a native thread that has
   called into managed code attached, and an attached thread that never ends stops it exiting. */
static void *run_callback(void *arg)
{
    ((watcher *)arg)->cb();
    return NULL;
}

static void *watch_loop(void *arg)
{
    watcher *w = arg;
    uint64_t last = w->last;
    pthread_mutex_lock(&w->lock);
    while (!w->stop) {
        struct timespec t;
        clock_gettime(CLOCK_REALTIME, &t);
        t.tv_nsec += 200 * 1000000L;
        if (t.tv_nsec >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
        pthread_cond_timedwait(&w->cond, &w->lock, &t);
        if (w->stop) break;
        pthread_mutex_unlock(&w->lock);
        uint64_t now = w->sig(w->path);
        if (now != last && w->cb) {
            last = now;
            w->in_cb = 1;
            if (!pthread_create(&w->cb_thread, NULL, run_callback, w)) pthread_join(w->cb_thread, NULL);
            w->in_cb = 0;
        }
        pthread_mutex_lock(&w->lock);
    }
    pthread_mutex_unlock(&w->lock);
    return NULL;
}

watcher *watcher_start(sig_fn sig, char *path, void (*cb)(void))
{
    watcher *w = calloc(1, sizeof *w);
    w->sig = sig; w->path = path; w->cb = cb; w->last = sig(path);
    pthread_mutex_init(&w->lock, NULL);
    pthread_cond_init(&w->cond, NULL);
    if (pthread_create(&w->thread, NULL, watch_loop, w)) { free(w->path); free(w); return NULL; }
    return w;
}

void watcher_stop(watcher *w)
{
    if (!w) return;
    pthread_mutex_lock(&w->lock);
    w->stop = 1;
    pthread_cond_signal(&w->cond);
    pthread_mutex_unlock(&w->lock);
    if (pthread_equal(pthread_self(), w->thread) || (w->in_cb && pthread_equal(pthread_self(), w->cb_thread))) {
        pthread_detach(w->thread); /* stopped from its own callback: it exits by itself */
        return;                    /* (w is leaked rather than freed under the running loop) */
    }
    pthread_join(w->thread, NULL);
    pthread_mutex_destroy(&w->lock);
    pthread_cond_destroy(&w->cond);
    free(w->path);
    free(w);
}
