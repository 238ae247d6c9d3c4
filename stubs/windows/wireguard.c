/* Stand-in for wireguard.dll, WireGuard's driver library, which Wine lacks. It exports the calls
 * that TelviRio's WireGuardNT makes and keeps adapters in memory: the configuration is kept as
 * set, and the peer statistics report the last handshake at the time the adapter was set up.
 * No packets move. WireGuardStubAliasOf is this stand-in's own, for the iphlpapi stand-in. */
#include <windows.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <wchar.h>

typedef void (CALLBACK *LOGGER)(int level, DWORD64 timestamp, const WCHAR *message);

typedef struct Adapter {
    struct Adapter *next;
    WCHAR name[128];
    GUID guid;
    ULONG64 luid;
    int up;
    FILETIME up_at;
    BYTE *config;
    DWORD config_size;
} Adapter;

static Adapter *adapters;
static LOGGER logger;
static int created;
static CRITICAL_SECTION lock;

BOOL WINAPI DllMain(HINSTANCE inst, DWORD reason, void *reserved)
{
    if (reason == DLL_PROCESS_ATTACH) InitializeCriticalSection(&lock);
    return TRUE;
}

static void say(const WCHAR *what, const WCHAR *name)
{
    WCHAR line[256];
    FILETIME now;
    if (!logger) return;
    GetSystemTimeAsFileTime(&now);
    swprintf(line, 256, L"%ls %ls", what, name);
    logger(0, ((DWORD64)now.dwHighDateTime << 32) | now.dwLowDateTime, line);
}

static Adapter *find(const WCHAR *name)
{
    Adapter *a;
    for (a = adapters; a; a = a->next)
        if (!_wcsicmp(a->name, name)) return a;
    return NULL;
}

__declspec(dllexport) Adapter *WINAPI WireGuardCreateAdapter(const WCHAR *name, const WCHAR *type, const GUID *guid)
{
    Adapter *a = calloc(1, sizeof *a);
    EnterCriticalSection(&lock);
    wcsncpy(a->name, name, 127);
    if (guid) a->guid = *guid;
    /* IF_TYPE_PROP_VIRTUAL (53) in the top 16 bits, an index of our own in the next 24. */
    a->luid = (53ULL << 48) | ((ULONG64)(++created) << 24);
    a->next = adapters;
    adapters = a;
    LeaveCriticalSection(&lock);
    say(L"Created adapter", name);
    return a;
}

__declspec(dllexport) Adapter *WINAPI WireGuardOpenAdapter(const WCHAR *name)
{
    Adapter *a;
    EnterCriticalSection(&lock);
    a = find(name);
    LeaveCriticalSection(&lock);
    if (!a) SetLastError(ERROR_FILE_NOT_FOUND);
    return a;
}

__declspec(dllexport) void WINAPI WireGuardCloseAdapter(Adapter *a)
{
    Adapter **p;
    if (!a) return;
    EnterCriticalSection(&lock);
    for (p = &adapters; *p; p = &(*p)->next)
        if (*p == a) { *p = a->next; break; }
    LeaveCriticalSection(&lock);
    say(L"Closed adapter", a->name);
    free(a->config);
    free(a);
}

__declspec(dllexport) void WINAPI WireGuardGetAdapterLUID(Adapter *a, ULONG64 *luid)
{
    *luid = a->luid;
}

/* 1.0 once the driver is in use, as the real library reports 0 before. */
__declspec(dllexport) DWORD WINAPI WireGuardGetRunningDriverVersion(void)
{
    if (!created) { SetLastError(ERROR_FILE_NOT_FOUND); return 0; }
    return 1 << 16;
}

__declspec(dllexport) BOOL WINAPI WireGuardSetConfiguration(Adapter *a, const BYTE *config, DWORD bytes)
{
    /* WIREGUARD_INTERFACE (80 bytes), then each WIREGUARD_PEER (136) and its allowed IPs (24 each). */
    DWORD need = 80, peers, i;
    if (bytes < 80) { SetLastError(ERROR_INVALID_PARAMETER); return FALSE; }
    peers = *(const DWORD *)(config + 72);
    for (i = 0; i < peers; i++)
    {
        if (need + 136 > bytes) { SetLastError(ERROR_INVALID_PARAMETER); return FALSE; }
        need += 136 + 24 * *(const DWORD *)(config + need + 128);
    }
    if (need > bytes) { SetLastError(ERROR_INVALID_PARAMETER); return FALSE; }
    EnterCriticalSection(&lock);
    free(a->config);
    a->config = malloc(need);
    memcpy(a->config, config, need);
    a->config_size = need;
    LeaveCriticalSection(&lock);
    say(L"Configured adapter", a->name);
    return TRUE;
}

__declspec(dllexport) BOOL WINAPI WireGuardGetConfiguration(Adapter *a, BYTE *config, DWORD *bytes)
{
    DWORD off = 80, peers, i;
    BOOL ok = FALSE;
    EnterCriticalSection(&lock);
    if (!a->config) SetLastError(ERROR_NOT_FOUND);
    else if (*bytes < a->config_size) { *bytes = a->config_size; SetLastError(ERROR_MORE_DATA); }
    else
    {
        memcpy(config, a->config, a->config_size);
        *bytes = a->config_size;
        peers = *(DWORD *)(config + 72);
        for (i = 0; i < peers; i++)
        {
            /* TxBytes 104, RxBytes 112, LastHandshake 120: nothing moved, handshake when set up. */
            memset(config + off + 104, 0, 16);
            *(FILETIME *)(config + off + 120) = a->up ? a->up_at : (FILETIME){0};
            off += 136 + 24 * *(DWORD *)(config + off + 128);
        }
        ok = TRUE;
    }
    LeaveCriticalSection(&lock);
    return ok;
}

__declspec(dllexport) BOOL WINAPI WireGuardSetAdapterState(Adapter *a, int state)
{
    a->up = state == 1;
    if (a->up) GetSystemTimeAsFileTime(&a->up_at);
    say(a->up ? L"Adapter up" : L"Adapter down", a->name);
    return TRUE;
}

__declspec(dllexport) void WINAPI WireGuardSetLogger(LOGGER l)
{
    logger = l;
}

/* The name of the adapter with this LUID, for the iphlpapi stand-in; FALSE when there is none. */
__declspec(dllexport) BOOL WINAPI WireGuardStubAliasOf(ULONG64 luid, WCHAR *alias, SIZE_T length, GUID *guid)
{
    Adapter *a;
    BOOL found = FALSE;
    EnterCriticalSection(&lock);
    for (a = adapters; a; a = a->next)
        if (a->luid == luid)
        {
            if (alias) wcsncpy(alias, a->name, length);
            if (guid) *guid = a->guid;
            found = TRUE;
        }
    LeaveCriticalSection(&lock);
    return found;
}
