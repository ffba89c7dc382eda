#!/usr/bin/env python3
"""Stand-in for the Moneris cloud host and its paired terminal, which 033's Moneris plug-in reaches over HTTPS (a
service these machines lack).

On start it makes, in --dir, a certificate authority (ca.pem) and a server certificate for 127.0.0.1 and localhost,
and has Mono trust the authority for this user (cert-sync --user), since the plug-in's HttpWebRequest validates the
certificate. It serves HTTPS on 127.0.0.1:--port, and plain HTTP on the same port to a client that does not start
with a TLS handshake (the host address setting is a URL of either scheme), and prints `ready`.

Every POST (any path; the plug-in posts to its host address setting) is a JSON request with storeId, apiToken,
terminalId, txnType and a nested request. It is first answered {"receipt": {"Error": "false", "ResponseCode": "001",
"ReceiptUrl": ...}} (a URL of the request's own scheme), or with ResponseCode 902 (wrong store ID or API token,
unknown txnType, bad amount) or 903 (the terminal is not paired). The result is then polled with GET on the
ReceiptUrl: it reads Completed "false" for the first two polls, then the result:
  pair                   Paired "true" when pairingToken equals --pairing-code (else Error "true", ErrorCode 101)
  unpair                 Paired "false"
  initialization         InitRequired "false"
  purchase, preauth, refund
                         the amount echoed; over 1000.00 declined (ResponseCode 051, no TransId), otherwise approved
                         (ResponseCode 027) with a TransId of its own; a refund's txnNumber must be a known approval
  completion             completes a known, not yet completed pre-auth (txnNumber) for at most its amount
  purchaseCorrection     voids a known approval (txnNumber) once
  getReceipt             the merchant (M) or customer (C) receipt of the terminal's last transaction
  cardRead               encrypted track data
  openTotal / batchClose the totals of the open batch; batchClose also closes it and opens the next batch
An order that refers to an unknown, voided or used transaction completes with Error "true", ErrorCode 101.

    python3 Moneris_host.py --port 8443 --dir /tmp/moneris-host --store-id store1 --api-token token1 --pairing-code 4321
"""
import argparse
import datetime
import hashlib
import http.server
import itertools
import json
import os
import random
import socket
import ssl
import subprocess
import threading
import uuid
from decimal import Decimal, InvalidOperation

LIMIT = Decimal('1000.00')
PENDING_POLLS = 2
ARGS = None
CONTEXT = None
LOCK = threading.Lock()
TRANS_IDS = itertools.count(random.randint(100000, 800000))
RESULTS = {}        # receipt url key -> [pending polls left, result]
PAIRED = set()      # terminal ids
TRANSACTIONS = {}   # TransId -> transaction
LAST = {}           # terminal id -> last transaction (approved or declined)
BATCHES = {}        # terminal id -> [batch number, transactions of the open batch]


def make_certificates(folder):
    os.makedirs(folder, exist_ok=True)
    def openssl(*args):
        subprocess.run(['openssl', *args], cwd=folder, check=True, capture_output=True)
    if not os.path.exists(os.path.join(folder, 'server.pem')):
        # Each authority has a name of its own, so that Mono's store tells it from those of earlier runs.
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=Moneris host stand-in CA ' + os.urandom(4).hex(),
                '-keyout', 'ca.key', '-out', 'ca.pem')
        openssl('req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=127.0.0.1', '-keyout', 'server.key', '-out', 'server.csr')
        with open(os.path.join(folder, 'server.ext'), 'w') as ext:
            ext.write('subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\n')
        openssl('x509', '-req', '-in', 'server.csr', '-CA', 'ca.pem', '-CAkey', 'ca.key', '-CAcreateserial',
                '-days', '30', '-extfile', 'server.ext', '-out', 'server.pem')
    subprocess.run(['cert-sync', '--quiet', '--user', os.path.join(folder, 'ca.pem')], check=True, capture_output=True)


def money(value):
    return '%.2f' % value


def receipt_text(txn, copy):
    """The terminal's receipt of a transaction, lines joined by CRLF as the plug-in splits them."""
    now = txn['when']
    lines = ['MONERIS STAND-IN', 'STORE ' + txn['store'], 'TERMINAL ' + txn['terminal'], '',
             txn['txnName'].upper(), 'DATE   ' + now.strftime('%Y-%m-%d %H:%M:%S'), 'ORDER   ' + str(txn['orderId']),
             'AMOUNT   $' + money(txn['amount'])]
    if txn['TransId']:
        lines.append('TRANS ID   ' + txn['TransId'])
    lines += ['RESPONSE   ' + txn['ResponseCode'], '', 'APPROVED' if txn['approved'] else 'DECLINED', '',
              'MERCHANT COPY' if copy == 'M' else 'CUSTOMER COPY']
    return '\r\n'.join(lines)


def transaction_result(req, kind, amount, original):
    """Approves or declines a transaction of the terminal and remembers it."""
    terminal = req['terminalId']
    approved = kind in ('completion', 'purchaseCorrection') or amount <= LIMIT
    txn = {'store': req['storeId'], 'terminal': terminal, 'txnName': kind, 'orderId': req['request'].get('orderId'),
           'amount': amount, 'approved': approved, 'ResponseCode': '027' if approved else '051',
           'TransId': str(next(TRANS_IDS)) if approved else None, 'when': datetime.datetime.now(),
           'voided': False, 'completed': False, 'original': original}
    if approved:
        TRANSACTIONS[txn['TransId']] = txn
        BATCHES.setdefault(terminal, [1, []])[1].append(txn)
        if kind == 'purchaseCorrection':
            original['voided'] = True
        elif kind == 'completion':
            original['completed'] = True
    LAST[terminal] = txn
    manual = req['request'].get('entryMethod') == 'M'
    return {'Completed': 'true', 'Error': 'false', 'ErrorCode': None, 'TimedOut': 'false',
            'ResponseCode': txn['ResponseCode'], 'ReceiptId': txn['orderId'], 'TransId': txn['TransId'],
            'TxnName': kind, 'Amount': money(amount), 'TipAmount': '0.00', 'EMVCashBackAmount': '0.00',
            'SurchargeAmount': '0.00', 'CardType': 'C1' if manual else 'P', 'CvmIndicator': 'S' if manual else 'P',
            'Pan': '************' + hashlib.sha256(terminal.encode()).hexdigest()[:4].translate(str.maketrans('abcdef', '123456')),
            'TransDate': txn['when'].strftime('%Y-%m-%d'), 'InitRequired': 'false'}


def refused(kind):
    return {'Completed': 'true', 'Error': 'true', 'ErrorCode': '101', 'ResponseCode': None, 'TxnName': kind}


def totals(terminal, kind):
    batch = BATCHES.setdefault(terminal, [1, []])
    def count(*names):
        done = [t for t in batch[1] if t['txnName'] in names]
        return str(len(done)), money(sum((t['amount'] for t in done), Decimal('0')))
    result = {'Completed': 'true', 'Error': 'false', 'TxnName': kind, 'TerminalId': terminal, 'BatchNumber': '%03d' % batch[0],
              'TransDate': datetime.date.today().strftime('%Y-%m-%d'), 'TransTime': datetime.datetime.now().strftime('%H:%M:%S')}
    for side in ('Host', 'Device'):
        for name, kinds in (('Purchase', ('purchase', 'completion')), ('Refund', ('refund',)), ('Correction', ('purchaseCorrection',)),
                            ('Payment', ('payment',)), ('PaymentCorrection', ('paymentCorrection',))):
            result[side + name + 'Count'], result[side + name + 'Total'] = count(*kinds)
        result[side + 'CreditCount'] = count('refund')[0]
    if kind == 'batchClose':
        BATCHES[terminal] = [batch[0] + 1, []]
    return result


def answer(req):
    """The result of a request that the host accepted, as the plug-in polls it."""
    kind, terminal, body = req['txnType'], req['terminalId'], req.get('request') or {}
    if kind == 'pair':
        if body.get('pairingToken') != ARGS.pairing_code:
            return dict(refused(kind), Paired='false')
        PAIRED.add(terminal)
        return {'Completed': 'true', 'Error': 'false', 'Paired': 'true', 'TerminalId': terminal, 'MerchantId': req['storeId'],
                'PairingToken': body['pairingToken'], 'ResponseCode': '001', 'TransDateTime': datetime.datetime.now().isoformat()}
    if kind == 'unpair':
        PAIRED.discard(terminal)
        return {'Completed': 'true', 'Error': 'false', 'Paired': 'false', 'Token': None, 'FriendlyName': terminal}
    if kind == 'initialization':
        return {'Completed': 'true', 'Error': 'false', 'InitRequired': 'false', 'TerminalId': terminal, 'ResponseCode': '001',
                'TransDateTime': datetime.datetime.now().isoformat()}
    if kind == 'getReceipt':
        txn = LAST.get(terminal)
        copy = body.get('receiptType', 'C')
        return {'Completed': 'true', 'Error': 'false', 'TxnName': txn['txnName'] if txn else '',
                'Receipt': receipt_text(txn, copy) if txn else None}
    if kind == 'cardRead':
        seed = hashlib.sha256((terminal + uuid.uuid4().hex).encode()).hexdigest().upper()
        return {'Completed': 'true', 'Error': 'false', 'EncryptedTrack1': seed[:32], 'EncryptedTrack2': seed[32:], 'EncryptedTrack3': None}
    if kind in ('openTotal', 'batchClose'):
        return totals(terminal, kind)
    amount = Decimal(body['amount'])
    original = TRANSACTIONS.get(body.get('txnNumber')) if body.get('txnNumber') else None
    if kind == 'refund' and body.get('txnNumber') and (original is None or original['txnName'] not in ('purchase', 'completion')):
        return refused(kind)
    if kind == 'completion' and (original is None or original['txnName'] != 'preauth' or original['completed'] or amount > original['amount']):
        return refused(kind)
    if kind == 'purchaseCorrection':
        if original is None or original['voided'] or original['txnName'] not in ('purchase', 'completion', 'refund'):
            return refused(kind)
        amount = amount if amount > 0 else original['amount']
    return transaction_result(req, kind, amount, original)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):
        pass

    def scheme(self):
        return 'https' if isinstance(self.connection, ssl.SSLSocket) else 'http'

    def reply(self, document):
        data = json.dumps({'receipt': document}).encode('ascii')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get('Transfer-Encoding', '').lower() == 'chunked':
            data = b''
            while True:
                size = int(self.rfile.readline().split(b';')[0], 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    return data
                data += chunk
        return self.rfile.read(int(self.headers.get('Content-Length', 0)))

    def do_POST(self):
        try:
            req = json.loads(self.body())
        except ValueError:
            return self.reply({'Error': 'true', 'ResponseCode': '901', 'Message': 'Could not parse the request'})
        with LOCK:
            if req.get('storeId') != ARGS.store_id or req.get('apiToken') != ARGS.api_token:
                return self.reply({'Error': 'true', 'ResponseCode': '902', 'Message': 'Invalid store ID or API token'})
            if req.get('txnType') not in ('pair', 'unpair', 'initialization', 'getReceipt', 'cardRead', 'openTotal', 'batchClose',
                                          'purchase', 'preauth', 'refund', 'completion', 'purchaseCorrection'):
                return self.reply({'Error': 'true', 'ResponseCode': '902', 'Message': 'Unknown txnType ' + str(req.get('txnType'))})
            if req['txnType'] != 'pair' and req.get('terminalId') not in PAIRED:
                return self.reply({'Error': 'true', 'ResponseCode': '903', 'Message': 'Terminal ' + str(req.get('terminalId')) + ' is not paired'})
            try:
                result = answer(req)
            except (KeyError, TypeError, InvalidOperation):
                return self.reply({'Error': 'true', 'ResponseCode': '902', 'Message': 'Invalid request value'})
            key = uuid.uuid4().hex
            RESULTS[key] = [PENDING_POLLS, result]
        self.reply({'Completed': 'false', 'Error': 'false', 'ResponseCode': '001', 'Message': 'Request accepted',
                    'ReceiptUrl': '%s://127.0.0.1:%d/receipt/%s' % (self.scheme(), ARGS.port, key)})

    def do_GET(self):
        key = self.path.rsplit('/', 1)[-1]
        with LOCK:
            entry = RESULTS.get(key)
            if entry is None:
                self.send_response(404)
                self.send_header('Content-Length', '0')
                self.end_headers()
                return
            if entry[0] > 0:
                entry[0] -= 1
                document = {'Completed': 'false', 'Error': 'false', 'TimedOut': 'false'}
            else:
                document = entry[1]
        self.reply(document)


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # A TLS client starts with a handshake record (0x16); the handshake is made in the connection's own thread.
        if request.recv(1, socket.MSG_PEEK) == b'\x16':
            request = CONTEXT.wrap_socket(request, server_side=True)
        try:
            self.RequestHandlerClass(request, client_address, self)
        finally:
            request.close()


def main():
    global ARGS, CONTEXT
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8443)
    parser.add_argument('--dir', default='/tmp/moneris-host')
    parser.add_argument('--store-id', default='store1')
    parser.add_argument('--api-token', default='token1')
    parser.add_argument('--pairing-code', default='4321')
    ARGS = parser.parse_args()
    make_certificates(ARGS.dir)
    CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    CONTEXT.load_cert_chain(os.path.join(ARGS.dir, 'server.pem'), os.path.join(ARGS.dir, 'server.key'))
    server = Server(('127.0.0.1', ARGS.port), Handler)
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
