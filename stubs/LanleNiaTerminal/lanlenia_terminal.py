#!/usr/bin/env python3
"""Stand-in for a LanleNia payment terminal (a device these machines lack), as the LanleNia Standard plug-in (004)
talks to it: the terminal is a TCP server; each request is one message of fields separated by FS (0x1C) that starts
with the two-digit transaction code, and each answer is one message of three-digit tags and their values.

It answers from the request: the amount is echoed; a purchase, refund or pre-authorization of more than 1000.00 is
declined (status 100), every other one approved (status 000) with an authorization code of its own; a void is
approved for a known authorization code and answered "record not found" (170) otherwise; 91 recalls the last
transaction; 20 settles the batch with its count and total. Before each answer it sends a progress message (XON).

    python3 lanlenia_terminal.py --port 8080
"""
import argparse
import socketserver
import threading
import time

FS = '\x1c'
XON = '\x11'
NAMES = {'00': 'PURCHASE', '01': 'PRE-AUTH', '02': 'COMPLETION', '03': 'REFUND', '05': 'VOID', '91': 'RECALL', '20': 'SETTLEMENT'}


class Terminal:
    def __init__(self):
        self.lock = threading.Lock()
        self.sequence = 0
        self.approved = {}          # authorization code -> (code, cents)
        self.last = None
        self.batch = []

    def answer(self, request):
        fields = request.split(FS)
        code, tags = fields[0], {f[:3]: f[3:] for f in fields[1:] if len(f) >= 3}
        with self.lock:
            if code == '91':
                return self.last or FS.join([code, '170', '402RECORD NOT FOUND'])
            if code == '20':
                total = sum(cents for _, cents in self.batch)
                answer = FS.join([code, '000', '500%04d' % (self.sequence // 100 + 1), '501%d' % len(self.batch), '502%d' % total, '402BATCH CLOSED'])
                self.batch = []
                return answer
            if code == '22':
                return self.last or FS.join([code, '170', '402RECORD NOT FOUND'])
            if code == '05':
                original = self.approved.pop(tags.get('005', ''), None)
                if original is None:
                    return FS.join([code, '170', '10005', '402RECORD NOT FOUND'])
                cents = original[1]
            else:
                cents = int(tags.get('001', '0') or 0)
            if code in ('00', '01', '03') and cents > 100000:
                answer = FS.join([code, '100', '100' + code, '109%d' % cents, '402DECLINED'])
            else:
                self.sequence += 1
                auth = 'A%05d' % self.sequence
                if code in ('00', '01', '02', '03'):
                    self.approved[auth] = (code, cents)
                self.batch.append((code, -cents if code in ('03', '05') else cents))
                answer = FS.join([code, '000', '100' + code, '109%d' % cents, '400' + auth, '402APPROVED ' + NAMES.get(code, code),
                                  '302************1111', '30001'])
            self.last = answer
            return answer


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            data = self.request.recv(1024)
            if not data:
                return
            request = data.decode('ascii').rstrip('\0')
            self.request.sendall(XON.encode('ascii'))
            time.sleep(0.2)
            self.request.sendall(self.server.terminal.answer(request).encode('ascii'))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8080)
    args = parser.parse_args()
    server = socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Handler)
    server.daemon_threads = True
    server.terminal = Terminal()
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
