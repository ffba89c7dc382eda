#!/usr/bin/env python3
"""Stand-in for the Shift4 UTG service (the gateway with its card terminal, which these machines lack), as the Shift4
plug-in (040) talks to it: HTTPS REST under /api/rest/v1, JSON bodies, the access token in an "AccessToken" header.

On start it makes, in --dir, a certificate authority (ca.pem) and its own server certificate for 127.0.0.1 and
localhost, and has Mono trust the authority for this user (cert-sync --user), since the plug-in validates the
certificate (it keeps the certificates the store trusts already, and puts its authority back while it runs if
another run's cert-sync drops it). It serves HTTPS on 127.0.0.1:--port and answers, from the request:
  POST /transactions/sale, /transactions/refund, /transactions/authorization (a new pre-auth, or an update of the
       pre-auth whose invoice it names), /transactions/capture (of a known pre-auth);
  GET /transactions/invoice and DELETE /transactions/invoice (a void), the invoice in an "Invoice" header.
A transaction is answered 200 {"result":[{dateTime, amount (echoed), card {number, type, entryMode, token}, transaction
{invoice, saleFlag S/C/A, responseCode, authorizationCode}, receipt [{key: CustomerText|MerchantText, printValue}]}]}.
A sale, refund, pre-auth or capture over 1000.00 is declined (responseCode "D"); the rest are approved ("A") with an
authorization code of its own and a card token of its own (or the token the request sent). Transactions are kept by
invoice (declined ones too) for lookup and void; a void deletes the invoice. An unknown invoice (lookup, void, capture, refund's
vendorReference) is error 9815; an access token other than --token is error 9862-3 (HTTP 401). Errors are
{"result":[{"error":{primaryCode, secondaryCode, shortText, longText}}]}.

    python3 Shift4_host.py --port 8443 --dir /tmp/shift4 --token YOUR-ACCESS-TOKEN
"""
import argparse
import glob
import http.server
import json
import os
import re
import ssl
import subprocess
import threading
import time
from decimal import Decimal

PREFIX = '/api/rest/v1'
DECLINE_OVER = Decimal('1000.00')
FLAGS = {'sale': 'S', 'refund': 'C', 'authorization': 'A', 'capture': 'S'}
NAMES = {'S': 'SALE', 'C': 'REFUND', 'A': 'PRE-AUTH'}


def make_certificates(folder):
    os.makedirs(folder, exist_ok=True)
    def openssl(*args):
        subprocess.run(['openssl', *args], cwd=folder, check=True, capture_output=True)
    if not os.path.exists(os.path.join(folder, 'server.pem')):
        # Each authority has a name of its own, so that Mono's store tells it from those of earlier runs.
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=Shift4 stand-in CA ' + os.urandom(4).hex(),
                '-keyout', 'ca.key', '-out', 'ca.pem')
        openssl('req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=127.0.0.1', '-keyout', 'server.key', '-out', 'server.csr')
        with open(os.path.join(folder, 'server.ext'), 'w') as ext:
            ext.write('subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\n')
        openssl('x509', '-req', '-in', 'server.csr', '-CA', 'ca.pem', '-CAkey', 'ca.key', '-CAcreateserial',
                '-days', '30', '-extfile', 'server.ext', '-out', 'server.pem')


def trusted_certificates():
    """The certificates in Mono's trust store of this user (cert-sync keeps only the list it is given)."""
    store = os.path.join(os.environ.get('XDG_CONFIG_HOME') or os.path.expanduser('~/.config'), '.mono', 'new-certs', 'Trust')
    pems = []
    for name in glob.glob(os.path.join(store, '*')):
        with open(name) as f:
            pems += re.findall(r'-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----', f.read(), re.S)
    return pems


def trust(folder):
    """Has Mono trust the authority, with the certificates it trusts already (others' stand-ins may use them)."""
    with open(os.path.join(folder, 'ca.pem')) as f:
        ours = f.read().strip()
    present = trusted_certificates()
    if ours in present:
        return
    with open(os.path.join(folder, 'trusted.pem'), 'w') as bundle:
        bundle.write('\n'.join([ours] + present) + '\n')
    subprocess.run(['cert-sync', '--quiet', '--user', os.path.join(folder, 'trusted.pem')], check=True, capture_output=True)


def keep_trusted(folder):
    """Another run's cert-sync drops the authority from the store; it is put back while the stand-in runs."""
    while True:
        time.sleep(0.5)
        try:
            trust(folder)
        except (OSError, subprocess.CalledProcessError):
            pass


class Host:
    """The transactions by invoice, and the numbers the host gives out."""

    def __init__(self, token):
        self.token = token
        self.lock = threading.Lock()
        self.transactions = {}
        self.counter = 0

    def next_number(self):
        self.counter += 1
        return self.counter


def error(status, primary, secondary, short, text):
    return status, {'result': [{'error': {'primaryCode': primary, 'secondaryCode': secondary, 'shortText': short, 'longText': text}}]}


def money(value):
    return '$%s' % Decimal(value).quantize(Decimal('0.01'))


def receipt(kind, result, columns):
    t, card, amount = result['transaction'], result['card'], result['amount']
    rows = [kind + ' COPY', NAMES.get(t['saleFlag'], 'SALE'), 'INVOICE ' + t['invoice'], 'CARD ' + card['number'],
            'AMOUNT ' + money(amount['total'])]
    if Decimal(str(amount.get('tip', 0))):
        rows.append('TIP ' + money(amount['tip']))
    rows += ['APPROVED ' + t['authorizationCode'] if t['responseCode'] == 'A' else 'DECLINED']
    if kind == 'MERCHANT':
        rows.append('Electronic Signature captured')
    return '\r\n'.join(row[:columns] for row in rows)


def transact(host, route, body):
    """A sale, refund, pre-auth (or its update) or capture, from its request body."""
    t = body.get('transaction', {})
    invoice = str(t.get('invoice', ''))
    amount = {k: float(v) for k, v in body.get('amount', {}).items()}
    total = Decimal(str(amount.get('total', 0)))
    original = host.transactions.get(invoice)
    if route == 'capture' and (original is None or original['transaction']['saleFlag'] != 'A'
                               or original['transaction']['responseCode'] != 'A'):
        return error(400, 9815, 0, 'NO INVOICE', 'Invoice %s is not a pre-authorization on file' % invoice)
    if route == 'refund' and t.get('vendorReference') and t['vendorReference'] not in host.transactions:
        return error(400, 9815, 0, 'NO INVOICE', 'Invoice %s is not on file' % t['vendorReference'])
    token = (body.get('card') or {}).get('token', {}).get('value')
    if route in ('capture',) or (route == 'authorization' and original is not None):
        card = dict(original['card'])
    else:
        number = host.next_number()
        card = {'number': 'XXXXXXXXXXXX%04d' % (1000 + number % 9000), 'type': 'VS',
                'entryMode': 'M' if token else 'C', 'token': {'value': token or '8%015d' % (4000 + number)}}
    declined = total > DECLINE_OVER
    result = {
        'dateTime': body.get('dateTime'),
        'amount': amount,
        'card': card,
        'clerk': body.get('clerk'),
        'device': body.get('device'),
        'transaction': {'invoice': invoice, 'saleFlag': FLAGS[route], 'responseCode': 'D' if declined else 'A',
                        'authorizationCode': '' if declined else '%06d' % (100000 + host.next_number() * 7919 % 900000),
                        'vendorReference': t.get('vendorReference')},
        'apiOptions': body.get('apiOptions', []),
    }
    columns = int(body.get('receiptColumns') or 40)
    result['receipt'] = [{'key': 'CustomerText', 'printValue': receipt('CUSTOMER', result, columns)},
                         {'key': 'MerchantText', 'printValue': receipt('MERCHANT', result, columns)}]
    host.transactions[invoice] = result
    return 200, {'result': [result]}


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, status, document):
        answer = json.dumps(document).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    def handle_request(self):
        host = self.server.host
        length = int(self.headers.get('Content-Length') or 0)
        body = json.loads(self.rfile.read(length) or b'{}') if length else {}
        if self.headers.get('AccessToken') != host.token:
            return self.reply(*error(401, 9862, 3, 'AUTH TOKEN', 'Access token is not valid'))
        path = self.path.split('?')[0]
        if not path.startswith(PREFIX + '/transactions/'):
            return self.reply(*error(404, 9861, 0, 'NOT ALLOWED', 'No route ' + path))
        route = path[len(PREFIX + '/transactions/'):]
        with host.lock:
            if self.command == 'POST' and route in FLAGS:
                return self.reply(*transact(host, route, body))
            if route == 'invoice' and self.command in ('GET', 'DELETE'):
                invoice = self.headers.get('Invoice', '')
                found = host.transactions.get(invoice)
                if found is None:
                    return self.reply(*error(400, 9815, 0, 'NO INVOICE', 'Invoice %s is not on file' % invoice))
                if self.command == 'GET':
                    return self.reply(200, {'result': [found]})
                # A void deletes the invoice and answers with the transaction it voided.
                del host.transactions[invoice]
                voided = json.loads(json.dumps(found))
                columns = int(self.headers.get('ReceiptColumns') or 40)
                voided['receipt'] = [{'key': 'CustomerText', 'printValue': 'VOID\r\n' + receipt('CUSTOMER', found, columns)},
                                     {'key': 'MerchantText', 'printValue': 'VOID\r\n' + receipt('MERCHANT', found, columns)}]
                return self.reply(200, {'result': [voided]})
            return self.reply(*error(405, 9861, 0, 'NOT ALLOWED', '%s %s is not served' % (self.command, path)))

    do_GET = do_POST = do_DELETE = handle_request

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8443)
    parser.add_argument('--dir', default='/tmp/shift4-host')
    parser.add_argument('--token', default='YOUR-ACCESS-TOKEN')
    args = parser.parse_args()
    make_certificates(args.dir)
    trust(args.dir)
    threading.Thread(target=keep_trusted, args=(args.dir,), daemon=True).start()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(args.dir, 'server.pem'), os.path.join(args.dir, 'server.key'))
    server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.host = Host(args.token)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
