#!/usr/bin/env python3
"""Stand-in for the LorsaDex PAX cloud REST service (its authentication host, its transaction API and the PAX terminals
behind it, which these machines lack), as the LorsaDex PAX plug-in's RequestHandler (039) talks to it: JSON over HTTP.

It serves HTTP on 127.0.0.1:--port and prints "ready". Routes are matched by their end, so both endpoint settings may
point at it (e.g. AuthenticatingEndpoint http://127.0.0.1:PORT/auth and Endpoint http://127.0.0.1:PORT/pax/v1):
  POST .../api/login {loginId,password,applicationId}: the account of --login/--password/--application gives
       {token,refreshToken}: a JWT of its own (HS256, valid --token-life seconds) and a refresh token; else 401.
  POST .../api/jwt/refresh {refreshToken}: a refresh token it gave (each is good once) gives a new pair; else 401.
  Every call below needs "Authorization: Bearer <a valid token it gave>", else 401 {code:33}.
  POST .../terminals/<guid>/transactions {posTransactionId,currency,totalAmount,tipAmount,requestAmount (minor units),
       transactionType payment|refund,originalTransactionId?}: 200 {transactionDetails:{transactionId,...,
       state:"Pending"}}, the request echoed. The terminal takes the card (--card seconds, "Pending" meanwhile); then a
       payment or refund over 1000.00 (totalAmount > 100000) is "Declined", the rest "Approved" with an auth code and
       a switch id of its own; both get the card and the card acceptor's and cardholder's receipts. A referenced refund must name an
       approved payment of that terminal (else 400 {code:111}) and stay within what is left of it (else 400
       {code:27}); another transaction while one is pending on the terminal is 409 {code:149}; another
       transactionType is 400 {code:176}.
  GET  .../terminals/<guid>/transactions/<id>/state: {waitingForConfirmation,transactionState:{state},code,message}.
  GET  .../terminals/<guid>/transactions/<id>: {transactionDetails:{...},waitingForConfirmation,code,message}.
  PUT  .../terminals/<guid>/transactions/<id>/state?state=Reversing: an approved transaction becomes "Reversed" (200
       with its state); an unknown one is 404 {code:26}, one not approved 400 {code:62}, another state 400 {code:61}.
An unknown transaction is 404 {code:100} on the GETs. Transactions are remembered per terminal for the run.

    python3 lorsadex_host.py --port 8080
"""
import argparse
import base64
import datetime
import hashlib
import hmac
import http.server
import itertools
import json
import re
import threading
import time
import urllib.parse

LIMIT = 100000  # minor units: over 1000.00 is declined
SECRET = hashlib.sha256(str(time.time()).encode()).digest()  # signs this run's tokens


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b'=').decode()


def money(minor, currency):
    return '%s %d.%02d' % (currency, minor // 100, minor % 100)


def line(left, right, width=32):
    return left + ' ' * max(1, width - len(left) - len(right)) + right


class Host:
    def __init__(self, login, password, application, token_life, card):
        self.account = (login, password, application)
        self.token_life, self.card = token_life, card
        self.lock = threading.Lock()
        self.refresh_tokens = {}   # refresh token -> login id
        self.transactions = {}     # (guid, id) -> transaction details
        self.ready = {}            # (guid, id) -> when the terminal is done with it
        self.outcome = {}          # (guid, id) -> its state, card and receipts once the terminal is done
        self.numbers = itertools.count(1001)

    def tokens(self, login_id):
        header = b64(json.dumps({'alg': 'HS256', 'typ': 'JWT'}).encode())
        payload = b64(json.dumps({'sub': login_id, 'exp': int(time.time()) + self.token_life, 'n': next(self.numbers)}).encode())
        signature = b64(hmac.new(SECRET, (header + '.' + payload).encode(), hashlib.sha256).digest())
        refresh = hashlib.sha256((payload + signature).encode()).hexdigest()
        self.refresh_tokens[refresh] = login_id
        return {'token': header + '.' + payload + '.' + signature, 'refreshToken': refresh}

    def valid(self, token):
        parts = token.split('.')
        if len(parts) != 3:
            return False
        expected = b64(hmac.new(SECRET, (parts[0] + '.' + parts[1]).encode(), hashlib.sha256).digest())
        if not hmac.compare_digest(expected, parts[2]):
            return False
        payload = json.loads(base64.urlsafe_b64decode(parts[1] + '=' * (-len(parts[1]) % 4)))
        return payload['exp'] > time.time()

    def login(self, body):
        if (body.get('loginId'), body.get('password'), body.get('applicationId')) != self.account:
            return 401, {'code': 148, 'message': 'REAUTH_FAILED'}
        return 200, self.tokens(body['loginId'])

    def refresh(self, body):
        login_id = self.refresh_tokens.pop(body.get('refreshToken'), None)
        if login_id is None:
            return 401, {'code': 122, 'message': 'ReauthTokenRejected'}
        return 200, self.tokens(login_id)

    def settle(self, key):
        """The terminal's outcome, once it is done with the card."""
        details = self.transactions[key]
        if details['state'] == 'Pending' and time.time() >= self.ready[key]:
            details.update(self.outcome.pop(key))
        return details

    def start(self, guid, body):
        kind = body.get('transactionType')
        if kind not in ('payment', 'refund'):
            return 400, {'code': 176, 'message': 'StartTransactionRejected'}
        if any(g == guid and self.settle((g, i))['state'] == 'Pending' for g, i in self.transactions):
            return 409, {'code': 149, 'message': 'TERMINAL_BUSY'}
        total, tip, requested = (int(body.get(k) or 0) for k in ('totalAmount', 'tipAmount', 'requestAmount'))
        original = body.get('originalTransactionId')
        if kind == 'refund' and original is not None:
            paid = self.transactions.get((guid, original))
            if paid is None or paid['transactionType'] != 'payment' or self.settle((guid, original))['state'] != 'Approved':
                return 400, {'code': 111, 'message': 'InvalidOriginalTransactionIdentifier'}
            refunded = sum(d['totalAmount'] for d in self.transactions.values()
                           if d.get('originalTransactionId') == original and d['terminalGuid'] == guid and d['state'] == 'Approved')
            if refunded + total > paid['totalAmount']:
                return 400, {'code': 27, 'message': 'TransactionRefundExceeded'}
        number = next(self.numbers)
        approved = total <= LIMIT
        currency = body.get('currency') or 'EUR'
        auth = '%06d' % (number * 7919 % 1000000) if approved else None
        name = {'payment': 'SALE', 'refund': 'REFUND'}[kind]
        text = 'APPROVED' if approved else 'DECLINED'

        def receipt(copy):
            lines = ['LORSADEX PAX STAND-IN', copy, line('TERMINAL', guid[:12]), line('POS TXN', body.get('posTransactionId') or ''),
                     name, line('AMOUNT', money(requested, currency))]
            if tip:
                lines += [line('TIP', money(tip, currency))]
            lines += [line('TOTAL', money(total, currency)), line('CARD', '************4242')]
            if approved:
                lines += [line('AUTH CODE', auth)]
            return '\n'.join(lines + [text])
        details = {
            'transactionId': number, 'terminalGuid': guid,
            'cardAcceptorGuid': hashlib.md5(guid.encode()).hexdigest(),
            'posTransactionId': body.get('posTransactionId'), 'terminalTransactionId': 'T%08d' % number,
            'switchTransactionId': None,
            'cashierId': body.get('cashierId'), 'currency': currency, 'promptTip': bool(body.get('promptTip')),
            'totalAmount': total, 'tipAmount': tip, 'requestAmount': requested, 'transactionType': kind,
            'accountType': None, 'authCode': None, 'cardSchemeName': None, 'cardMaskedNumber': None,
            'cardEntryMode': None, 'cardVerificationType': None, 'cardAcceptorReceipt': None, 'cardHolderReceipt': None,
            'createDate': datetime.datetime.now().strftime('%Y-%m-%dT%H:%M:%S'), 'state': 'Pending',
            'originalTransactionId': original}
        key = (guid, number)
        self.transactions[key] = details
        self.ready[key] = time.time() + self.card
        # What the terminal knows once it has the card.
        self.outcome[key] = {
            'state': 'Approved' if approved else 'Declined', 'authCode': auth,
            'switchTransactionId': 'S%012d' % (number * 104729) if approved else None,
            'accountType': 'Credit', 'cardSchemeName': 'VISA', 'cardMaskedNumber': '************4242',
            'cardEntryMode': 'Contactless', 'cardVerificationType': 'None',
            'cardAcceptorReceipt': receipt('MERCHANT COPY'), 'cardHolderReceipt': receipt('CUSTOMER COPY')}
        return 200, {'transactionDetails': details}

    def state(self, guid, number):
        if (guid, number) not in self.transactions:
            return 404, {'code': 100, 'message': 'GetTransactionDataError'}
        details = self.settle((guid, number))
        return 200, {'waitingForConfirmation': False, 'transactionState': {'state': details['state']}, 'code': 0, 'message': 'OK'}

    def details(self, guid, number):
        if (guid, number) not in self.transactions:
            return 404, {'code': 100, 'message': 'GetTransactionDataError'}
        return 200, {'transactionDetails': self.settle((guid, number)), 'waitingForConfirmation': False, 'code': 0, 'message': 'OK'}

    def reverse(self, guid, number, state):
        if state != 'Reversing':
            return 400, {'code': 61, 'message': 'InvalidReversalParams'}
        if (guid, number) not in self.transactions:
            return 404, {'code': 26, 'message': 'TransactionVoidNotFound'}
        details = self.settle((guid, number))
        if details['state'] != 'Approved':
            return 400, {'code': 62, 'message': 'InvalidReversalState'}
        details['state'] = 'Reversed'
        return self.state(guid, number)


class Handler(http.server.BaseHTTPRequestHandler):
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

    def route(self, method):
        length = int(self.headers.get('Content-Length') or 0)
        body = json.loads(self.rfile.read(length) or b'{}') if length else {}
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        with HOST.lock:
            if method == 'POST' and url.path.endswith('/api/login'):
                return self.answer(*HOST.login(body))
            if method == 'POST' and url.path.endswith('/api/jwt/refresh'):
                return self.answer(*HOST.refresh(body))
            match = re.search(r'/terminals/([^/]+)/transactions(?:/(\d+)(/state)?)?$', url.path)
            if not match:
                return self.answer(404, None)
            header = self.headers.get('Authorization') or ''
            if not header.startswith('Bearer ') or not HOST.valid(header[7:]):
                return self.answer(401, {'code': 33, 'message': 'ReauthJwtTokenInvalid'})
            guid, number, state = match.group(1), match.group(2), match.group(3)
            if method == 'POST' and number is None:
                return self.answer(*HOST.start(guid, body))
            if method == 'GET' and number and state:
                return self.answer(*HOST.state(guid, int(number)))
            if method == 'GET' and number:
                return self.answer(*HOST.details(guid, int(number)))
            if method == 'PUT' and number and state:
                return self.answer(*HOST.reverse(guid, int(number), (query.get('state') or [''])[0]))
            return self.answer(405, None)

    def do_POST(self):
        self.route('POST')

    def do_GET(self):
        self.route('GET')

    def do_PUT(self):
        self.route('PUT')


def main():
    global HOST
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8080)
    parser.add_argument('--login', default='pos-user')
    parser.add_argument('--password', default='pos-password')
    parser.add_argument('--application', default='melvedex-pos')
    parser.add_argument('--token-life', type=int, default=3600, help='seconds a token is valid')
    parser.add_argument('--card', type=float, default=0.7, help='seconds the terminal takes for the card')
    args = parser.parse_args()
    HOST = Host(args.login, args.password, args.application, args.token_life, args.card)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
