#!/usr/bin/env python3
"""Stand-in for the LanleNia app on a PAX payment terminal (a device these machines lack), as the LanleNia PAX plug-in
(003) talks to it: the terminal is a TCP server; each request is one JSON object (merchant_id, merchant_key,
transaction_type, amount in cents, currency, pos_transaction_id, identifier, reference_id, scope, action), sent with
no terminator, and each answer is one JSON object ending with a newline (status_code, pos_transaction_id, error_message,
processor_response_data).

It answers from the request: the amount and currency are echoed; a CHARGE or REFUND of more than 1000.00 is declined
(status DECLINED), every other one approved with an identifier and reference id of its own; a REFUND with an
identifier is a linked refund (the plug-in also sends a void so): it is declined when it exceeds what is left of the
original, and answered 404 for an unknown identifier; an INQUIRY finds a transaction by identifier, reference_id or
pos_transaction_id, or the last one with scope "last" (action "print" also prints its receipt on stderr). A request
without merchant id or key is answered 401, an unknown transaction type 400.

    python3 lanlenia_pax_terminal.py --port 3008
"""
import argparse
import datetime
import json
import socketserver
import sys
import threading


class Terminal:
    def __init__(self):
        self.lock = threading.Lock()
        self.sequence = 0
        self.transactions = []      # processor data of every answered CHARGE/REFUND, oldest first
        self.left = {}              # identifier of an approved CHARGE -> cents not yet refunded

    @staticmethod
    def error(request, code, message):
        return {'status_code': code, 'pos_transaction_id': request.get('pos_transaction_id'), 'error_message': message}

    def find(self, request):
        for key, field in (('identifier', 'identifier'), ('reference_id', 'reference_id'), ('pos_transaction_id', 'pos_transaction_id')):
            if request.get(key):
                return next((t for t in reversed(self.transactions) if t.get(field) == request[key]), None)
        return None

    def answer(self, request):
        if not request.get('merchant_id') or not request.get('merchant_key'):
            return self.error(request, '401', 'Merchant id and key are required')
        kind = str(request.get('transaction_type', '')).upper()
        with self.lock:
            if kind == 'INQUIRY':
                found = self.transactions[-1] if request.get('scope') == 'last' and self.transactions else self.find(request)
                if found is None:
                    return self.error(request, '404', 'Transaction not found')
                if request.get('action') == 'print':
                    print('RECEIPT %s %s %s %s %s' % (found['paymentType'], found['identifier'], found['amount'], found['currency'], found['status']),
                          file=sys.stderr, flush=True)
                return {'status_code': '200', 'pos_transaction_id': found.get('pos_transaction_id'), 'transaction_type': found['paymentType'],
                        'status': found['status'], 'processor_response_data': found}
            if kind not in ('CHARGE', 'REFUND'):
                return self.error(request, '400', 'Unknown transaction_type %r' % request.get('transaction_type'))
            try:
                cents = int(request.get('amount'))
            except (TypeError, ValueError):
                return self.error(request, '400', 'amount must be a whole number of cents')
            original = request.get('identifier')
            if kind == 'REFUND' and original and original not in self.left:
                return self.error(request, '404', 'Transaction %s not found' % original)
            approved = cents <= 100000 and (kind == 'CHARGE' or not original or cents <= self.left[original])
            self.sequence += 1
            data = {'id': str(self.sequence), 'identifier': 'PAX%06d' % self.sequence, 'reference_id': 'R%06d' % self.sequence,
                    'pos_transaction_id': request.get('pos_transaction_id'), 'amount': str(cents), 'tip_amount': '0',
                    'currency': request.get('currency') or 'EUR', 'paymentType': kind,
                    'status': 'APPROVED' if approved else 'DECLINED', 'authorizationCode': '%06d' % (self.sequence * 7919 % 1000000) if approved else None,
                    'verificationMethod': 'PIN', 'accountNumber': '************1111', 'scheme': 'VISA', 'expiryMonth': '12', 'expiryYear': '30',
                    'mode': 'CHIP', 'subject': request.get('subject'), 'dateTime': datetime.datetime.now().isoformat(timespec='seconds')}
            data = {k: v for k, v in data.items() if v is not None}
            self.transactions.append(data)
            if approved and kind == 'CHARGE':
                self.left[data['identifier']] = cents
            elif approved and original:
                self.left[original] -= cents
            return {'status_code': '200', 'pos_transaction_id': request.get('pos_transaction_id'), 'transaction_type': kind,
                    'status': data['status'], 'processor_response_data': data}


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        decoder, pending = json.JSONDecoder(), ''
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            pending += data.decode('utf-8')
            while pending.strip():
                try:
                    request, end = decoder.raw_decode(pending.lstrip())
                except ValueError:
                    break       # not a whole object yet
                pending = pending.lstrip()[end:]
                answer = self.server.terminal.answer(request if isinstance(request, dict) else {})
                answer = {k: v for k, v in answer.items() if v is not None}
                self.request.sendall((json.dumps(answer) + '\n').encode('utf-8'))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=3008)
    args = parser.parse_args()
    server = socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Handler)
    server.daemon_threads = True
    server.terminal = Terminal()
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
