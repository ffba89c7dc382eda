#!/usr/bin/env python3
"""Stand-in for an EFTPOS NZ payment terminal (a device these machines lack), as the EFTPosNZ plug-in (002) talks to
it: the terminal is a TCP server; every message is STX, comma-separated ASCII fields, ETX and an LRC (the XOR of STX to
ETX); the first fields are the reference, the message type and the merchant number. Each side answers a message with a
bare ACK (NAK for a bad LRC). Before each request the plug-in polls (POL); the answer's fourth field 80 means "not busy".

It answers from the request: PUR (with cashback), CSH and REF echo their amounts, show the progress messages
(DSP) PRESENT CARD and PROCESSING, and are declined (response code 83) over 1000.00; over 500.00 the card asks for a
signature (SIG) that the POS answers YES or NO; the rest are approved (00) with an authorization code of its own.
A CAN for the reference in progress while the card is awaited ends it as cancelled (04). A known reference is
answered with its first answer (so a repeated request recalls the transaction), and with ERR 08 for another type.
SET (settlement cutover) answers the counts and totals since the last one and starts new totals; REP reprints the
last receipt.

    python3 EFTPosNZ_terminal.py --port 4444
"""
import argparse
import socket
import socketserver
import sys
import threading
import time

STX, ETX, ACK, NAK = '\x02', '\x03', '\x06', '\x15'
CARD, CARD_TYPE = '************4242', 'VISA'
CARD_WAIT = 0.4             # seconds the terminal waits for the card; a CAN in this time cancels
SIGNATURE_OVER, DECLINE_OVER = 500.00, 1000.00


def lrc(text):
    value = 0
    for ch in text:
        value ^= ord(ch)
    return chr(value)


def frame(fields):
    body = STX + ','.join(fields) + ETX
    return body + lrc(body)


def amount(value):
    return ('%.2f' % value).rjust(9, '0')


class Terminal:
    def __init__(self):
        self.lock = threading.Lock()
        self.sequence = 0
        self.transactions = {}      # reference -> (type, final answer fields)
        self.last_receipt = ''
        self.totals = {}            # merchant -> {type: [count, total]}

    def next_auth(self):
        with self.lock:
            self.sequence += 1
            return '%06d' % self.sequence


class Link:
    """One POS connection: reads bare ACK/NAK and framed messages, sends frames."""

    def __init__(self, sock):
        self.sock = sock
        self.buffer = ''
        self.cancelled = None       # reference of a CAN received while a transaction waits

    def send(self, fields):
        self.sock.sendall(frame(fields).encode('ascii'))

    def ack(self):
        self.sock.sendall(ACK.encode('ascii'))
        time.sleep(0.05)            # so the ACK and the next message arrive apart

    def read(self, timeout=None):
        """The next unit: 'ACK', 'NAK', a list of fields, or None when the time is up. Raises EOFError when closed."""
        deadline = None if timeout is None else time.time() + timeout
        while True:
            self.buffer = self.buffer.lstrip('\r\n\x00')
            if self.buffer[:1] in (ACK, NAK):
                unit, self.buffer = ('ACK' if self.buffer[0] == ACK else 'NAK'), self.buffer[1:]
                return unit
            start = self.buffer.find(STX)
            end = self.buffer.find(ETX, start + 1) if start >= 0 else -1
            if start >= 0 and end >= 0 and len(self.buffer) > end + 1:
                body, check = self.buffer[start:end + 1], self.buffer[end + 1]
                self.buffer = self.buffer[end + 2:]
                if lrc(body) != check:
                    self.sock.sendall(NAK.encode('ascii'))
                    continue
                self.ack()
                return body[1:-1].split(',')
            left = None if deadline is None else deadline - time.time()
            if left is not None and left <= 0:
                return None
            self.sock.settimeout(left)
            try:
                data = self.sock.recv(4096)
            except socket.timeout:
                return None
            if not data:
                raise EOFError
            self.buffer += data.decode('ascii', 'replace')

    def exchange(self, fields, wait=0.0):
        """Sends a message, waits for its ACK, then for `wait` seconds more; a CAN meanwhile is noted."""
        self.send(fields)
        acked, deadline = False, time.time() + wait
        while not acked or time.time() < deadline:
            unit = self.read(None if not acked else max(deadline - time.time(), 0.001))
            if unit == 'ACK':
                acked = True
            elif isinstance(unit, list) and len(unit) > 1 and unit[1] == 'CAN':
                self.cancelled = unit[0]
            elif unit is None and acked:
                break


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        link = Link(self.request)
        try:
            while True:
                unit = link.read()
                if isinstance(unit, list) and len(unit) > 2:
                    self.answer(link, unit)
        except (EOFError, OSError):
            pass

    def answer(self, link, fields):
        terminal = self.server.terminal
        ref, kind, merchant = fields[0], fields[1], fields[2]
        if kind == 'POL':
            link.exchange([ref, 'POL', merchant, '80', 'READY', ''])
        elif kind in ('PUR', 'CSH', 'REF'):
            self.transaction(link, terminal, fields)
        elif kind == 'SET':
            self.settlement(link, terminal, ref, merchant)
        elif kind == 'REP':
            with terminal.lock:
                receipt = terminal.last_receipt
            link.exchange([ref, 'REP', merchant, '00' if receipt else '01', 'REPRINTED' if receipt else 'NO RECEIPT', receipt, ''])
        elif kind in ('CAN', 'SIG'):
            pass                    # nothing in progress on this connection to cancel or to sign for
        else:
            link.exchange([ref, 'ERR', merchant, '02', 'UNSUPPORTED REQUEST ' + kind, ''])

    def transaction(self, link, terminal, fields):
        ref, kind, merchant = fields[0], fields[1], fields[2]
        with terminal.lock:
            known = terminal.transactions.get(ref)
        if known:
            if known[0] != kind:
                link.exchange([ref, 'ERR', merchant, '08', 'REFERENCE USED FOR ' + known[0], ''])
            else:
                link.exchange(known[1])
            return
        base = float(fields[3] or 0)
        cash = float(fields[4] or 0) if kind == 'PUR' else 0.0
        total = base + cash
        name = {'PUR': 'PURCHASE', 'CSH': 'CASH OUT', 'REF': 'REFUND'}[kind]

        link.cancelled = None
        link.exchange([ref, 'DSP', merchant, 'PRESENT CARD', amount(total)], wait=CARD_WAIT)
        auth, signed = '', None
        if link.cancelled == ref:
            code, display = '04', 'CANCELLED'
        else:
            link.exchange([ref, 'DSP', merchant, 'PROCESSING', amount(total)])
            if total > DECLINE_OVER:
                code, display = '83', 'DECLINED'
            else:
                auth = terminal.next_auth()
                code, display = '00', 'APPROVED'
                if total > SIGNATURE_OVER and kind != 'CSH':
                    link.exchange([ref, 'SIG', merchant, 'SIGNATURE REQUIRED',
                                   self.receipt('MERCHANT COPY', name, merchant, ref, total, cash, auth, 'SIGNATURE REQUIRED', 'REQUIRED'), ''])
                    signed = self.signature(link, ref)
                    if not signed:
                        code, display, auth = '83', 'SIGNATURE DECLINED', ''
        merchant_receipt = self.receipt('MERCHANT COPY', name, merchant, ref, total, cash, auth, display, signed)
        customer_receipt = self.receipt('CUSTOMER COPY', name, merchant, ref, total, cash, auth, display, None)
        if kind == 'PUR':
            answer = [ref, kind, merchant, fields[3], fields[4], code, display, auth, '', CARD, '',
                      merchant_receipt, customer_receipt, CARD_TYPE, '', '']
        else:
            answer = [ref, kind, merchant, fields[3], code, '', display, auth, CARD, '',
                      customer_receipt, merchant_receipt, CARD_TYPE, '', '']
        with terminal.lock:
            terminal.transactions[ref] = (kind, answer)
            terminal.last_receipt = customer_receipt
            if code == '00':
                count_total = terminal.totals.setdefault(merchant, {}).setdefault(kind, [0, 0.0])
                count_total[0] += 1
                count_total[1] += total
        link.exchange(answer)

    @staticmethod
    def signature(link, ref):
        """Waits for the POS's SIG YES/NO for the reference; True for YES."""
        while True:
            unit = link.read(120)
            if unit is None:
                return False
            if isinstance(unit, list) and len(unit) > 3 and unit[1] == 'SIG' and unit[0] == ref:
                return unit[3] == 'YES'

    @staticmethod
    def receipt(copy, name, merchant, ref, total, cash, auth, display, signature):
        lines = ['EFTPOS NZ STAND-IN', copy, 'MERCHANT %s' % merchant, 'REF %s' % ref, name, 'CARD %s %s' % (CARD_TYPE, CARD)]
        if cash:
            lines.append('CASH NZD %.2f' % cash)
        lines.append('TOTAL NZD %.2f' % total)
        if auth:
            lines.append('AUTH %s' % auth)
        if signature is not None:
            lines.append({'REQUIRED': 'SIGNATURE ____________', True: 'SIGNATURE VERIFIED', False: 'SIGNATURE DECLINED'}[signature])
        lines.append(display)
        return '\r\n'.join(lines)

    def settlement(self, link, terminal, ref, merchant):
        with terminal.lock:
            totals = terminal.totals.pop(merchant, {})
        lines = ['EFTPOS NZ STAND-IN', 'SETTLEMENT CUTOVER', 'MERCHANT %s' % merchant]
        net = 0.0
        for kind, label in (('PUR', 'PURCHASES'), ('CSH', 'CASH OUT'), ('REF', 'REFUNDS')):
            count, total = totals.get(kind, [0, 0.0])
            lines.append('%s %d NZD %.2f' % (label, count, total))
            net += -total if kind == 'REF' else total
        lines.append('NET NZD %.2f' % net)
        link.exchange([ref, 'SET', merchant, '00', 'SETTLEMENT OK', '\r\n'.join(lines), '00', ''])


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=4444)
    args = parser.parse_args()
    server = Server(('127.0.0.1', args.port), Handler)
    server.terminal = Terminal()
    print('ready', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    sys.exit(main())
