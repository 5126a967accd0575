#!/usr/bin/env python3
"""SQL Server stand-in for the program's tests: a TDS 7.4 server over SQLite.

    python3 stubs/sqlserver/tds_server.py --port PORT --data FOLDER

Listens on 127.0.0.1:PORT and keeps each database named at login in FOLDER/<name>.sqlite. It runs
what the client sends on SQLite: SQL batches (one or more statements), sp_executesql RPCs with
their @P0.. parameters bound as SQLite's own @P0 parameters, and begin, commit and rollback.
BINARY_CHECKSUM and CONVERT(varchar(n), x) are SQLite functions here, so T-SQL that uses them
runs as written. Values come back typed from the columns' declared types.
"""
import argparse
import datetime
import decimal
import os
import socketserver
import sqlite3
import struct
import zlib

PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
EPOCH = datetime.datetime(1900, 1, 1)
REPLY = 0x04
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10


def binary_checksum(*values):
    """A 32-bit signed checksum of the arguments, their types included."""
    crc = 0
    for value in values:
        crc = zlib.crc32(repr(value).encode("utf-8"), crc)
    return crc - (1 << 32) if crc >= 1 << 31 else crc


def convert(length, value):
    """CONVERT(varchar(n), value): varchar(n) gives n, the value becomes text of at most n."""
    return None if value is None else str(value)[:length]


for name in ("nchar", "nvarchar", "varchar"):
    sqlite3.register_converter(name, lambda b: b.decode("utf-8"))
sqlite3.register_converter("bigint", int)
sqlite3.register_converter("numeric", lambda b: decimal.Decimal(b.decode()))
sqlite3.register_converter("datetime", lambda b: datetime.datetime.fromisoformat(b.decode()))
sqlite3.register_adapter(datetime.datetime, lambda d: d.isoformat(" ", "milliseconds"))
sqlite3.register_adapter(decimal.Decimal, str)


def open_database(folder, name):
    db = sqlite3.connect(os.path.join(folder, os.path.basename(name or "master") + ".sqlite"),
                         detect_types=sqlite3.PARSE_DECLTYPES, isolation_level=None,
                         check_same_thread=False, timeout=30)
    db.create_function("BINARY_CHECKSUM", -1, binary_checksum, deterministic=True)
    db.create_function("CONVERT", 2, convert, deterministic=True)
    db.create_function("varchar", 1, lambda n: n, deterministic=True)
    return db


def statements(sql):
    """Splits a batch at the semicolons that end a statement."""
    part = ""
    for piece in sql.split(";"):
        part += piece
        if sqlite3.complete_statement(part + ";"):
            if part.strip():
                yield part
            part = ""
        else:
            part += ";"
    if part.strip():
        yield part


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def b_varbyte(data):
    return bytes([len(data)]) + data


def env_change(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack("<BH", 0xE3, len(body)) + body


def done(token, status, count=0):
    return struct.pack("<BHHQ", token, status, 0, count)


def error(message):
    body = (struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("sqlserver-stand-in")
            + b_varchar("") + struct.pack("<i", 1))
    return struct.pack("<BH", 0xAA, len(body)) + body


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack_from("<" + fmt, self.take(struct.calcsize("<" + fmt)))

    def u8(self):
        return self.take(1)[0]

    def text(self, chars):
        return self.take(chars * 2).decode("utf-16-le")

    def skip_all_headers(self):
        self.take(self.unpack("I")[0] - 4)

    def value(self):
        """Reads one RPC parameter's TYPE_INFO and value."""
        kind = self.u8()
        if kind in (0x26, 0x68, 0x6D, 0x6F):
            self.u8()
            raw = self.take(self.u8())
            if not raw:
                return None
            if kind == 0x6D:
                return struct.unpack("<d" if len(raw) == 8 else "<f", raw)[0]
            if kind == 0x6F:
                days, ticks = struct.unpack("<iI", raw)
                return EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
            return int.from_bytes(raw, "little", signed=kind == 0x26)
        if kind in (0x6A, 0x6C):
            self.u8()
            _, scale = self.unpack("BB")
            raw = self.take(self.u8())
            if not raw:
                return None
            number = decimal.Decimal(int.from_bytes(raw[1:], "little")).scaleb(-scale)
            return number if raw[0] else -number
        if kind == 0xE7:
            size = self.unpack("H")[0]
            self.take(5)
            if size != 0xFFFF:
                length = self.unpack("H")[0]
                return None if length == 0xFFFF else self.take(length).decode("utf-16-le")
            if self.unpack("Q")[0] == 0xFFFFFFFFFFFFFFFF:
                return None
            chunks = []
            while True:
                length = self.unpack("I")[0]
                if length == 0:
                    return b"".join(chunks).decode("utf-16-le")
                chunks.append(self.take(length))
        if kind == 0x63:
            self.take(4 + 5)
            return self.take(self.unpack("I")[0]).decode("utf-16-le")
        raise ValueError("parameter type 0x%02X is not supported" % kind)


def column(values):
    """TYPE_INFO of a result column and the function that writes its values."""
    kinds = {type(v) for v in values if v is not None}
    kind = kinds.pop() if len(kinds) == 1 else str
    if kind is int:
        return b"\x26\x08", lambda v: b"\x00" if v is None else b"\x08" + struct.pack("<q", v)
    if kind is float:
        return b"\x6D\x08", lambda v: b"\x00" if v is None else b"\x08" + struct.pack("<d", v)
    if kind is decimal.Decimal:
        scale = max([0] + [-v.as_tuple().exponent for v in values if v is not None])

        def numeric(v):
            if v is None:
                return b"\x00"
            return b"\x11" + bytes([v >= 0]) + int(abs(v).scaleb(scale)).to_bytes(16, "little")
        return bytes([0x6C, 17, 38, scale]), numeric
    if kind is datetime.datetime:
        def date_time(v):
            if v is None:
                return b"\x00"
            since = v - EPOCH
            ticks = min(round((since.seconds + since.microseconds / 1e6) * 300), 300 * 86400 - 1)
            return b"\x08" + struct.pack("<iI", since.days, ticks)
        return b"\x6F\x08", date_time

    def nvarchar(v):
        if v is None:
            return b"\xFF\xFF"
        data = str(v).encode("utf-16-le")
        return struct.pack("<H", len(data)) + data
    return b"\xE7" + struct.pack("<H", 8000) + COLLATION, nvarchar


def result_set(cursor):
    rows = cursor.fetchall()
    names = [d[0] for d in cursor.description]
    columns = [column([row[i] for row in rows]) for i in range(len(names))]
    out = [struct.pack("<BH", 0x81, len(names))]
    for name, (type_info, _) in zip(names, columns):
        out.append(struct.pack("<IH", 0, 1) + type_info + b_varchar(name))
    for row in rows:
        out.append(b"\xD1" + b"".join(write(v) for (_, write), v in zip(columns, row)))
    return b"".join(out), len(rows)


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = None
        self.transaction = 0
        try:
            while True:
                kind, payload = self.receive()
                if kind is None:
                    return
                handler = {0x12: self.prelogin, 0x10: self.login, 0x01: self.batch,
                           0x03: self.rpc, 0x0E: self.transaction_request}[kind]
                self.send(handler(payload))
        finally:
            if self.db is not None:
                self.db.close()

    def receive_exactly(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def receive(self):
        kind, payload = None, b""
        while True:
            header = self.receive_exactly(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.receive_exactly(length - 8) or b""
            if status & 0x01:
                return kind, payload

    def send(self, payload):
        size = PACKET_SIZE - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            last = number == len(chunks)
            self.request.sendall(struct.pack(">BBHHBB", REPLY, 1 if last else 0, len(chunk) + 8, 0, number % 256, 0)
                                 + chunk)

    def prelogin(self, payload):
        options = [(0, bytes([15, 0]) + struct.pack(">HH", 4000, 0)), (1, b"\x02"), (2, b"\x00"), (3, b""),
                   (4, b"\x00")]
        offset, table, data = 5 * len(options) + 1, b"", b""
        for token, value in options:
            table += struct.pack(">BHH", token, offset + len(data), len(value))
            data += value
        return table + b"\xFF" + data

    def login(self, payload):
        offset, length = struct.unpack_from("<HH", payload, 68)
        database = payload[offset:offset + length * 2].decode("utf-16-le") or "master"
        self.db = open_database(self.server.data, database)
        program = b_varchar("sqlserver-stand-in")
        ack = b"\x01" + bytes([0x74, 0, 0, 4]) + program + bytes([15, 0, 0, 0])
        return (env_change(1, b_varchar(database), b_varchar(""))
                + env_change(7, b_varbyte(COLLATION), b"\x00")
                + struct.pack("<BH", 0xAD, len(ack)) + ack
                + done(DONE, 0))

    def run(self, sql, parameters, token):
        """Runs each statement of sql, each ending in a done token of the given kind, and an ERROR
        token for the statement that fails, which ends the run."""
        out = b""
        try:
            for statement in statements(sql):
                cursor = self.db.execute(statement, parameters)
                if cursor.description:
                    tokens, count = result_set(cursor)
                    out += tokens + done(token, DONE_MORE | DONE_COUNT, count)
                elif cursor.rowcount >= 0:
                    out += done(token, DONE_MORE | DONE_COUNT, cursor.rowcount)
                else:
                    out += done(token, DONE_MORE)
        except (sqlite3.Error, ValueError, OverflowError) as e:
            return out + error(str(e)), DONE_ERROR
        return out, 0

    def batch(self, payload):
        reader = Reader(payload)
        reader.skip_all_headers()
        out, status = self.run(payload[reader.pos:].decode("utf-16-le"), {}, DONE)
        return out + done(DONE, status)

    def rpc(self, payload):
        reader = Reader(payload)
        reader.skip_all_headers()
        name_length = reader.unpack("H")[0]
        reader.take(2 if name_length == 0xFFFF else name_length * 2)
        reader.take(2)
        values = []
        try:
            while reader.pos < len(payload):
                reader.text(reader.u8())
                reader.u8()
                values.append(reader.value())
        except ValueError as e:
            return error(str(e)) + done(DONEPROC, DONE_ERROR)
        out, status = self.run(values[0], {"P%d" % i: value for i, value in enumerate(values[2:])}, DONEINPROC)
        return out + (b"" if status else struct.pack("<Bi", 0x79, 0)) + done(DONEPROC, status)

    def transaction_request(self, payload):
        reader = Reader(payload)
        reader.skip_all_headers()
        request = reader.unpack("H")[0]
        descriptor = struct.pack("<Q", self.transaction)
        try:
            if request == 5:
                self.db.execute("BEGIN")
                self.transaction += 1
                return env_change(8, b_varbyte(struct.pack("<Q", self.transaction)), b"\x00") + done(DONE, 0)
            if request in (7, 8):
                if self.db.in_transaction:
                    self.db.execute("COMMIT" if request == 7 else "ROLLBACK")
                return env_change(9 if request == 7 else 10, b"\x00", b_varbyte(descriptor)) + done(DONE, 0)
            message = "transaction request %d is not supported" % request
        except sqlite3.Error as e:
            message = str(e)
        return error(message) + done(DONE, DONE_ERROR)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", required=True)
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    with Server(("127.0.0.1", args.port), Connection) as server:
        server.data = args.data
        server.serve_forever()


if __name__ == "__main__":
    main()
