#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for the site's DB backend: it is not SQL Server.

It speaks the part of TDS 7.4 that Mono's managed SqlClient uses (PRELOGIN, answering that
encryption is not supported; LOGIN7; SQL batches; RPC sp_executesql with its parameters) and
hands each statement to SQLite, whose @name parameters are SQL Server's. Its data is kept in
DATAFILE; a new DATAFILE gets the tables of SCHEMA.

Usage: tds_server.py PORT DATAFILE SCHEMA
"""
import os
import socketserver
import sqlite3
import struct
import sys

PACKET = 4096
SQL_BATCH, RPC, ATTENTION, LOGIN7, PRELOGIN, REPLY = 0x01, 0x03, 0x06, 0x10, 0x12, 0x04
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x02, 0x10, 0x20
NVARCHAR, BIGVARBINARY, INTN, FLTN = 0xE7, 0xA5, 0x26, 0x6D
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PLP_NULL = 0xFFFFFFFFFFFFFFFF


def ucs2(text):
    return text.encode("utf-16-le")


def b_varchar(text):
    return bytes([len(text)]) + ucs2(text)


def done(token, status, count=0):
    return struct.pack("<BHHQ", token, status, 0xC1, count)


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + struct.pack("<H", len(message)) + ucs2(message)
    body += b_varchar("tds_server") + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def prelogin_reply():
    # VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, then the terminator
    options = [(0, struct.pack(">IH", 0x10000000, 0)), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
    offset, table, data = 5 * len(options) + 1, b"", b""
    for token, value in options:
        table += struct.pack(">BHH", token, offset + len(data), len(value))
        data += value
    return table + b"\xff" + data


def login_reply():
    # LOGINACK (TDS 7.4), then the collation that the client gives its string parameters
    body = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("tds_server") + bytes([16, 0, 0, 0])
    collation = b"\x07" + bytes([len(COLLATION)]) + COLLATION + b"\x00"
    return (struct.pack("<BH", 0xAD, len(body)) + body + struct.pack("<BH", 0xE3, len(collation)) + collation
            + done(DONE, 0))


def plp(data):
    if data is None:
        return struct.pack("<Q", PLP_NULL)
    chunk = struct.pack("<I", len(data)) + data if data else b""
    return struct.pack("<Q", len(data)) + chunk + struct.pack("<I", 0)


def column_type(values):
    kind = next((type(v) for v in values if v is not None), str)
    if kind is int:
        return INTN, bytes([INTN, 8])
    if kind is float:
        return FLTN, bytes([FLTN, 8])
    if kind is bytes:
        return BIGVARBINARY, struct.pack("<BH", BIGVARBINARY, 0xFFFF)
    return NVARCHAR, struct.pack("<BH", NVARCHAR, 0xFFFF) + COLLATION


def column_value(kind, value):
    if kind in (INTN, FLTN):
        return b"\x00" if value is None else b"\x08" + struct.pack("<q" if kind == INTN else "<d", value)
    if kind == BIGVARBINARY:
        return plp(value)
    return plp(None if value is None else ucs2(str(value)))


def results(cursor, token):
    """The tokens of one statement's answer: its rows, or the count of rows it changed."""
    if cursor.description is None:
        return done(token, DONE_COUNT, max(cursor.rowcount, 0))
    rows = cursor.fetchall()
    kinds, meta = [], b""
    for i, column in enumerate(cursor.description):
        kind, type_info = column_type([row[i] for row in rows])
        kinds.append(kind)
        meta += struct.pack("<IH", 0, 0x09) + type_info + b_varchar(column[0])
    out = struct.pack("<BH", 0x81, len(kinds)) + meta
    for row in rows:
        out += b"\xd1" + b"".join(column_value(k, v) for k, v in zip(kinds, row))
    return out + done(token, DONE_COUNT, len(rows))


class Reader:
    def __init__(self, data):
        self.data, self.at = data, 0

    def take(self, size):
        self.at += size
        return self.data[self.at - size:self.at]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def skip_headers(self):
        self.take(self.unpack("<I") - 4)

    def parameter(self):
        """One RPC parameter of a type with a USHORT length (nvarchar, varchar, varbinary): its
        name without @ and its value."""
        name = self.take(self.unpack("<B") * 2).decode("utf-16-le").lstrip("@")
        self.take(1)
        kind, maxlen = self.unpack("<B"), self.unpack("<H")
        if kind in (NVARCHAR, 0xEF, 0xA7, 0xAF):
            self.take(5)
        if maxlen == 0xFFFF:
            if self.unpack("<Q") == PLP_NULL:
                return name, None
            raw, size = b"", self.unpack("<I")
            while size:
                raw += self.take(size)
                size = self.unpack("<I")
        else:
            size = self.unpack("<H")
            if size == 0xFFFF:
                return name, None
            raw = self.take(size)
        if kind in (NVARCHAR, 0xEF):
            return name, raw.decode("utf-16-le")
        return name, raw.decode("latin-1") if kind in (0xA7, 0xAF) else raw


class Connection(socketserver.BaseRequestHandler):
    def receive(self):
        kind, data = None, b""
        while True:
            header = self.read(8)
            if len(header) < 8:
                return None, b""
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.read(length - 8)
            if status & 1:
                return kind, data

    def read(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                break
            data += chunk
        return data

    def send(self, data):
        step = PACKET - 8
        chunks = [data[i:i + step] for i in range(0, len(data), step)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            last = 1 if number == len(chunks) else 0
            self.request.sendall(struct.pack(">BBHHBB", REPLY, last, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def execute(self, sql, parameters, token):
        try:
            return results(self.db.execute(sql, parameters), token)
        except sqlite3.Error as e:
            return error(str(e)) + done(token, DONE_ERROR)

    def handle(self):
        self.db = sqlite3.connect(DATAFILE, isolation_level=None)
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == PRELOGIN:
                self.send(prelogin_reply())
            elif kind == LOGIN7:
                self.send(login_reply())
            elif kind == SQL_BATCH:
                r = Reader(data)
                r.skip_headers()
                self.send(self.execute(data[r.at:].decode("utf-16-le"), {}, DONE))
            elif kind == RPC:
                self.send(self.rpc(Reader(data)))
            elif kind == ATTENTION:
                self.send(done(DONE, DONE_ATTN))

    def rpc(self, r):
        r.skip_headers()
        size = r.unpack("<H")
        procedure = r.unpack("<H") if size == 0xFFFF else r.take(size * 2).decode("utf-16-le")
        r.take(2)
        parameters = []
        while r.at < len(r.data):
            parameters.append(r.parameter())
        if procedure not in (10, "sp_executesql"):
            return error("only sp_executesql is served here") + done(DONEPROC, DONE_ERROR)
        values = {name: value for name, value in parameters[2:]}
        out = self.execute(parameters[0][1], values, DONEINPROC)
        return out + struct.pack("<Bi", 0x79, 0) + done(DONEPROC, 0)


if __name__ == "__main__":
    PORT, DATAFILE, SCHEMA = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    if not os.path.exists(DATAFILE):
        with open(SCHEMA) as schema:
            sqlite3.connect(DATAFILE).executescript(schema.read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Connection).serve_forever()
