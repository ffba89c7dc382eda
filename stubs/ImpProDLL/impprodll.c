/*
 * Stand-in for the Sybeno Turkey IDP vendor library ImpProDLL.dll (plug-in 006), which these machines lack.
 * Built as libImpProDLL.so; Mono maps the plug-in's DllImport "C:\MelveDex\Sybeno\ImpProDLL.dll" to it through
 * the plug-in's dllmap .config. It exports only the functions the plug-in calls. Like the real library it keeps
 * the terminal link set by Json_Imp_UpdateInterfaceXmlDataByHandle (TCP: szIP, Port) and passes each JSON call
 * to the terminal as one line "<function> <json>\n"; the terminal (sybeno_terminal.py) answers "<code> <json>\n".
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <sys/time.h>

#define NO_OUTPUT 0xF025u
#define NOT_CONNECTED 0xF030u
#define COMM_ERROR 0xF031u

static char term_ip[64] = "";
static int term_port = 0;
static int term_tcp = 0;
static unsigned int tuid_counter = 0;

/* The value of "key": in a flat JSON object, as text (string quotes stripped). */
static int json_value(const char *json, const char *key, char *out, size_t outlen)
{
    char pattern[64];
    snprintf(pattern, sizeof pattern, "\"%s\":", key);
    const char *p = strstr(json, pattern);
    if (!p)
        return 0;
    p += strlen(pattern);
    while (*p == ' ')
        p++;
    size_t n = 0;
    if (*p == '"') {
        p++;
        while (*p && *p != '"' && n + 1 < outlen)
            out[n++] = *p++;
    } else {
        while (*p && *p != ',' && *p != '}' && n + 1 < outlen)
            out[n++] = *p++;
    }
    out[n] = 0;
    return 1;
}

/* Sends "<fn> <json>\n" to the terminal; copies its JSON answer to out and returns its code. */
static unsigned int call_terminal(const char *fn, const char *json, char *out, unsigned int outlen, unsigned int timeout_ms)
{
    if (!term_tcp || !term_port)
        return NOT_CONNECTED;
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (s < 0)
        return NOT_CONNECTED;
    struct timeval tv = { timeout_ms / 1000, (timeout_ms % 1000) * 1000 };
    setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    struct sockaddr_in addr;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)term_port);
    if (inet_pton(AF_INET, term_ip, &addr.sin_addr) != 1 || connect(s, (struct sockaddr *)&addr, sizeof addr) != 0) {
        close(s);
        return NOT_CONNECTED;
    }
    size_t len = strlen(fn) + strlen(json) + 3;
    char *req = malloc(len);
    snprintf(req, len, "%s %s\n", fn, json);
    size_t sent = 0;
    while (sent < len - 1) {
        ssize_t k = send(s, req + sent, len - 1 - sent, 0);
        if (k < 0 && errno == EINTR)
            continue;
        if (k <= 0)
            break;
        sent += (size_t)k;
    }
    free(req);
    size_t cap = 1 << 16, got = 0;
    char *rsp = malloc(cap);
    for (;;) {
        if (got + 1 >= cap)
            rsp = realloc(rsp, cap *= 2);
        /* Mono's garbage collector stops threads with signals, which end a recv with a timeout (EINTR). */
        ssize_t k = recv(s, rsp + got, cap - got - 1, 0);
        if (k < 0 && errno == EINTR)
            continue;
        if (k <= 0)
            break;
        got += (size_t)k;
        if (rsp[got - 1] == '\n')
            break;
    }
    close(s);
    rsp[got] = 0;
    if (got == 0 || rsp[got - 1] != '\n') {
        free(rsp);
        return COMM_ERROR;
    }
    rsp[got - 1] = 0;
    char *space = strchr(rsp, ' ');
    unsigned int code = (unsigned int)strtoul(rsp, NULL, 10);
    if (space && out && outlen) {
        strncpy(out, space + 1, outlen - 1);
        out[outlen - 1] = 0;
    }
    free(rsp);
    return space ? code : NO_OUTPUT;
}

unsigned int Imp_GetInterfaceHandleList(unsigned int *handles, unsigned int max)
{
    if (max > 0)
        handles[0] = 1;
    return 1;
}

unsigned int Imp_GetInterfaceID(unsigned int handle, char *id, unsigned int maxlen)
{
    snprintf(id, maxlen, "IMP-IF-%u", handle);
    return 0;
}

unsigned int Imp_GenerateUniqueID(char *id)
{
    snprintf(id, 64, "%08lX%04X", (unsigned long)time(NULL), (++tuid_counter) & 0xFFFF);
    return 0;
}

unsigned int Imp_GetErrorMessage(unsigned int code, char *msg)
{
    const char *text;
    switch (code) {
    case 0: text = "OK"; break;
    case NO_OUTPUT: text = "NO OUTPUT"; break;
    case NOT_CONNECTED: text = "TERMINAL NOT CONNECTED"; break;
    case COMM_ERROR: text = "TERMINAL COMMUNICATION ERROR"; break;
    case 0xF040: text = "TERMINAL BUSY"; break;
    case 0x5001: text = "CARD READ ERROR"; break;
    case 0x2008: text = "USER CANCELLED"; break;
    default: text = "ERROR"; break;
    }
    snprintf(msg, 200, "%s (0x%04X)", text, code);
    return 0;
}

unsigned int Json_Imp_UpdateInterfaceXmlDataByHandle(unsigned int handle, const char *json)
{
    char value[64];
    if (json_value(json, "szIP", value, sizeof value))
        snprintf(term_ip, sizeof term_ip, "%s", value);
    if (json_value(json, "Port", value, sizeof value))
        term_port = atoi(value);
    term_tcp = json_value(json, "IsTcpConnection", value, sizeof value) && atoi(value) == 1;
    return 0;
}

unsigned int Json_Imp_GetBankList(unsigned int handle, char *out, unsigned int outlen, unsigned int timeout)
{
    return call_terminal("GetBankList", "{}", out, outlen, timeout);
}

unsigned int Json_Imp_ExecuteTransactionStep(unsigned int handle, const char *json, char *out, unsigned int outlen, unsigned int timeout)
{
    return call_terminal("ExecuteTransactionStep", json, out, outlen, timeout);
}

unsigned int Json_Imp_LastTransactionLookup(unsigned int handle, const char *json, char *out, unsigned int outlen, unsigned int timeout)
{
    return call_terminal("LastTransactionLookup", json, out, outlen, timeout);
}
