#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had here: a small TDS server that hands the SQL to SQLite.

It serves what SENDEMAIL's SqlClient sends: PRELOGIN (no encryption), LOGIN7 with one SQL login,
SQL batches, RPC calls of sp_executesql with typed parameters, transaction manager requests, and the
SQL Server Browser's answer (UDP) for a named instance. T-SQL that SQLite does not take as it is
(the dbo. prefix, N'...' literals, SELECT TOP n, IDENTITY columns) is adapted here.
Windows login (SSPI) is refused: it needs a Windows host.

    python3 stubs/sqlserver.py --port 1433 --db data.sqlite --schema src/SENDEMAIL/schema.sql \
        --user sa --password secret [--browser-port 1434]
"""
import argparse
import datetime
import re
import socket
import socketserver
import sqlite3
import struct
import sys
import threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, CI_AS
ARGS = None


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old=b'\x00'):
    return token(0xE3, bytes([kind]) + new + old)


def done(kind=0xFD, status=0, count=None):
    if count is not None:
        status |= 0x10
    return struct.pack('<BHHQ', kind, status, 0, count or 0)


def error(number, message, state=1, severity=16):
    body = struct.pack('<iBB', number, state, severity)
    body += struct.pack('<H', len(message)) + message.encode('utf-16-le')
    body += b_varchar('SQLSTANDIN') + b_varchar('') + struct.pack('<i', 1)
    return token(0xAA, body)


# ---------------------------------------------------------------- T-SQL to SQLite

STRING = re.compile(r"('(?:[^']|'')*')")
IDENTITY = re.compile(r'\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?', re.I)
TOP = re.compile(r'^(\s*SELECT\s+)TOP\s+\(?(\d+)\)?\s+', re.I)


def statements(sql):
    """Splits a batch on ';' outside string literals, and on GO lines."""
    out, current = [], ''
    for i, part in enumerate(STRING.split(sql)):
        if i % 2:
            current += part
            continue
        pieces = re.split(r';|^\s*GO\s*$', part, flags=re.M | re.I)
        current += pieces[0]
        for piece in pieces[1:]:
            out.append(current)
            current = piece
    out.append(current)
    return [s for s in out if s.strip()]


def translate(sql):
    parts = STRING.split(sql)
    limit = None
    for i in range(0, len(parts), 2):
        code = re.sub(r'\bdbo\.', '', parts[i], flags=re.I)
        code = IDENTITY.sub('INTEGER PRIMARY KEY AUTOINCREMENT', code)
        if i + 1 < len(parts):
            code = re.sub(r'(?<![\w@#])N$', '', code)
        if i == 0:
            m = TOP.match(code)
            if m:
                limit = m.group(2)
                code = m.group(1) + code[m.end():]
        parts[i] = code
    sql = ''.join(parts)
    if limit is not None:
        sql = sql.rstrip() + ' LIMIT ' + limit
    return sql


# ---------------------------------------------------------------- values on the wire

def column_type(values):
    present = [v for v in values if v is not None]
    if any(isinstance(v, bytes) for v in present):
        return 'bin'
    if present and all(isinstance(v, int) for v in present):
        return 'int' if all(-2**31 <= v < 2**31 for v in present) else 'bigint'
    if present and all(isinstance(v, (int, float)) for v in present):
        return 'float'
    return 'str'


def plp(data):
    if data is None:
        return b'\xff' * 8
    out = struct.pack('<Q', len(data))
    if data:
        out += struct.pack('<I', len(data)) + data
    return out + b'\x00\x00\x00\x00'


def type_info(kind):
    return {'int': b'\x26\x04', 'bigint': b'\x26\x08', 'float': b'\x6d\x08',
            'bin': b'\xa5\xff\xff', 'str': b'\xe7\xff\xff' + COLLATION}[kind]


def encode(kind, v):
    if kind == 'int':
        return b'\x00' if v is None else b'\x04' + struct.pack('<i', v)
    if kind == 'bigint':
        return b'\x00' if v is None else b'\x08' + struct.pack('<q', v)
    if kind == 'float':
        return b'\x00' if v is None else b'\x08' + struct.pack('<d', float(v))
    if kind == 'bin':
        return plp(None if v is None else v if isinstance(v, bytes) else str(v).encode('utf-8'))
    return plp(None if v is None else str(v).encode('utf-16-le'))


def result_set(cursor, rows):
    names = [d[0] for d in cursor.description]
    kinds = [column_type([r[i] for r in rows]) for i in range(len(names))]
    out = bytearray(b'\x81' + struct.pack('<H', len(names)))
    for name, kind in zip(names, kinds):
        out += struct.pack('<IH', 0, 0x0001) + type_info(kind) + b_varchar(name)
    for r in rows:
        out += b'\xd1'
        for kind, v in zip(kinds, r):
            out += encode(kind, v)
    return bytes(out)


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def skip_all_headers(self):
        self.pos += struct.unpack('<I', self.data[self.pos:self.pos + 4])[0]

    def plp(self):
        total = self.unpack('<Q')
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b''
        while True:
            n = self.unpack('<I')
            if n == 0:
                return out
            out += self.take(n)

    def type_info(self):
        t = self.unpack('B')
        info = {'type': t}
        if t in (0x30, 0x32, 0x34, 0x38, 0x7F, 0x3D, 0x3E, 0x3B, 0x3A, 0x3C, 0x7A, 0x1F):
            info['fixed'] = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x3D: 8, 0x3E: 8,
                             0x3B: 4, 0x3A: 4, 0x3C: 8, 0x7A: 4, 0x1F: 0}[t]
        elif t in (0x26, 0x68, 0x6D, 0x6F, 0x6E, 0x24):
            self.take(1)
        elif t in (0x6A, 0x6C):
            self.take(1)
            info['scale'] = self.take(2)[1]
        elif t in (0x29, 0x2A, 0x2B):
            info['scale'] = self.unpack('B')
        elif t in (0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF):
            info['max'] = self.unpack('<H')
            if t in (0xA7, 0xAF, 0xE7, 0xEF):
                self.take(5)
        elif t in (0x22, 0x23, 0x63):
            self.take(4)
            if t != 0x22:
                self.take(5)
        elif t != 0x28:
            raise ValueError('unsupported parameter type 0x%02x' % t)
        return info

    def value(self, info):
        t = info['type']
        if 'fixed' in info:
            raw = self.take(info['fixed'])
        elif t in (0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF):
            if info['max'] == 0xFFFF:
                raw = self.plp()
            else:
                n = self.unpack('<H')
                raw = None if n == 0xFFFF else self.take(n)
        elif t in (0x22, 0x23, 0x63):
            n = self.unpack('<I')
            raw = None if n == 0xFFFFFFFF else self.take(n)
        else:
            n = self.unpack('B')
            raw = self.take(n) if n else None
        if raw is None:
            return None
        if t in (0xE7, 0xEF, 0x63):
            return raw.decode('utf-16-le')
        if t in (0xA7, 0xAF, 0x23):
            return raw.decode('cp1252')
        if t in (0xA5, 0xAD, 0x22):
            return bytes(raw)
        if t in (0x30, 0x32, 0x34, 0x38, 0x7F, 0x26, 0x68):
            return int.from_bytes(raw, 'little', signed=t not in (0x30, 0x32, 0x68) and len(raw) > 1)
        if t in (0x3E, 0x3B, 0x6D):
            return struct.unpack('<d' if len(raw) == 8 else '<f', raw)[0]
        if t in (0x3D, 0x3A, 0x6F):
            if len(raw) == 8:
                days, ticks = struct.unpack('<iI', raw)
                when = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)
            else:
                days, minutes = struct.unpack('<HH', raw)
                when = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, minutes=minutes)
            return when.strftime('%Y-%m-%d %H:%M:%S.%f')[:-3]
        if t in (0x6A, 0x6C):
            number = int.from_bytes(raw[1:], 'little') / 10 ** info['scale']
            return number if raw[0] == 1 else -number
        if t == 0x28:
            return str(datetime.date(1, 1, 1) + datetime.timedelta(days=int.from_bytes(raw, 'little')))
        raise ValueError('unsupported parameter type 0x%02x' % t)


# ---------------------------------------------------------------- one client connection

class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.packet_size = 4096
        self.db = None

    def recv_exact(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def read_message(self):
        data = b''
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            body = self.recv_exact(length - 8)
            if body is None:
                return None, None
            data += body
            if status & 0x01:
                return kind, data

    def send(self, payload, kind=0x04):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        out = b''
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            out += struct.pack('>BBHHBB', kind, 1 if last else 0, len(chunk) + 8, 0x33, (i + 1) % 256, 0) + chunk
        self.request.sendall(out)

    def handle(self):
        try:
            while True:
                kind, data = self.read_message()
                if kind is None:
                    return
                if kind == 0x12:
                    self.prelogin()
                elif kind == 0x10:
                    if not self.login(data):
                        return
                elif kind == 0x01:
                    reader = Reader(data)
                    reader.skip_all_headers()
                    self.send(self.execute(data[reader.pos:].decode('utf-16-le')))
                elif kind == 0x03:
                    self.send(self.rpc(data))
                elif kind == 0x0E:
                    self.send(self.transaction(data))
                elif kind == 0x06:
                    self.send(done(status=0x20))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.db is not None:
                self.db.close()

    def prelogin(self):
        options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b'\x00' * 4), (4, b'\x00')]
        offset = len(options) * 5 + 1
        head, body = b'', b''
        for number, value in options:
            head += struct.pack('>BHH', number, offset + len(body), len(value))
            body += value
        self.send(head + b'\xff' + body)

    def login(self, data):
        def field(at):
            start, count = struct.unpack('<HH', data[at:at + 4])
            return data[start:start + count * 2]
        requested = struct.unpack('<I', data[8:12])[0]
        user = field(40).decode('utf-16-le')
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16-le')
        database = field(68).decode('utf-16-le') or 'master'
        if data[25] & 0x80:
            self.send(error(18452, 'Login failed. The login is from an untrusted domain and cannot be used with '
                                   'Windows authentication.', severity=14) + done(status=0x02))
            return False
        if user != ARGS.user or password != ARGS.password:
            self.send(error(18456, "Login failed for user '%s'." % user, severity=14) + done(status=0x02))
            return False
        self.db = sqlite3.connect(ARGS.db, timeout=30, isolation_level=None, check_same_thread=False)
        if 512 <= requested <= 32767:
            self.packet_size = requested
        size = str(self.packet_size)
        reply = envchange(1, b_varchar(database), b_varchar('master'))
        reply += envchange(7, b'\x05' + COLLATION)
        reply += envchange(4, b_varchar(size), b_varchar('4096'))
        reply += token(0xAD, b'\x01' + bytes([0x74, 0, 0, 0x04]) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 7, 0xD0]))
        self.send(reply + done())
        return True

    def execute(self, sql, params=None, done_kind=0xFD):
        """Runs a batch; answers with result sets and DONE tokens, or an error."""
        out = b''
        parts = statements(sql)
        for i, statement in enumerate(parts):
            more = 0x01 if i < len(parts) - 1 or done_kind != 0xFD else 0
            if re.match(r'\s*SET\s', statement, re.I):
                out += done(done_kind, more)
                continue
            try:
                cursor = self.db.execute(translate(statement), params or {})
                if cursor.description:
                    rows = cursor.fetchall()
                    out += result_set(cursor, rows) + done(done_kind, more, len(rows))
                else:
                    out += done(done_kind, more, max(cursor.rowcount, 0))
            except (sqlite3.Error, ValueError, OverflowError) as e:
                return out + error(50000, str(e)) + done(done_kind, 0x02)
        return out or done(done_kind)

    def rpc(self, data):
        reader = Reader(data)
        reader.skip_all_headers()
        length = reader.unpack('<H')
        name = reader.unpack('<H') if length == 0xFFFF else reader.take(length * 2).decode('utf-16-le')
        reader.take(2)
        values = []
        try:
            while reader.pos < len(data):
                pname = reader.take(reader.unpack('B') * 2).decode('utf-16-le')
                reader.take(1)
                values.append((pname, reader.value(reader.type_info())))
        except (ValueError, struct.error) as e:
            return error(50000, str(e)) + done(0xFE, 0x02)
        if name not in (10, 'sp_executesql') or not values:
            return error(2812, "Could not find stored procedure '%s'." % name) + done(0xFE, 0x02)
        params = {n.lstrip('@'): v for n, v in values[2:]}
        out = self.execute(values[0][1], params, 0xFF)
        return out + b'\x79' + struct.pack('<i', 0) + done(0xFE)

    def transaction(self, data):
        reader = Reader(data)
        reader.skip_all_headers()
        request = reader.unpack('<H')
        descriptor = b'\x08' + struct.pack('<Q', id(self))
        try:
            if request == 5:
                self.db.execute('BEGIN')
                return envchange(8, descriptor) + done()
            if request in (7, 8):
                if self.db.in_transaction:
                    self.db.execute('COMMIT' if request == 7 else 'ROLLBACK')
                return envchange(9 if request == 7 else 10, b'\x00', descriptor) + done()
        except sqlite3.Error as e:
            return error(50000, str(e)) + done(status=0x02)
        return done()


# ---------------------------------------------------------------- the SQL Server Browser

def browser(port, server_port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    try:
        sock.bind(('127.0.0.1', port))
    except OSError as e:
        print('sqlserver stand-in: no browser on UDP %d (%s)' % (port, e), file=sys.stderr)
        return
    while True:
        request, peer = sock.recvfrom(1024)
        if request and request[0] in (0x02, 0x03, 0x04):
            text = 'ServerName;%s;InstanceName;SQLEXPRESS;IsClustered;No;Version;15.0.2000.5;tcp;%d;;' % (
                socket.gethostname(), server_port)
            sock.sendto(b'\x05' + struct.pack('<H', len(text)) + text.encode('ascii'), peer)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global ARGS
    parser = argparse.ArgumentParser(description='A stand-in for SQL Server (TDS) backed by SQLite.')
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('--db', required=True, help='the SQLite file')
    parser.add_argument('--schema', help='T-SQL run into the database when it has no table yet')
    parser.add_argument('--user', required=True)
    parser.add_argument('--password', required=True)
    parser.add_argument('--browser-port', type=int, default=1434)
    ARGS = parser.parse_args()
    db = sqlite3.connect(ARGS.db, isolation_level=None)
    db.execute('PRAGMA journal_mode=WAL')
    if ARGS.schema and not db.execute("SELECT 1 FROM sqlite_master WHERE type='table'").fetchone():
        with open(ARGS.schema, encoding='utf-8-sig') as f:
            db.executescript(';\n'.join(translate(s) for s in statements(f.read())) + ';')
    db.close()
    server = Server(('127.0.0.1', ARGS.port), Session)
    threading.Thread(target=browser, args=(ARGS.browser_port, server.server_address[1]), daemon=True).start()
    print('sqlserver stand-in listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
