#!/usr/bin/env python3
"""Stand-in for the Sybeno Turkey IDP payment terminal behind the ImpProDLL stand-in (plug-in 006).

Listens on 127.0.0.1:<port>; each connection carries one call "<function> <json>\\n" from libImpProDLL.so and gets
"<code> <json>\\n" back. Sales, refunds and voids run in steps (bank selection, PIN step text, approval request,
result); the result echoes the amount, declines over 1000.00 (and voids of unknown or already voided sales) and
approves the rest with its own STAN, authorisation code and RRN. Z reports total each bank's approved transactions
since its last Z report and start a new batch.
"""
import argparse
import json
import random
import socketserver
import threading
import time

OK = 0x0000
BANK_SELECTION_NEEDED = 0x2001
STEP_INFO_RECEIVED = 0x2004
APPROVAL_REQUEST = 0x2005
NO_OUTPUT = 0xF025

SALE, REFUND, VOID = 0x01, 0x05, 0x06
Z_REPORT, Z_REPORT_COPY = 242, 0x32
MERCHANT, CUSTOMER = 1, 2
CHIP = 1
TERM_PIN_REQUESTED = 10
LIMIT = 100000  # minor units: 1000.00
BANKS = [46, 62]
TERMINAL_ID, MERCHANT_ID = "00B14110", "000000012345678"

lock = threading.Lock()
pending = {}        # transaction unique id -> next step
done = {}           # transaction unique id -> final ST_TRANS
batches = {b: 1 for b in BANKS}
journal = {b: [] for b in BANKS}  # approved transactions of the open batch
stan = [0]


def lines(ticket, texts):
    return [{"TicketType": ticket, "szLine": t, "LineProperty": 0, "LineFormat": 0} for t in texts]


def finish(t):
    tt, amount = t["TransType"], t["Amount"]
    bank = t.get("ForceBankBkmID") or BANKS[0]
    t["AmountReceivedFromPOS"] = amount
    t["AuthorizedBankBkmID"] = bank
    t["CardInputType"] = CHIP
    t["szPan"] = "454360******" + "%04d" % (amount % 10000)
    t["szTerminalID"], t["szMerchantID"] = TERMINAL_ID, MERCHANT_ID
    t["szTransactionDateTime"] = time.strftime("%Y%m%d%H%M%S")
    t["szBatch"] = str(batches[bank])
    reason = None
    if t.get("IsEcrAccepted") != 1:
        reason = "NOT ACCEPTED BY ECR"
    elif amount > LIMIT:
        reason = "DECLINED: AMOUNT OVER LIMIT"
    elif tt == VOID:
        original = t["stOriginalTransData"]
        sale = next((j for j in journal.get(bank, []) if j["szStan"] == original.get("szStan") and j["TransType"] == SALE), None)
        if sale is None or sale.get("voided"):
            reason = "DECLINED: ORIGINAL NOT FOUND"
        else:
            sale["voided"] = True
    kind = {SALE: "SATIS / SALE", REFUND: "IADE / REFUND", VOID: "IPTAL / VOID"}.get(tt, "ISLEM")
    if reason:
        t["TransactionResult"] = 0
        t["szBankAppResponseDesc"] = reason
        t["szStan"] = ""
        status = reason
    else:
        stan[0] += 1
        t["TransactionResult"] = 1
        t["szStan"] = "%06d" % stan[0]
        t["szAuthorizationNumber"] = "%06d" % random.randint(0, 999999)
        t["szRRN"] = time.strftime("%y%j") + "%07d" % stan[0]
        t["szTransReferenceCode"] = "REF" + t["szRRN"]
        t["szBankAppResponseDesc"] = "ONAY KODU " + t["szAuthorizationNumber"]
        status = "ONAYLANDI / APPROVED " + t["szAuthorizationNumber"]
        journal[bank].append(dict(t))
    body = [kind, "TUTAR: %d.%02d TL" % (amount // 100, amount % 100), "KART: " + t["szPan"], status]
    slip = lines(MERCHANT, ["ISYERI NUSHASI"] + body) + lines(CUSTOMER, ["MUSTERI NUSHASI"] + body)
    t["stPrintInfo"]["LineData"] = slip
    t["stPrintInfo"]["SlipLineCount"] = len(slip)
    done[t["szTransUniqueID"]] = t
    return OK, t


def z_report(t):
    bank = t["ForceBankBkmID"]
    entries = journal.get(bank)
    if entries is None:
        t["TransactionResult"] = 0
        t["szBankAppResponseDesc"] = "UNKNOWN BANK"
        t["stPrintInfo"]["SlipLineCount"] = 0
        return OK, t
    sales = [e for e in entries if e["TransType"] == SALE and not e.get("voided")]
    refunds = [e for e in entries if e["TransType"] == REFUND]
    total = sum(e["Amount"] for e in sales) - sum(e["Amount"] for e in refunds)
    texts = ["GUN SONU / END OF DAY", "BATCH NO: %d" % batches[bank],
             "SATIS ADEDI: %d" % len(sales), "IADE ADEDI: %d" % len(refunds),
             "NET TOPLAM: %d.%02d TL" % (total // 100, total % 100)]
    slip = lines(MERCHANT, texts)
    t["stPrintInfo"]["LineData"] = slip
    t["stPrintInfo"]["SlipLineCount"] = len(slip)
    t["TransactionResult"] = 1
    t["szBatch"] = str(batches[bank])
    t["szBankAppResponseDesc"] = "GUN SONU TAMAM"
    batches[bank] += 1
    journal[bank] = []
    done[t["szTransUniqueID"]] = t
    return OK, t


def execute_step(t):
    if t["TransType"] in (Z_REPORT, Z_REPORT_COPY):
        return z_report(t)
    uid = t["szTransUniqueID"]
    step = pending.get(uid, 0)
    pending[uid] = step + 1
    if step == 0:
        t["stBankSelectionInfo"]["CardInputType"] = CHIP
        return BANK_SELECTION_NEEDED, t
    if step == 1:
        t["PosTransStepInfo"] = TERM_PIN_REQUESTED
        return STEP_INFO_RECEIVED, t
    if step == 2:
        return APPROVAL_REQUEST, t
    del pending[uid]
    return finish(t)


def lookup(t):
    found = done.get(t.get("szTransUniqueID"))
    if found is None:
        t["TransactionResult"] = 0
        t["szBankAppResponseDesc"] = "TRANSACTION NOT FOUND"
        return OK, t
    return OK, found


def handle(function, t):
    with lock:
        if function == "GetBankList":
            return OK, {"BankCount": len(BANKS), "DefaultBank": BANKS[0], "BankIdList": BANKS}
        if function == "ExecuteTransactionStep":
            return execute_step(t)
        if function == "LastTransactionLookup":
            return lookup(t)
    return NO_OUTPUT, None


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        line = self.rfile.readline().decode("utf-8").rstrip("\n")
        function, _, payload = line.partition(" ")
        code, answer = handle(function, json.loads(payload or "{}"))
        out = "%d" % code if answer is None else "%d %s" % (code, json.dumps(answer))
        self.wfile.write((out + "\n").encode("utf-8"))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=7500)
    args = parser.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler)
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
