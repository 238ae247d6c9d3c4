/* Stand-in for the parts of iphlpapi.dll that Wine lacks, loaded for TelviRio.exe and its test
 * executable only. The address, route and DNS calls are accepted and recorded in
 * C:\ProgramData\stubs\iphlpapi.log; the LUID conversions answer for the wireguard.dll
 * stand-in's adapters; GetExtendedTcpTable's owner-pid table is read from Linux's /proc/net/tcp,
 * with the IPv4-mapped rows of tcp6, each row naming the calling process as its owner (Wine runs every program as one user). All
 * other exports are forwarded to Wine's own iphlpapi, installed beside it as iphlpwine.dll. */
#include <winsock2.h>
#include <windows.h>
#include <stdio.h>
#include <string.h>

typedef BOOL (WINAPI *ALIAS_OF)(ULONG64, WCHAR *, SIZE_T, GUID *);
typedef DWORD (WINAPI *LUID_TO_GUID)(const ULONG64 *, GUID *);
typedef DWORD (WINAPI *LUID_TO_ALIAS)(const ULONG64 *, WCHAR *, SIZE_T);
typedef DWORD (WINAPI *TCP_TABLE)(void *, DWORD *, BOOL, ULONG, int, ULONG);

static FARPROC wine_export(const char *name)
{
    static HMODULE wine;
    if (!wine) wine = LoadLibraryA("iphlpwine.dll");
    return wine ? GetProcAddress(wine, name) : NULL;
}

static BOOL alias_of(ULONG64 luid, WCHAR *alias, SIZE_T length, GUID *guid)
{
    HMODULE wg = GetModuleHandleA("wireguard.dll");
    ALIAS_OF f = wg ? (ALIAS_OF)GetProcAddress(wg, "WireGuardStubAliasOf") : NULL;
    return f && f(luid, alias, length, guid);
}

static void record(const char *fmt, ...)
{
    FILE *f;
    va_list ap;
    CreateDirectoryA("C:\\ProgramData\\stubs", NULL);
    if (!(f = fopen("C:\\ProgramData\\stubs\\iphlpapi.log", "a"))) return;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

/* A SOCKADDR_INET (family, port, address) as text. */
static void addr_text(const BYTE *sa, char *out, int len)
{
    const BYTE *a = *(const USHORT *)sa == 23 ? sa + 8 : sa + 4;
    if (*(const USHORT *)sa == 23)
        snprintf(out, len, "%x:%x:%x:%x:%x:%x:%x:%x", a[0] << 8 | a[1], a[2] << 8 | a[3], a[4] << 8 | a[5], a[6] << 8 | a[7],
                 a[8] << 8 | a[9], a[10] << 8 | a[11], a[12] << 8 | a[13], a[14] << 8 | a[15]);
    else snprintf(out, len, "%u.%u.%u.%u", a[0], a[1], a[2], a[3]);
}

/* MIB_UNICASTIPADDRESS_ROW is 80 bytes; MIB_IPFORWARD_ROW2 104. */
__declspec(dllexport) void WINAPI InitializeUnicastIpAddressEntry(BYTE *row)
{
    memset(row, 0, 80);
    *(ULONG *)(row + 48) = 0xffffffff;      /* ValidLifetime */
    *(ULONG *)(row + 52) = 0xffffffff;      /* PreferredLifetime */
}

__declspec(dllexport) DWORD WINAPI CreateUnicastIpAddressEntry(const BYTE *row)
{
    char a[64];
    addr_text(row, a, sizeof a);
    record("address %s/%u luid=%llx", a, row[60], *(const ULONG64 *)(row + 32));
    return 0;
}

__declspec(dllexport) void WINAPI InitializeIpForwardEntry(BYTE *row)
{
    memset(row, 0, 104);
    *(ULONG *)(row + 88) = 0xffffffff;      /* ValidLifetime */
    *(ULONG *)(row + 92) = 0xffffffff;      /* PreferredLifetime */
}

__declspec(dllexport) DWORD WINAPI CreateIpForwardEntry2(const BYTE *row)
{
    char a[64];
    addr_text(row + 12, a, sizeof a);
    record("route %s/%u luid=%llx", a, row[40], *(const ULONG64 *)row);
    return 0;
}

__declspec(dllexport) DWORD WINAPI SetInterfaceDnsSettings(GUID iface, const BYTE *settings)
{
    const WCHAR *servers = *(const WCHAR *const *)(settings + 24);
    record("dns %ls%s", servers ? servers : L"", (*(const ULONG64 *)(settings + 8) & 1) ? " (ipv6)" : "");
    return 0;
}

__declspec(dllexport) DWORD WINAPI ConvertInterfaceLuidToGuid(const ULONG64 *luid, GUID *guid)
{
    LUID_TO_GUID f;
    if (alias_of(*luid, NULL, 0, guid)) return 0;
    f = (LUID_TO_GUID)wine_export("ConvertInterfaceLuidToGuid");
    return f ? f(luid, guid) : ERROR_FILE_NOT_FOUND;
}

__declspec(dllexport) DWORD WINAPI ConvertInterfaceLuidToAlias(const ULONG64 *luid, WCHAR *alias, SIZE_T length)
{
    LUID_TO_ALIAS f;
    if (alias_of(*luid, alias, length, NULL)) return 0;
    f = (LUID_TO_ALIAS)wine_export("ConvertInterfaceLuidToAlias");
    return f ? f(luid, alias, length) : ERROR_FILE_NOT_FOUND;
}

/* Linux's TCP states, 1 to 11, as MIB_TCP_STATE. */
static const DWORD tcp_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

/* AF_INET with TCP_TABLE_OWNER_PID_ALL: MIB_TCPTABLE_OWNER_PID, a count then 24-byte rows. */
__declspec(dllexport) DWORD WINAPI GetExtendedTcpTable(void *table, DWORD *size, BOOL order, ULONG af, int cls, ULONG reserved)
{
    DWORD rows[4096][6], n = 0, need, i;
    char line[512];
    FILE *f;
    if (af != AF_INET || cls != 5)
    {
        TCP_TABLE g = (TCP_TABLE)wine_export("GetExtendedTcpTable");
        return g ? g(table, size, order, af, cls, reserved) : ERROR_NOT_SUPPORTED;
    }
    /* Dual-mode sockets connected over IPv4 stand in tcp6 as ::ffff:a.b.c.d; Windows lists them here. */
    for (i = 0; i < 2; i++)
    {
        if (!(f = fopen(i ? "Z:\\proc\\net\\tcp6" : "Z:\\proc\\net\\tcp", "r"))) continue;
        fgets(line, sizeof line, f);
        while (n < 4096 && fgets(line, sizeof line, f))
        {
            unsigned la, lp, ra, rp, st;
            if ((i ? sscanf(line, " %*d: 0000000000000000FFFF0000%8x:%4x 0000000000000000FFFF0000%8x:%4x %2x", &la, &lp, &ra, &rp, &st)
                   : sscanf(line, " %*d: %8x:%4x %8x:%4x %2x", &la, &lp, &ra, &rp, &st)) != 5 || st > 11)
                continue;
            rows[n][0] = tcp_state[st];
            rows[n][1] = la;
            rows[n][2] = htons((USHORT)lp);
            rows[n][3] = ra;
            rows[n][4] = htons((USHORT)rp);
            rows[n][5] = GetCurrentProcessId();
            n++;
        }
        fclose(f);
    }
    need = 4 + n * 24;
    /* Sockets come and go between the size query and the read; room for 64 more rows keeps the
     * second call from failing on that. */
    if (!table || *size < need) { *size = need + 64 * 24; return ERROR_INSUFFICIENT_BUFFER; }
    *(DWORD *)table = n;
    for (i = 0; i < n; i++) memcpy((BYTE *)table + 4 + i * 24, rows[i], 24);
    *size = need;
    return 0;
}
