#!/usr/bin/env python3
"""Stand-in for the web site off its servers: `site.py PORT ACCOUNT CODE...`. Pairing
(POST api/tool/v1/sepidar/agent/pair) takes each given code once and answers a new token, an agent
id and the account name; ping (GET api/tool/v1/sepidar/agent/ping) answers 200 for a token it
issued and 401 otherwise."""
import json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, account, *codes = sys.argv[1:]
tokens = {}


class Site(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get('Transfer-Encoding') != 'chunked':
            return self.rfile.read(int(self.headers.get('Content-Length', 0)))
        data = b''
        while size := int(self.rfile.readline(), 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_POST(self):
        if not self.path.endswith('/api/tool/v1/sepidar/agent/pair'):
            return self.answer(404, {'error': 'not found'})
        code = json.loads(self.body()).get('code')
        if code not in codes:
            return self.answer(400, {'error': 'کد اتصال نامعتبر است یا قبلاً به کار رفته است'})
        codes.remove(code)
        token = secrets.token_hex(16)
        tokens[token] = f'agent-{len(tokens) + 1}'
        self.answer(200, {'token': token, 'agentId': tokens[token], 'accountName': account})

    def do_GET(self):
        if not self.path.endswith('/api/tool/v1/sepidar/agent/ping'):
            return self.answer(404, {'error': 'not found'})
        if self.headers.get('Authorization', '').removeprefix('Bearer ') not in tokens:
            return self.answer(401, {'error': 'unauthorized'})
        self.answer(200, {'accountName': account})


ThreadingHTTPServer(('127.0.0.1', int(port)), Site).serve_forever()
