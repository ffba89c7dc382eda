#!/usr/bin/env python3
"""Stand-in for the Swedish fiscal control unit service that 029's SweFiscalSerialDevice reaches over HTTPS with a
client certificate (a device these machines lack).

On start it makes, in --dir, a certificate authority (ca.pem), its own server certificate for localhost and a client
certificate (client.pfx, password in client.pwd), and has Mono trust the authority for this user (cert-sync --user).
It serves HTTPS on 127.0.0.1:--port, requires a client certificate from that authority, and answers each POSTed
posConneXionRequest: the control code of a receipt is the first 16 hex digits of the SHA-256 of its ServiceData;
a request without ServiceData is refused with 400 and an error document.

    python3 fiscal_control_unit.py --port 8443 --dir /tmp/fcu
"""
import argparse
import hashlib
import http.server
import os
import ssl
import subprocess
import xml.etree.ElementTree as ET


def make_certificates(folder):
    os.makedirs(folder, exist_ok=True)
    def openssl(*args):
        subprocess.run(['openssl', *args], cwd=folder, check=True, capture_output=True)
    if not os.path.exists(os.path.join(folder, 'client.pfx')):
        # Each authority has a name of its own, so that Mono's store tells it from those of earlier runs.
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=Fiscal unit stand-in CA ' + os.urandom(4).hex(),
                '-keyout', 'ca.key', '-out', 'ca.pem')
        for name, cn in (('server', 'localhost'), ('client', 'POS client')):
            openssl('req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=' + cn, '-keyout', name + '.key', '-out', name + '.csr')
            with open(os.path.join(folder, name + '.ext'), 'w') as ext:
                ext.write('subjectAltName=DNS:localhost\n' if name == 'server' else 'extendedKeyUsage=clientAuth\n')
            openssl('x509', '-req', '-in', name + '.csr', '-CA', 'ca.pem', '-CAkey', 'ca.key', '-CAcreateserial',
                    '-days', '30', '-extfile', name + '.ext', '-out', name + '.pem')
        with open(os.path.join(folder, 'client.pwd'), 'w') as pwd:
            pwd.write('fiscal')
        openssl('pkcs12', '-export', '-in', 'client.pem', '-inkey', 'client.key', '-passout', 'pass:fiscal',
                '-keypbe', 'PBE-SHA1-3DES', '-certpbe', 'PBE-SHA1-3DES', '-macalg', 'sha1', '-out', 'client.pfx')
    subprocess.run(['cert-sync', '--quiet', '--user', os.path.join(folder, 'ca.pem')], check=True, capture_output=True)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        request = ET.fromstring(body)
        data = request.findtext('.//ServiceData') or ''
        response = ET.Element('posConneXionResponse')
        service = ET.SubElement(ET.SubElement(response, 'posConnexionServiceList'), 'posConnexionService')
        if data:
            status = 200
            ET.SubElement(service, 'ServiceData').text = data
            ET.SubElement(service, 'ControlCode').text = hashlib.sha256(data.encode()).hexdigest()[:16].upper()
            ET.SubElement(service, 'Result').text = 'OK'
        else:
            status = 400
            ET.SubElement(service, 'Result').text = 'ERROR'
            ET.SubElement(service, 'Message').text = 'The request has no ServiceData'
        answer = ET.tostring(response, encoding='utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/xml')
        self.send_header('Content-Length', str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8443)
    parser.add_argument('--dir', default='/tmp/fiscal-control-unit')
    args = parser.parse_args()
    make_certificates(args.dir)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(args.dir, 'server.pem'), os.path.join(args.dir, 'server.key'))
    context.load_verify_locations(os.path.join(args.dir, 'ca.pem'))
    context.verify_mode = ssl.CERT_REQUIRED
    server = http.server.HTTPServer(('127.0.0.1', args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
