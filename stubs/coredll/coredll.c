/*
 * Stand-in for the device's OS library (Windows CE coredll), built into libcoredll.so beside
 * each program. It holds only the entry points the programs call.
 *
 * The registry does the real work: each key is a folder and each value a file (its type as a
 * number on the first line, then the value's bytes) under the folder named by COREDLL_DIR
 * (./device when unset), with one folder per root: HKCR, HKCU, HKLM, HKU.
 *
 * The rest stands for the device and is not rebuilt: it changes nothing on this machine and
 * writes one line of what it was asked to COREDLL_DIR/device.log.
 */
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef uint16_t WCHAR;
typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define MAX_KEYS 256

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *keys[MAX_KEYS];

static const char *device_dir(void)
{
	const char *dir = getenv("COREDLL_DIR");
	return dir && *dir ? dir : "device";
}

/* UTF-16 from the caller to UTF-8; NULL gives "" */
static void narrow(const WCHAR *ws, char *out, size_t size)
{
	size_t n = 0;
	for (; ws && *ws && n + 4 < size; ws++) {
		unsigned c = *ws;
		if (c < 0x80) out[n++] = c;
		else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
		else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
	}
	out[n] = 0;
}

static void device_log(const char *fmt, ...)
{
	char path[4096];
	snprintf(path, sizeof path, "%s/device.log", device_dir());
	mkdir(device_dir(), 0755);
	FILE *f = fopen(path, "a");
	if (!f) return;
	va_list ap;
	va_start(ap, fmt);
	vfprintf(f, fmt, ap);
	va_end(ap);
	fputc('\n', f);
	fclose(f);
}

/* The folder of a root or an open key, or NULL */
static const char *key_path(uint32_t hKey, char *buf, size_t size)
{
	static const char *roots[] = { "HKCR", "HKCU", "HKLM", "HKU" };
	if (hKey >= 0x80000000u && hKey <= 0x80000003u) {
		snprintf(buf, size, "%s/%s", device_dir(), roots[hKey - 0x80000000u]);
		return buf;
	}
	if (hKey == 0 || hKey > MAX_KEYS || !keys[hKey - 1]) return NULL;
	snprintf(buf, size, "%s", keys[hKey - 1]);
	return buf;
}

/* Appends a sub key ("\\Software\\X") to a folder */
static void sub_path(char *path, size_t size, const WCHAR *lpSubKey)
{
	char sub[1024];
	narrow(lpSubKey, sub, sizeof sub);
	for (char *p = strtok(sub, "\\"); p; p = strtok(NULL, "\\")) {
		strncat(path, "/", size - strlen(path) - 1);
		strncat(path, p, size - strlen(path) - 1);
	}
}

static uint32_t open_handle(const char *path)
{
	for (int i = 0; i < MAX_KEYS; i++)
		if (!keys[i]) { keys[i] = strdup(path); return i + 1; }
	return 0;
}

static int make_dirs(char *path)
{
	for (char *p = path + 1; *p; p++)
		if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
	return mkdir(path, 0755) == 0 || errno == EEXIST ? 0 : -1;
}

int RegOpenKeyEx(uint32_t hKey, const WCHAR *lpSubKey, uint32_t ulOptions, uint32_t samDesired, uint32_t *phkResult)
{
	char path[4096];
	struct stat st;
	int rc = ERROR_FILE_NOT_FOUND;
	pthread_mutex_lock(&lock);
	*phkResult = 0;
	if (key_path(hKey, path, sizeof path)) {
		sub_path(path, sizeof path, lpSubKey);
		if (stat(path, &st) == 0 && S_ISDIR(st.st_mode) && (*phkResult = open_handle(path))) rc = 0;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

int RegCreateKeyEx(uint32_t hKey, const WCHAR *lpSubKey, int Reserved, const WCHAR *lpClass, int dwOptions, int samDesired, void *lpSecurityAttributes, uint32_t *phkResult, uint32_t *lpdwDisposition)
{
	char path[4096];
	int rc = ERROR_INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	*phkResult = 0;
	if (key_path(hKey, path, sizeof path)) {
		sub_path(path, sizeof path, lpSubKey);
		if (make_dirs(path) == 0 && (*phkResult = open_handle(path))) rc = 0;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

int RegCloseKey(uint32_t hKey)
{
	pthread_mutex_lock(&lock);
	if (hKey >= 1 && hKey <= MAX_KEYS) { free(keys[hKey - 1]); keys[hKey - 1] = NULL; }
	pthread_mutex_unlock(&lock);
	return 0;
}

static FILE *open_value(uint32_t hKey, const WCHAR *lpValueName, const char *mode)
{
	char path[4096], name[512];
	if (!key_path(hKey, path, sizeof path)) return NULL;
	narrow(lpValueName, name, sizeof name);
	strncat(path, "/", sizeof path - strlen(path) - 1);
	strncat(path, *name ? name : "@", sizeof path - strlen(path) - 1);
	return fopen(path, mode);
}

/* A value larger than the caller's byte count is not copied: the answer is ERROR_MORE_DATA. */
int RegQueryValueEx(uint32_t hKey, const WCHAR *lpValueName, int lpReserved, uint32_t *lpType, uint8_t *lpData, int *lpcbData)
{
	uint8_t data[65536];
	unsigned type;
	int rc = ERROR_FILE_NOT_FOUND;
	pthread_mutex_lock(&lock);
	FILE *f = open_value(hKey, lpValueName, "rb");
	if (f && fscanf(f, "%u", &type) == 1 && fgetc(f) == '\n') {
		int size = (int) fread(data, 1, sizeof data, f);
		int room = lpcbData ? *lpcbData : 0;
		if (lpType) *lpType = type;
		if (lpData && size <= room) memcpy(lpData, data, size);
		rc = lpData && size > room ? ERROR_MORE_DATA : 0;
		if (lpcbData) *lpcbData = size;
	}
	if (f) fclose(f);
	pthread_mutex_unlock(&lock);
	return rc;
}

int RegSetValueEx(uint32_t hKey, const WCHAR *lpValueName, int Reserved, uint32_t dwType, const uint8_t *lpData, int cbData)
{
	int rc = ERROR_INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	FILE *f = open_value(hKey, lpValueName, "wb");
	if (f) {
		fprintf(f, "%u\n", dwType);
		if (cbData > 0) fwrite(lpData, 1, cbData, f);
		fclose(f);
		rc = 0;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

/* The device's windows, clock, zone, scheduler, shell and sound: recorded, not done */

void *FindWindow(const WCHAR *lpClassName, const WCHAR *lpWindowName)
{
	char name[256];
	narrow(lpWindowName, name, sizeof name);
	device_log("FindWindow %s", name);
	return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
	device_log("ShowWindow %p %d", hWnd, nCmdShow);
	return 1;
}

int SetForegroundWindow(void *hWnd)
{
	device_log("SetForegroundWindow %p", hWnd);
	return 1;
}

static void log_time(const char *call, const char *app, const SYSTEMTIME *st, int seconds)
{
	if (!st) { device_log("%s %s cancel", call, app); return; }
	char when[48];
	if (seconds) snprintf(when, sizeof when, "%04u-%02u-%02u %02u:%02u:%02u", st->wYear, st->wMonth, st->wDay, st->wHour, st->wMinute, st->wSecond);
	else snprintf(when, sizeof when, "%04u-%02u-%02u %02u:%02u", st->wYear, st->wMonth, st->wDay, st->wHour, st->wMinute);
	device_log("%s%s%s %s", call, *app ? " " : "", app, when);
}

int SetSystemTime(const SYSTEMTIME *st)
{
	log_time("SetSystemTime", "", st, 1);
	return 1;
}

int SetLocalTime(const SYSTEMTIME *st)
{
	log_time("SetLocalTime", "", st, 1);
	return 1;
}

int CeRunAppAtTime(const WCHAR *pwszAppName, const SYSTEMTIME *st)
{
	char app[1024];
	narrow(pwszAppName, app, sizeof app);
	log_time("CeRunAppAtTime", app, st, 0);
	return 1;
}

int SHGetSpecialFolderPath(int hwndOwner, WCHAR *lpszPath, uint32_t nFolder, int fCreate)
{
	static const char startup[] = "\\Windows\\StartUp";
	if (nFolder != 7) return 0;
	for (size_t i = 0; i <= strlen(startup); i++) lpszPath[i] = (WCHAR) startup[i];
	return 1;
}

int CreateProcess(const WCHAR *imageName, const WCHAR *cmdLine, void *pa, void *ta, int inherit, int flags, void *env, void *dir, void *si, void *pi)
{
	char image[1024], cmd[1024];
	narrow(imageName, image, sizeof image);
	narrow(cmdLine, cmd, sizeof cmd);
	device_log("CreateProcess %s %s", image, cmd);
	return 1;
}

int PlaySound(const WCHAR *pszSound, void *hmod, uint32_t fdwSound)
{
	char sound[1024];
	narrow(pszSound, sound, sizeof sound);
	device_log("PlaySound %s 0x%x", sound, fdwSound);
	return 1;
}

/* TIME_ZONE_INFORMATION as CE lays it out: 172 bytes */
#define TZ_BIAS 0
#define TZ_STANDARD_NAME 4
#define TZ_STANDARD_BIAS 84
#define TZ_DAYLIGHT_NAME 88
#define TZ_DAYLIGHT_BIAS 168

static int32_t tz_long(const uint8_t *tzi, int at)
{
	int32_t v;
	memcpy(&v, tzi + at, 4);
	return v;
}

/* Answers this machine's own zone */
uint32_t GetTimeZoneInformation(uint8_t *tzi)
{
	time_t now = time(NULL);
	struct tm local;
	tzset();
	localtime_r(&now, &local);
	memset(tzi, 0, 172);
	int32_t bias = (int32_t) (timezone / 60);
	int32_t daylight = daylight ? -60 : 0;
	memcpy(tzi + TZ_BIAS, &bias, 4);
	memcpy(tzi + TZ_DAYLIGHT_BIAS, &daylight, 4);
	for (int n = 0; n < 2; n++) {
		WCHAR *name = (WCHAR *) (tzi + (n ? TZ_DAYLIGHT_NAME : TZ_STANDARD_NAME));
		for (int i = 0; i < 31 && tzname[n][i]; i++) name[i] = (uint8_t) tzname[n][i];
	}
	device_log("GetTimeZoneInformation %d", bias);
	return daylight ? (local.tm_isdst > 0 ? 2 : 1) : 0;
}

int SetTimeZoneInformation(const uint8_t *tzi)
{
	char standard[128], daylight_name[128];
	WCHAR name[33] = { 0 };
	memcpy(name, tzi + TZ_STANDARD_NAME, 64);
	narrow(name, standard, sizeof standard);
	memcpy(name, tzi + TZ_DAYLIGHT_NAME, 64);
	narrow(name, daylight_name, sizeof daylight_name);
	device_log("SetTimeZoneInformation %d %d \"%s\" %d \"%s\"", tz_long(tzi, TZ_BIAS),
		tz_long(tzi, TZ_STANDARD_BIAS), standard, tz_long(tzi, TZ_DAYLIGHT_BIAS), daylight_name);
	return 1;
}
