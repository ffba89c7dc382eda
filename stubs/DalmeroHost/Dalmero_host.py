#!/usr/bin/env python3
"""Stand-in for the Dalmero POSitiveWebLink REST service of a PAX terminal (a device these machines lack), as the
Dalmero Weblink PAX plug-in (042) talks to it: HTTPS on 127.0.0.1:--port with a self-signed certificate made for the
run (the plug-in accepts any certificate), routes under --path (default POSitiveWebLink/1.0.0/rest/), every one with
?tid=<terminal id>:

  GET  pair?tid&pairingCode      200 {AuthToken} when the code is --pairing-code (a new token each time, the terminal's
                                 old one no longer counts), 403 otherwise.
  POST transaction?tid&disablePrinting  {TransType SALE|REFUND|REVERSAL, AmountTrans, AmountGratuity, AmountCashback
                                 (minor units), Language, Id}  ->  201 {Uti}.
  GET  transaction?tid&uti       206 {Uti, Statuses: "[{StatusCode, StatusDescription}, ...]"} (a JSON array in a
                                 string, one status more at each poll) until the terminal is done, then 200 with the
                                 result; a finished transaction is answered 200 at once, an unknown uti 404.
  GET  reports?tid&disablePrinting&reportType  200 {ReportType (echoed), Receipt [lines]}: counts and totals since the
                                 last end of day; an X name (XReport, CashierReport, ...) only reads them, a Z name
                                 (ZReport, EOD, EndOfShift, ...) closes the batch.

Every request but pairing needs "Authorization: Bearer <the terminal's token>", or it is answered 403; a body it
can't read 400. The amounts are echoed. A SALE or REFUND whose total is over 1000.00 is declined (ResponseCode "05");
the rest are approved ("00") with a Uti and a retrieval reference number of the host's own, a customer and a merchant
receipt; up to 50.00 the card is tapped (contactless Mastercard, no CVM), above it is a chip card with online PIN
(VISA). A REVERSAL carries no reference: it reverses the terminal's last SALE or REFUND, and is declined with "25"
when there is none, or when that one was declined or is already reversed.

    python3 Dalmero_host.py --port 8443
"""
import argparse
import json
import os
import secrets
import ssl
import subprocess
import tempfile
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

CURRENCY = '352'                 # ISO 4217 numeric: ISK
LIMIT = 100000                   # 1000.00 in minor units
X_NAMES = {'XReport', 'Xreport', 'X_READ', 'ReportX', 'Current', 'CashierReport', 'BalanceReport'}
Z_NAMES = {'ZReport', 'Zreport', 'ReportZ', 'ZReportReceipt', 'EndOfDay', 'EOD', 'EodReport', 'EndOfShift', 'BATCH_CLOSE'}
lock = threading.Lock()


def money(cents):
    return '%s%d.%02d' % ('-' if cents < 0 else '', abs(cents) // 100, abs(cents) % 100)


def cents(body, name):
    return int(round(float(body.get(name) or 0)))


class Terminal:
    def __init__(self, tid):
        self.tid = tid
        self.token = None
        self.transactions = {}       # uti -> Transaction
        self.last = None             # the last SALE or REFUND
        self.batch = []              # approved transactions since the last end of day
        self.sequence = 0


class Transaction:
    def __init__(self, terminal, body, printing):
        terminal.sequence += 1
        self.terminal = terminal
        self.uti = str(uuid.uuid4())
        self.rrn = '%012d' % (int.from_bytes(os.urandom(3), 'big') * 1000 + terminal.sequence)
        self.type = body['TransType']
        self.pos_id = body.get('Id')
        self.language = body.get('Language')
        self.printing = printing
        self.reversed = False
        self.polls = 0
        if self.type == 'REVERSAL':
            original = terminal.last
            self.original = original
            self.trans, self.tip, self.cashback = (original.trans, original.tip, original.cashback) if original else (0, 0, 0)
            self.approved = bool(original and original.approved and not original.reversed)
            self.code = '00' if self.approved else '25'
            self.card = original.card if original else ('MANUAL', None, None, False)
            if self.approved:
                original.reversed = True
            self.statuses = [(1, 'Transaction started')] + ([(19, 'Reversal approved')] if self.approved else [(20, 'Reversal declined')])
        else:
            self.trans, self.tip, self.cashback = cents(body, 'AmountTrans'), cents(body, 'AmountGratuity'), cents(body, 'AmountCashback')
            if min(self.trans, self.tip, self.cashback) < 0:
                raise ValueError('negative amount')
            self.approved = self.total <= LIMIT
            self.code = '00' if self.approved else '05'
            self.card = ('CTLS', '500', 'Mastercard', False) if self.total <= 5000 else ('EMV', '400', 'VISA', True)
            self.statuses = [(1, 'Transaction started'), (7 if self.card[0] == 'CTLS' else 6, 'Card type ' + self.card[0])]
            if self.card[3]:
                self.statuses.append((16, 'PIN requested online'))
            self.statuses.append((2, 'Transaction approved') if self.approved else (39, 'Issuer declined'))
            terminal.last = self
        if self.approved:
            terminal.batch.append(self)
        terminal.transactions[self.uti] = self

    @property
    def total(self):
        return self.trans + self.tip + self.cashback

    def receipt(self, copy):
        kind, _, scheme, pin = self.card
        lines = ['DALMERO WEBLINK', 'TID ' + self.terminal.tid, copy, self.type,
                 'AMOUNT %s ISK' % money(self.trans)]
        if self.tip:
            lines.append('TIP %s ISK' % money(self.tip))
        if self.cashback:
            lines.append('CASHBACK %s ISK' % money(self.cashback))
        lines += ['TOTAL %s ISK' % money(self.total), 'CARD %s %s' % (scheme or '', kind), 'RRN ' + self.rrn,
                  ('APPROVED' if self.approved else 'DECLINED') + ' ' + self.code]
        if self.approved and pin:
            lines.append('PIN VERIFIED')
        return lines

    def result(self):
        kind, extra, scheme, pin = self.card
        return {'Uti': self.uti, 'Id': self.pos_id, 'ResponseCode': self.code, 'RetrievalReferenceNumber': self.rrn,
                'TransCurrencyCode': CURRENCY, 'AmountTrans': self.trans, 'AmountGratuity': self.tip,
                'AmountCashback': self.cashback, 'CardTypeExtra': extra, 'CardScheme': scheme,
                'CardExpiryDate': '12/29' if extra else None,
                'CardPan': ('541333******4111' if extra == '500' else '476173******0010') if extra else None,
                'TransType': self.type, 'CardType': kind, 'CvmPinVerified': self.approved and pin,
                'CvmSigRequired': False, 'MerchantReceipt': self.receipt('MERCHANT COPY'),
                'CardholderReceipt': self.receipt('CARDHOLDER COPY'), 'TransApproved': self.approved,
                'TransCancelled': False, 'Reversed': self.reversed, 'Language': self.language,
                'PrintedOnTerminal': self.printing}

    def poll(self):
        """206 with one status more at each poll while the terminal works, then 200 with the result."""
        if self.polls < len(self.statuses):
            self.polls += 1
            statuses = [{'StatusCode': c, 'StatusDescription': d} for c, d in self.statuses[:self.polls]]
            return 206, {'Uti': self.uti, 'Statuses': json.dumps(statuses)}
        return 200, self.result()


def report(terminal, name):
    lines = ['DALMERO WEBLINK', 'TID ' + terminal.tid, 'END OF DAY' if name in Z_NAMES else 'CASHIER REPORT']
    net = 0
    for kind, sign in (('SALE', 1), ('REFUND', -1)):
        done = [t for t in terminal.batch if t.type == kind]
        total = sum(t.total for t in done)
        net += sign * total
        lines += ['%s COUNT %d' % (kind, len(done)), '%s TOTAL %s ISK' % (kind, money(total))]
    reversals = [t for t in terminal.batch if t.type == 'REVERSAL']
    for t in reversals:
        net -= (1 if t.original.type == 'SALE' else -1) * t.total
    lines += ['REVERSAL COUNT %d' % len(reversals), 'NET TOTAL %s ISK' % money(net)]
    if name in Z_NAMES:
        terminal.batch = []
        lines.append('BATCH CLOSED')
    return lines


class Handler(BaseHTTPRequestHandler):
    terminals = {}
    path_prefix = '/POSitiveWebLink/1.0.0/rest/'
    pairing_code = '123456'

    def log_message(self, *args):
        pass

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        url = urlsplit(self.path)
        if not url.path.startswith(self.path_prefix):
            return None, None, None
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        tid = query.get('tid')
        if not tid:
            return None, None, None
        terminal = self.terminals.setdefault(tid, Terminal(tid))
        return url.path[len(self.path_prefix):], query, terminal

    def authorized(self, terminal):
        return terminal.token is not None and self.headers.get('Authorization') == 'Bearer ' + terminal.token

    def do_GET(self):
        with lock:
            route, query, terminal = self.route()
            if route == 'pair':
                if query.get('pairingCode') != self.pairing_code:
                    return self.reply(403, {'Error': 'Wrong pairing code'})
                terminal.token = secrets.token_hex(16)
                return self.reply(200, {'AuthToken': terminal.token})
            if route not in ('transaction', 'reports'):
                return self.reply(404, {'Error': 'Not found'})
            if not self.authorized(terminal):
                return self.reply(403, {'Error': 'Pairing required'})
            if route == 'transaction':
                transaction = terminal.transactions.get(query.get('uti'))
                if transaction is None:
                    return self.reply(404, {'Error': 'Unknown uti'})
                return self.reply(*transaction.poll())
            name = query.get('reportType')
            if name not in X_NAMES | Z_NAMES:
                return self.reply(400, {'Error': 'Unknown report type'})
            return self.reply(200, {'ReportType': name, 'Receipt': report(terminal, name),
                                    'PrintedOnTerminal': query.get('disablePrinting') != 'True'})

    def do_POST(self):
        with lock:
            route, query, terminal = self.route()
            if route != 'transaction':
                return self.reply(404, {'Error': 'Not found'})
            if not self.authorized(terminal):
                return self.reply(403, {'Error': 'Pairing required'})
            try:
                body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))))
                if body.get('TransType') not in ('SALE', 'REFUND', 'REVERSAL'):
                    raise ValueError('unknown TransType')
                transaction = Transaction(terminal, body, query.get('disablePrinting') != 'True')
            except (ValueError, TypeError, KeyError) as e:
                return self.reply(400, {'Error': str(e)})
            return self.reply(201, {'Uti': transaction.uti})


def make_certificate(folder):
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=localhost',
                    '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1', '-keyout', 'host.key', '-out', 'host.pem'],
                   cwd=folder, check=True, capture_output=True)
    return os.path.join(folder, 'host.pem'), os.path.join(folder, 'host.key')


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8443)
    parser.add_argument('--path', default='POSitiveWebLink/1.0.0/rest/')
    parser.add_argument('--pairing-code', default='123456')
    args = parser.parse_args()
    Handler.path_prefix = '/' + args.path.strip('/') + '/'
    Handler.pairing_code = args.pairing_code
    with tempfile.TemporaryDirectory() as folder:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*make_certificate(folder))
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
