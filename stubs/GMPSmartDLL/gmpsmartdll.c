/*
 * Stand-in for the GMPSmartDLL vendor library (Sybeno Turkey fiscal communication, plug-in 005), which these
 * machines lack. Built as libGMPSmartDLL.so; Mono maps the plug-in's DllImport "C:\MelveDex\Sybeno\GMPSmartDLL.dll"
 * to it through the plug-in's dllmap .config. It exports only the functions the plug-in calls and simulates the
 * fiscal terminal itself (the plug-in's link is a serial port): it keeps the open ticket and its payments, approves
 * a bank payment or refund up to 1000.00 with a STAN and an auth code of its own and echoes its amount, declines
 * above, voids a payment of the ticket, and keeps the interface list in the XML file the plug-in names.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERR_DECLINED 0x0A01u
#define ERR_NO_TRANSACTION 0x0A02u
#define ERR_BAD_INDEX 0x0A03u
#define ERR_PASSWORD 0x0A04u
#define ERR_UNKNOWN 0x0A05u
#define MAX_PAY 24
#define LIMIT 100000u /* 1000.00 in minor units */

struct payment { unsigned amount, stan, voided; char auth[8]; };

static char xml_path[512] = "";
static unsigned iface = 0;
static unsigned long long trx = 0, trx_counter = 0;
static unsigned stan_counter = 0, paired = 0, items = 0;
static struct payment pays[MAX_PAY];
static unsigned npays = 0;
static unsigned long long x_total = 0;
static char xml_data[2048] = "{}";
static char iface_id[64] = "";

/* A Windows path "C:\a\b" as the Unix path "/a/b". */
static void unix_path(const char *in, char *out, size_t len)
{
    size_t j = 0;
    if (in[0] && in[1] == ':') in += 2;
    for (; *in && j + 1 < len; in++) out[j++] = *in == '\\' ? '/' : *in;
    out[j] = 0;
}

static unsigned json_uint(const char *json, const char *key)
{
    char pattern[64];
    snprintf(pattern, sizeof pattern, "\"%s\":", key);
    const char *p = strstr(json, pattern);
    return p ? (unsigned)strtoul(p + strlen(pattern), NULL, 10) : 0;
}

static void new_payment(unsigned amount, struct payment *p)
{
    p->amount = amount;
    p->stan = ++stan_counter;
    p->voided = 0;
    snprintf(p->auth, sizeof p->auth, "%06u", (p->stan * 7919u + amount * 31u) % 1000000u);
}

static int payment_json(char *out, size_t len, const struct payment *p)
{
    return snprintf(out, len, "{\"payAmount\":%u,\"stBankPayment\":{\"stan\":%u,\"authorizeCode\":\"%s\"}}",
                    p->voided ? 0 : p->amount, p->stan, p->voided ? "" : p->auth);
}

static void ticket_json(char *out, size_t len)
{
    int n = snprintf(out, len, "{\"ticket\":{\"numberOfItemsInThis\":%u,\"totalNumberOfPayments\":%u,\"stPayment\":[",
                     items, npays);
    for (unsigned i = 0; i < npays && n < (int)len; i++)
    {
        if (i) n += snprintf(out + n, len - n, ",");
        n += payment_json(out + n, len - n, &pays[i]);
    }
    snprintf(out + n, len - n, "]}}");
}

void SetIniFilePath(const char *path) { (void)path; }

void SetXmlFilePath(const char *path)
{
    unix_path(path, xml_path, sizeof xml_path);
    FILE *f = fopen(xml_path, "r");
    if (f)
    {
        if (fscanf(f, "<GMP><Interface handle=\"%u\" id=\"%63[^\"]\">%2047[^<]", &iface, iface_id, xml_data) < 1) iface = 0;
        fclose(f);
    }
}

unsigned Json_FP3_CreateInterface(unsigned *phInt, const char *id, unsigned char type, const char *json)
{
    (void)type;
    iface = 1;
    *phInt = iface;
    snprintf(xml_data, sizeof xml_data, "%s", json);
    snprintf(iface_id, sizeof iface_id, "%s", id);
    FILE *f = fopen(xml_path, "w");
    if (f) { fprintf(f, "<GMP><Interface handle=\"%u\" id=\"%s\">%s</Interface></GMP>\n", iface, id, json); fclose(f); }
    return 0;
}

unsigned FP3_RemoveInterfaceByID(const char *id) { (void)id; return 0; }

unsigned FP3_GetInterfaceHandleList(unsigned *list, unsigned max)
{
    if (!iface || !max) return 0;
    list[0] = iface;
    return 1;
}

unsigned FP3_Start(unsigned hInt, unsigned long long *hTrx, unsigned char bg, unsigned char *uid, int uidLen,
                   unsigned char *sign, int signLen, unsigned char *user, int userLen, int timeout)
{
    (void)hInt; (void)bg; (void)sign; (void)signLen; (void)user; (void)userLen; (void)timeout;
    trx = ++trx_counter;
    *hTrx = trx;
    for (int i = 0; i < uidLen; i++) uid[i] = (unsigned char)((trx >> ((i % 8) * 8)) & 0xFF);
    npays = 0;
    items = 0;
    return 0;
}

unsigned FP3_OptionFlags(unsigned hInt, unsigned long long hTrx, unsigned long long *active, unsigned long long set,
                         unsigned long long clear, int timeout)
{
    (void)hInt; (void)timeout;
    if (hTrx != trx || !trx) return ERR_NO_TRANSACTION;
    *active = (*active | set) & ~clear;
    return 0;
}

#define TRX_CALL(name) unsigned name(unsigned hInt, unsigned long long hTrx, int timeout) \
    { (void)hInt; (void)timeout; return hTrx == trx && trx ? 0 : ERR_NO_TRANSACTION; }
TRX_CALL(FP3_PrintMF)
TRX_CALL(FP3_PrintTotalsAndPayments)
TRX_CALL(FP3_PrintBeforeMF)

unsigned FP3_TicketHeader(unsigned hInt, unsigned long long hTrx, int type, int timeout)
{
    (void)type;
    return FP3_PrintMF(hInt, hTrx, timeout);
}

unsigned FP3_Close(unsigned hInt, unsigned long long hTrx, int timeout)
{
    (void)hInt; (void)timeout;
    if (hTrx != trx || !trx) return ERR_NO_TRANSACTION;
    trx = 0;
    return 0;
}

unsigned FP3_IsGmpPairingDone(unsigned hInt) { (void)hInt; return paired; }

int Json_prepare_ItemSale(unsigned char *buffer, int len, const char *json)
{
    int n = (int)strlen(json);
    if (n > len) n = len;
    memcpy(buffer, json, n);
    return n;
}

unsigned Json_FP3_Call(const char *fn, unsigned hInt, unsigned long long hTrx, const char *in, char *out, unsigned max)
{
    (void)hInt;
    out[0] = 0;
    int needs_trx = strcmp(fn, "FP3_FunctionBankingRefundExt") && strcmp(fn, "FP3_FunctionReports")
        && strcmp(fn, "FP3_Echo") && strcmp(fn, "FP3_StartPairingInit") && strcmp(fn, "FP3_GetTaxRates")
        && strcmp(fn, "FP3_GetDepartments") && strcmp(fn, "FP3_SetDepartments")
        && strcmp(fn, "FP3_GetInterfaceXmlDataByHandle") && strcmp(fn, "FP3_UpdateInterfaceXmlDataByHandle");
    if (needs_trx && (hTrx != trx || !trx)) return ERR_NO_TRANSACTION;

    if (!strcmp(fn, "FP3_Payment"))
    {
        unsigned amount = json_uint(in, "payAmount");
        if (amount > LIMIT) return ERR_DECLINED;
        if (npays >= MAX_PAY) return ERR_BAD_INDEX;
        new_payment(amount, &pays[npays++]);
        x_total += amount;
        ticket_json(out, max);
        return 0;
    }
    if (!strcmp(fn, "FP3_FunctionBankingRefundExt"))
    {
        struct payment p;
        unsigned amount = json_uint(in, "payAmount");
        if (amount > LIMIT) return ERR_DECLINED;
        new_payment(amount, &p);
        x_total -= amount;
        int n = snprintf(out, max, "{\"resp\":");
        n += payment_json(out + n, max - n, &p);
        snprintf(out + n, max - n, "}");
        return 0;
    }
    if (!strcmp(fn, "FP3_ReversePayment"))
    {
        /* A reversal (refund) inside the open ticket, recorded as one of its payments. */
        unsigned amount = json_uint(in, "payAmount");
        if (amount > LIMIT) return ERR_DECLINED;
        if (npays >= MAX_PAY) return ERR_BAD_INDEX;
        new_payment(amount, &pays[npays++]);
        x_total -= amount;
        ticket_json(out, max);
        return 0;
    }
    if (!strcmp(fn, "FP3_GetInterfaceXmlDataByHandle"))
    {
        snprintf(out, max, "{\"data\":%s}", xml_data);
        return 0;
    }
    if (!strcmp(fn, "FP3_UpdateInterfaceXmlDataByHandle"))
    {
        /* The arguments are [data]: the stored data becomes data, in the XML file too. */
        size_t n = strlen(in);
        if (n < 2 || n - 2 >= sizeof xml_data) return ERR_UNKNOWN;
        memcpy(xml_data, in + 1, n - 2);
        xml_data[n - 2] = 0;
        FILE *f = fopen(xml_path, "w");
        if (f) { fprintf(f, "<GMP><Interface handle=\"%u\" id=\"%s\">%s</Interface></GMP>\n", iface, iface_id, xml_data); fclose(f); }
        return 0;
    }
    if (!strcmp(fn, "FP3_VoidPayment"))
    {
        unsigned index = (unsigned)strtoul(in + 1, NULL, 10);
        if (index >= npays || pays[index].voided) return ERR_BAD_INDEX;
        pays[index].voided = 1;
        x_total -= pays[index].amount;
        ticket_json(out, max);
        return 0;
    }
    if (!strcmp(fn, "FP3_VoidAll")) items = 0;
    if (!strcmp(fn, "FP3_GetTicket") || !strcmp(fn, "FP3_VoidAll") || !strcmp(fn, "FP3_PrintUserMessage_Ex"))
    {
        ticket_json(out, max);
        return 0;
    }
    if (!strcmp(fn, "FP3_FunctionReports"))
    {
        unsigned code = (unsigned)strtoul(in + 1, NULL, 10);
        const char *pw = strstr(in, "\"supervisor\":");
        if ((code == 2 || code == 3) && (!pw || !strncmp(pw + 13, "null", 4) || !strncmp(pw + 13, "\"\"", 2)))
            return ERR_PASSWORD;
        if (code == 2) x_total = 0;
        return 0;
    }
    if (!strcmp(fn, "FP3_StartPairingInit")) { paired = 1; return 0; }
    if (!strcmp(fn, "FP3_Echo")) return 0;
    return ERR_UNKNOWN;
}
