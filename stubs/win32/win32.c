/*
 * Stand-in for the Windows system libraries user32.dll, kernel32.dll and shell32.dll,
 * and for SnarlOSD (the separate Windows program that draws notifications), so that
 * Snarl's P/Invoke code runs unchanged under Mono on Linux.  Mono maps the DLL names
 * onto this library with <dllmap> entries in Snarl.exe.config.
 *
 * user32:   FindWindow, SendMessage, PostMessage, RegisterClassEx, UnregisterClass,
 *           CreateWindowEx, DefWindowProc, DestroyWindow, IsWindow, MoveWindow, ShowWindow,
 *           GetWindowRect, GetWindowThreadProcessId, GetForegroundWindow, CreateCaret,
 *           ShowCaret, GetLastInputInfo, SystemParametersInfo
 * kernel32: Get/WritePrivateProfileString, GetPrivateProfileSection(Names),
 *           GlobalMemoryStatusEx, GetTickCount
 * shell32:  ExtractIconEx
 *
 * Entry points taking strings come as ...A (char*, which Mono passes as UTF-8) and
 * ...W (UTF-16, which Mono passes for CharSet.Unicode).  Mono looks for the plain name
 * first and then adds A or W, so plain names are only exported where no strings are taken.
 *
 * SnarlOSD: FindWindow("w>SnarlOSD", "SnarlOSD") finds a fixed window; WM_COPYDATA with
 * dwData 0x534E4CFF carries a UTF-8 "verb?args" query.  The stand-in keeps which
 * notification guids are shown, answers a SnarlStatusCodes value and appends each query
 * as one line to the file named by the environment variable SNARLOSD_LOG (CR and LF in a
 * query are written as \r and \n).  WM_CLOSE is accepted and logged as the line
 * "WM_CLOSE"; the window stays findable.  Its one callback is expiry: a notification shown
 * with timeout=N (N > 0) leaves the shown list N seconds after its last notify?/nu?, and
 * message 1067 (lParam = its token) is posted to the window that sent it.  Windows made with
 * CreateWindowEx are found by FindWindow; SendMessage to them returns 0 (no call across
 * processes can happen here); PostMessage to them calls their window procedure.
 *
 * GetLastInputInfo and SPI_GETSCREENSAVERRUNNING ask the X display through the
 * XScreenSaver extension (libX11/libXss loaded with dlopen when there; otherwise the user
 * is never idle and no screensaver runs).  GlobalMemoryStatusEx reads /proc/meminfo.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libsnarlwin32.so win32.c -ldl -lpthread
 */

#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <errno.h>
#include <time.h>
#include <unistd.h>
#include <dirent.h>
#include <dlfcn.h>
#include <pthread.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef void *HWND;
typedef intptr_t LRESULT;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;

typedef struct { int32_t left, top, right, bottom; } RECT;

/* ------------------------------------------------------------------------------------ */
/* small string helpers                                                                  */
/* ------------------------------------------------------------------------------------ */

typedef struct { char *s; size_t len, cap; } sbuf;

static void sb_add(sbuf *b, const char *s, size_t n)
{
	if (b->len + n + 1 > b->cap) {
		b->cap = (b->len + n + 1) * 2;
		b->s = realloc(b->s, b->cap);
	}
	memcpy(b->s + b->len, s, n);
	b->len += n;
	b->s[b->len] = 0;
}

static void sb_str(sbuf *b, const char *s) { sb_add(b, s, strlen(s)); }

/* UTF-16 -> newly allocated UTF-8; NULL stays NULL */
static char *w2u(const WCHAR *w)
{
	if (!w)
		return NULL;
	sbuf b = {0};
	sb_add(&b, "", 0);
	for (; *w; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00);
			w++;
		}
		char o[4];
		int n;
		if (c < 0x80) { o[0] = c; n = 1; }
		else if (c < 0x800) { o[0] = 0xC0 | (c >> 6); o[1] = 0x80 | (c & 0x3F); n = 2; }
		else if (c < 0x10000) { o[0] = 0xE0 | (c >> 12); o[1] = 0x80 | ((c >> 6) & 0x3F); o[2] = 0x80 | (c & 0x3F); n = 3; }
		else { o[0] = 0xF0 | (c >> 18); o[1] = 0x80 | ((c >> 12) & 0x3F); o[2] = 0x80 | ((c >> 6) & 0x3F); o[3] = 0x80 | (c & 0x3F); n = 4; }
		sb_add(&b, o, n);
	}
	return b.s;
}

/* UTF-8 (n bytes) -> UTF-16 units into out (may be NULL to count); returns units */
static size_t u2w(const char *s, size_t n, WCHAR *out)
{
	size_t k = 0, i = 0;
	const unsigned char *p = (const unsigned char *)s;
	while (i < n) {
		uint32_t c = p[i];
		int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (extra) {
			c &= (0x3F >> extra);
			for (int j = 1; j <= extra && i + j < n; j++)
				c = (c << 6) | (p[i + j] & 0x3F);
		}
		i += extra + 1;
		if (c >= 0x10000) {
			c -= 0x10000;
			if (out) { out[k] = 0xD800 + (c >> 10); out[k + 1] = 0xDC00 + (c & 0x3FF); }
			k += 2;
		} else {
			if (out) out[k] = c;
			k++;
		}
	}
	return k;
}

static char *trim(char *s)
{
	while (*s && isspace((unsigned char)*s))
		s++;
	char *e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = 0;
	return s;
}

/* ------------------------------------------------------------------------------------ */
/* Windows paths: backslashes become slashes and each missing part of the path is looked */
/* up without regard to case (as Mono's MONO_IOMAP does for the managed side)            */
/* ------------------------------------------------------------------------------------ */

static char *map_path(const char *in)
{
	char *p = strdup(in);
	for (char *c = p; *c; c++)
		if (*c == '\\')
			*c = '/';

	struct stat st;
	if (stat(p, &st) == 0)
		return p;

	sbuf out = {0};
	sb_add(&out, "", 0);
	char *rest = p;
	if (*rest == '/') {
		sb_str(&out, "/");
		rest++;
	}
	char *part;
	while ((part = strsep(&rest, "/")) != NULL) {
		if (!*part)
			continue;
		const char *dir = out.len ? out.s : ".";
		char *found = NULL;
		sbuf test = {0};
		sb_str(&test, out.len ? out.s : "");
		sb_str(&test, part);
		if (stat(test.s, &st) != 0) {
			DIR *d = opendir(dir);
			if (d) {
				struct dirent *e;
				while ((e = readdir(d)) != NULL)
					if (strcasecmp(e->d_name, part) == 0) {
						found = strdup(e->d_name);
						break;
					}
				closedir(d);
			}
		}
		free(test.s);
		sb_str(&out, found ? found : part);
		free(found);
		if (rest)
			sb_str(&out, "/");
	}
	free(p);
	return out.s;
}

/* ------------------------------------------------------------------------------------ */
/* INI files                                                                              */
/* ------------------------------------------------------------------------------------ */

static pthread_mutex_t ini_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct {
	char **lines;  /* without line ends */
	int count;
	int bom;
	const char *eol;
} ini_t;

static void ini_load(ini_t *ini, const char *path)
{
	memset(ini, 0, sizeof(*ini));
	ini->eol = "\r\n";
	FILE *f = fopen(path, "rb");
	if (!f)
		return;
	sbuf b = {0};
	sb_add(&b, "", 0);
	char chunk[4096];
	size_t n;
	while ((n = fread(chunk, 1, sizeof(chunk), f)) > 0)
		sb_add(&b, chunk, n);
	fclose(f);

	char *s = b.s;
	if (b.len >= 3 && memcmp(s, "\xEF\xBB\xBF", 3) == 0) {
		ini->bom = 1;
		s += 3;
	}
	char *nl = strchr(s, '\n');
	if (nl && !(nl > s && nl[-1] == '\r'))
		ini->eol = "\n";
	while (*s) {
		char *e = strchr(s, '\n');
		size_t len = e ? (size_t)(e - s) : strlen(s);
		size_t l = len;
		if (l && s[l - 1] == '\r')
			l--;
		ini->lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
		ini->lines[ini->count++] = strndup(s, l);
		s += len + (e ? 1 : 0);
	}
	free(b.s);
}

static void ini_free(ini_t *ini)
{
	for (int i = 0; i < ini->count; i++)
		free(ini->lines[i]);
	free(ini->lines);
}

static int ini_save(ini_t *ini, const char *path)
{
	FILE *f = fopen(path, "wb");
	if (!f)
		return 0;
	if (ini->bom)
		fwrite("\xEF\xBB\xBF", 1, 3, f);
	for (int i = 0; i < ini->count; i++) {
		fputs(ini->lines[i], f);
		fputs(ini->eol, f);
	}
	return fclose(f) == 0;
}

static void ini_insert(ini_t *ini, int at, char *line)
{
	ini->lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
	memmove(ini->lines + at + 1, ini->lines + at, sizeof(char *) * (ini->count - at));
	ini->lines[at] = line;
	ini->count++;
}

static void ini_remove(ini_t *ini, int at, int n)
{
	for (int i = at; i < at + n; i++)
		free(ini->lines[i]);
	memmove(ini->lines + at, ini->lines + at + n, sizeof(char *) * (ini->count - at - n));
	ini->count -= n;
}

/* section name of a "[name]" line (allocated), or NULL */
static char *section_of(const char *line)
{
	char *t = strdup(line);
	char *s = trim(t);
	char *r = NULL;
	if (*s == '[') {
		char *e = strchr(s, ']');
		if (e) {
			*e = 0;
			r = strdup(trim(s + 1));
		}
	}
	free(t);
	return r;
}

/* index of the "[section]" line, or -1; *end = index after its last line */
static int find_section(ini_t *ini, const char *section, int *end)
{
	for (int i = 0; i < ini->count; i++) {
		char *name = section_of(ini->lines[i]);
		int match = name && strcasecmp(name, section) == 0;
		free(name);
		if (match) {
			int j = i + 1;
			while (j < ini->count) {
				char *n2 = section_of(ini->lines[j]);
				free(n2);
				if (n2)
					break;
				j++;
			}
			*end = j;
			return i;
		}
	}
	return -1;
}

/* splits a "key=value" line: allocated trimmed key and value; 0 when it is no entry */
static int entry_of(const char *line, char **key, char **value)
{
	char *t = strdup(line);
	char *s = trim(t);
	char *eq = strchr(s, '=');
	if (!*s || *s == ';' || *s == '#' || !eq) {
		free(t);
		return 0;
	}
	*eq = 0;
	*key = strdup(trim(s));
	*value = strdup(trim(eq + 1));
	free(t);
	return 1;
}

static int find_key(ini_t *ini, int start, int end, const char *key, char **value)
{
	for (int i = start + 1; i < end; i++) {
		char *k, *v;
		if (entry_of(ini->lines[i], &k, &v)) {
			int match = strcasecmp(k, key) == 0;
			free(k);
			if (match) {
				if (value)
					*value = v;
				else
					free(v);
				return i;
			}
			free(v);
		}
	}
	return -1;
}

/*
 * Result copying.  A multi-string is a list of NUL-terminated strings ended by an extra
 * NUL; when it doesn't fit the last string is cut and size - 2 is returned.  A single
 * string that doesn't fit is cut and size - 1 is returned.  Sizes are in characters
 * (bytes for A, UTF-16 units for W).
 */
static int copy_out(const char *data, size_t len, int multi, char *a, WCHAR *w, DWORD size)
{
	if (size == 0)
		return 0;
	size_t units = w ? u2w(data, len, NULL) : len;
	size_t room = multi ? (size >= 2 ? size - 2 : 0) : size - 1;
	int cut = units > room;
	size_t n = cut ? room : units;

	if (w) {
		WCHAR *tmp = malloc(sizeof(WCHAR) * (units + 1));
		u2w(data, len, tmp);
		memcpy(w, tmp, sizeof(WCHAR) * n);
		free(tmp);
		w[n] = 0;
		if (multi && size >= 2)
			w[n + 1] = 0;
	} else {
		if (cut)
			while (n > 0 && ((unsigned char)data[n] & 0xC0) == 0x80)
				n--;  /* don't split a UTF-8 sequence */
		memcpy(a, data, n);
		a[n] = 0;
		if (multi && size >= 2)
			a[n + 1] = 0;
	}
	if (!multi)
		return cut ? (int)(size - 1) : (int)n;
	if (cut)
		return size >= 2 ? (int)(size - 2) : 0;
	return (int)n;
}

/* strips one pair of matching quotes around a value, as Windows does */
static void unquote(char *v)
{
	size_t l = strlen(v);
	if (l >= 2 && (v[0] == '"' || v[0] == '\'') && v[l - 1] == v[0]) {
		memmove(v, v + 1, l - 2);
		v[l - 2] = 0;
	}
}

static int get_string(const char *section, const char *key, const char *def,
                      char *a, WCHAR *w, DWORD size, const char *file)
{
	char *path = map_path(file ? file : "win.ini");
	ini_t ini;
	sbuf out = {0};
	int multi = 0;

	pthread_mutex_lock(&ini_lock);
	ini_load(&ini, path);
	sb_add(&out, "", 0);

	if (!section) {
		multi = 1;
		for (int i = 0; i < ini.count; i++) {
			char *name = section_of(ini.lines[i]);
			if (name) {
				sb_str(&out, name);
				sb_add(&out, "", 1);
				free(name);
			}
		}
	} else {
		int end, start = find_section(&ini, section, &end);
		if (!key) {
			multi = 1;
			if (start >= 0)
				for (int i = start + 1; i < end; i++) {
					char *k, *v;
					if (entry_of(ini.lines[i], &k, &v)) {
						sb_str(&out, k);
						sb_add(&out, "", 1);
						free(k);
						free(v);
					}
				}
		} else {
			char *v = NULL;
			if (start >= 0 && find_key(&ini, start, end, key, &v) >= 0) {
				unquote(v);
				sb_str(&out, v);
				free(v);
			} else if (def) {
				char *d = strdup(def);
				size_t l = strlen(d);
				while (l && d[l - 1] == ' ')
					d[--l] = 0;
				sb_str(&out, d);
				free(d);
			}
		}
	}
	ini_free(&ini);
	pthread_mutex_unlock(&ini_lock);

	/* a multi-string ends with an extra NUL, which is not counted */
	int r = copy_out(out.s, multi && out.len ? out.len - 1 : out.len, multi, a, w, size);
	free(out.s);
	free(path);
	return r;
}

static BOOL write_string(const char *section, const char *key, const char *value, const char *file)
{
	if (!section)
		return !key && !value;  /* (NULL, NULL, NULL, file) only flushes */
	char *path = map_path(file ? file : "win.ini");
	ini_t ini;
	BOOL ok = 1;
	int changed = 0;

	pthread_mutex_lock(&ini_lock);
	ini_load(&ini, path);
	int end, start = find_section(&ini, section, &end);

	if (!key) {
		if (start >= 0) {
			ini_remove(&ini, start, end - start);
			changed = 1;
		}
	} else if (!value) {
		int i = start >= 0 ? find_key(&ini, start, end, key, NULL) : -1;
		if (i >= 0) {
			ini_remove(&ini, i, 1);
			changed = 1;
		}
	} else {
		char *line;
		if (asprintf(&line, "%s=%s", key, value) < 0)
			line = NULL;
		if (start < 0) {
			char *hdr;
			if (asprintf(&hdr, "[%s]", section) < 0)
				hdr = NULL;
			ini_insert(&ini, ini.count, hdr);
			ini_insert(&ini, ini.count, line);
		} else {
			int i = find_key(&ini, start, end, key, NULL);
			if (i >= 0) {
				/* the key keeps the spelling it already has */
				char *k, *v;
				entry_of(ini.lines[i], &k, &v);
				free(line);
				if (asprintf(&line, "%s=%s", k, value) < 0)
					line = NULL;
				free(k);
				free(v);
				free(ini.lines[i]);
				ini.lines[i] = line;
			} else {
				/* after the last non-blank line of the section */
				int at = end;
				while (at > start + 1 && !*trim(ini.lines[at - 1]))
					at--;
				ini_insert(&ini, at, line);
			}
		}
		changed = 1;
	}
	if (changed)
		ok = ini_save(&ini, path);
	ini_free(&ini);
	pthread_mutex_unlock(&ini_lock);
	free(path);
	return ok;
}

static int get_section(const char *section, char *a, DWORD size, const char *file)
{
	char *path = map_path(file ? file : "win.ini");
	ini_t ini;
	sbuf out = {0};

	pthread_mutex_lock(&ini_lock);
	ini_load(&ini, path);
	sb_add(&out, "", 0);
	int end, start = section ? find_section(&ini, section, &end) : -1;
	if (start >= 0)
		for (int i = start + 1; i < end; i++) {
			char *k, *v;
			if (entry_of(ini.lines[i], &k, &v)) {
				sb_str(&out, k);
				sb_str(&out, "=");
				sb_str(&out, v);
				sb_add(&out, "", 1);
				free(k);
				free(v);
			} else {
				char *t = strdup(ini.lines[i]);
				char *s = trim(t);
				if (*s && *s != ';' && *s != '#') {
					sb_str(&out, s);
					sb_add(&out, "", 1);
				}
				free(t);
			}
		}
	ini_free(&ini);
	pthread_mutex_unlock(&ini_lock);

	int r = copy_out(out.s, out.len ? out.len - 1 : 0, 1, a, NULL, size);
	free(out.s);
	free(path);
	return r;
}

EXPORT DWORD GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                                      WCHAR *ret, DWORD size, const WCHAR *file)
{
	char *s = w2u(section), *k = w2u(key), *d = w2u(def), *f = w2u(file);
	DWORD r = get_string(s, k, d, NULL, ret, size, f);
	free(s); free(k); free(d); free(f);
	return r;
}

/* long: BOOL widened so callers declaring a 64-bit result read a clean value */
EXPORT long WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value,
                                       const WCHAR *file)
{
	char *s = w2u(section), *k = w2u(key), *v = w2u(value), *f = w2u(file);
	long r = write_string(s, k, v, f);
	free(s); free(k); free(v); free(f);
	return r;
}

EXPORT DWORD GetPrivateProfileSectionA(const char *section, char *ret, DWORD size, const char *file)
{
	return get_section(section, ret, size, file);
}

EXPORT DWORD GetPrivateProfileSectionNamesA(char *ret, DWORD size, const char *file)
{
	return get_string(NULL, NULL, NULL, ret, NULL, size, file);
}

/* ------------------------------------------------------------------------------------ */
/* Memory: this machine's figures from /proc                                              */
/* ------------------------------------------------------------------------------------ */

typedef struct {
	DWORD dwLength;
	DWORD dwMemoryLoad;
	uint64_t ullTotalPhys;
	uint64_t ullAvailPhys;
	uint64_t ullTotalPageFile;
	uint64_t ullAvailPageFile;
	uint64_t ullTotalVirtual;
	uint64_t ullAvailVirtual;
	uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* value in bytes of a "Name: n kB" line of a /proc file, or 0 */
static uint64_t proc_kb(const char *file, const char *name)
{
	FILE *f = fopen(file, "r");
	if (!f)
		return 0;
	char line[256];
	uint64_t v = 0;
	size_t nl = strlen(name);
	while (fgets(line, sizeof(line), f))
		if (strncmp(line, name, nl) == 0 && line[nl] == ':') {
			v = strtoull(line + nl + 1, NULL, 10) * 1024;
			break;
		}
	fclose(f);
	return v;
}

/* size of this process's address space: the top of its highest mapping, to a power of 2 */
static uint64_t address_space(void)
{
	FILE *f = fopen("/proc/self/maps", "r");
	uint64_t top = 0;
	char line[512];
	if (f) {
		while (fgets(line, sizeof(line), f)) {
			char *dash = strchr(line, '-');
			if (dash) {
				uint64_t e = strtoull(dash + 1, NULL, 16);
				if (e > top && e < (1ULL << 60))
					top = e;
			}
		}
		fclose(f);
	}
	uint64_t size = 1ULL << 32;
	while (size < top)
		size <<= 1;
	return size;
}

EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
	uint64_t total = proc_kb("/proc/meminfo", "MemTotal");
	uint64_t avail = proc_kb("/proc/meminfo", "MemAvailable");
	if (!total)
		return 0;
	m->dwMemoryLoad = (DWORD)((total - avail) * 100 / total);
	m->ullTotalPhys = total;
	m->ullAvailPhys = avail;
	m->ullTotalPageFile = total + proc_kb("/proc/meminfo", "SwapTotal");
	m->ullAvailPageFile = avail + proc_kb("/proc/meminfo", "SwapFree");
	m->ullTotalVirtual = address_space();
	uint64_t used = proc_kb("/proc/self/status", "VmSize");
	m->ullAvailVirtual = m->ullTotalVirtual > used ? m->ullTotalVirtual - used : 0;
	m->ullAvailExtendedVirtual = 0;
	return 1;
}

/* milliseconds on the clock Mono's Environment.TickCount uses (checked: same readings) */
EXPORT DWORD GetTickCount(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
	return (DWORD)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* ------------------------------------------------------------------------------------ */
/* X11 idle time and screensaver state (XScreenSaver extension, loaded when there)       */
/* ------------------------------------------------------------------------------------ */

typedef struct {
	unsigned long window;
	int state;
	int kind;
	unsigned long til_or_since;
	unsigned long idle;
	unsigned long eventMask;
} XScreenSaverInfo;

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static void *x_display;
static XScreenSaverInfo *x_info;
static void *(*p_XOpenDisplay)(const char *);
static unsigned long (*p_XDefaultRootWindow)(void *);
static int (*p_XScreenSaverQueryExtension)(void *, int *, int *);
static XScreenSaverInfo *(*p_XScreenSaverAllocInfo)(void);
static int (*p_XScreenSaverQueryInfo)(void *, unsigned long, XScreenSaverInfo *);

/* fills *info from the X display; 0 when there is no display or no extension */
static int x_query(XScreenSaverInfo *info)
{
	int ok = 0;
	pthread_mutex_lock(&x_lock);
	static int loaded;
	if (!loaded) {
		loaded = 1;
		void *x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_GLOBAL);
		void *xss = x11 ? dlopen("libXss.so.1", RTLD_NOW) : NULL;
		if (xss) {
			p_XOpenDisplay = dlsym(x11, "XOpenDisplay");
			p_XDefaultRootWindow = dlsym(x11, "XDefaultRootWindow");
			p_XScreenSaverQueryExtension = dlsym(xss, "XScreenSaverQueryExtension");
			p_XScreenSaverAllocInfo = dlsym(xss, "XScreenSaverAllocInfo");
			p_XScreenSaverQueryInfo = dlsym(xss, "XScreenSaverQueryInfo");
		}
	}
	if (p_XScreenSaverQueryInfo && !x_display && getenv("DISPLAY")) {
		int ev, err;
		x_display = p_XOpenDisplay(NULL);
		if (x_display && !p_XScreenSaverQueryExtension(x_display, &ev, &err))
			x_display = NULL;  /* no extension: keep reporting 0 */
		if (x_display)
			x_info = p_XScreenSaverAllocInfo();
	}
	if (x_display && x_info &&
	    p_XScreenSaverQueryInfo(x_display, p_XDefaultRootWindow(x_display), x_info)) {
		*info = *x_info;
		ok = 1;
	}
	pthread_mutex_unlock(&x_lock);
	return ok;
}

typedef struct { UINT cbSize; DWORD dwTime; } LASTINPUTINFO;

EXPORT BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
	XScreenSaverInfo info;
	unsigned long idle = x_query(&info) ? info.idle : 0;
	plii->dwTime = GetTickCount() - (DWORD)idle;
	return 1;
}

#define SPI_GETSCREENSAVERRUNNING 0x0072

static BOOL spi(UINT action, void *pv)
{
	XScreenSaverInfo info;
	if (action != SPI_GETSCREENSAVERRUNNING)
		return 0;
	*(BOOL *)pv = x_query(&info) && info.state == 1;  /* ScreenSaverOn */
	return 1;
}

EXPORT BOOL SystemParametersInfoA(UINT action, UINT ui, void *pv, UINT winIni) { return spi(action, pv); }

/* ------------------------------------------------------------------------------------ */
/* Windows: classes and windows made through RegisterClassEx/CreateWindowEx, and the     */
/* SnarlOSD window                                                                        */
/* ------------------------------------------------------------------------------------ */

#define OSD_HWND ((HWND)(uintptr_t)0x534E4C)
#define FIRST_HWND 0x10010

typedef struct {
	uintptr_t handle;
	char *cls;
	char *title;
	RECT rect;
	int visible;
	void *proc;
} window_t;

typedef struct {
	uint16_t atom;
	char *name;
	void *proc;
} class_t;

static pthread_mutex_t win_lock = PTHREAD_MUTEX_INITIALIZER;
static window_t *windows;
static int window_count;
static uintptr_t next_hwnd = FIRST_HWND;
static class_t *classes;
static int class_count;
static uint16_t next_atom = 0xC000;

static window_t *find_handle(HWND h)
{
	for (int i = 0; i < window_count; i++)
		if (windows[i].handle == (uintptr_t)h)
			return &windows[i];
	return NULL;
}

/* class name given as a string or as an atom (MAKEINTATOM) */
static const char *class_name(const char *name)
{
	if ((uintptr_t)name < 0x10000) {
		for (int i = 0; i < class_count; i++)
			if (classes[i].atom == (uint16_t)(uintptr_t)name)
				return classes[i].name;
		return NULL;
	}
	return name;
}

/* returns the atom, or 0 with errno = ERROR_CLASS_ALREADY_EXISTS (Mono reads errno as the last error) */
static uint16_t register_class(const char *name, void *proc)
{
	uint16_t atom = 0;
	pthread_mutex_lock(&win_lock);
	for (int i = 0; i < class_count; i++)
		if (strcasecmp(classes[i].name, name) == 0) {
			pthread_mutex_unlock(&win_lock);
			errno = 1410;
			return 0;
		}
	classes = realloc(classes, sizeof(class_t) * (class_count + 1));
	classes[class_count].atom = atom = next_atom++;
	classes[class_count].name = strdup(name);
	classes[class_count].proc = proc;
	class_count++;
	pthread_mutex_unlock(&win_lock);
	return atom;
}

static BOOL unregister_class(const char *name)
{
	BOOL ok = 0;
	pthread_mutex_lock(&win_lock);
	name = class_name(name);
	for (int i = 0; name && i < class_count; i++)
		if (strcasecmp(classes[i].name, name) == 0) {
			free(classes[i].name);
			classes[i] = classes[--class_count];
			ok = 1;
			break;
		}
	pthread_mutex_unlock(&win_lock);
	return ok;
}

static HWND create_window(const char *cls, const char *title, DWORD style, int x, int y, int w, int h)
{
	HWND r;
	pthread_mutex_lock(&win_lock);
	cls = class_name(cls);
	if (!cls) {
		pthread_mutex_unlock(&win_lock);
		errno = 1407;  /* ERROR_CANNOT_FIND_WND_CLASS */
		return NULL;
	}
	windows = realloc(windows, sizeof(window_t) * (window_count + 1));
	window_t *win = &windows[window_count++];
	win->handle = next_hwnd;
	next_hwnd += 4;
	win->cls = strdup(cls);
	win->title = strdup(title ? title : "");
	/* CW_USEDEFAULT (0x80000000) gives 0 */
	win->rect.left = x == (int)0x80000000 ? 0 : x;
	win->rect.top = y == (int)0x80000000 ? 0 : y;
	win->rect.right = win->rect.left + (w == (int)0x80000000 ? 0 : w);
	win->rect.bottom = win->rect.top + (h == (int)0x80000000 ? 0 : h);
	win->visible = (style & 0x10000000) != 0;  /* WS_VISIBLE */
	win->proc = NULL;
	for (int i = 0; i < class_count; i++)
		if (strcasecmp(classes[i].name, cls) == 0)
			win->proc = classes[i].proc;
	r = (HWND)win->handle;
	pthread_mutex_unlock(&win_lock);
	return r;
}

typedef struct {
	UINT cbSize;
	UINT style;
	void *lpfnWndProc;
	int cbClsExtra;
	int cbWndExtra;
	void *hInstance;
	void *hIcon;
	void *hCursor;
	void *hbrBackground;
	const void *lpszMenuName;
	const void *lpszClassName;
	void *hIconSm;
} WNDCLASSEX;

EXPORT uint16_t RegisterClassExW(const WNDCLASSEX *wc)
{
	char *n = w2u(wc->lpszClassName);
	uint16_t r = register_class(n, wc->lpfnWndProc);
	int e = errno;
	free(n);
	errno = e;
	return r;
}

EXPORT BOOL UnregisterClassW(const WCHAR *name, void *hInstance)
{
	if ((uintptr_t)name < 0x10000)
		return unregister_class((const char *)name);
	char *n = w2u(name);
	BOOL r = unregister_class(n);
	free(n);
	return r;
}

EXPORT HWND CreateWindowExW(DWORD exStyle, const WCHAR *cls, const WCHAR *title, DWORD style,
                            int x, int y, int w, int h, HWND parent, void *menu, void *inst, void *param)
{
	char *c = (uintptr_t)cls < 0x10000 ? (char *)cls : w2u(cls);
	char *t = w2u(title);
	HWND r = create_window(c, t, style, x, y, w, h);
	int e = errno;
	if ((uintptr_t)cls >= 0x10000)
		free(c);
	free(t);
	errno = e;
	return r;
}

EXPORT BOOL DestroyWindow(HWND hWnd)
{
	BOOL ok = 0;
	pthread_mutex_lock(&win_lock);
	window_t *w = find_handle(hWnd);
	if (w) {
		free(w->cls);
		free(w->title);
		*w = windows[--window_count];
		ok = 1;
	}
	pthread_mutex_unlock(&win_lock);
	return ok;
}

/* the default window procedure has nothing to do here */
EXPORT LRESULT DefWindowProcW(HWND hWnd, UINT msg, WPARAM wParam, LPARAM lParam) { return 0; }

static int title_match(const char *want, const char *have)
{
	return !want || strcasecmp(want, have) == 0;
}

static HWND find_window(const char *cls, const char *title)
{
	HWND r = NULL;
	pthread_mutex_lock(&win_lock);
	if ((uintptr_t)cls < 0x10000 && cls) {
		cls = class_name(cls);
		if (!cls) {
			pthread_mutex_unlock(&win_lock);
			return NULL;
		}
	}
	if (title_match(cls, "w>SnarlOSD") && title_match(title, "SnarlOSD"))
		r = OSD_HWND;
	for (int i = 0; !r && i < window_count; i++)
		if (title_match(cls, windows[i].cls) && title_match(title, windows[i].title))
			r = (HWND)windows[i].handle;
	pthread_mutex_unlock(&win_lock);
	return r;
}

EXPORT HWND FindWindowA(const char *cls, const char *title)
{
	return find_window(cls, title);
}

EXPORT BOOL IsWindow(HWND hWnd)
{
	pthread_mutex_lock(&win_lock);
	BOOL r = hWnd == OSD_HWND || find_handle(hWnd) != NULL;
	pthread_mutex_unlock(&win_lock);
	return r;
}

EXPORT BOOL MoveWindow(HWND hWnd, int x, int y, int w, int h, BOOL repaint)
{
	pthread_mutex_lock(&win_lock);
	window_t *win = find_handle(hWnd);
	if (win) {
		win->rect.left = x;
		win->rect.top = y;
		win->rect.right = x + w;
		win->rect.bottom = y + h;
	}
	pthread_mutex_unlock(&win_lock);
	return win != NULL;
}

/* returns whether the window was visible before */
EXPORT BOOL ShowWindow(HWND hWnd, int cmd)
{
	BOOL was = 0;
	pthread_mutex_lock(&win_lock);
	window_t *win = find_handle(hWnd);
	if (win) {
		was = win->visible;
		win->visible = cmd != 0;  /* SW_HIDE = 0 */
	}
	pthread_mutex_unlock(&win_lock);
	return was;
}

EXPORT BOOL GetWindowRect(HWND hWnd, RECT *rect)
{
	pthread_mutex_lock(&win_lock);
	window_t *win = find_handle(hWnd);
	if (win)
		*rect = win->rect;
	pthread_mutex_unlock(&win_lock);
	return win != NULL;
}

/* no other application's window is in front: nothing is full screen */
EXPORT HWND GetForegroundWindow(void)
{
	return NULL;
}

/* windows made here (and the stand-in SnarlOSD) belong to this process */
EXPORT DWORD GetWindowThreadProcessId(HWND hWnd, DWORD *pid)
{
	DWORD tid = 0, p = 0;
	if (IsWindow(hWnd)) {
		p = (DWORD)getpid();
		tid = p;
	}
	if (pid)
		*pid = p;
	return tid;
}

EXPORT BOOL CreateCaret(HWND hWnd, void *bitmap, int w, int h) { return 1; }
EXPORT BOOL ShowCaret(HWND hWnd) { return 1; }

EXPORT unsigned ExtractIconExW(const WCHAR *file, int index, void **large, void **small, unsigned n)
{
	if (large) *large = NULL;
	if (small) *small = NULL;
	return 0;
}

/* ------------------------------------------------------------------------------------ */
/* SnarlOSD                                                                               */
/* ------------------------------------------------------------------------------------ */

#define WM_CLOSE 0x0010
#define WM_COPYDATA 0x004A
#define OSD_COPYDATA 0x534E4CFF

/* SnarlSupport.SnarlStatusCodes values */
#define SC_SUCCESS 0
#define SC_UNKNOWN_COMMAND (-102)
#define SC_ARG_MISSING (-110)
#define SC_NOTIFICATION_NOT_FOUND (-207)

typedef struct {
	uintptr_t dwData;
	DWORD cbData;
	void *lpData;
} COPYDATASTRUCT;

#define OSD_EXPIRED 1067

typedef struct {
	char *guid;
	int token;
	int timeout;		/* seconds; 0 is sticky */
	uint64_t due;		/* ms on the monotonic clock */
	HWND sender;
} shown_t;

static pthread_mutex_t osd_lock = PTHREAD_MUTEX_INITIALIZER;
static shown_t *shown;
static int shown_count;
static int expiry_running;

static BOOL post_message(HWND h, UINT m, WPARAM w, LPARAM l);

static void osd_log(const char *line, size_t len)
{
	const char *file = getenv("SNARLOSD_LOG");
	if (!file || !*file)
		return;
	FILE *f = fopen(file, "a");
	if (!f)
		return;
	for (size_t i = 0; i < len; i++) {
		if (line[i] == '\n')
			fputs("\\n", f);
		else if (line[i] == '\r')
			fputs("\\r", f);
		else
			fputc(line[i], f);
	}
	fputc('\n', f);
	fclose(f);
}

static int shown_index(const char *guid)
{
	for (int i = 0; i < shown_count; i++)
		if (strcmp(shown[i].guid, guid) == 0)
			return i;
	return -1;
}

static uint64_t now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static void shown_remove(int i)
{
	free(shown[i].guid);
	shown[i] = shown[--shown_count];
}

/* shown or updated: it leaves its timeout from now */
static void shown_restart(int i)
{
	shown[i].due = now_ms() + (uint64_t)shown[i].timeout * 1000;
}

/* takes off the notifications whose time is up and posts "expired" for each to its sender;
   runs while any shown notification has a timeout (a thread left waiting would keep Mono
   from unloading the app domain that it has called into) */
static void *expiry_thread(void *arg)
{
	for (int more = 1; more; ) {
		usleep(100000);
		HWND sender[16];
		int token[16], n = 0;
		pthread_mutex_lock(&osd_lock);
		uint64_t now = now_ms();
		expiry_running = 0;
		for (int i = shown_count - 1; i >= 0; i--)
			if (shown[i].timeout > 0 && now >= shown[i].due && n < 16) {
				sender[n] = shown[i].sender;
				token[n++] = shown[i].token;
				shown_remove(i);
			} else if (shown[i].timeout > 0) {
				expiry_running = 1;
			}
		more = expiry_running;
		pthread_mutex_unlock(&osd_lock);
		for (int i = 0; i < n; i++)
			post_message(sender[i], OSD_EXPIRED, 0, token[i]);
	}
	return NULL;
}

/* value of "name" in "a=b&c=d" (allocated), or NULL */
static char *query_arg(const char *args, const char *name)
{
	size_t nl = strlen(name);
	const char *p = args;
	while (p && *p) {
		const char *amp = strchr(p, '&');
		size_t len = amp ? (size_t)(amp - p) : strlen(p);
		if (len > nl && strncasecmp(p, name, nl) == 0 && p[nl] == '=')
			return strndup(p + nl + 1, len - nl - 1);
		p = amp ? amp + 1 : NULL;
	}
	return NULL;
}

static int osd_query(const char *data, size_t len, HWND sender)
{
	char *q = strndup(data, len);
	char *args = strchr(q, '?');
	if (args)
		*args++ = 0;
	else
		args = "";
	const char *verb = q;
	int r = SC_SUCCESS;

	pthread_mutex_lock(&osd_lock);
	osd_log(data, strnlen(data, len));

	if (strcmp(verb, "xa") == 0) {
		while (shown_count > 0)
			shown_remove(0);
	} else if (strcmp(verb, "rx") == 0) {
		/* reload settings: nothing is drawn here */
	} else if (strcmp(verb, "notify") == 0 || strcmp(verb, "nu") == 0 ||
	           strcmp(verb, "xn") == 0 || strcmp(verb, "nv") == 0) {
		char *guid = query_arg(args, "guid");
		if (!guid) {
			r = SC_ARG_MISSING;
		} else {
			int i = shown_index(guid);
			if (strcmp(verb, "notify") == 0) {
				if (i < 0) {
					shown = realloc(shown, sizeof(shown_t) * (shown_count + 1));
					i = shown_count++;
					shown[i].guid = guid;
					guid = NULL;
				}
				char *token = query_arg(args, "token"), *timeout = query_arg(args, "timeout");
				shown[i].token = token ? atoi(token) : 0;
				shown[i].timeout = timeout ? atoi(timeout) : 0;
				shown[i].sender = sender;
				shown_restart(i);
				free(token);
				free(timeout);
				if (shown[i].timeout > 0 && !expiry_running) {
					pthread_t t;
					expiry_running = 1;
					pthread_create(&t, NULL, expiry_thread, NULL);
					pthread_detach(t);
				}
			} else if (i < 0) {
				r = SC_NOTIFICATION_NOT_FOUND;
			} else if (strcmp(verb, "xn") == 0) {
				shown_remove(i);
			} else if (strcmp(verb, "nu") == 0) {
				shown_restart(i);
			}
			free(guid);
		}
	} else {
		r = SC_UNKNOWN_COMMAND;
	}
	pthread_mutex_unlock(&osd_lock);
	free(q);
	return r;
}

static LRESULT send_message(HWND hWnd, UINT msg, WPARAM wParam, LPARAM lParam)
{
	if (hWnd != OSD_HWND)
		return 0;  /* windows here can't be reached like another process's */
	if (msg == WM_COPYDATA) {
		const COPYDATASTRUCT *cds = (const COPYDATASTRUCT *)lParam;
		if (cds && (DWORD)cds->dwData == OSD_COPYDATA)
			return osd_query(cds->lpData, cds->cbData, (HWND)wParam);
	} else if (msg == WM_CLOSE) {
		pthread_mutex_lock(&osd_lock);
		osd_log("WM_CLOSE", 8);
		pthread_mutex_unlock(&osd_lock);
	}
	return 0;
}

EXPORT LRESULT SendMessage(HWND h, UINT m, WPARAM w, LPARAM l) { return send_message(h, m, w, l); }
EXPORT LRESULT SendMessageA(HWND h, UINT m, WPARAM w, LPARAM l) { return send_message(h, m, w, l); }
EXPORT LRESULT SendMessageW(HWND h, UINT m, WPARAM w, LPARAM l) { return send_message(h, m, w, l); }

/* a message posted to a window made here goes to its window procedure at once, on the
   poster's thread (there is no message queue); to SnarlOSD it is dropped; success when the
   window exists */
static BOOL post_message(HWND h, UINT m, WPARAM w, LPARAM l)
{
	pthread_mutex_lock(&win_lock);
	window_t *win = find_handle(h);
	LRESULT (*proc)(HWND, UINT, WPARAM, LPARAM) = win ? (LRESULT (*)(HWND, UINT, WPARAM, LPARAM))win->proc : NULL;
	pthread_mutex_unlock(&win_lock);
	if (proc)
		proc(h, m, w, l);
	return IsWindow(h);
}

EXPORT BOOL PostMessage(HWND h, UINT m, WPARAM w, LPARAM l) { return post_message(h, m, w, l); }
EXPORT BOOL PostMessageA(HWND h, UINT m, WPARAM w, LPARAM l) { return post_message(h, m, w, l); }
EXPORT BOOL PostMessageW(HWND h, UINT m, WPARAM w, LPARAM l) { return post_message(h, m, w, l); }
