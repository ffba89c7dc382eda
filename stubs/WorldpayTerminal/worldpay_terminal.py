#!/usr/bin/env python3
"""Stand-in for the Worldpay integrated payment client (YESEFT) and its pinpad (a device these machines lack), as the
Worldpay Standard plug-in (045) talks to it over three TCP ports on 127.0.0.1:

* main port: each request is "<length>\\n<payload>", the payload key=value lines ending "99=0" (2 transaction type,
  38 amount in minor units, 39 cashback, 98 POS transaction id, 28 EFT transaction id, 5 card, 61 token); each answer
  is a record of key=value lines ending "99=0" (3 status, 4 auth code, 28 EFT transaction id, 38 amount, ...);
* message port: progress text "info:<text>99=0" (PresentCard, chipCardInserted, Authorising, R_approved,
  plsRemoveCard, CardRemoved, cancelled, InvalidReq); the POS sends its answers to prompts (400 voice authorisation,
  401 signature, 405 cashback) and cancel (9) here;
* receipt port: receipts, lines "MERCHANT:..." / "CUSTOMER:..." separated by CRLF, sent before the record.

It answers from the request: the amount is echoed; a sale (0, token 12), refund (20, token 13) or pre-sale (4,
answered as a sale record 0) over 1000.00 is declined (status 4), every other one approved (status 1) with an
authorisation code, EFT transaction id and token of its own. An amount ending in .77 asks for a signature (2=401),
.88 for voice authorisation (2=400), a cashback for its confirmation (2=405), and .99 waits for a card until the POS
cancels (status 9). A void (3) is approved for a known EFT transaction id whose card ends the same (else 25, or 22
for another card); a completion (2) of a known pre-sale answers status 20 (else 21). 35 recalls the last
transaction and 22 the transaction of a POS transaction id (each as its own record, receipts first), 23 its receipt
(3=42 merchant, else customer); 36/37 report the count and total of sales and refunds in key 48 (37 closes the
batch); 24 answers the pinpad status 3=45. A request it cannot serve (nothing to cancel, unknown transaction) gets
"info:InvalidReq" on the message port.

    python3 worldpay_terminal.py --main-port 10000 --message-port 9000 --receipt-port 20000
"""
import argparse
import queue
import socketserver
import threading
import time

HOLD_SECONDS = 60
RECEIPT_GAP = 0.5          # the plug-in reads receipts on another thread; they must be in before the record


def record(fields):
    return ''.join('%s=%s\n' % (k, v) for k, v in fields if v not in (None, '')) + '99=0'


def receipt(owner, heading, fields):
    lines = ['%s:WORLDPAY STAND-IN' % owner, heading, 'CARD %s' % fields.get('5', ''), 'AUTH CODE %s' % fields.get('4', ''),
             'TOTAL GBP %d.%02d' % divmod(int(fields.get('38', '0') or 0), 100), fields.get('status_text', '')]
    return '\r\n'.join(lines)


class Terminal:
    def __init__(self):
        self.lock = threading.Lock()
        self.sequence = 0
        self.msg_conn = None
        self.receipt_conn = None
        self.answers = queue.Queue()
        self.waiting = False
        self.by_eft_id = {}        # EFT transaction id -> stored transaction
        self.by_pos_id = {}        # POS transaction id -> stored transaction
        self.last = None
        self.batch = []            # (kind, cents) since the last Z report

    # ---- sending on the three ports -----------------------------------------------------------------------------
    def info(self, *texts):
        if self.msg_conn:
            self.msg_conn.sendall(''.join('info:%s99=0' % t for t in texts).encode('ascii'))

    def send_receipts(self, stored, combined=False):
        if not self.receipt_conn:
            return
        merchant, customer = stored['merchant'], stored['customer']
        if combined:
            self.receipt_conn.sendall((merchant + '\r\n' + customer + '\n').encode('ascii'))
            return
        self.receipt_conn.sendall((merchant + '\n').encode('ascii'))
        time.sleep(0.1)
        self.receipt_conn.sendall((customer + '\n').encode('ascii'))

    # ---- transactions --------------------------------------------------------------------------------------------
    def new_ids(self):
        with self.lock:
            self.sequence += 1
            return 'A%05d' % self.sequence, 'WP%06d' % self.sequence

    def store(self, kind, fields, heading):
        fields['status_text'] = {'1': 'APPROVED', '20': 'COMPLETED', '9': 'CANCELLED'}.get(fields.get('3'), 'DECLINED')
        stored = {'kind': kind, 'fields': fields, 'record': record((k, v) for k, v in fields.items() if k != 'status_text'),
                  'merchant': receipt('MERCHANT', heading, fields), 'customer': receipt('CUSTOMER', heading, fields)}
        with self.lock:
            self.last = stored
            if fields.get('3') in ('1', '20'):
                self.by_eft_id[fields['28']] = stored
            if fields.get('98'):
                self.by_pos_id[fields['98']] = stored
        return stored

    def wait_answer(self):
        self.waiting = True
        try:
            return self.answers.get(timeout=HOLD_SECONDS)
        except queue.Empty:
            return {'2': '19'}
        finally:
            self.waiting = False

    def card_transaction(self, send, req):
        code = req.get('2')
        cents, cashback = int(req.get('38', '0') or 0), int(req.get('39', '0') or 0)
        token = code in ('12', '13')
        reply_type = '0' if code == '4' else code
        heading = {'0': 'SALE', '12': 'SALE', '4': 'PRE-SALE', '20': 'REFUND', '13': 'REFUND'}[code]
        self.info('PresentCard')
        auth_code = None
        status = '1'
        if cents % 100 == 99:
            answer = self.wait_answer()
            status = '9' if answer.get('2') == '9' else '19'
            self.info('cancelled')
        else:
            if not token:
                self.info('chipCardInserted')
            time.sleep(0.1)
            self.info('Authorising')
            if cents > 100000:
                status = '4'
            elif code in ('0', '12', '4') and (cents % 100 in (77, 88) or cashback):
                prompt = '401' if cents % 100 == 77 else '400' if cents % 100 == 88 else '405'
                send(record([('2', prompt), ('98', req.get('98'))]))
                answer = self.wait_answer()
                if answer.get('2') == '9':
                    status = '9'
                elif prompt == '401':
                    status = '1' if answer.get('3') == '1' else '5'
                elif prompt == '400':
                    auth_code = answer.get('4')
                elif prompt == '405':
                    cashback = int(answer.get('39', '0') or 0)
        generated_auth, eft_id = self.new_ids()
        fields = {'1': '81' if token else '05', '2': reply_type, '3': status, '4': (auth_code or generated_auth) if status == '1' else '',
                  '5': '************1111', '6': 'VISA CREDIT', '14': '9', '28': eft_id, '37': '1228', '38': str(cents),
                  '39': str(cashback) if cashback else '', '60': '004', '61': 'TKN' + eft_id if status == '1' else '', '98': req.get('98')}
        stored = self.store('pre-sale' if code == '4' else 'refund' if code in ('20', '13') else 'sale', fields, heading)
        if status == '1' and code != '4':
            with self.lock:
                self.batch.append((stored['kind'], cents))
        self.finish(send, stored, approved=status == '1', card=not token and status not in ('9', '19'))

    def finish(self, send, stored, approved, card=False):
        self.send_receipts(stored)
        time.sleep(RECEIPT_GAP)
        send(stored['record'])
        time.sleep(0.05)
        self.info(*((['R_approved'] if approved else []) + (['plsRemoveCard', 'CardRemoved'] if card else [])))

    def void(self, send, req):
        original = self.by_eft_id.get(req.get('28', ''))
        _, eft_id = self.new_ids()
        fields = {'2': '3', '28': eft_id, '98': req.get('98'), '5': req.get('5', '')}
        if original is None or original['kind'] == 'voided':
            fields.update({'3': '25', '38': req.get('38', '')})
        elif original['fields']['5'][-4:] != req.get('5', '')[-4:]:
            fields.update({'3': '22', '38': req.get('38', '')})
        else:
            cents = int(original['fields']['38'])
            fields.update({'3': '1', '4': self.new_ids()[0], '38': str(cents)})
            with self.lock:
                if (original['kind'], cents) in self.batch:
                    self.batch.remove((original['kind'], cents))
                original['kind'] = 'voided'
                del self.by_eft_id[req['28']]
        self.finish(send, self.store('void', fields, 'VOID'), approved=fields['3'] == '1')

    def complete(self, send, req):
        original = self.by_eft_id.get(req.get('28', ''))
        _, eft_id = self.new_ids()
        cents = int(req.get('38', '0') or 0)
        fields = {'2': '2', '28': eft_id, '98': req.get('98'), '5': req.get('5', ''), '37': req.get('37', ''), '38': str(cents)}
        if original is None or original['kind'] != 'pre-sale' or original['fields']['5'][-4:] != req.get('5', '')[-4:]:
            fields['3'] = '21'
        else:
            fields.update({'3': '20', '4': self.new_ids()[0], '6': original['fields']['6']})
            with self.lock:
                original['kind'] = 'completed'
                del self.by_eft_id[req['28']]
                self.batch.append(('sale', cents))
        stored = self.store('sale', fields, 'PRE-SALE COMPLETION')
        self.finish(send, stored, approved=fields['3'] == '20')

    def report(self, send, code):
        with self.lock:
            sales = [c for k, c in self.batch if k == 'sale']
            refunds = [c for k, c in self.batch if k == 'refund']
            if code == '37':
                self.batch = []
        text = '%s REPORT;SALES %d GBP %d.%02d;REFUNDS %d GBP %d.%02d;NET GBP %s' % (
            'X' if code == '36' else 'Z', len(sales), *divmod(sum(sales), 100), len(refunds), *divmod(sum(refunds), 100),
            '%s%d.%02d' % ('-' if sum(sales) < sum(refunds) else '', *divmod(abs(sum(sales) - sum(refunds)), 100)))
        send(record([('2', code), ('48', text)]))

    def recall(self, send, req):
        code = req.get('2')
        stored = self.last if code == '35' else self.by_pos_id.get(req.get('98', ''))
        if stored is None:
            self.info('InvalidReq')
        elif code == '35':
            self.finish(send, stored, approved=False)
        elif code == '22':
            self.send_receipts(stored, combined=True)
            time.sleep(RECEIPT_GAP)
            send(stored['record'])
        else:
            owner = 'merchant' if req.get('3') == '42' else 'customer'
            self.receipt_conn.sendall((stored[owner] + '\n').encode('ascii'))
            time.sleep(RECEIPT_GAP)
            send(record([('2', '23'), ('98', req.get('98'))]))

    def answer(self, send, req):
        # The message and receipt connections are made with the main one, but their handlers may not have run yet.
        for _ in range(100):
            if self.msg_conn and self.receipt_conn:
                break
            time.sleep(0.02)
        code = req.get('2')
        if code == '24':
            send(record([('2', '24'), ('3', '45')]))
        elif code in ('0', '12', '4', '20', '13'):
            self.card_transaction(send, req)
        elif code == '3':
            self.void(send, req)
        elif code == '2':
            self.complete(send, req)
        elif code in ('36', '37'):
            self.report(send, code)
        elif code in ('35', '22', '23'):
            self.recall(send, req)
        else:
            self.info('InvalidReq')


def read_message(stream):
    """One request: its length in characters, a newline, then the payload; None at the end of the stream."""
    length = stream.readline()
    if not length:
        return None
    payload = stream.read(int(length.strip()))
    return dict(line.split('=', 1) for line in payload.decode('ascii').split('\n') if '=' in line)


class MainHandler(socketserver.StreamRequestHandler):
    def handle(self):
        terminal = self.server.terminal
        send = lambda text: self.request.sendall(text.encode('ascii'))
        while True:
            req = read_message(self.rfile)
            if req is None:
                return
            terminal.answer(send, req)


class MessageHandler(socketserver.StreamRequestHandler):
    def handle(self):
        terminal = self.server.terminal
        terminal.msg_conn = self.request
        try:
            while True:
                req = read_message(self.rfile)
                if req is None:
                    return
                if terminal.waiting:
                    terminal.answers.put(req)
                else:
                    terminal.info('InvalidReq')
        finally:
            if terminal.msg_conn is self.request:
                terminal.msg_conn = None


class ReceiptHandler(socketserver.BaseRequestHandler):
    def handle(self):
        terminal = self.server.terminal
        terminal.receipt_conn = self.request
        try:
            while self.request.recv(1024):
                pass
        finally:
            if terminal.receipt_conn is self.request:
                terminal.receipt_conn = None


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--main-port', type=int, default=10000)
    parser.add_argument('--message-port', type=int, default=9000)
    parser.add_argument('--receipt-port', type=int, default=20000)
    args = parser.parse_args()
    terminal = Terminal()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    servers = []
    for port, handler in ((args.main_port, MainHandler), (args.message_port, MessageHandler), (args.receipt_port, ReceiptHandler)):
        server = socketserver.ThreadingTCPServer(('127.0.0.1', port), handler)
        server.daemon_threads = True
        server.terminal = terminal
        servers.append(server)
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print('ready', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main()
