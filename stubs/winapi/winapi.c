/*
 * Stands in for the Windows APIs that DomainJoin calls through P/Invoke (Windows is not rebuilt):
 * kernel32's SetComputerNameEx and LoadLibraryEx, and netapi32's NetJoinDomain. It works over
 * Mono's registry store ($MONO_REGISTRY_PATH/LocalMachine/<key path lower-cased>/values.xml).
 * Mono looks kernel32.dll's functions up in its own process, so this library comes in by
 * LD_PRELOAD; it finds netapi32.dll as libnetapi32.so on LD_LIBRARY_PATH.
 * Built by stubs/System.Management/System.Management.csproj into stubs/winapi/bin/libnetapi32.so.
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <uchar.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_SUCH_DOMAIN 1355
#define COMPUTER_NAME_KEY "system/currentcontrolset/control/computername/computername"
#define INTERFACES_KEY "system/currentcontrolset/services/tcpip/parameters/interfaces"

/* The directory of an HKLM key (its path given lower-cased, '/'-separated). */
static void key_dir(char *out, size_t size, const char *key)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    snprintf(out, size, "%s/LocalMachine/%s", store && *store ? store : "/etc/mono/registry", key);
}

/* The whole file, NUL-terminated and malloc'ed, or NULL. */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "r");
    char *text = NULL;
    size_t n = 0;
    if (f == NULL)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (n = ftell(f)) < 1 << 20 && fseek(f, 0, SEEK_SET) == 0 &&
        (text = malloc(n + 1)) != NULL)
        text[fread(text, 1, n, f)] = 0;
    fclose(f);
    return text;
}

/* Start and end (past its closing tag) of the element of value `name` in a values.xml, or NULL. */
static char *find_value(char *xml, const char *name, char **end)
{
    char tag[128], *start, *close;
    snprintf(tag, sizeof tag, "<value name=\"%s\"", name);
    if ((start = strstr(xml, tag)) == NULL || (close = strchr(start, '>')) == NULL)
        return NULL;
    if (close[-1] == '/')
        *end = close + 1;
    else if ((*end = strstr(close, "</value>")) != NULL)
        *end += strlen("</value>");
    else
        return NULL;
    return start;
}

/* The text of value `name` ("" when empty) copied into out; 0 when the value is absent. */
static int get_value(char *xml, const char *name, char *out, size_t size)
{
    char *end, *start = find_value(xml, name, &end);
    size_t n = 0;
    if (start == NULL)
        return 0;
    start = strchr(start, '>') + 1;
    if (start[-2] != '/' && (n = strcspn(start, "<")) >= size)
        n = size - 1;
    memcpy(out, start, n);
    out[n] = 0;
    return 1;
}

/* Whether lpBuffer is a DNS host label: 1 to 63 letters, digits or hyphens, no hyphen at an end. */
static int is_host_label(const char *name)
{
    size_t i, n = name ? strlen(name) : 0;
    if (n < 1 || n > 63 || name[0] == '-' || name[n - 1] == '-')
        return 0;
    for (i = 0; i < n; i++)
        if (!isalnum((unsigned char)name[i]) && name[i] != '-')
            return 0;
    return 1;
}

/*
 * Sets the name the machine takes at the next restart: the ComputerName value of
 * HKLM\SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName, where the program reads it.
 * The name is kept as given, whatever nameType; other values of the key are kept. Under Mono,
 * CharSet.Auto passes a UTF-8 string and the bool result is a 4-byte int. Returns 0 (refused) for
 * a name that is no host label.
 */
int SetComputerNameEx(int nameType, const char *lpBuffer)
{
    char dir[4096], path[4200], tmp[4300], *old, *rest = "\n</values>\n", *end, *start;
    FILE *f;
    int ok;
    if (!is_host_label(lpBuffer))
        return 0;
    key_dir(dir, sizeof dir, COMPUTER_NAME_KEY);
    for (end = dir + 1; (end = strchr(end, '/')) != NULL; *end++ = '/')
    {
        *end = 0;
        mkdir(dir, 0755);
    }
    mkdir(dir, 0755);
    snprintf(path, sizeof path, "%s/values.xml", dir);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    old = read_file(path);
    if (old != NULL && (start = strstr(old, "<values>")) != NULL)
    {
        rest = start + strlen("<values>");
        if ((start = find_value(rest, "ComputerName", &end)) != NULL)
            memmove(start - (start > rest && start[-1] == '\n'), end, strlen(end) + 1);
    }
    if ((f = fopen(tmp, "w")) == NULL)
        return free(old), 0;
    fprintf(f, "<values>\n<value name=\"ComputerName\"\ntype=\"string\">%s</value>%s", lpBuffer, rest);
    ok = fclose(f) == 0 && rename(tmp, path) == 0;
    free(old);
    return ok;
}

/* The program only preloads netapi32 with it; any non-null handle will do. */
void *LoadLibraryEx(const char *lpLibFileName, void *hFile, unsigned dwFlags)
{
    static char handle;
    return &handle;
}

/* Whether the DNS server at IPv4 `server` gives at least one answer to an SRV query for qname. */
static int srv_answered(const char *server, const char *qname)
{
    unsigned char q[512] = { 0 }, r[512];
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(53) };
    struct timeval timeout = { 1, 0 };
    const char *label = qname;
    size_t n = 12, len;
    long got;
    int s;
    q[0] = getpid() >> 8, q[1] = getpid(), q[2] = 1, q[5] = 1; /* id, recursion desired, 1 question */
    while (*label)
    {
        len = strcspn(label, ".");
        if (len > 63 || n + len + 6 > sizeof q)
            return 0;
        if (len > 0)
            q[n++] = len, memcpy(q + n, label, len), n += len;
        label += len + (label[len] == '.');
    }
    q[n++] = 0, q[n++] = 0, q[n++] = 33, q[n++] = 0, q[n++] = 1; /* root, type SRV, class IN */
    if (inet_pton(AF_INET, server, &addr.sin_addr) != 1 || (s = socket(AF_INET, SOCK_DGRAM, 0)) < 0)
        return 0;
    setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    got = connect(s, (struct sockaddr *)&addr, sizeof addr) == 0 && send(s, q, n, 0) == (long)n
              ? recv(s, r, sizeof r, 0) : -1;
    close(s);
    /* same id, a response, no error, answer count above zero */
    return got >= 12 && r[0] == q[0] && r[1] == q[1] && (r[2] & 0x80) && (r[3] & 0x0f) == 0 && (r[6] | r[7]);
}

/*
 * Joins the domain the way a domain controller is found: 0 when a DNS server of an IP-enabled
 * adapter (its NameServer value, else DhcpNameServer) answers _ldap._tcp.dc._msdcs.DOMAIN,
 * else ERROR_NO_SUCH_DOMAIN. Strings are UTF-16 (CharSet.Unicode). Nothing else is checked.
 */
unsigned NetJoinDomain(const char16_t *lpServer, const char16_t *lpDomain, const char16_t *lpAccountOU,
                       const char16_t *lpAccount, const char16_t *lpPassword, unsigned fJoinOptions)
{
    char qname[300] = "_ldap._tcp.dc._msdcs.", dir[4096], path[4400], servers[512], ipEnabled[16], *xml, *server;
    size_t i, n = strlen(qname);
    struct dirent *entry;
    DIR *interfaces;
    int found = 0;
    if (lpDomain == NULL || *lpDomain == 0 || lpPassword == NULL || *lpPassword == 0)
        return ERROR_INVALID_PARAMETER;
    for (i = 0; lpDomain[i] && n < sizeof qname - 1; i++)
        qname[n++] = lpDomain[i] < 128 ? (char)lpDomain[i] : '?';
    qname[n] = 0;
    key_dir(dir, sizeof dir, INTERFACES_KEY);
    if ((interfaces = opendir(dir)) == NULL)
        return ERROR_NO_SUCH_DOMAIN;
    while (!found && (entry = readdir(interfaces)) != NULL)
    {
        snprintf(path, sizeof path, "%s/%s/values.xml", dir, entry->d_name);
        if (entry->d_name[0] == '.' || (xml = read_file(path)) == NULL)
            continue;
        if (get_value(xml, "IPEnabled", ipEnabled, sizeof ipEnabled) && atoi(ipEnabled) != 0 &&
            ((get_value(xml, "NameServer", servers, sizeof servers) && servers[0]) ||
             get_value(xml, "DhcpNameServer", servers, sizeof servers)))
            for (server = strtok(servers, ", "); server && !found; server = strtok(NULL, ", "))
                found = srv_answered(server, qname);
        free(xml);
    }
    closedir(interfaces);
    return found ? 0 : ERROR_NO_SUCH_DOMAIN;
}
