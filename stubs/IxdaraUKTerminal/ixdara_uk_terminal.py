#!/usr/bin/env python3
"""Stand-in for an Ixdara UK payment terminal (a device these machines lack), as the Ixdara UK Standard plug-in (044)
talks to it: the terminal is a TCP server on two ports. The main port takes the requests (comma-separated, no
terminator) and answers results "<result code>,<last 1|0>,...\\n"; the message port pushes status lines
"IXDUK,<yyyyMMddHHmmss>,<status code>,<line;line;>[,XML=<receipt or report xml>]\\n" - one when it is connected
(the current state) and the steps of every request. Status codes: 0 ready, 1 login required, 2 unexpected login,
6 authorisation received, 7 verify signature, 8 voice referral, 11/12 merchant/customer receipt, 13 report;
20-23 progress. Result codes: 0 success, 1 authorised, 3 declined, 4 rejected, -6 no transaction, -7 not allowed.

It answers from the request: "L2,user,pass," logs in (a user other than the last one needs CONTTXN,3,MGRPIN=<the
manager PIN>), "O,0" logs out. A purchase/refund "T,,01|02,...,<amount in field 10>,..." echoes the amount; over
1000.00 it is declined, otherwise approved with a reference, EFT id and authorisation code of its own and merchant
and customer receipts. Pence of .11 ask for a signature (CONTTXN,4 accepts, 5 rejects), pence of .22 for a voice
referral (CONTTXN,6,AUTHCODE=<code> approves with that code, 7 declines). GETLASTTXN recalls the last transaction
and its receipts, REP,2 is the X report of the totals, OLS, and REP,1 the Z report that also clears them.

    python3 ixdara_uk_terminal.py --main-port 8000 --message-port 8001 [--manager-pin 1234]
"""
import argparse
import datetime
import socketserver
import threading
from xml.sax.saxutils import escape

READY, LOGIN_REQUIRED, UNEXPECTED_LOGIN, AUTH_RECEIVED, VERIFY_SIGNATURE, VOICE_REFERRAL = 0, 1, 2, 6, 7, 8
MERCHANT_RECEIPT, CUSTOMER_RECEIPT, REPORT = 11, 12, 13
PROCESSING, PRESENT_CARD, PIN_ENTRY, AUTHORISING = 20, 21, 22, 23
SUCCESS, AUTHORISED, DECLINED, REJECTED, NO_TRANSACTION, NOT_ALLOWED = 0, 1, 3, 4, -6, -7
PTID, MID, TID = '22160001', '21600001', '16000001'


def now():
    return datetime.datetime.now()


class Terminal:
    def __init__(self, manager_pin):
        self.lock = threading.RLock()
        self.manager_pin = manager_pin
        self.status = None              # the message-port connection in use
        self.account = None             # the logged-in user
        self.previous = None            # the user last logged in
        self.pending_login = None
        self.sequence = 0
        self.pending = None             # a transaction waiting for CONTTXN
        self.last = None                # (record, customer xml, merchant xml)
        self.totals = {'01': [0, 0], '02': [0, 0]}

    # ---- the two ports
    def push(self, code, text, xml=None):
        line = 'IXDUK,%s,%02d,%s;' % (now().strftime('%Y%m%d%H%M%S'), code, text) + (',XML=' + xml if xml else '')
        try:
            self.status.sendall((line + '\n').encode('ascii'))
        except (OSError, AttributeError):
            pass

    def current(self):
        if self.account is None:
            self.pending_login = None
            self.push(LOGIN_REQUIRED, 'LOGIN REQUIRED')
        else:
            self.push(READY, 'READY')

    # ---- requests
    def answer(self, request, reply):
        fields = request.split(',')
        with self.lock:
            if fields[0] == 'L2':
                return self.login(fields[1] if len(fields) > 1 else '', fields[2] if len(fields) > 2 else '', reply)
            if fields[0] == 'O':
                self.account = None
                self.push(LOGIN_REQUIRED, 'LOGGED OUT')
                return reply('%d,1' % SUCCESS)
            if fields[0] == 'CONTTXN':
                return self.continue_transaction(fields, reply)
            if self.account is None:
                return reply('-2,1,LOGIN REQUIRED')
            if fields[0] == 'T' and len(fields) > 10:
                return self.transaction(fields, reply)
            if fields[0] == 'GETLASTTXN':
                return self.last_transaction(reply)
            if fields[0] == 'OLS':
                return reply('%d,1,0 OFFLINE TRANSACTIONS SENT' % SUCCESS)
            if fields[0] == 'REP' and len(fields) > 1 and fields[1] in ('1', '2'):
                return self.report(fields[1] == '1', reply)
            return reply('%d,1,SERVICE NOT ALLOWED' % NOT_ALLOWED)

    def login(self, user, password, reply):
        if not user or not password:
            return self.push(LOGIN_REQUIRED, 'LOGIN REQUIRED;USER AND PASSWORD NEEDED')
        if self.previous is not None and user != self.previous:
            self.pending_login = user
            return self.push(UNEXPECTED_LOGIN, 'ANOTHER ACCOUNT;MANAGER PIN NEEDED')
        self.logged_in(user, reply)

    def logged_in(self, user, reply):
        self.account = self.previous = user
        self.pending_login = None
        self.push(READY, 'LOGGED IN ' + user)
        reply('%d,1' % SUCCESS)

    def continue_transaction(self, fields, reply):
        action = fields[1] if len(fields) > 1 else ''
        value = fields[2].split('=', 1)[1] if len(fields) > 2 and '=' in fields[2] else ''
        if action == '3' and self.pending_login:
            if value == self.manager_pin:
                return self.logged_in(self.pending_login, reply)
            return self.push(UNEXPECTED_LOGIN, 'WRONG MANAGER PIN')
        pending, self.pending = self.pending, None
        if pending is None:
            return None                 # nothing waits: a reprint and the like happen on the terminal only
        self.push(PROCESSING, 'PROCESSING;PLEASE WAIT')
        if pending['waits'] == 'signature':
            return self.finish(pending, action == '4', 'SIGNATURE DECLINED', reply)
        if action == '6' and value:
            pending['auth'] = value
        return self.finish(pending, action == '6' and bool(value), 'REFERRAL DECLINED', reply)

    def transaction(self, fields, reply):
        kind, cents = fields[2], round(float(fields[10] or 0) * 100)
        self.sequence += 1
        t = {'kind': kind, 'cents': cents, 'pos': fields[21] if len(fields) > 21 else '',
             'reference': 'R%06d' % self.sequence, 'eft': 'IXD%06d' % self.sequence, 'auth': 'A%05d' % self.sequence,
             'time': now(), 'cvm': 'ICC PIN ONLY', 'waits': None}
        self.push(PROCESSING, 'PROCESSING;PLEASE WAIT')
        self.push(PRESENT_CARD, 'PRESENT CARD')
        self.push(PIN_ENTRY, 'ENTER PIN')
        self.push(AUTHORISING, 'AUTHORISING;PLEASE WAIT')
        if cents > 100000:
            return self.finish(t, False, 'DECLINED', reply)
        reply(self.record(t, AUTHORISED, 0, 'AUTHORISED'))
        self.push(AUTH_RECEIVED, 'AUTHORISATION RECEIVED')
        if cents % 100 == 11:
            t['cvm'], t['waits'] = 'ICC PIN AND SIGNATURE', 'signature'
            self.push(MERCHANT_RECEIPT, 'PRINTING MERCHANT COPY', self.receipt(t, 'MERCHANT', True))
            self.push(VERIFY_SIGNATURE, 'SIGNATURE VERIFICATION')
            self.pending = t
        elif cents % 100 == 22:
            t['waits'] = 'voice'
            self.push(VOICE_REFERRAL, 'VOICE REFERRAL;CALL AUTH CENTRE 0800 000 0000;QUOTE MID ' + MID)
            self.pending = t
        else:
            self.finish(t, True, 'DECLINED', reply)

    def finish(self, t, approved, declined_text, reply):
        code = AUTHORISED if approved else (DECLINED if declined_text == 'DECLINED' else REJECTED)
        text = 'AUTHORISED' if approved else declined_text
        if not approved:
            t['auth'] = ''
        merchant, customer = self.receipt(t, 'MERCHANT', approved), self.receipt(t, 'CUSTOMER', approved)
        self.push(MERCHANT_RECEIPT, 'PRINTING MERCHANT COPY', merchant)
        self.push(CUSTOMER_RECEIPT, 'PRINTING CUSTOMER COPY', customer)
        self.push(READY, text)
        record = self.record(t, code, 1, text)
        if approved:
            self.totals[t['kind']][0] += 1
            self.totals[t['kind']][1] += t['cents']
        self.last = (record.replace(',1,', ',0,', 1), customer.replace('<Duplicate>false', '<Duplicate>true'),
                     merchant.replace('<Duplicate>false', '<Duplicate>true'))
        reply(record)

    def record(self, t, code, last, text):
        fields = [''] * 38
        fields[0:7] = [str(code), str(last), '%.2f' % (t['cents'] / 100), '0.00', '0.00', '************0119', '1229']
        fields[9], fields[12], fields[15], fields[16] = t['time'].strftime('%Y%m%d%H%M%S'), 'VISA', t['eft'], t['auth']
        fields[17], fields[18], fields[19], fields[37] = text, t['cvm'], 'GBP', t['pos']
        return ','.join(fields)

    def receipt(self, t, copy, approved):
        amount = '%.2f' % (t['cents'] / 100)
        signature = t['cvm'] == 'ICC PIN AND SIGNATURE' and copy == 'MERCHANT'
        values = [('Reference', t['reference']), ('Duplicate', 'false'), ('Header', 'IXDARA STAND-IN'),
                  ('CardScheme', 'VISA'), ('PAN', '************0119'), ('AppExp', '12/29'),
                  ('TxnType', 'SALE' if t['kind'] == '01' else 'REFUND'), ('CaptureMethod', t['cvm']),
                  ('CreditDebitMessage', 'AUTHORISED' if approved else 'DECLINED'), ('CurrencyAbbreviation', 'GBP'),
                  ('Amount', amount), ('Total', amount),
                  ('CVM', 'PLEASE SIGN BELOW' if signature else 'PIN VERIFIED'),
                  ('ReceiptType', 'Signature' if signature else copy.title()),
                  ('KeepText1', 'PLEASE KEEP THIS RECEIPT'), ('KeepText2', 'FOR YOUR RECORDS'),
                  ('PTID', PTID), ('MID', MID), ('TID', TID), ('TxnDateTime', t['time'].strftime('%d/%m/%Y %H:%M:%S')),
                  ('EFTSN', t['eft']), ('AccountOnFile', 'false'), ('AuthCode', t['auth']),
                  ('AID', 'A0000000031010'), ('AppSeq', '01'), ('Footer', 'THANK YOU')]
        return '<?xml version="1.0"?><UKReceiptData>%s</UKReceiptData>' % ''.join(
            '<%s>%s</%s>' % (k, escape(v.replace(',', ' ')), k) for k, v in values)

    def last_transaction(self, reply):
        if self.last is None:
            return reply('%d,1,NO TRANSACTION' % NO_TRANSACTION)
        record, customer, merchant = self.last
        reply(record)
        self.push(CUSTOMER_RECEIPT, 'PRINTING CUSTOMER COPY', customer)
        reply('%d,0' % SUCCESS)
        self.push(MERCHANT_RECEIPT, 'PRINTING MERCHANT COPY', merchant)
        reply('%d,1' % SUCCESS)

    def report(self, z, reply):
        (sales, sold), (refunds, refunded) = self.totals['01'], self.totals['02']
        lines = ['Z REPORT' if z else 'X REPORT', 'TID ' + TID, 'SALES %d GBP %.2f' % (sales, sold / 100),
                 'REFUNDS %d GBP %.2f' % (refunds, refunded / 100), 'NET GBP %.2f' % ((sold - refunded) / 100)]
        if z:
            self.totals = {'01': [0, 0], '02': [0, 0]}
        self.push(PROCESSING, 'PRINTING REPORT')
        self.push(REPORT, 'REPORT', '<?xml version="1.1" encoding="UTF-8"?><UKReportData><ReportData>%s</ReportData>'
                                    '</UKReportData>' % escape(';'.join(lines)))
        reply('%d,1' % SUCCESS)


class MainHandler(socketserver.BaseRequestHandler):
    def handle(self):
        def reply(text):
            try:
                self.request.sendall((text + '\n').encode('ascii'))
            except OSError:
                pass
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            self.server.terminal.answer(data.decode('ascii').strip(), reply)


class MessageHandler(socketserver.BaseRequestHandler):
    def handle(self):
        terminal = self.server.terminal
        with terminal.lock:
            terminal.status = self.request
            terminal.current()
        while self.request.recv(1024):
            pass
        with terminal.lock:
            if terminal.status is self.request:
                terminal.status = None


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--main-port', type=int, default=8000)
    parser.add_argument('--message-port', type=int, default=8001)
    parser.add_argument('--manager-pin', default='1234')
    args = parser.parse_args()
    terminal = Terminal(args.manager_pin)
    for port, handler in ((args.main_port, MainHandler), (args.message_port, MessageHandler)):
        server = socketserver.ThreadingTCPServer(('127.0.0.1', port), handler)
        server.daemon_threads = True
        server.terminal = terminal
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print('ready', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main()
