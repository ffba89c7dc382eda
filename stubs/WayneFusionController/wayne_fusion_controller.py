#!/usr/bin/env python3
"""Stand-in for a Wayne Fusion forecourt controller, which these machines lack, for the WayneFusion device (013).

It speaks IFSF POS-FDC XML over TCP as 013 reads it: each message is a 4-byte big-endian length, 2 flag bytes and the
XML. It keeps a forecourt (products, fuel modes with their prices, dispensers of two fuelling points with a nozzle per
product) and answers each ServiceRequest from it: logon, mode and product tables, dispenser configuration with the
prices, pump states and modes, authorisation with an amount or volume limit, suspend/resume/terminate, close/open,
emergency stop/start, and the fuel sale transactions (details, lock, unlock, clear). Pump state changes, finished and
changed transactions and price changes go to every logged-on POS as FDCMessages; each POS_Ready is answered FDC_Ready.

What a person does at the pump comes in on the control port, one command a line, answered with one line:
  lift FP [NOZZLE]              the nozzle (default 1) is lifted: a pump calls, or an authorised pump starts
  hang FP                       the nozzle is hung up: a fuelling ends with its transaction
  price PRODUCT MODE PRICE      a new price, sent to the POS as FuelPriceChange
  state FP                      the pump's IFSF state
A fuelling runs at --flow litres a second until its amount or volume limit, the hang-up, or the car's tank (--fill).

  python3 wayne_fusion_controller.py [--port 4710] [--control-port 4711] [--pumps 4] [--flow 2] [--fill 40]
"""
import argparse
import socket
import socketserver
import struct
import sys
import threading
import time
import xml.etree.ElementTree as ET
from datetime import datetime
from decimal import Decimal, ROUND_HALF_UP, InvalidOperation

PRODUCTS = {1: "Unleaded 95", 2: "Super 98", 3: "Diesel"}
MODES = {1: "Self service", 2: "Full service"}
CENT, LITRE_CENT = Decimal("0.01"), Decimal("0.01")

lock = threading.RLock()
connections = []
counter = {"trx": 0, "msg": 0}
prices = {(1, 1): Decimal("1.899"), (1, 2): Decimal("2.049"), (2, 1): Decimal("2.099"), (2, 2): Decimal("2.249"),
          (3, 1): Decimal("1.799"), (3, 2): Decimal("1.949")}
pumps = {}
stopped = set()
args = None


def now():
    return datetime.now().strftime("%Y-%m-%dT%H:%M:%S")


def sub(parent, tag, text=None, **attrs):
    e = ET.SubElement(parent, tag, {k: str(v) for k, v in attrs.items()})
    if text is not None:
        e.text = str(text)
    return e


def decimal(text):
    try:
        return Decimal((text or "0").strip().replace(",", ".") or "0")
    except InvalidOperation:
        return None


class Pump:
    def __init__(self, fp):
        self.id, self.mode, self.state = fp, 1 if fp % 2 else 2, "FDC_READY"
        self.nozzle = None        # the nozzle lifted
        self.auth = None          # the authorisation: sender, mode, amount, volume, products
        self.sale = None          # the fuelling: product, volume, start
        self.resume_to = None
        self.transactions = []


# --- messages out ---------------------------------------------------------------------------------------------------

def fdc_message(kind):
    counter["msg"] += 1
    root = ET.Element("FDCMessage", MessageType=kind, MessageID=str(counter["msg"]))
    data = sub(root, "FDCdata")
    sub(data, "FDCTimeStamp", now())
    return root, data


def broadcast(root):
    for c in list(connections):
        if c.logged_on:
            c.send(root)


def state_change(p):
    root, data = fdc_message("FPStateChange")
    dc = sub(data, "DeviceClass", Type="FP", DeviceID=p.id)
    sub(dc, "DeviceState", p.state)
    sub(dc, "LockingApplicationSender", "")
    broadcast(root)


def set_state(p, state):
    p.state = state
    state_change(p)


def trx_element(parent, p, t):
    dc = sub(parent, "DeviceClass", Type="FP", DeviceID=p.id, TransactionSeqNo=t["seq"])
    sub(dc, "State", t["state"])
    sub(dc, "LockingApplicationSender", t["locker"])
    sub(dc, "AuthorisationApplicationSender", t["sender"])
    sub(dc, "FuelMode", ModeNo=t["mode"])
    sub(dc, "ProductNo", t["product"])
    sub(dc, "Amount", t["amount"])
    sub(dc, "Volume", t["volume"])
    sub(dc, "UnitPrice", t["price"])
    sub(dc, "StartTimeStamp", t["start"])
    sub(dc, "EndTimeStamp", t["end"])
    sub(dc, "MaxTrxAmount", t["max_amount"] if t["max_amount"] else "")
    sub(dc, "ErrorCode", "ERRCD_OK")
    return dc


def sale_message(p, t):
    root, data = fdc_message("FuelSaleTrx")
    trx_element(data, p, t)
    broadcast(root)


# --- the pumps ------------------------------------------------------------------------------------------------------

def released(p, nozzle):
    return not p.auth["products"] or nozzle in p.auth["products"]


def start(p):
    # The nozzle of a product the authorisation releases is up: the fuelling starts.
    p.sale = {"product": p.nozzle, "volume": Decimal(0), "start": now()}
    set_state(p, "FDC_STARTED")


def finish(p):
    # The fuelling ends: what was dispensed becomes a payable transaction, and the pump is free again.
    sale, auth = p.sale, p.auth
    p.sale, p.auth, p.resume_to = None, None, None
    if sale["volume"] > 0:
        counter["trx"] += 1
        price = prices[(sale["product"], auth["mode"])]
        amount = (sale["volume"] * price).quantize(CENT, ROUND_HALF_UP)
        if sale.get("at_amount"):
            amount = auth["amount"]
        t = {"seq": counter["trx"], "state": "Payable", "locker": "", "sender": auth["sender"], "mode": auth["mode"],
             "product": sale["product"], "amount": amount, "volume": sale["volume"], "price": price,
             "start": sale["start"], "end": now(), "max_amount": auth["amount"]}
        p.transactions.append(t)
        sale_message(p, t)
    p.nozzle = None
    set_state(p, "FDC_READY")


def flow():
    step = 0.2
    while True:
        time.sleep(step)
        with lock:
            for p in pumps.values():
                if p.state not in ("FDC_STARTED", "FDC_FUELLING"):
                    continue
                if p.state == "FDC_STARTED":
                    set_state(p, "FDC_FUELLING")
                price = prices[(p.sale["product"], p.auth["mode"])]
                volume = p.sale["volume"] + Decimal(str(args.flow * step)).quantize(LITRE_CENT, ROUND_HALF_UP)
                limit = Decimal(str(args.fill))
                if p.auth["volume"]:
                    limit = min(limit, p.auth["volume"])
                if p.auth["amount"] and p.auth["amount"] / price <= min(volume, limit):
                    # The pump stops at the amount: the sale is that amount, the volume what it buys.
                    limit = (p.auth["amount"] / price).quantize(LITRE_CENT, ROUND_HALF_UP)
                    p.sale["at_amount"] = True
                p.sale["volume"] = min(volume, limit)
                if volume >= limit:
                    finish(p)


# --- requests -------------------------------------------------------------------------------------------------------

def fp_request(req):
    dc = req.find("POSdata/DeviceClass")
    try:
        return pumps.get(int(dc.get("DeviceID"))), dc
    except (TypeError, ValueError, AttributeError):
        return None, dc


def fp_result(data, fp_id, code):
    dc = sub(data, "DeviceClass", Type="FP", DeviceID=fp_id)
    sub(dc, "ErrorCode", code)
    return dc


def pump_command(req, data, action):
    p, dc = fp_request(req)
    if p is None:
        fp_result(data, dc.get("DeviceID") if dc is not None else "", "ERRCD_BADVAL")
        return False
    code = action(p, dc)
    fp_result(data, p.id, code)
    return code == "ERRCD_OK"


def authorise(p, dc):
    if p.state not in ("FDC_READY", "FDC_CALLING"):
        return "ERRCD_NOTPOSSIBLE"
    amount, volume = decimal(dc.findtext("MaxTrxAmount")), decimal(dc.findtext("MaxTrxVolume"))
    mode_no = (dc.find("FuelMode").get("ModeNo") if dc.find("FuelMode") is not None else "") or str(p.mode)
    products = [int(e.get("ProductNo")) for e in dc.findall("ReleasedProducts/Product") if (e.get("ProductNo") or "").isdigit()]
    if amount is None or volume is None or amount < 0 or volume < 0 or not mode_no.isdigit() or int(mode_no) not in MODES \
            or any(n not in PRODUCTS for n in products):
        return "ERRCD_BADVAL"
    p.auth = {"sender": current_sender(), "mode": int(mode_no), "amount": amount, "volume": volume, "products": products}
    set_state(p, "FDC_AUTHORISED")
    if p.nozzle and released(p, p.nozzle):
        start(p)
    return "ERRCD_OK"


def terminate(p, dc):
    if p.state == "FDC_AUTHORISED":
        p.auth = None
        set_state(p, "FDC_CALLING" if p.nozzle else "FDC_READY")
    elif p.sale:
        finish(p)
    else:
        return "ERRCD_NOTPOSSIBLE"
    return "ERRCD_OK"


def suspend(p, dc):
    if p.state not in ("FDC_STARTED", "FDC_FUELLING"):
        return "ERRCD_NOTPOSSIBLE"
    p.resume_to = p.state
    set_state(p, "FDC_SUSPENDED_STARTED" if p.state == "FDC_STARTED" else "FDC_SUSPENDED_FUELLING")
    return "ERRCD_OK"


def resume(p, dc):
    if not p.resume_to:
        return "ERRCD_NOTPOSSIBLE"
    state, p.resume_to = p.resume_to, None
    set_state(p, state)
    return "ERRCD_OK"


def close(p, dc):
    if p.state not in ("FDC_READY", "FDC_CALLING"):
        return "ERRCD_NOTPOSSIBLE"
    set_state(p, "FDC_CLOSED")
    return "ERRCD_OK"


def open_(p, dc):
    if p.state != "FDC_CLOSED":
        return "ERRCD_NOTPOSSIBLE"
    stopped.discard(p.id)
    set_state(p, "FDC_CALLING" if p.nozzle else "FDC_READY")
    return "ERRCD_OK"


def transaction(req, data, action):
    p, dc = fp_request(req)
    seq = dc.get("TransactionSeqNo") if dc is not None else None
    t = next((t for t in p.transactions if str(t["seq"]) == seq), None) if p else None
    if t is None:
        fp_result(data, dc.get("DeviceID") if dc is not None else "", "ERRCD_NOTRANS").set("TransactionSeqNo", seq or "")
        return False
    code = action(p, t, current_sender())
    fp_result(data, p.id, code).set("TransactionSeqNo", seq)
    return code == "ERRCD_OK"


def lock_trx(p, t, sender):
    if t["locker"] and t["locker"] != sender:
        return "ERRCD_TRANSLOCKED"
    t["state"], t["locker"] = "Locked", sender
    sale_message(p, t)
    return "ERRCD_OK"


def unlock_trx(p, t, sender):
    if t["locker"] != sender:
        return "ERRCD_NOPERM"
    t["state"], t["locker"] = "Payable", ""
    sale_message(p, t)
    return "ERRCD_OK"


def clear_trx(p, t, sender):
    if t["locker"] and t["locker"] != sender:
        return "ERRCD_TRANSLOCKED"
    p.transactions.remove(t)
    t["state"] = "Cleared"
    sale_message(p, t)
    return "ERRCD_OK"


_sender = threading.local()


def current_sender():
    return _sender.value


def answer(conn, req):
    kind = req.get("RequestType", "")
    _sender.value = req.get("ApplicationSender", "")
    resp = ET.Element("ServiceResponse", RequestType=kind, ApplicationSender=_sender.value,
                      WorkstationID=req.get("WorkstationID", ""), RequestID=req.get("RequestID", ""))
    data = sub(resp, "FDCdata")
    sub(data, "FDCTimeStamp", now())
    ok = True

    if kind == "LogOn":
        ok = bool(_sender.value)
        conn.logged_on = ok
    elif not conn.logged_on:
        ok = False
        sub(data, "ErrorCode", "ERRCD_NOTLOGGEDON")
    elif kind == "GetModeTable":
        for no, name in MODES.items():
            sub(data, "FuelMode", ModeNo=no, ModeName=name)
    elif kind == "GetProductTable":
        products = sub(data, "FuelProducts")
        for no, name in PRODUCTS.items():
            sub(products, "Product", ProductNo=no, ProductName=name)
    elif kind == "GetDSPConfiguration":
        for dsp in range(1, (len(pumps) + 1) // 2 + 1):
            dc = sub(data, "DeviceClass", Type="DSP", DeviceID=dsp)
            for no in PRODUCTS:
                product = sub(dc, "Product", ProductNo=no)
                for mode in MODES:
                    sub(product, "FuelPrice", prices[(no, mode)], ModeNo=mode)
            for fp in (2 * dsp - 1, 2 * dsp):
                if fp in pumps:
                    fpc = sub(dc, "DeviceClass", Type="FP", DeviceID=fp)
                    for no in PRODUCTS:
                        nozzle = sub(fpc, "Nozzle", NozzleNo=no)
                        sub(nozzle, "ProductID", ProductNo=no)
    elif kind in ("GetFPState", "GetFPFuelMode"):
        p, dc = fp_request(req)
        if p is None:
            ok = False
            fp_result(data, dc.get("DeviceID") if dc is not None else "", "ERRCD_BADVAL")
        else:
            fpc = fp_result(data, p.id, "ERRCD_OK")
            if kind == "GetFPState":
                sub(fpc, "DeviceState", p.state)
                sub(fpc, "LockingApplicationSender", "")
            else:
                sub(fpc, "FuelMode", ModeNo=p.mode)
    elif kind == "GetFuelSalesTrxDetails":
        p, dc = fp_request(req)
        seq = dc.get("TransactionSeqNo") if dc is not None else ""
        found = [t for t in p.transactions if seq == "*" or str(t["seq"]) == seq] if p else []
        for t in found:
            trx_element(data, p, t)
        if not found:
            ok = False
            fp_result(data, dc.get("DeviceID") if dc is not None else "", "ERRCD_NOTRANS").set("TransactionSeqNo", seq or "")
    elif kind == "AuthoriseFuelPoint":
        ok = pump_command(req, data, authorise)
    elif kind == "TerminateFuelling":
        ok = pump_command(req, data, terminate)
    elif kind == "SuspendFuelling":
        ok = pump_command(req, data, suspend)
    elif kind == "ResumeFuelling":
        ok = pump_command(req, data, resume)
    elif kind == "CloseDevice":
        ok = pump_command(req, data, close)
    elif kind == "OpenDevice":
        ok = pump_command(req, data, open_)
    elif kind == "LockFuelSaleTrx":
        ok = transaction(req, data, lock_trx)
    elif kind == "UnlockFuelSaleTrx":
        ok = transaction(req, data, unlock_trx)
    elif kind == "ClearFuelSaleTrx":
        ok = transaction(req, data, clear_trx)
    elif kind == "StopForecourt":
        # Every pump stops: a fuelling ends with what it dispensed, an authorisation is withdrawn, and all are closed
        # until the forecourt is started again.
        for p in pumps.values():
            if p.sale:
                finish(p)
            p.auth = None
            if p.state != "FDC_CLOSED":
                stopped.add(p.id)
                set_state(p, "FDC_CLOSED")
        sub(data, "EmergencyStop", req.findtext("POSdata/EmergencyStop") or "false")
    elif kind == "StartForecourt":
        for fp in sorted(stopped):
            set_state(pumps[fp], "FDC_CALLING" if pumps[fp].nozzle else "FDC_READY")
        stopped.clear()
    else:
        ok = False
        sub(data, "ErrorCode", "ERRCD_NOTSUPPORTED")
    resp.set("OverallResult", "Success" if ok else "Failure")
    return resp


# --- the connections ------------------------------------------------------------------------------------------------

class POSConnection(socketserver.BaseRequestHandler):
    def setup(self):
        self.logged_on = False
        with lock:
            connections.append(self)

    def finish(self):
        with lock:
            if self in connections:
                connections.remove(self)

    def send(self, root):
        body = ET.tostring(root, encoding="unicode").encode("ascii", "xmlcharrefreplace")
        try:
            self.request.sendall(struct.pack(">IH", len(body), 0) + body)
        except OSError:
            self.logged_on = False

    def read(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def handle(self):
        try:
            while True:
                length, _ = struct.unpack(">IH", self.read(6))
                msg = ET.fromstring(self.read(length).decode("ascii"))
                with lock:
                    if msg.tag == "POSMessage":
                        if msg.get("MessageType") == "POS_Ready" and self.logged_on:
                            self.send(fdc_message("FDC_Ready")[0])
                        continue
                    print("request", msg.get("RequestType"), file=sys.stderr, flush=True)
                    self.send(answer(self, msg))
        except (EOFError, OSError, ET.ParseError, struct.error):
            pass


class Control(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            words = line.decode().split()
            with lock:
                reply = control(words)
            self.wfile.write((reply + "\n").encode())


def control(words):
    try:
        if words[0] == "price":
            product, mode, price = int(words[1]), int(words[2]), Decimal(words[3])
            old = prices[(product, mode)]
            prices[(product, mode)] = price
            root, data = fdc_message("FuelPriceChange")
            fm = sub(sub(data, "Product", ProductNo=product), "FuelMode", ModeNo=mode)
            sub(fm, "OldPrice", old)
            sub(fm, "NewPrice", price)
            broadcast(root)
            return "ok"
        p = pumps[int(words[1])]
        if words[0] == "lift":
            nozzle = int(words[2]) if len(words) > 2 else 1
            if nozzle not in PRODUCTS or p.nozzle:
                return "error " + p.state
            p.nozzle = nozzle
            if p.state == "FDC_READY":
                set_state(p, "FDC_CALLING")
            elif p.state == "FDC_AUTHORISED" and released(p, nozzle):
                start(p)
        elif words[0] == "hang":
            if p.sale:
                finish(p)
            else:
                p.nozzle = None
                if p.state == "FDC_CALLING":
                    set_state(p, "FDC_READY")
        elif words[0] != "state":
            return "error unknown command"
        return "ok " + p.state
    except (IndexError, KeyError, ValueError, InvalidOperation):
        return "error " + " ".join(words)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global args
    parser = argparse.ArgumentParser(description="Wayne Fusion forecourt controller stand-in (IFSF over TCP)")
    parser.add_argument("--port", type=int, default=4710)
    parser.add_argument("--control-port", type=int, default=4711)
    parser.add_argument("--pumps", type=int, default=4)
    parser.add_argument("--flow", type=float, default=2.0, help="litres a second")
    parser.add_argument("--fill", type=float, default=40.0, help="litres a car's tank takes")
    args = parser.parse_args()
    for fp in range(1, args.pumps + 1):
        pumps[fp] = Pump(fp)
    fdc = Server(("127.0.0.1", args.port), POSConnection)
    ctl = Server(("127.0.0.1", args.control_port), Control)
    for server in (fdc, ctl):
        threading.Thread(target=server.serve_forever, daemon=True).start()
    threading.Thread(target=flow, daemon=True).start()
    print("ready", flush=True)
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
