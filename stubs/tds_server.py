#!/usr/bin/python3
"""SQL Server stand-in (a stub, not a server of its own): speaks just enough TDS 7.4 for the
library's data layer (DABaseSql, DALSql) -- login, begin/commit/rollback transaction, stored-procedure
calls with input and output parameters, errors -- and hands every call on to PostgreSQL.

The login's user, password and database open a PostgreSQL connection (host PGHOST, default
localhost; port PGPORT, default 5432). A transaction is a PostgreSQL transaction; an RPC call of
proc with @a, @b becomes CALL proc(a => ..., b => ...) with the values bound as query parameters;
output parameters are passed as NULL and read back from the INOUT parameters in the row CALL
returns; a PostgreSQL error goes back as a TDS error.

Usage: tds_server.py [port]   (default 1433)
"""
import datetime
import decimal
import os
import socketserver
import struct
import sys

import psycopg2
from psycopg2 import sql

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS, code page 1252
PACKET_SIZE = 8000
EPOCH = datetime.datetime(1900, 1, 1)
FIXED_TYPES = (0x26, 0x6D, 0x6E, 0x6F)  # INTN, FLTN, MONEYN, DATETIMN
NUMERIC_TYPES = (0x6A, 0x6C)            # DECIMALN, NUMERICN
CHAR_TYPES = (0xA7, 0xAF, 0xE7, 0xEF)   # VARCHAR, CHAR, NVARCHAR, NCHAR
TEXT_TYPES = (0x23, 0x63)               # TEXT, NTEXT
UNICODE_TYPES = (0xE7, 0xEF, 0x63)


class TdsError(Exception):
    pass


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def done(token=0xFD, status=0):
    return struct.pack('<BHHQ', token, status, 0, 0)


def env_change(kind, new, old):
    body = bytes([kind, len(new)]) + new + bytes([len(old)]) + old
    return bytes([0xE3]) + struct.pack('<H', len(body)) + body


def error(message, number=50000, cls=16):
    body = (struct.pack('<iBB', number, 1, cls) + us_varchar(message[:4000]) +
            b_varchar('tds-stand-in') + b_varchar('') + struct.pack('<i', 0))
    return bytes([0xAA]) + struct.pack('<H', len(body)) + body


def text_encoding(ttype):
    return 'utf-16-le' if ttype in UNICODE_TYPES else 'cp1252'


def decode_value(typeinfo, raw):
    """Value of a fixed-length or numeric parameter from its bytes (without the length byte)."""
    ttype = typeinfo[0]
    if ttype in NUMERIC_TYPES:
        value = decimal.Decimal(int.from_bytes(raw[1:], 'little')).scaleb(-typeinfo[3])
        return value if raw[0] == 1 else -value
    if ttype == 0x26:
        return int.from_bytes(raw, 'little', signed=len(raw) != 1)
    if ttype == 0x6D:
        return struct.unpack('<d' if len(raw) == 8 else '<f', raw)[0]
    if ttype == 0x6E:
        if len(raw) == 8:
            high, low = struct.unpack('<iI', raw)
            return decimal.Decimal((high << 32) | low).scaleb(-4)
        return decimal.Decimal(struct.unpack('<i', raw)[0]).scaleb(-4)
    if len(raw) == 8:
        days, ticks = struct.unpack('<iI', raw)
        return EPOCH + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)
    days, minutes = struct.unpack('<HH', raw)
    return EPOCH + datetime.timedelta(days=days, minutes=minutes)


def encode_value(typeinfo, value):
    """Value bytes for a RETURNVALUE, in the TYPE_INFO that goes with it."""
    ttype, size = typeinfo[0], typeinfo[1]
    if ttype in CHAR_TYPES + TEXT_TYPES:
        lenfmt = '<H' if ttype in CHAR_TYPES else '<I'
        if value is None:
            return struct.pack(lenfmt, 0xFFFF if ttype in CHAR_TYPES else 0xFFFFFFFF)
        raw = str(value).encode(text_encoding(ttype))
        return struct.pack(lenfmt, len(raw)) + raw
    if value is None:
        return bytes([0])
    if ttype == 0x26:
        raw = int(value).to_bytes(size, 'little', signed=size != 1)
    elif ttype == 0x6D:
        raw = struct.pack('<d' if size == 8 else '<f', float(value))
    elif ttype == 0x6E:
        units = int((decimal.Decimal(str(value)) * 10000).to_integral_value())
        raw = struct.pack('<iI', units >> 32, units & 0xFFFFFFFF) if size == 8 else struct.pack('<i', units)
    elif ttype == 0x6F:
        if not isinstance(value, datetime.datetime):
            value = datetime.datetime.combine(value, datetime.time())
        delta = value - EPOCH
        if size == 8:
            raw = struct.pack('<iI', delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))
        else:
            raw = struct.pack('<HH', delta.days, delta.seconds // 60)
    else:
        value = decimal.Decimal(str(value))
        magnitude = int(abs(value).scaleb(typeinfo[3]))  # the scale output_typeinfo announced
        raw = bytes([1 if value >= 0 else 0]) + magnitude.to_bytes(16, 'little')
    return bytes([len(raw)]) + raw


def output_typeinfo(typeinfo, value):
    # a Decimal output is declared with precision 29, scale 0: answer with 38 and the value's scale
    if typeinfo[0] in NUMERIC_TYPES and value is not None:
        scale = max(0, -decimal.Decimal(str(value)).as_tuple().exponent)
        return bytes([typeinfo[0], 17, 38, scale])
    return typeinfo


def parse_rpc(data):
    """Returns the procedure name and a list of (name, is_output, typeinfo, value)."""
    pos = struct.unpack_from('<I', data, 0)[0]  # skip ALL_HEADERS
    length = struct.unpack_from('<H', data, pos)[0]
    pos += 2
    if length == 0xFFFF:
        raise TdsError('Special procedure ids are not supported by this stand-in.')
    proc = data[pos:pos + 2 * length].decode('utf-16-le')
    pos += 2 * length + 2  # option flags
    params = []
    while pos < len(data) and data[pos] not in (0x80, 0xFF):
        length = data[pos]
        name = data[pos + 1:pos + 1 + 2 * length].decode('utf-16-le')
        pos += 1 + 2 * length
        status = data[pos]
        start = pos = pos + 1
        ttype = data[pos]
        if ttype in FIXED_TYPES + NUMERIC_TYPES:
            pos += 2 if ttype in FIXED_TYPES else 4
            typeinfo = data[start:pos]
            length = data[pos]
            raw = data[pos + 1:pos + 1 + length]
            pos += 1 + length
            value = decode_value(typeinfo, raw) if length else None
        elif ttype in CHAR_TYPES + TEXT_TYPES:
            lensize = 2 if ttype in CHAR_TYPES else 4
            pos += 1 + lensize + 5
            typeinfo = data[start:pos]
            if lensize == 2 and struct.unpack_from('<H', typeinfo, 1)[0] == 0xFFFF:
                raise TdsError('Parameter %s: (max) types are not supported by this stand-in.' % name)
            length = int.from_bytes(data[pos:pos + lensize], 'little')
            pos += lensize
            value = None
            if length != (1 << (8 * lensize)) - 1:
                value = data[pos:pos + length].decode(text_encoding(ttype))
                pos += length
        else:
            raise TdsError('Parameter %s: type 0x%02X is not supported by this stand-in.' % (name, ttype))
        params.append((name, bool(status & 0x01), typeinfo, value))
    return proc, params


class TdsHandler(socketserver.BaseRequestHandler):

    def setup(self):
        self.pg = None
        self.packet_id = 0
        self.descriptor = 0

    def finish(self):
        if self.pg is not None:
            self.pg.close()

    def recv_exact(self, count):
        buf = b''
        while len(buf) < count:
            chunk = self.request.recv(count - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def read_message(self):
        data, reset = b'', False
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None, None
            ptype, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
            reset = reset or bool(status & 0x08)
            payload = self.recv_exact(length - 8)
            if payload is None:
                return None, None, None
            data += payload
            if status & 0x01:
                return ptype, data, reset

    def send(self, payload, ptype=0x04):
        step = PACKET_SIZE - 8
        chunks = [payload[i:i + step] for i in range(0, len(payload), step)] or [b'']
        for index, chunk in enumerate(chunks):
            self.packet_id = (self.packet_id + 1) % 256
            status = 0x01 if index == len(chunks) - 1 else 0x00
            header = struct.pack('>BBHHBB', ptype, status, len(chunk) + 8, 0, self.packet_id, 0)
            self.request.sendall(header + chunk)

    def handle(self):
        while True:
            ptype, data, reset = self.read_message()
            if ptype is None:
                return
            if reset and self.pg is not None and not self.pg.autocommit:
                # a reused pooled connection: roll back what is left, as a reset would
                self.pg.rollback()
                self.pg.autocommit = True
            try:
                if ptype == 0x12:
                    self.send(self.prelogin())
                elif ptype == 0x10:
                    self.send(self.login(data))
                elif ptype == 0x0E:
                    self.send(self.transaction(data))
                elif ptype == 0x03:
                    self.send(self.rpc(data))
                elif ptype == 0x06:
                    self.send(done(status=0x20))
                else:
                    self.send(error('Only stored-procedure calls are supported by this stand-in.') + done(status=0x02))
            except (TdsError, psycopg2.Error) as ex:
                diag = getattr(ex, 'diag', None)
                message = (diag and diag.message_primary) or str(ex)
                token = 0xFE if ptype == 0x03 else 0xFD
                self.send(error(message.strip()) + done(token, 0x02))

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, bytes([0x02])),
                   (0x02, bytes([0])), (0x04, bytes([0]))]
        offset = len(options) * 5 + 1
        head, body = b'', b''
        for kind, value in options:
            head += struct.pack('>BHH', kind, offset + len(body), len(value))
            body += value
        return head + bytes([0xFF]) + body

    def login(self, data):
        def field(pos):
            offset, length = struct.unpack_from('<HH', data, pos)
            return data[offset:offset + 2 * length]
        # the password is sent with each byte's nibbles swapped and XORed with 0xA5 (TDS LOGIN7)
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44))
        try:
            self.pg = psycopg2.connect(host=os.environ.get('PGHOST', 'localhost'),
                                       port=os.environ.get('PGPORT', '5432'),
                                       user=field(40).decode('utf-16-le'),
                                       password=password.decode('utf-16-le'),
                                       dbname=field(68).decode('utf-16-le'))
        except psycopg2.Error as ex:
            return error('Login failed: ' + str(ex).strip(), 18456, 14) + done(status=0x02)
        self.pg.autocommit = True
        body = bytes([1]) + struct.pack('>I', 0x74000004) + b_varchar('tds-stand-in') + bytes([1, 0, 0, 0])
        loginack = bytes([0xAD]) + struct.pack('<H', len(body)) + body
        return loginack + env_change(7, COLLATION, b'') + done()

    def transaction(self, data):
        pos = struct.unpack_from('<I', data, 0)[0]
        request = struct.unpack_from('<H', data, pos)[0]
        current = struct.pack('<Q', self.descriptor)
        if request == 5:
            self.pg.autocommit = False
            self.descriptor += 1
            return env_change(8, struct.pack('<Q', self.descriptor), b'') + done()
        if request in (7, 8):
            if request == 7:
                self.pg.commit()
            else:
                self.pg.rollback()
            self.pg.autocommit = True
            return env_change(9 if request == 7 else 10, b'', current) + done()
        raise TdsError('Transaction request %d is not supported by this stand-in.' % request)

    def rpc(self, data):
        proc, params = parse_rpc(data)
        names = [name.lstrip('@').lower() for name, _, _, _ in params]
        query = sql.SQL('CALL {}({})').format(
            sql.SQL('.').join(sql.Identifier(part.lower()) for part in proc.split('.')),
            sql.SQL(', ').join(sql.SQL('{} => %s').format(sql.Identifier(name)) for name in names))
        # values go as text and PostgreSQL converts them to the declared parameter types
        values = [None if output or value is None else str(value) for _, output, _, value in params]
        with self.pg.cursor() as cur:
            cur.execute(query, values)
            row = dict(zip([col.name for col in cur.description], cur.fetchone())) if cur.description else {}
        reply = b''
        for ordinal, (name, output, typeinfo, _) in enumerate(params):
            if output:
                value = row.get(names[ordinal])
                typeinfo = output_typeinfo(typeinfo, value)
                reply += (bytes([0xAC]) + struct.pack('<H', ordinal) + b_varchar(name) + bytes([0x01]) +
                          struct.pack('<IH', 0, 0) + typeinfo + encode_value(typeinfo, value))
        return reply + done(0xFE)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 1433
    with Server(('localhost', port), TdsHandler) as server:
        server.serve_forever()
