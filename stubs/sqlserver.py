#!/usr/bin/env python3
"""Stand-in for SQL Server off Windows: `sqlserver.py ROOT PORT` speaks enough TDS, without
encryption, for Microsoft.Data.SqlClient and runs each batch on SQLite. A database is a folder
ROOT/NAME with one SQLite file per schema; sys.databases lists the folders. Any login is taken."""
import os, re, socketserver, sqlite3, struct, sys

ROOT, PORT = sys.argv[1], int(sys.argv[2])
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10


def text(s, size='B', unit=2):  # B_VARCHAR, US_VARCHAR, or with unit 1 a counted NVARCHAR value
    data = s.encode('utf-16-le')
    return struct.pack('<' + size, len(data) // unit) + data


def done(status=0, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def error(number, message):
    body = struct.pack('<IBB', number, 1, 16) + text(message, 'H') + text('sqlserver.py') + text('') + struct.pack('<I', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body + done(DONE_ERROR)


def column(values):  # TYPE_INFO and the value coder for one result column
    given = [v for v in values if v is not None]
    if all(isinstance(v, int) for v in given):
        n = 4 if all(-2**31 <= v < 2**31 for v in given) else 8
        return bytes([0x26, n]), lambda v: b'\0' if v is None else bytes([n]) + v.to_bytes(n, 'little', signed=True)
    if all(isinstance(v, (int, float)) for v in given):
        return bytes([0x6D, 8]), lambda v: b'\0' if v is None else struct.pack('<Bd', 8, v)
    return b'\xe7\x40\x1f\x09\x04\xd0\x00\x34', lambda v: b'\xff\xff' if v is None else text(str(v), 'H', 1)


def result(cur):
    rows = cur.fetchall()
    types = [column([r[i] for r in rows]) for i in range(len(cur.description))]
    out = struct.pack('<BH', 0x81, len(types))
    for (info, _), d in zip(types, cur.description):
        out += struct.pack('<IH', 0, 1) + info + text(d[0] or '')
    for r in rows:
        out += b'\xd1' + b''.join(code(v) for (_, code), v in zip(types, r))
    return out + done(DONE_MORE | DONE_COUNT, len(rows))


class Tds(socketserver.StreamRequestHandler):
    def receive(self):
        data = b''
        while True:
            head = self.rfile.read(8)
            if len(head) < 8:
                return None, None
            data += self.rfile.read(struct.unpack('>H', head[2:4])[0] - 8)
            if head[1] & 1:
                return head[0], data

    def send(self, payload):
        for i in range(0, len(payload), 4000):
            part = payload[i:i + 4000]
            last = i + 4000 >= len(payload)
            self.wfile.write(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: encryption not supported
                self.send(bytes([1, 0, 6, 0, 1, 0xFF, 2]))
            elif kind == 0x10:  # LOGIN7
                at, size = struct.unpack('<HH', data[68:72])
                self.send(self.login(data[at:at + 2 * size].decode('utf-16-le') or 'master'))
            elif kind == 0x01:  # SQLBatch after its ALL_HEADERS
                self.send(self.batch(data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le')))

    def login(self, name):
        self.folder = os.path.join(ROOT, name)
        if name.lower() == 'master':
            os.makedirs(self.folder, exist_ok=True)
        if not os.path.isdir(self.folder):
            return error(4060, f'Cannot open database "{name}" requested by the login. The login failed.')
        self.db = sqlite3.connect(':memory:', isolation_level=None, check_same_thread=False)
        self.db.execute("ATTACH ':memory:' AS sys")
        self.db.execute('CREATE TABLE sys.databases (name TEXT)')
        for f in sorted(os.listdir(self.folder)):
            self.db.execute('ATTACH ? AS ' + f[:-3], (os.path.join(self.folder, f),))
        ack = struct.pack('<B4s', 1, b'\x74\x00\x00\x04') + text('sqlserver.py') + bytes([16, 0, 0, 0])
        return struct.pack('<BH', 0xAD, len(ack)) + ack + done()

    def batch(self, sql):
        self.db.execute('DELETE FROM sys.databases')
        self.db.executemany('INSERT INTO sys.databases VALUES (?)', [(n,) for n in sorted(os.listdir(ROOT))])
        out = b''
        for stmt in filter(str.strip, sql.split(';')):
            made = re.fullmatch(r'\s*CREATE\s+(DATABASE|SCHEMA)\s+\[?(\w+)\]?\s*', stmt, re.I)
            try:
                if made and made[1].upper() == 'DATABASE':
                    os.mkdir(os.path.join(ROOT, made[2]))
                    out += done(DONE_MORE)
                elif made:
                    path = os.path.join(self.folder, made[2] + '.db')
                    if os.path.exists(path):
                        raise sqlite3.Error(f"There is already an object named '{made[2]}' in the database.")
                    self.db.execute('ATTACH ? AS ' + made[2], (path,))
                    out += done(DONE_MORE)
                else:
                    cur = self.db.execute(stmt)
                    out += result(cur) if cur.description else done(DONE_MORE | DONE_COUNT, max(cur.rowcount, 0))
            except (sqlite3.Error, OSError) as e:
                return out + error(208 if 'no such table' in str(e) else 50000, str(e))
        return out + done()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True


if __name__ == '__main__':
    os.makedirs(ROOT, exist_ok=True)
    Server(('127.0.0.1', PORT), Tds).serve_forever()
