/* Stand-in helpers shared by the native stand-ins (for the vendor's Windows DLLs): the
 * stand-in folder, UTF-16 <-> UTF-8, small state files and a polling watcher thread. */
#ifndef STANDIN_H
#define STANDIN_H

#include <stdint.h>
#include <pthread.h>

typedef uint16_t wchar16; /* Windows WCHAR; wchar_t is 4 bytes on Linux */

#define EXPORT __attribute__((visibility("default")))

size_t u16len(const wchar16 *s);
char *u16_to_utf8(const wchar16 *s);      /* malloc'd; NULL for NULL */
wchar16 *utf8_to_u16(const char *s);      /* malloc'd; NULL for NULL (returned to Mono, which frees) */
char *u16_to_path(const wchar16 *s);      /* UTF-8 with '\\' mapped to '/' */

char *standin_dir(void);                  /* $STANDIN_DIR, else $HOME/.standin (malloc'd) */
char *standin_path(const char *sub, const wchar16 *name); /* <dir>/<sub>[/<name>] */
char *path_join(const char *a, const char *b);

char *read_line(const char *path, int n); /* line n (0-based) without EOL; NULL if absent */
int mkdirs(const char *dir);              /* mkdir -p; 0 on success */
int write_file(const char *path, const char *text); /* creates parent folders, atomic */
int copy_file(const char *from, const char *to);

/* Polls sig() every 200 ms on its own thread and calls cb() whenever the value changes. */
typedef uint64_t (*sig_fn)(const char *path);
typedef struct watcher watcher;
watcher *watcher_start(sig_fn sig, char *path /* taken */, void (*cb)(void));
void watcher_stop(watcher *w); /* stops, joins and frees; NULL is fine */
uint64_t sig_dir(const char *dir);   /* names + mtimes + sizes of a folder's files */
uint64_t sig_file(const char *file); /* existence + mtime + size of one file */

#endif
