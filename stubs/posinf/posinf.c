/*
 * Stand-in for the UnionPay (UMS/GMC) terminal library posinf.dll, for the UnionPay payment plug-in (028).
 * Not the vendor's library: it exports the one function the plug-in calls, bankall(request, response), and
 * simulates the terminal behind it in this process. It reads the plug-in's fixed-width 211-character request,
 * writes the fixed-offset GB2312 reply (795 bytes) and, like the terminal, prints the receipt into the receipt
 * file the plug-in reads (C:\MelveDex\gmc\receipt.txt: under Mono a file of that name in the working folder, or,
 * with MONO_IOMAP set, which turns a file path's backslashes into slashes, C:/MelveDex/gmc/receipt.txt there).
 * Amounts are echoed; an amount over 1000.00 is declined; the rest is approved with a trace number, reference
 * and authorisation code of its own. Voids, refunds, look-ups, reprints and settlements use the transactions
 * it has kept.
 * Build: gcc -shared -fPIC -o libposinf.so posinf.c  (the plug-in's MelveDex.Plugin.UnionPay.dll.config maps
 * posinf.dll to libposinf.so next to the plug-in).
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <sys/stat.h>

#define REPLY_LEN 795
#define RECEIPT_FILE "C:\\MelveDex\\gmc\\receipt.txt"
#define RECEIPT_FILE_IOMAP "C:/MelveDex/gmc/receipt.txt"

/* GB2312 texts */
#define TXT_OK "\xBD\xBB\xD2\xD7\xB3\xC9\xB9\xA6"                          /* 交易成功 */
#define TXT_DECLINED "\xBD\xBB\xD2\xD7\xBE\xDC\xBE\xF8"                    /* 交易拒绝 */
#define TXT_NO_ORIGINAL "\xD4\xAD\xBD\xBB\xD2\xD7\xB2\xBB\xB4\xE6\xD4\xDA" /* 原交易不存在 */
#define TXT_MERCHANT_COPY "\xC9\xCC\xBB\xA7\xB4\xE6\xB8\xF9"               /* 商户存根 */
#define TXT_CUSTOMER_COPY "\xB3\xD6\xBF\xA8\xC8\xCB\xB4\xE6\xB8\xF9"       /* 持卡人存根 */
#define TXT_SETTLEMENT "\xBD\xE1\xCB\xE3\xB5\xA5"                          /* 结算单 */
#define TXT_UMS "\xD2\xF8\xC1\xAA\xC9\xCC\xCE\xF1"                         /* 银联商务 */

#define MERCHANT_NO "898310048990001"
#define TERMINAL_NO "01234567"

typedef struct {
    char app[3];      /* "00" bank card, "01" QR */
    char type[3];     /* "00" sale, "01" void, "02" refund */
    char trace[7];
    char ref[13];
    char auth[7];
    char date[5];     /* MMDD */
    char time[7];     /* HHmmss */
    char batch[7];
    char card[21];
    char bank[5];     /* bank number, or the wallet's institution id for QR */
    char txn[51];     /* the POS transaction id, echoed as the ERP order number */
    long cents;
    char status;      /* QR status: '0' success, '2' voided, '3' refunded */
    int settled;
} Txn;

static Txn txns[512];
static int ntxn;
static int trace_no;
static int batch_no = 1;
static int last = -1;

static void field(const char *req, int off, int len, char *out)
{
    memcpy(out, req + off, len);
    out[len] = 0;
}

static void trim(char *s)
{
    int n = strlen(s);
    while (n > 0 && s[n - 1] == ' ') s[--n] = 0;
    while (*s == ' ') memmove(s, s + 1, strlen(s));
}

static void put(unsigned char *reply, int off, int len, const char *value)
{
    int n = strlen(value);
    memcpy(reply + off, value, n < len ? n : len);
}

static void now(char *date, char *tm)
{
    time_t t = time(NULL);
    struct tm *l = localtime(&t);
    sprintf(date, "%02d%02d", l->tm_mon + 1, l->tm_mday);
    sprintf(tm, "%02d%02d%02d", l->tm_hour, l->tm_min, l->tm_sec);
}

/* The wallet a QR code belongs to, from its prefix: Alipay 28, WeChat 10-15, otherwise UnionPay QR. */
static const char *institution(const char *qr)
{
    if (strncmp(qr, "28", 2) == 0) return "OZFB";
    if (qr[0] == '1' && qr[1] >= '0' && qr[1] <= '5') return "WXZF";
    return "YLSM";
}

static void reply_for(unsigned char *reply, const char *rc, const char *text, const Txn *t, const char *lrc)
{
    char amount[13];
    memset(reply, ' ', REPLY_LEN);
    reply[REPLY_LEN] = 0;
    put(reply, 0, 2, rc);
    put(reply, 44, 40, text);
    put(reply, 84, 15, MERCHANT_NO);
    put(reply, 99, 8, TERMINAL_NO);
    put(reply, 145, 3, lrc);
    if (!t) return;
    sprintf(amount, "%012ld", t->cents);
    put(reply, 2, 4, t->bank);
    put(reply, 6, 20, t->card);
    put(reply, 26, 6, t->trace);
    put(reply, 32, 12, amount);
    put(reply, 107, 6, t->batch);
    put(reply, 113, 4, t->date);
    put(reply, 117, 6, t->time);
    put(reply, 123, 12, t->ref);
    put(reply, 135, 6, t->auth);
    put(reply, 141, 4, t->date);
    put(reply, 160, 3, strcmp(t->app, "01") == 0 ? "02" : "00");
    put(reply, 460, 50, t->txn);
    if (strcmp(t->app, "01") == 0) {
        char s[2] = { t->status, 0 };
        put(reply, 513, 1, s);
    }
    put(reply, 792, 3, strcmp(t->app, "01") == 0 ? "QRC" : "CUP");
}

static const char *type_name(const Txn *t)
{
    if (strcmp(t->type, "01") == 0) return "VOID";
    if (strcmp(t->type, "02") == 0) return "REFUND";
    return "SALE";
}

/* One copy of the slip, 32 lines. */
/* The receipt text is printed into memory first, then saved where the plug-in's File.ReadAllLines finds it. */
static char *receipt_text;
static size_t receipt_size;

static FILE *receipt_file(void)
{
    return open_memstream(&receipt_text, &receipt_size);
}

static void save(const char *path)
{
    FILE *f = fopen(path, "wb");
    if (!f) return;
    fwrite(receipt_text, 1, receipt_size, f);
    fclose(f);
}

/* Saves the receipt under the plug-in's file name; with MONO_IOMAP set also under its mapped path. */
static void receipt_close(FILE *f)
{
    fclose(f);
    save(RECEIPT_FILE);
    if (getenv("MONO_IOMAP")) {
        mkdir("C:", 0755);
        mkdir("C:/MelveDex", 0755);
        mkdir("C:/MelveDex/gmc", 0755);
        save(RECEIPT_FILE_IOMAP);
    }
    free(receipt_text);
    receipt_text = NULL;
}

static void slip(FILE *f, const char *copy, const Txn *t)
{
    int lines = 0;
    lines += fprintf(f, "%s\r\n", TXT_UMS) > 0;
    lines += fprintf(f, "%s\r\n", copy) > 0;
    lines += fprintf(f, "MERCHANT NO: %s\r\n", MERCHANT_NO) > 0;
    lines += fprintf(f, "TERMINAL NO: %s\r\n", TERMINAL_NO) > 0;
    lines += fprintf(f, "CARD NO: %s\r\n", t->card) > 0;
    lines += fprintf(f, "TYPE: %s\r\n", type_name(t)) > 0;
    lines += fprintf(f, "BATCH NO: %s\r\n", t->batch) > 0;
    lines += fprintf(f, "TRACE NO: %s\r\n", t->trace) > 0;
    lines += fprintf(f, "AUTH NO: %s\r\n", t->auth) > 0;
    lines += fprintf(f, "REF NO: %s\r\n", t->ref) > 0;
    lines += fprintf(f, "DATE/TIME: %s %s\r\n", t->date, t->time) > 0;
    lines += fprintf(f, "ORDER: %s\r\n", t->txn) > 0;
    lines += fprintf(f, "AMOUNT: RMB %ld.%02ld\r\n", t->cents / 100, t->cents % 100) > 0;
    while (lines++ < 32) fprintf(f, "\r\n");
}

static void print_receipt(const Txn *t)
{
    FILE *f = receipt_file();
    if (!f) return;
    slip(f, TXT_MERCHANT_COPY, t);
    slip(f, TXT_CUSTOMER_COPY, t);
    receipt_close(f);
}

static Txn *record(const char *app, const char *type, long cents, const char *txn, const char *qr)
{
    Txn *t = &txns[ntxn++ % 512];
    memset(t, 0, sizeof *t);
    strcpy(t->app, app);
    strcpy(t->type, type);
    sprintf(t->trace, "%06d", ++trace_no);
    sprintf(t->batch, "%06d", batch_no);
    now(t->date, t->time);
    sprintf(t->ref, "%s%s", t->time, t->trace);
    sprintf(t->auth, "%06ld", (trace_no * 7919L + cents * 31L) % 1000000L);
    t->cents = cents;
    t->status = '0';
    strncpy(t->txn, txn, 50);
    if (strcmp(app, "01") == 0) {
        strcpy(t->bank, institution(qr));
        strncpy(t->card, qr, 20);
    } else {
        strcpy(t->bank, "0102");
        sprintf(t->card, "622202******%04d", (int)(cents % 10000));
    }
    last = (int)(t - txns);
    return t;
}

static Txn *find(const char *app, const char *key, int by)
{
    for (int i = (ntxn < 512 ? ntxn : 512) - 1; i >= 0; i--) {
        Txn *t = &txns[i];
        if (strcmp(t->app, app) != 0) continue;
        if (by == 0 && strcmp(t->type, "00") == 0 && strcmp(t->trace, key) == 0) return t;
        if (by == 1 && strcmp(t->type, "00") == 0 && strcmp(t->ref, key) == 0) return t;
        if (by == 2 && strcmp(t->txn, key) == 0) return t;
    }
    return NULL;
}

static void settle(unsigned char *reply, const char *app, const char *lrc)
{
    long sales = 0, refunds = 0;
    int nsales = 0, nrefunds = 0;
    for (int i = 0; i < (ntxn < 512 ? ntxn : 512); i++) {
        Txn *t = &txns[i];
        if (t->settled || strcmp(t->app, app) != 0) continue;
        if (strcmp(t->type, "00") == 0 && t->status == '0') { sales += t->cents; nsales++; }
        if (strcmp(t->type, "02") == 0) { refunds += t->cents; nrefunds++; }
        t->settled = 1;
    }
    FILE *f = receipt_file();
    if (f) {
        fprintf(f, "%s %s\r\n", TXT_UMS, TXT_SETTLEMENT);
        fprintf(f, "%s\r\n", strcmp(app, "01") == 0 ? "QR SETTLEMENT" : "BANK CARD SETTLEMENT");
        fprintf(f, "MERCHANT NO: %s\r\n", MERCHANT_NO);
        fprintf(f, "TERMINAL NO: %s\r\n", TERMINAL_NO);
        fprintf(f, "BATCH NO: %06d\r\n", batch_no);
        fprintf(f, "SALES: %d RMB %ld.%02ld\r\n", nsales, sales / 100, sales % 100);
        fprintf(f, "REFUNDS: %d RMB %ld.%02ld\r\n", nrefunds, refunds / 100, refunds % 100);
        receipt_close(f);
    }
    if (strcmp(app, "01") == 0) batch_no++;
    reply_for(reply, "00", TXT_OK, NULL, lrc);
}

int bankall(const char *request, unsigned char *response)
{
    char app[3], type[3], amount[13], oref[13], odoc[7], lrc[4], qr[51], txn[51];
    Txn *t, *orig;
    long cents;

    field(request, 0, 2, app);
    field(request, 18, 2, type);
    field(request, 20, 12, amount);
    field(request, 40, 12, oref); trim(oref);
    field(request, 52, 6, odoc); trim(odoc);
    field(request, 58, 3, lrc);
    field(request, 61, 50, qr); trim(qr);
    field(request, 161, 50, txn); trim(txn);
    cents = atol(amount);

    if (strcmp(type, "00") == 0 || strcmp(type, "02") == 0) {
        orig = NULL;
        if (strcmp(type, "02") == 0 && oref[0]) {
            orig = find(app, oref, 1);
            if (!orig) { reply_for(response, "Y4", TXT_NO_ORIGINAL, NULL, lrc); return 0; }
        }
        if (cents > 100000) {
            reply_for(response, "51", TXT_DECLINED, NULL, lrc);
            if (strcmp(app, "01") == 0) response[513] = '5';
            return 0;
        }
        t = record(app, type, cents, txn, orig ? orig->card : qr);
        if (orig) { strcpy(t->card, orig->card); strcpy(t->bank, orig->bank); orig->status = '3'; }
        print_receipt(t);
        reply_for(response, "00", TXT_OK, t, lrc);
        return 0;
    }
    if (strcmp(type, "01") == 0) {
        orig = find(app, odoc, 0);
        if (!orig || orig->status != '0') { reply_for(response, "Y4", TXT_NO_ORIGINAL, NULL, lrc); return 0; }
        t = record(app, type, orig->cents, txn, orig->card);
        strcpy(t->card, orig->card);
        strcpy(t->bank, orig->bank);
        orig->status = '2';
        print_receipt(t);
        reply_for(response, "00", TXT_OK, t, lrc);
        return 0;
    }
    if (strcmp(type, "04") == 0) {
        if (last < 0) { reply_for(response, "Y4", TXT_NO_ORIGINAL, NULL, lrc); return 0; }
        print_receipt(&txns[last]);
        reply_for(response, "00", TXT_OK, &txns[last], lrc);
        return 0;
    }
    if (strcmp(type, "10") == 0) {
        t = find(app, txn, 2);
        if (!t) { reply_for(response, "Y4", TXT_NO_ORIGINAL, NULL, lrc); return 0; }
        print_receipt(t);
        reply_for(response, "00", TXT_OK, t, lrc);
        return 0;
    }
    if (strcmp(type, "06") == 0) {
        settle(response, app, lrc);
        return 0;
    }
    reply_for(response, "Y6", TXT_DECLINED, NULL, lrc);
    return 0;
}
