#!/usr/bin/env python3
"""Stand-in for a Network International payment server (NGPAS with its PED, a device these machines lack), as the
Network International plug-in (036) talks to it: NGPAS is a TCP server; each request is one text message without a
terminator, "getStatus()", "startTransaction {json}", "updateTransaction {json}", "getResult(<sourceid>)",
"report(X|Z)", "cancelTransaction()" or "updatePed()", and each answer is one line "<word> {json}" in one write
("status", "result", "report" or "error {"message","status"}"). A bare CRLF goes before the answer to a start.

It answers from the request and from the transaction the plug-in polls with getStatus(): the amount (minor units) is
echoed; the PED waits three polls for the card, then processes it. A sale or refund over 1000.00 is declined
(result 51); a sale up to 100.00 is contactless (CVM NONE), up to 300.00 chip and PIN, up to 600.00 a swiped card
whose last four digits (4242) the POS must confirm (magstripeconfirm; wrong digits give error 204 "PAN does not
match"), up to 1000.00 signed (signature; false declines with 99); every other is approved (00) with an authorization
code of its own and a customer and merchant receipt. A void (eposVoid, voidOriginalId = the sale's sourceid) asks
confirmtxn (the update's reply echoes it) and is approved for a known approved sale, error 204 if already voided, error
207 if unknown. Alipay sales wait for the alipaybarcode update (the QR code, or SCAN_PED; the PED scans after three
polls without one). cancelTransaction() cancels a transaction still in progress (otherwise error 200 "Cannot cancel
transaction"); getResult(id) gives any transaction it ran (error 207 otherwise); report(X|Z) gives counts and totals
since the last Z, which closes the batch.

    python3 network_international_terminal.py --port 8080
"""
import argparse
import json
import re
import socketserver
import threading
import time

CURRENCY = 'AED'
CARD_POLLS = 3
NAMES = {'eposSale': 'SALE', 'eposRefund': 'REFUND', 'eposVoid': 'VOID',
         'eposAlipaySale': 'ALIPAY SALE', 'eposAlipayRefund': 'ALIPAY REFUND', 'eposAlipayVoid': 'ALIPAY VOID'}


def money(cents):
    return '%s %d.%02d' % (CURRENCY, cents // 100, cents % 100) if cents >= 0 else '-' + money(-cents)


def answer(word, body):
    return '%s %s\r\n' % (word, json.dumps(body, separators=(',', ':')))


def error(message, status):
    return answer('error', {'message': message, 'status': status})


class Transaction:
    def __init__(self, terminal, body):
        self.terminal = terminal
        self.source_id = body.get('sourceid') or 'NI%06d' % (terminal.sequence + 1)
        self.type = body.get('type') or 'eposSale'
        self.cents = int(body.get('amount') or 0)
        self.alipay = 'Alipay' in self.type
        self.fields = {'displayText': 'PRESENT CARD', 'complete': False, 'inProgress': True}
        self.void_of = body.get('voidOriginalId')
        self.awaiting = None        # the update the flow waits for
        self.value = None           # the value that update brought
        self.echo = None            # the parameter an update reply echoes (confirmtxn)
        self.pan = self.cvm = self.card_type = None
        self.flow = self.run()
        next(self.flow)

    # --- the PED's steps: each yield waits for the next poll (or for the update awaited) ---
    def run(self):
        if self.type in ('eposVoid', 'eposAlipayVoid'):
            self.show('PROCESSING VOID')
            yield
            yield from self.ask('confirmtxn', 'CONFIRM VOID')
            self.echo = 'confirmtxn'
            if self.value != 'true':
                self.terminal.voided.discard(self.void_of)
                self.finish('95', 'VOID NOT CONFIRMED', inProgress=False)
                return
            self.show('VOIDING')
            yield
            yield from self.approve()
            return
        if self.alipay:
            self.show('SCAN ALIPAY CODE')
            self.awaiting = 'alipaybarcode'
            for _ in range(CARD_POLLS):
                yield
                if self.value is not None:
                    break
            self.awaiting = None
            self.show('SCANNING ON PED' if self.value in (None, 'SCAN_PED') else 'PROCESSING')
            yield
        else:
            for _ in range(CARD_POLLS):
                self.show('PRESENT CARD')
                yield
            self.read_card()
            self.show('PROCESSING')
            yield
        if self.cents > 100000:
            self.finish('51', 'DECLINED', inProgress=False)
            return
        if not self.alipay and self.type == 'eposSale' and self.cents > 30000:
            if self.cents <= 60000:
                while True:
                    yield from self.ask('magstripeconfirm', 'ENTER LAST 4 DIGITS OF CARD')
                    if self.value == self.pan[-4:]:
                        break
                    self.terminal.reply = error('The entered PAN does not match card value', 204)
            else:
                yield from self.ask('signature', 'PLEASE VERIFY SIGNATURE')
                if self.value != 'true':
                    self.finish('99', 'SIGNATURE DECLINED', inProgress=False)
                    return
            self.show('PROCESSING')
            yield
        yield from self.approve()

    def read_card(self):
        if self.cents <= 10000:
            self.pan, self.cvm, self.card_type = '************0010', 'NONE', 'VISA'
        elif self.cents <= 30000 or self.type != 'eposSale':
            self.pan, self.cvm, self.card_type = '************0119', 'PIN', 'MASTERCARD'
        elif self.cents <= 60000:
            self.pan, self.cvm, self.card_type = '************4242', 'PIN', 'VISA'
        else:
            self.pan, self.cvm, self.card_type = '************0027', 'SIGN', 'MASTERCARD'

    def approve(self):
        self.terminal.sequence += 1
        self.fields['authCode'] = '%06d' % (100000 + self.terminal.sequence * 7919 % 900000)
        self.finish('00', 'APPROVED', inProgress=True)
        self.terminal.book(self)
        yield
        self.show('APPROVED', complete=True, inProgress=False)

    def ask(self, parameter, text):
        self.awaiting = parameter
        self.show(text, parameter=parameter)
        self.value = None
        while self.value is None:
            yield
        self.awaiting = None

    def show(self, text, complete=False, inProgress=True, parameter=None):
        self.fields.update(displayText=text, complete=complete, inProgress=inProgress, parameter=parameter)

    def finish(self, code, text, inProgress):
        self.fields.update(resultCode=code, resultCodeDescription=text)
        self.show(text, complete=True, inProgress=inProgress)
        self.fields['custReceipt'] = self.receipt(text, False)
        self.fields['merchReceipt'] = self.receipt(text, self.cvm == 'SIGN' and code == '00')

    def receipt(self, outcome, signature):
        lines = [{'style': 'bold-text large-text', 'text': 'NETWORK INTERNATIONAL'},
                 {'style': 'medium-text', 'text': NAMES.get(self.type, self.type)}]
        if self.pan:
            lines.append({'textLeft': self.card_type, 'textRight': self.pan})
        if self.fields.get('authCode'):
            lines.append({'textLeft': 'AUTH CODE', 'textRight': self.fields['authCode']})
        lines += [{'style': 'bold-text', 'textLeft': 'AMOUNT', 'textRight': money(self.cents)},
                  {'style': 'bold-text', 'text': outcome}]
        if signature:
            lines += [{'text': '-' * 48}, {'style': 'small-text', 'text': 'CARDHOLDER SIGNATURE'}]
        lines.append({'style': 'x-small-text', 'textLeft': 'SOURCE ID', 'textRight': self.source_id})
        return lines

    # --- what the plug-in sees ---
    def status(self):
        body = dict(self.fields, sourceId=self.source_id, amount=str(self.cents), tipAmount='0', cashback='0',
                    currency=CURRENCY, type=self.type, offline=False)
        if self.pan:
            body.update(panMasked=self.pan, cvm=self.cvm, cardType=self.card_type)
        return body

    def poll(self):
        if self.awaiting is None or self.awaiting == 'alipaybarcode':
            next(self.flow, None)

    def update(self, parameter, value):
        if parameter != self.awaiting:
            return error('Unexpected parameter %s' % parameter, 203)
        self.value = value if value is not None else ''
        self.echo = None
        self.terminal.reply = None
        if parameter != 'alipaybarcode':
            next(self.flow, None)
        if self.terminal.reply:
            return self.terminal.reply
        body = self.status()
        if self.echo:
            body.update(parameter=self.echo, parameterValue=value)
        return answer('status', body)

    def cancel(self):
        self.flow.close()
        self.awaiting = None
        self.finish('95', 'CANCELLED', inProgress=False)


class Terminal:
    def __init__(self):
        self.lock = threading.Lock()
        self.sequence = 0
        self.batch = 1
        self.current = None
        self.transactions = {}      # sourceid -> Transaction
        self.voided = set()
        self.totals = {}            # kind -> [count, cents]
        self.reply = None

    def book(self, transaction):
        kind = NAMES[transaction.type].split()[-1]
        count = self.totals.setdefault(kind, [0, 0])
        count[0] += 1
        count[1] += transaction.cents

    def handle(self, request):
        request = request.strip()
        m = re.match(r'^(\w+)(?:\((.*)\)| (\{.*\}))?$', request)
        if not m:
            return error('Could not parse the request', 203)
        word, argument, body = m.group(1), m.group(2), m.group(3)
        try:
            body = json.loads(body) if body else {}
        except ValueError:
            return error('Could not parse the request', 203)
        with self.lock:
            if word == 'getStatus':
                if self.current is None:
                    return answer('status', {'displayText': 'READY', 'complete': False, 'inProgress': False})
                self.current.poll()
                return answer('status', self.current.status())
            if word == 'startTransaction':
                return self.start(body)
            if word == 'updateTransaction':
                if self.current is None or not self.current.fields['inProgress']:
                    return error('No transaction in progress', 207)
                return self.current.update(body.get('parameter'), body.get('parameterValue'))
            if word == 'cancelTransaction':
                if self.current is None or self.current.fields['complete'] or not self.current.fields['inProgress']:
                    return error('Cannot cancel transaction', 200)
                self.current.cancel()
                return answer('status', self.current.status())
            if word == 'getResult':
                transaction = self.transactions.get(argument)
                if transaction is None:
                    return error('Transaction not found', 207)
                return answer('result', transaction.status())
            if word == 'report' and argument in ('X', 'Z'):
                return self.report(argument)
            if word == 'updatePed':
                return answer('status', {'displayText': 'PED SOFTWARE UP TO DATE', 'complete': True, 'inProgress': False})
            return error('Could not parse the request', 203)

    def start(self, body):
        if self.current is not None and self.current.fields['inProgress']:
            return error('Transaction in progress', 204)
        if body.get('type') not in NAMES or not str(body.get('amount', '')).isdigit():
            return error('Could not parse the request', 203)
        if body['type'] in ('eposVoid', 'eposAlipayVoid'):
            original = self.transactions.get(body.get('voidOriginalId'))
            if original is None or original.fields.get('resultCode') != '00' or 'Void' in original.type:
                return error('Transaction not found', 207)
            if original.source_id in self.voided:
                return error('Transaction has already been voided', 204)
            self.voided.add(original.source_id)
        self.current = Transaction(self, body)
        self.transactions[self.current.source_id] = self.current
        return '\r\n' + answer('status', self.current.status())

    def report(self, kind):
        lines = [{'style': 'bold-text large-text', 'text': 'NETWORK INTERNATIONAL'},
                 {'style': 'medium-text', 'text': '%s REPORT' % kind},
                 {'textLeft': 'BATCH', 'textRight': '%06d' % self.batch},
                 {'text': '-' * 48}]
        net = 0
        for name in ('SALE', 'REFUND', 'VOID'):
            count, cents = self.totals.get(name, [0, 0])
            net += -cents if name != 'SALE' else cents
            lines += [{'textLeft': name + ' COUNT', 'textRight': str(count)},
                      {'textLeft': name + ' TOTAL', 'textRight': money(cents)}]
        lines += [{'text': '-' * 48}, {'style': 'bold-text', 'textLeft': 'NET TOTAL', 'textRight': money(net)}]
        if kind == 'Z':
            lines.append({'style': 'bold-text', 'text': 'BATCH CLOSED'})
            self.totals = {}
            self.batch += 1
        return answer('report', {'type': kind, 'receipt': lines})


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            time.sleep(0.15)
            reply = self.server.terminal.handle(data.decode('ascii'))
            if reply.startswith('\r\n'):
                # The bare CRLF that NGPAS sends between messages, on its own.
                self.request.sendall(b'\r\n')
                time.sleep(0.05)
                reply = reply[2:]
            self.request.sendall(reply.encode('ascii'))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8080)
    args = parser.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Handler)
    server.daemon_threads = True
    server.terminal = Terminal()
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
