#!/usr/bin/env python3
"""Stand-in for a SQL Server, for tests only: no real SQL Server can be had on these machines.

It speaks as much of TDS 7.4 (MS-TDS) as System.Data.SqlClient under Mono uses for ExecuteScalar
and SqlBulkCopy, keeps its tables in an in-memory SQLite database, and applies the identity rules
of SQL Server with the messages of a Chinese-language server (errors 8102 and 8107).
A datetime parameter or bulk-loaded value is stored as text "yyyy-MM-dd HH:mm:ss.fff"; a decimal
keeps the 15 significant digits that SQLite's NUMERIC affinity keeps.
Usage: tds_server.py PORT   (listens on 127.0.0.1; any login is accepted)
"""
import datetime
import decimal
import re
import socketserver
import sqlite3
import struct
import sys
import threading

DB = sqlite3.connect(":memory:", check_same_thread=False)
DB_LOCK = threading.Lock()
IDENTITY = {}  # table name in lower case -> its identity column
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS


class SqlError(Exception):
    def __init__(self, number, message):
        super().__init__(message)
        self.number = number


def u16(b, p):
    return struct.unpack_from("<H", b, p)[0]


def u32(b, p):
    return struct.unpack_from("<I", b, p)[0]


def b_varchar(s):
    data = s.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def us_varchar(s):
    data = s.encode("utf-16-le")
    return struct.pack("<H", len(data) // 2) + data


def token(tok, body):
    return bytes([tok]) + struct.pack("<H", len(body)) + body


def done(status=0, count=0, tok=0xFD):
    return struct.pack("<BHHQ", tok, status | (0x10 if count else 0), 0, count)


def error(number, message):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("tds_server") + b_varchar("") + struct.pack("<i", 1)
    return token(0xAA, body)


def table_name(text):
    """dbo.[T], [dbo].[T] or T -> T"""
    name = re.sub(r"^(\[?dbo\]?\.)", "", text.strip(), flags=re.I)
    if name.startswith("[") and name.endswith("]"):
        name = name[1:-1].replace("]]", "]")
    return name


# ---- data types: the declared SQL type decides the TDS type of a column ----

def plp(data):
    if data is None:
        return b"\xff" * 8
    return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + struct.pack("<I", 0)


def type_info(decl, table):
    decl = decl.lower()
    if decl.startswith("bigint"):
        return b"\x26\x08"
    if "int" in decl:
        return b"\x26\x04"
    if decl.startswith("float") or decl.startswith("real"):
        return b"\x6d\x08"
    if decl.startswith("datetime"):
        return b"\x6f\x08"
    if decl.startswith("decimal") or decl.startswith("numeric"):
        size = [int(n) for n in re.findall(r"\d+", decl)]
        return b"\x6a\x11" + bytes((size + [18, 0][len(size):])[:2])
    if decl.startswith("image"):
        return b"\x22" + struct.pack("<I", 0x7FFFFFFF) + b"\x02" + us_varchar("dbo") + us_varchar(table)
    if "binary" in decl:
        return b"\xa5" + (struct.pack("<H", int(re.findall(r"\d+", decl)[0])) if re.search(r"\d", decl) else b"\xff\xff")
    size = re.findall(r"\d+", decl)
    return b"\xe7" + (struct.pack("<H", int(size[0]) * 2) if size else b"\xff\xff") + COLLATION


def encode_value(decl, value):
    decl = decl.lower()
    if decl.startswith("bigint") or "int" in decl:
        size = 8 if decl.startswith("bigint") else 4
        return b"\x00" if value is None else bytes([size]) + struct.pack("<q" if size == 8 else "<i", int(value))
    if decl.startswith("float") or decl.startswith("real"):
        return b"\x00" if value is None else b"\x08" + struct.pack("<d", float(value))
    data = None
    if value is not None:
        data = value if isinstance(value, bytes) else str(value).encode("utf-16-le")
    if "binary" in decl and re.search(r"\d", decl) or re.match(r"n?varchar\(\d", decl):
        return b"\xff\xff" if data is None else struct.pack("<H", len(data)) + data
    return plp(data)


def value_decl(value):
    if isinstance(value, int):
        return "int" if -2**31 <= value < 2**31 else "bigint"
    if isinstance(value, float):
        return "float"
    if isinstance(value, bytes):
        return "varbinary(max)"
    return "nvarchar(max)"


def result_set(columns, rows, table="", flags=None):
    """columns: [(name, declared type)]"""
    meta = struct.pack("<BH", 0x81, len(columns))
    for i, (name, decl) in enumerate(columns):
        meta += struct.pack("<IH", 0, (flags[i] if flags else 0) | 0x01) + type_info(decl, table) + b_varchar(name)
    for row in rows:
        meta += b"\xd1" + b"".join(encode_value(decl, v) for (_, decl), v in zip(columns, row))
    return meta


# ---- values sent by the client, in RPC parameters and in a bulk load ----

FIXED = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x3B: 4, 0x3E: 8}


def read_type(b, p, in_metadata):
    t = b[p]
    p += 1
    if t in FIXED:
        return (t, FIXED[t]), p
    if t in (0x26, 0x68, 0x6D, 0x6F):  # INTN, BITN, FLTN, DATETIMN
        return (t, b[p]), p + 1
    if t in (0x6A, 0x6C):  # DECIMALN, NUMERICN: length, precision, scale; the scale is kept
        return (t, b[p + 2]), p + 3
    if t in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR, NCHAR, VARCHAR, CHAR
        return (t, u16(b, p)), p + 7
    if t in (0xA5, 0xAD):  # VARBINARY, BINARY
        return (t, u16(b, p)), p + 2
    if t in (0x22, 0x23, 0x63):  # IMAGE, TEXT, NTEXT
        p += 4 + (0 if t == 0x22 else 5)
        if in_metadata:  # the table name of a bulk load, as one US_VARCHAR
            p += 2 + 2 * u16(b, p)
        return (t, 0), p
    raise SqlError(50000, "tds_server: unsupported type 0x%02x" % t)


def decode(t, data, scale=0):
    if t in (0xE7, 0xEF, 0x63):
        return data.decode("utf-16-le")
    if t in (0xA7, 0xAF, 0x23):
        return data.decode("cp1252")
    if t in (0xA5, 0xAD, 0x22):
        return bytes(data)
    if t == 0x6F:  # days since 1900-01-01, then 1/300 s since midnight
        days, ticks = struct.unpack("<iI", data)
        when = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
        return when.strftime("%Y-%m-%d %H:%M:%S.%f")[:23]
    if t in (0x6A, 0x6C):  # a sign byte (1 for positive), then the integer of scale decimal places
        return str(decimal.Decimal("%s%de-%d" % ("" if data[0] else "-", int.from_bytes(data[1:], "little"), scale)))
    if t in (0x6D, 0x3E, 0x3B):
        return struct.unpack("<d" if len(data) == 8 else "<f", data)[0]
    return int.from_bytes(data, "little", signed=t not in (0x30, 0x32, 0x68))


def read_value(b, p, ti, in_row):
    t, size = ti
    if t in FIXED:
        return decode(t, b[p:p + size]), p + size
    if t in (0x26, 0x68, 0x6D, 0x6F, 0x6A, 0x6C):
        n = b[p]
        return (decode(t, b[p + 1:p + 1 + n], size) if n else None), p + 1 + n
    if t in (0x22, 0x23, 0x63):
        if in_row:  # text pointer and timestamp come first in a row
            if b[p] == 0:
                return None, p + 1
            p += 1 + b[p] + 8
        n = u32(b, p)
        return (None, p + 4) if n == 0xFFFFFFFF else (decode(t, b[p + 4:p + 4 + n]), p + 4 + n)
    if size == 0xFFFF:  # PLP
        total = struct.unpack_from("<Q", b, p)[0]
        p += 8
        if total == 0xFFFFFFFFFFFFFFFF:
            return None, p
        data = b""
        while True:
            n = u32(b, p)
            p += 4
            if n == 0:
                return decode(t, data), p
            data += b[p:p + n]
            p += n
    n = u16(b, p)
    return (None, p + 2) if n == 0xFFFF else (decode(t, b[p + 2:p + 2 + n]), p + 2 + n)


# ---- one TCP connection is one session ----

class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.database = "master"
        self.packet_size = 4096
        self.identity_insert = None  # the table with IDENTITY_INSERT ON
        self.bulk = None  # (table, columns) announced by "insert bulk"

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def read_message(self):
        payload = b""
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            body = self.recv_exact(struct.unpack(">H", header[2:4])[0] - 8)
            if body is None:
                return None, None
            payload += body
            if header[1] & 0x01:
                return header[0], payload

    def send(self, payload, kind=0x04):
        step = self.packet_size - 8
        for i in range(0, max(len(payload), 1), step):
            part = payload[i:i + step]
            last = 1 if i + step >= len(payload) else 0
            self.request.sendall(struct.pack(">BBHHBB", kind, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        while True:
            kind, data = self.read_message()
            if kind is None:
                return
            try:
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    self.send(self.login(data))
                elif kind == 0x01:
                    self.send(self.batch(data[u32(data, 0):].decode("utf-16-le")))
                elif kind == 0x03:
                    self.send(self.rpc(data))
                elif kind == 0x07:
                    self.send(self.bulk_load(data))
                elif kind == 0x06:
                    self.send(done(0x20))
                else:
                    self.send(error(50000, "tds_server: unsupported message %d" % kind) + done(0x02))
            except SqlError as e:
                self.send(error(e.number, str(e)) + done(0x02))

    def prelogin(self):
        options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
        offset = 5 * len(options) + 1
        head, body = b"", b""
        for opt, value in options:
            head += struct.pack(">BHH", opt, offset + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, data):
        self.packet_size = max(512, min(32767, u32(data, 8)))
        ib, cch = u16(data, 68), u16(data, 70)
        if cch:
            self.database = data[ib:ib + 2 * cch].decode("utf-16-le")
        env = token(0xE3, b"\x01" + b_varchar(self.database) + b_varchar("master"))
        env += token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
        env += token(0xE3, b"\x04" + b_varchar(str(self.packet_size)) + b_varchar("4096"))
        ack = token(0xAD, b"\x01" + bytes([0x74, 0, 0, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([15, 0, 0x07, 0xD0]))
        return env + ack + done()

    def rpc(self, data):
        p = u32(data, 0)
        if u16(data, p) != 0xFFFF or u16(data, p + 2) != 10:
            raise SqlError(2812, "tds_server: only sp_executesql is served")
        p += 6
        params = []
        while p < len(data):
            n = data[p]
            name = data[p + 1:p + 1 + 2 * n].decode("utf-16-le")
            ti, p = read_type(data, p + 2 + 2 * n, False)
            value, p = read_value(data, p, ti, False)
            params.append((name, value))
        args = {name.lstrip("@"): value for name, value in params[2:]}
        try:
            out = self.execute(params[0][1], args, 0xFF)
            return out + b"\x79" + struct.pack("<i", 0) + done(0, 0, 0xFE)
        except SqlError as e:
            return error(e.number, str(e)) + b"\x79" + struct.pack("<i", 1) + done(0x02, 0, 0xFE)

    def batch(self, sql):
        meta = re.search(r"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", sql)
        if meta:
            return self.bulk_metadata(table_name(meta.group(1)))
        if re.match(r"\s*insert\s+bulk\s", sql, re.I):
            return self.insert_bulk(sql)
        return self.execute(sql, {}, 0xFD)

    def set_identity_insert(self, table):
        """Turns IDENTITY_INSERT on for table, as SET IDENTITY_INSERT table ON does."""
        if self.identity_insert and self.identity_insert.lower() != table.lower():
            raise SqlError(8107, "表 '%s.dbo.%s' 的 IDENTITY_INSERT 已经为 ON。无法对表 '%s' 执行 SET 操作。" % (self.database, self.identity_insert, table))
        self.identity_insert = table

    def execute(self, sql, args, tok):
        sql = sql.strip().rstrip(";")
        m = re.match(r"set\s+identity_insert\s+(\S+)\s+(on|off)$", sql, re.I)
        if m:
            table = table_name(m.group(1))
            if m.group(2).lower() == "on":
                self.set_identity_insert(table)
            elif self.identity_insert and self.identity_insert.lower() == table.lower():
                self.identity_insert = None
            return done(0, 0, tok)
        if re.match(r"set\s", sql, re.I):
            return done(0, 0, tok)
        m = re.match(r"create\s+table\s+(\S+)\s*\(", sql, re.I)
        if m:
            column = re.search(r"([\w\[\]]+)\s+\w+\s+identity\s*(\(\s*\d+\s*,\s*\d+\s*\))?(\s+primary\s+key)?", sql, re.I)
            if column:
                IDENTITY[table_name(m.group(1)).lower()] = column.group(1).strip("[]")
                sql = sql[:column.start()] + column.group(1) + " INTEGER PRIMARY KEY AUTOINCREMENT" + sql[column.end():]
        m = re.match(r"update\s+(\S+)\s+set\s+(.*?)\s+where\s", sql, re.I | re.S)
        if m:
            identity = IDENTITY.get(table_name(m.group(1)).lower(), "").lower()
            for assignment in m.group(2).split(","):
                column = assignment.split("=")[0].strip().strip("[]")
                if column.lower() == identity:
                    raise SqlError(8102, "无法更新标识列 '%s'。" % column)
        sql = re.sub(r"\bN'", "'", re.sub(r"(\[dbo\]|\bdbo)\.", "", sql, flags=re.I))
        with DB_LOCK:
            try:
                cursor = DB.execute(sql, args)
                rows = cursor.fetchall()
            except sqlite3.Error as e:
                raise SqlError(50000, str(e))
            if cursor.description is None:
                return done(0, max(cursor.rowcount, 0), tok)
        columns = []
        for i, d in enumerate(cursor.description):
            first = next((row[i] for row in rows if row[i] is not None), None)
            columns.append((d[0] or "", value_decl(first)))
        return result_set(columns, rows) + done(0, len(rows), tok)

    def table_columns(self, table):
        with DB_LOCK:
            columns = DB.execute("select name, type from pragma_table_info(?)", (table,)).fetchall()
        if not columns:
            raise SqlError(208, "对象名 'dbo.%s' 无效。" % table)
        return columns

    def bulk_metadata(self, table):
        """The three result sets that SqlBulkCopy asks for before a bulk load."""
        columns = self.table_columns(table)
        identity = IDENTITY.get(table.lower(), "").lower()
        out = result_set([("", "int")], [(0,)]) + done(0x01, 1)
        flags = [0x10 if name.lower() == identity else 0x08 for name, _ in columns]
        out += result_set(columns, [], table, flags) + done(0x01, 0)
        collations = [(i + 1, name, None, None) for i, (name, _) in enumerate(columns)]
        out += result_set([("colid", "int"), ("name", "nvarchar(128)"), ("tds_collation_100", "binary(5)"), ("collation_name", "nvarchar(128)")], collations)
        return out + done(0, len(columns))

    def insert_bulk(self, sql):
        m = re.match(r"insert\s+bulk\s+(\S+)\s*\((.*)\)", sql, re.I | re.S)
        table = table_name(m.group(1))
        names = [n.replace("]]", "]") for n in re.findall(r"\[((?:[^\]]|\]\])+)\]\s+\w", m.group(2))]
        identity = IDENTITY.get(table.lower(), "").lower()
        if any(n.lower() == identity for n in names):
            self.set_identity_insert(table)
        self.bulk = table
        return done()

    def bulk_load(self, data):
        table, self.bulk = self.bulk, None
        count = u16(data, 1)
        p, names, types = 3, [], []
        for _ in range(count):
            ti, p = read_type(data, p + 6, True)
            n = data[p]
            names.append(data[p + 1:p + 1 + 2 * n].decode("utf-16-le"))
            types.append(ti)
            p += 1 + 2 * n
        rows = []
        while data[p] == 0xD1:
            p += 1
            row = []
            for ti in types:
                value, p = read_value(data, p, ti, True)
                row.append(value)
            rows.append(row)
        sql = "insert into [%s] (%s) values (%s)" % (table.replace("]", "]]"), ",".join("[%s]" % n.replace("]", "]]") for n in names), ",".join("?" * len(names)))
        with DB_LOCK:
            try:
                DB.executemany(sql, rows)
            except sqlite3.Error as e:
                raise SqlError(50000, str(e))
        return done(0, len(rows))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    Server(("127.0.0.1", int(sys.argv[1])), Session).serve_forever()
