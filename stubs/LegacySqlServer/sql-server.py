#!/usr/bin/env python3
# Stands in for the SQL Server that holds an earlier ZaldaRen installation's setup database, which the
# engine's LegacyJobReader reads through Microsoft.Data.SqlClient. It speaks TDS 7.4 on 127.0.0.1 as that
# reader opens and queries it: the pre-login answered without encryption, a SQL-login Login7 acknowledged
# with the database its connection string names, then SQL batches and sp_executesql calls (nvarchar and
# uniqueidentifier parameters), run on a SQLite database built at start from the SQL script it is given
# (SQLite's dialect: CREATE TABLE and INSERT, pages as X'...' blobs).
#
#   python3 stubs/LegacySqlServer/sql-server.py <port> <setup.sql>
#
# prints the server as a connection string names it (127.0.0.1,<port>) and serves until its input ends.
# INFORMATION_SCHEMA.COLUMNS lists the script's own tables with SQL Server type names (a BLOB column as
# varbinary); TOP (n) runs as LIMIT n; a uniqueidentifier parameter matches a GUID kept as text in any case.
# Columns declared BIT come back as bit, UNIQUEIDENTIFIER as uniqueidentifier (compared and joined without case,
# as SQL Server's values are), other values as int, bigint, float, nvarchar(max) or varbinary(max); a statement
# SQLite refuses comes back as a SQL error, as does a login other than a SQL login.
import re
import socketserver
import sqlite3
import struct
import sys
import threading
import uuid

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
SERVER = "LegacySqlServer"
SQL_SERVER_TYPES = {
    "bigint", "int", "smallint", "tinyint", "bit", "decimal", "numeric", "money", "smallmoney", "float", "real",
    "date", "datetime", "datetime2", "datetimeoffset", "smalldatetime", "time", "char", "varchar", "text",
    "nchar", "nvarchar", "ntext", "binary", "varbinary", "image", "uniqueidentifier", "xml",
}
TYPE_INFO = {
    "nvarchar": b"\xe7\xff\xff" + COLLATION, "varbinary": b"\xa5\xff\xff", "int": b"\x26\x04",
    "bigint": b"\x26\x08", "bit": b"\x68\x01", "float": b"\x6d\x08", "uniqueidentifier": b"\x24\x10",
}
DB = None
LOCK = threading.Lock()


def data_type(declared):
    """The SQL Server type name INFORMATION_SCHEMA gives for a column SQLite declares so."""
    name = re.split(r"[\s(]", declared.strip(), maxsplit=1)[0].lower()
    upper = declared.upper()
    if name in SQL_SERVER_TYPES:
        return name
    if "INT" in upper:
        return "int"
    if any(part in upper for part in ("CHAR", "CLOB", "TEXT")):
        return "nvarchar"
    if "BLOB" in upper or not upper:
        return "varbinary"
    if any(part in upper for part in ("REAL", "FLOA", "DOUB")):
        return "float"
    return "numeric"


def build(script):
    sqlite3.register_converter("BIT", lambda value: int(value) != 0)
    sqlite3.register_converter("UNIQUEIDENTIFIER", lambda value: uuid.UUID(value.decode()))
    db = sqlite3.connect(":memory:", detect_types=sqlite3.PARSE_DECLTYPES, check_same_thread=False)
    with open(script, encoding="utf-8") as file:
        db.executescript(file.read())
    db.execute("ATTACH ':memory:' AS INFORMATION_SCHEMA")
    db.execute("CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME TEXT COLLATE NOCASE, "
               "COLUMN_NAME TEXT COLLATE NOCASE, DATA_TYPE TEXT, ORDINAL_POSITION INTEGER)")
    tables = db.execute("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'").fetchall()
    for (table,) in tables:
        for position, column, declared in db.execute(
                "SELECT cid + 1, name, type FROM pragma_table_info(?, 'main')", (table,)).fetchall():
            db.execute("INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES (?, ?, ?, ?)",
                       (table, column, data_type(declared), position))
            # SQL Server keeps a uniqueidentifier as a value, not as text: joins on it ignore case.
            if data_type(declared) == "uniqueidentifier":
                db.execute(f'UPDATE "{table}" SET "{column}" = lower("{column}")')
    db.commit()
    return db


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def done(kind, status, command, count):
    return struct.pack("<BHHQ", kind, status, command, count)


def error(message, number=50000, severity=16):
    text = message.encode("utf-16-le")
    return token(0xAA, struct.pack("<iBBH", number, 1, severity, len(text) // 2) + text
                 + b_varchar(SERVER) + b_varchar("") + struct.pack("<i", 1))


def prelogin():
    """VERSION, ENCRYPTION (not supported), INSTOPT (the instance matches) and MARS (off)."""
    options = [(0x00, bytes([16, 0, 0x03, 0xE8, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x04, b"\x00")]
    head, data, start = b"", b"", 5 * len(options) + 1
    for option, value in options:
        head += struct.pack(">BHH", option, start + len(data), len(value))
        data += value
    return head + b"\xff" + data


def login(payload):
    """The answer to a Login7 and the packet size agreed, or no size when the login is refused."""
    size = struct.unpack_from("<I", payload, 8)[0] or 4096

    def text(at):
        offset, length = struct.unpack_from("<HH", payload, at)
        return payload[offset:offset + 2 * length].decode("utf-16-le")

    user, database = text(40), text(68) or "master"
    if payload[25] & 0x80 or not user:
        return error("Login failed: this server takes a SQL Server login (User ID and Password) only.",
                     18456, 14) + done(0xFD, 0x02, 0, 0), None
    acknowledgement = b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("Microsoft SQL Server") + bytes([16, 0, 0x03, 0xE8])
    return (envchange(1, b_varchar(database), b_varchar("master"))
            + envchange(7, bytes([len(COLLATION)]) + COLLATION, b"\x00")
            + token(0xAD, acknowledgement)
            + envchange(4, b_varchar(str(size)), b_varchar("4096"))
            + done(0xFD, 0, 0, 0)), size


def kind_of(values):
    if any(isinstance(value, bytes) for value in values):
        return "varbinary"
    if values and all(isinstance(value, uuid.UUID) for value in values):
        return "uniqueidentifier"
    if values and all(isinstance(value, bool) for value in values):
        return "bit"
    if values and all(isinstance(value, int) for value in values):
        return "int" if all(-2 ** 31 <= value < 2 ** 31 for value in values) else "bigint"
    if values and all(isinstance(value, (int, float)) for value in values):
        return "float"
    return "nvarchar"


def cell(kind, value):
    if kind in ("nvarchar", "varbinary"):  # sent in parts (PLP), as (max) columns are
        if value is None:
            return b"\xff" * 8
        data = value if isinstance(value, bytes) else str(value).encode("utf-16-le" if kind == "nvarchar" else "utf-8")
        return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0\0\0\0"
    if value is None:
        return b"\x00"
    return {"bit": lambda: b"\x01" + bytes([value]), "int": lambda: b"\x04" + struct.pack("<i", value),
            "bigint": lambda: b"\x08" + struct.pack("<q", value), "float": lambda: b"\x08" + struct.pack("<d", value),
            "uniqueidentifier": lambda: b"\x10" + value.bytes_le}[kind]()


def rows_answer(names, rows):
    """COLMETADATA and a ROW token for each row."""
    kinds = [kind_of([row[index] for row in rows if row[index] is not None]) for index in range(len(names))]
    out = [b"\x81" + struct.pack("<H", len(names))]
    out += [struct.pack("<IH", 0, 0x0001) + TYPE_INFO[kind] + b_varchar(name) for name, kind in zip(names, kinds)]
    out += [b"\xd1" + b"".join(cell(kind, value) for kind, value in zip(kinds, row)) for row in rows]
    return b"".join(out)


def run(sql, parameters, guids):
    """Runs a statement on the database: TOP (n) as LIMIT n, a GUID parameter compared without case."""
    top = re.search(r"\bTOP\s*\(\s*(\d+)\s*\)", sql, re.IGNORECASE)
    if top:
        sql = (sql[:top.start()] + sql[top.end():]).rstrip().rstrip(";") + " LIMIT " + top.group(1)
    for name in guids:
        sql = re.sub("@" + re.escape(name) + r"\b", lambda match: match.group(0) + " COLLATE NOCASE", sql)
    with LOCK:
        cursor = DB.execute(sql, parameters)
        rows = cursor.fetchall()
    names = [column[0] for column in cursor.description or []]
    return names, rows


def plp(payload, at):
    total = struct.unpack_from("<Q", payload, at)[0]
    at += 8
    if total == 0xFFFFFFFFFFFFFFFF:
        return None, at
    data = b""
    while (length := struct.unpack_from("<I", payload, at)[0]) > 0:
        data += payload[at + 4:at + 4 + length]
        at += 4 + length
    return data, at + 4


def executesql(payload):
    """The statement, its parameters and the names of its uniqueidentifier parameters in an sp_executesql call."""
    at = struct.unpack_from("<I", payload)[0]  # past ALL_HEADERS
    length = struct.unpack_from("<H", payload, at)[0]
    if length == 0xFFFF:
        procedure, at = struct.unpack_from("<H", payload, at + 2)[0], at + 4
    else:
        procedure, at = payload[at + 2:at + 2 + 2 * length].decode("utf-16-le").lower(), at + 2 + 2 * length
    if procedure not in (10, "sp_executesql"):
        raise ValueError(f"Could not find stored procedure '{procedure}'.")
    at += 2  # option flags
    values, guids = [], []
    while at < len(payload):
        name = payload[at + 1:at + 1 + 2 * payload[at]].decode("utf-16-le")
        at += 1 + 2 * payload[at] + 1  # name, status flags
        kind, at = payload[at], at + 1
        if kind == 0xE7:  # nvarchar: maximum length, collation, value
            if struct.unpack_from("<H", payload, at)[0] == 0xFFFF:
                data, at = plp(payload, at + 7)
            else:
                length, at = struct.unpack_from("<H", payload, at + 7)[0], at + 9
                data = None if length == 0xFFFF else payload[at:at + length]
                at += len(data or b"")
            values.append((name, None if data is None else data.decode("utf-16-le")))
        elif kind == 0x24:  # uniqueidentifier: maximum length, value length, value
            length, at = payload[at + 1], at + 2
            values.append((name, str(uuid.UUID(bytes_le=payload[at:at + length])) if length else None))
            guids.append(name.lstrip("@"))
            at += length
        else:
            raise ValueError(f"Parameter {name} has a type (0x{kind:02X}) this server does not take.")
    return values[0][1], {name.lstrip("@"): value for name, value in values[2:]}, guids


class Session(socketserver.BaseRequestHandler):
    def exactly(self, count):
        data = b""
        while len(data) < count:
            part = self.request.recv(count - len(data))
            if not part:
                return None
            data += part
        return data

    def receive(self):
        """The next message's type and payload, its packets joined; None when the client has gone."""
        payload = b""
        while (header := self.exactly(8)) is not None:
            body = self.exactly(struct.unpack(">H", header[2:4])[0] - 8)
            if body is None:
                return None
            payload += body
            if header[1] & 0x01:  # end of message
                return header[0], payload
        return None

    def send(self, payload, size):
        parts = [payload[at:at + size - 8] for at in range(0, len(payload), size - 8)] or [b""]
        self.request.sendall(b"".join(
            struct.pack(">BBHHBB", 0x04, 1 if number == len(parts) else 0, len(part) + 8, 0, number % 256, 0) + part
            for number, part in enumerate(parts, 1)))

    def handle(self):
        message = self.receive()
        if not message or message[0] != 0x12:
            return
        self.send(prelogin(), 4096)
        message = self.receive()
        if not message or message[0] != 0x10:
            return
        answer, size = login(message[1])
        self.send(answer, 4096)
        while size and (message := self.receive()) is not None:
            kind, payload = message
            if kind == 0x06:  # attention: acknowledged
                self.send(done(0xFD, 0x20, 0, 0), size)
                continue
            try:
                if kind == 0x01:
                    names, rows = run(payload[struct.unpack_from("<I", payload)[0]:].decode("utf-16-le"), {}, [])
                elif kind == 0x03:
                    names, rows = run(*executesql(payload))
                else:
                    raise ValueError(f"This server takes SQL batches and sp_executesql only (packet type 0x{kind:02X}).")
            except (sqlite3.Error, ValueError, IndexError, struct.error) as refused:
                self.send(error(str(refused)) + done(0xFE if kind == 0x03 else 0xFD, 0x02, 0, 0), size)
                continue
            answer = rows_answer(names, rows) if names else b""
            if kind == 0x03:
                answer += done(0xFF, 0x10, 0xC1, len(rows)) + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0, 0xE0, 0)
            else:
                answer += done(0xFD, 0x10, 0xC1, len(rows))
            self.send(answer, size)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global DB
    if len(sys.argv) != 3:
        print("usage: sql-server.py <port> <setup.sql>", file=sys.stderr)
        return 2
    DB = build(sys.argv[2])
    server = Server(("127.0.0.1", int(sys.argv[1])), Session)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    print(f"127.0.0.1,{server.server_address[1]}", flush=True)
    for _ in sys.stdin:
        pass
    server.shutdown()
    return 0


if __name__ == "__main__":
    sys.exit(main())
