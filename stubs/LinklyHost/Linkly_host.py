#!/usr/bin/env python3
"""Stand-in for the Linkly Cloud REST service (its authentication host, its transaction host and the paired terminal,
which these machines lack), as the Linkly Cloud plug-in (007) talks to it over HTTPS with JSON.

On start it makes, in --dir, a certificate authority (ca.pem) and its own server certificate for 127.0.0.1 and
localhost, has Mono trust the authority for this user (cert-sync --user), and serves HTTPS on 127.0.0.1:--port. Routes
are matched by their end, so both endpoint settings may point at it (e.g. https://127.0.0.1:PORT/auth/v1/ and
https://127.0.0.1:PORT/rest/v1/):
  POST .../pairing/cloudpos {username,password,paircode}: a pair code of digits with a username and password gives
       {Secret} (derived from them); anything else is 401.
  POST .../tokens/cloudpos {secret,posName,posVersion,posId,posVendorId}: a secret it gave gives {Token,ExpirySeconds}
       (a token of its own, valid an hour); an unknown secret is 401.
  POST .../sessions/<id>/transaction {Request:{TxnType P|R,AmtPurchase,AmtCash,TxnRef,CurrencyCode,...}}, Bearer
       token: the host holds the request while the terminal takes the card (0.2 s) and answers 200 with
       {SessionId,ResponseType,Response:{...,Success,ResponseCode,Receipts}}, the amounts echoed. A purchase with cash
       out also waits for the cardholder to confirm the cash (1.5 s), longer than the host holds a request (1 s): it
       answers 408 (and prints "pending <TxnRef>"), and the outcome is read by polling
  GET  .../sessions/<id>/transaction: 202 without a body while the terminal is busy, then 200 with the outcome; an
       unknown session is 404. A purchase or refund over 1000.00 (purchase + cash) is declined (ResponseCode 30, no
       RRN); the rest are approved (00) with an RRN, auth code and STAN of its own and a customer (C) and merchant (M)
       receipt.
  POST .../sessions/<id>/settlement {Request:{SettlementType P|S}}: the counts and totals of the approved purchases
       and refunds since the last settlement (S closes the batch; P only reports it).
  POST .../sessions/<id>/reprintreceipt {Request:{OriginalTxnRef?}}: the receipt of that transaction (or of the last
       one); it prints "reprint <TxnRef>" (or "reprint refused <TxnRef>") on its output.
A call to the transaction host without a token it gave is 401.

    python3 Linkly_host.py --port 8443 --dir /tmp/linkly
"""
import argparse
import hashlib
import http.server
import itertools
import json
import os
import re
import ssl
import subprocess
import threading
import time

LIMIT = 100000  # cents: over 1000.00 is declined
HOLD = 1.0      # seconds the host holds a transaction request before it answers 408
CARD = 0.2      # seconds the terminal takes for the card
CASH = 1.5      # seconds the terminal takes for the card and the cardholder's confirmation of cash out


def make_certificates(folder):
    os.makedirs(folder, exist_ok=True)
    def openssl(*args):
        subprocess.run(['openssl', *args], cwd=folder, check=True, capture_output=True)
    if not os.path.exists(os.path.join(folder, 'server.pem')):
        # Each authority has a name of its own, so that Mono's store tells it from those of earlier runs.
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=Linkly stand-in CA ' + os.urandom(4).hex(),
                '-keyout', 'ca.key', '-out', 'ca.pem')
        openssl('req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=127.0.0.1', '-keyout', 'server.key', '-out', 'server.csr')
        # Mono's TLS checks the host of the URL against the DNS names only, so 127.0.0.1 is one of them too.
        with open(os.path.join(folder, 'server.ext'), 'w') as ext:
            ext.write('subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\n')
        openssl('x509', '-req', '-in', 'server.csr', '-CA', 'ca.pem', '-CAkey', 'ca.key', '-CAcreateserial',
                '-days', '30', '-extfile', 'server.ext', '-out', 'server.pem')
    subprocess.run(['cert-sync', '--quiet', '--user', os.path.join(folder, 'ca.pem')], check=True, capture_output=True)


def money(cents, currency):
    return '%s %s%d.%02d' % (currency, '-' if cents < 0 else '', abs(cents) // 100, abs(cents) % 100)


def line(left, right, width=32):
    return left + ' ' * max(1, width - len(left) - len(right)) + right


class Host:
    def __init__(self):
        self.lock = threading.Lock()
        self.secrets = {}        # secret -> username
        self.tokens = set()
        self.sessions = {}       # session id -> transaction response body
        self.ready = {}          # session id -> when the terminal is done with it
        self.by_ref = {}         # TxnRef -> session id
        self.last = None         # session id of the last transaction
        self.batch = []          # approved transactions since the last settlement
        self.numbers = itertools.count(1)

    def pair(self, body):
        user, password, code = body.get('username'), body.get('password'), body.get('paircode') or ''
        if not user or not password or not code.isdigit():
            return 401, None
        secret = hashlib.sha256(('%s:%s:%s' % (user, password, code)).encode()).hexdigest()
        self.secrets[secret] = user
        return 200, {'Secret': secret}

    def token(self, body):
        if body.get('secret') not in self.secrets:
            return 401, None
        token = hashlib.sha256(('%s:%s:%s' % (body['secret'], body.get('posId'), next(self.numbers))).encode()).hexdigest()
        self.tokens.add(token)
        return 200, {'Token': token, 'ExpirySeconds': '3600'}

    def transaction(self, session, request):
        kind = request.get('TxnType') or 'P'
        purchase, cash = int(request.get('AmtPurchase') or 0), int(request.get('AmtCash') or 0)
        currency = request.get('CurrencyCode') or 'AUD'
        analysis = request.get('PurchaseAnalysisData') or {}
        approved = kind in ('P', 'R') and purchase + cash <= LIMIT
        number = next(self.numbers)
        rrn = '%012d' % (number * 7919) if approved else ''
        code, text = ('00', 'APPROVED') if approved else ('30', 'DECLINED')
        name = {'P': 'PURCHASE', 'R': 'REFUND'}.get(kind, kind)
        def receipt(copy):
            lines = ['LINKLY CLOUD STAND-IN', copy + ' COPY', line('MERCHANT', request.get('Merchant') or ''),
                     line('TXN REF', request.get('TxnRef') or ''), name, line('AMOUNT', money(purchase, currency))]
            if cash:
                lines += [line('CASH', money(cash, currency))]
            lines += [line('TOTAL', money(purchase + cash, currency)), line('RRN', rrn), text]
            return lines
        response = {
            'TxnType': kind, 'Merchant': request.get('Merchant'), 'CardType': 'VISA', 'CardName': '00', 'RRN': rrn,
            'DateSettlement': time.strftime('%d%m%Y'), 'AmtCash': cash, 'AmtPurchase': purchase, 'AmtTip': 0,
            'AuthCode': 100000 + number if approved else 0, 'TxnRef': request.get('TxnRef'), 'Pan': '4242........4242',
            'DateExpiry': '1230', 'Track2': '', 'AccountType': 'CREDIT',
            'TxnFlags': {'Offline': '0', 'ReceiptPrinted': '0', 'CardEntry': 'C', 'CommsMethod': '0',
                         'Currency': '0' if currency == 'AUD' else '1', 'CurrencyCode': currency, 'PayPass': '0',
                         'UndefinedFlag6': '0', 'UndefinedFlag7': '0'},
            'BalanceReceived': False, 'AvailableBalance': 0, 'ClearedFundsBalance': 0,
            'Success': approved, 'ResponseCode': code, 'ResponseText': text, 'Date': time.strftime('%Y-%m-%dT%H:%M:%S'),
            'Catid': 'LNKY0001', 'Caid': '000000000012345', 'Stan': number,
            'PurchaseAnalysisData': {'RFN': analysis.get('RFN') or '', 'REF': rrn, 'HRC': code, 'HRT': text, 'SUR': 0,
                                     'AMT': purchase + cash},
            'Receipts': [{'Type': 'C', 'ReceiptText': receipt('CUSTOMER'), 'IsPrePrint': 'false'},
                         {'Type': 'M', 'ReceiptText': receipt('MERCHANT'), 'IsPrePrint': 'false'}]}
        self.sessions[session] = {'SessionId': session, 'ResponseType': 'transaction', 'Response': response}
        self.ready[session] = time.time() + (CASH if kind == 'P' and cash else CARD)
        self.by_ref[request.get('TxnRef')] = session
        self.last = session
        if approved:
            self.batch.append((kind, purchase + cash, currency))

    def status(self, session):
        if session not in self.sessions:
            return 404, None
        return (200, self.sessions[session]) if time.time() >= self.ready[session] else (202, None)

    def settlement(self, session, request):
        kind = request.get('SettlementType') or 'S'
        counts = {'P': [0, 0], 'R': [0, 0]}
        currency = self.batch[0][2] if self.batch else 'AUD'
        for txn, cents, _ in self.batch:
            counts[txn][0] += 1
            counts[txn][1] += cents
        data = '%s PURCHASES %d %s REFUNDS %d %s NET %s' % (
            'PRE-SETTLEMENT' if kind == 'P' else 'SETTLEMENT', counts['P'][0], money(counts['P'][1], currency),
            counts['R'][0], money(counts['R'][1], currency), money(counts['P'][1] - counts['R'][1], currency))
        if kind == 'S':
            self.batch = []
        return 200, {'SessionId': session, 'ResponseType': 'settlement',
                     'Response': {'Merchant': request.get('Merchant'), 'SettlementData': data, 'Success': True,
                                  'ResponseCode': '00', 'ResponseText': 'APPROVED'}}

    def reprint(self, session, request):
        ref = request.get('OriginalTxnRef')
        original = self.sessions.get(self.by_ref.get(ref) if ref else self.last)
        if original is None:
            print('reprint refused %s' % ref, flush=True)
            return 200, {'SessionId': session, 'ResponseType': 'reprintreceipt',
                         'Response': {'Merchant': request.get('Merchant'), 'ReceiptText': [], 'Success': 'false',
                                      'ResponseCode': 'N/A', 'ResponseText': 'NO TRANSACTION'}}
        receipt = original['Response']['Receipts'][0]['ReceiptText']
        print('reprint %s' % original['Response']['TxnRef'], flush=True)
        return 200, {'SessionId': session, 'ResponseType': 'reprintreceipt',
                     'Response': {'Merchant': request.get('Merchant'), 'ReceiptText': ['*** REPRINT ***'] + receipt,
                                  'Success': 'true', 'ResponseCode': '00', 'ResponseText': 'APPROVED'}}


HOST = Host()


class Handler(http.server.BaseHTTPRequestHandler):
    # As a web host does: an HTTP/1.0 answer closes its connection, which the client may already be sending on again.
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):
        pass

    def answer(self, status, body):
        data = json.dumps(body).encode() if body is not None else b''
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        header = self.headers.get('Authorization') or ''
        return header.startswith('Bearer ') and header[7:] in HOST.tokens

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        with HOST.lock:
            if self.path.endswith('/pairing/cloudpos'):
                return self.answer(*HOST.pair(body))
            if self.path.endswith('/tokens/cloudpos'):
                return self.answer(*HOST.token(body))
            match = re.search(r'/sessions/([^/]+)/(transaction|settlement|reprintreceipt)$', self.path)
            if not match:
                return self.answer(404, None)
            if not self.authorized():
                return self.answer(401, None)
            session, route = match.groups()
            request = body.get('Request') or {}
            if route == 'settlement':
                return self.answer(*HOST.settlement(session, request))
            if route == 'reprintreceipt':
                return self.answer(*HOST.reprint(session, request))
            HOST.transaction(session, request)
            wait = min(HOST.ready[session] - time.time(), HOLD)
        # The host holds the request while the terminal works, without keeping others waiting.
        time.sleep(max(wait, 0))
        with HOST.lock:
            status, body = HOST.status(session)
            if status == 202:
                print('pending %s' % request.get('TxnRef'), flush=True)
                return self.answer(408, None)
            return self.answer(status, body)

    def do_GET(self):
        with HOST.lock:
            match = re.search(r'/sessions/([^/]+)/transaction$', self.path)
            if not match:
                return self.answer(404, None)
            if not self.authorized():
                return self.answer(401, None)
            return self.answer(*HOST.status(match.group(1)))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8443)
    parser.add_argument('--dir', default='/tmp/linkly-host')
    args = parser.parse_args()
    make_certificates(args.dir)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(args.dir, 'server.pem'), os.path.join(args.dir, 'server.key'))
    server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
