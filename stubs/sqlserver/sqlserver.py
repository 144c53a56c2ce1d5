#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server: speaks enough TDS 7.4 for Mono's System.Data.SqlClient and keeps
each database in a SQLite file.

    python3 sqlserver.py --port P --data DIR --password PW

Logins: any user with the password PW; a database that does not exist is refused. Each database is
DIR/<name>.sqlite, or the file that CREATE DATABASE ... ON (FILENAME = '...') names; DIR/catalog.json
lists them. It serves what the updater (Program.cs, DatabaseInfo) and the Solvorio stand-ins send:
- SQL batches and sp_executesql with parameters; several statements in one batch without semicolons;
- select/insert/update/delete, with T-SQL turned into SQLite: [name], + on strings, @@IDENTITY,
  GETDATE() (at datetime's 1/300 s), N'...', DELETE t WHERE, int identity(1,1) [not null] [primary key];
- sys.databases and sys.tables (name), computed from the catalog and the database file;
- CREATE DATABASE [name] [ON (... FILENAME = '...')], RESTORE DATABASE [name] FROM DISK = N'file'
  (copies the backup file);
- CREATE PROCEDURE name @params AS [BEGIN] statements [RETURN expr] [END], called through RPC with
  named parameters; RETURN gives the procedure's return value.
Result columns: int, nvarchar, datetime (text stored as 'YYYY-MM-DD HH:MM:SS.mmm') and binary.
"""
import argparse
import datetime
import json
import os
import re
import shutil
import socketserver
import sqlite3
import struct
import threading

COLLATION = bytes.fromhex('0904d00034')
DATETIME_TEXT = re.compile(r'^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$')
BASE_DATE = datetime.datetime(1900, 1, 1)
KEYWORDS = ('select', 'insert', 'update', 'delete', 'create', 'drop', 'return', 'restore')


class SqlError(Exception):
    def __init__(self, message, number=50000, klass=16):
        super().__init__(message)
        self.number, self.klass = number, klass


class Catalog:
    """The databases: name -> SQLite file, kept in DIR/catalog.json."""

    def __init__(self, data):
        self.data, self.lock = data, threading.Lock()
        self.file = os.path.join(data, 'catalog.json')
        self.paths = json.load(open(self.file)) if os.path.exists(self.file) else {}

    def path(self, name):
        return next((p for n, p in self.paths.items() if n.lower() == name.lower() and os.path.exists(p)), None)

    def names(self):
        return ['master'] + [n for n in self.paths if self.path(n)]

    def add(self, name, path):
        with self.lock:
            if self.path(name):
                raise SqlError("Database '%s' already exists." % name, 1801)
            self.paths[name] = path or os.path.join(self.data, name + '.sqlite')
            sqlite3.connect(self.paths[name]).close()
            with open(self.file, 'w') as f:
                json.dump(self.paths, f)
            return self.paths[name]


def ticks_to_text(days, ticks):
    moment = BASE_DATE + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
    return moment.strftime('%Y-%m-%d %H:%M:%S.%f')[:23]


def text_to_ticks(text):
    moment = datetime.datetime.strptime(text, '%Y-%m-%d %H:%M:%S.%f')
    since = moment - BASE_DATE
    return since.days, round((since.seconds * 1000 + since.microseconds / 1000) * 0.3)


def getdate():
    since = datetime.datetime.now() - BASE_DATE
    return ticks_to_text(since.days, round((since.seconds * 1000 + since.microseconds / 1000) * 0.3))


def split_statements(sql):
    """Statements of a batch: split at semicolons and before lines that start with a statement keyword."""
    statements, current = [], []
    for line in re.split(r'(?<=\n)|;', sql):
        if line.strip().split('(')[0].split(' ')[0].lower() in KEYWORDS and ''.join(current).strip():
            statements.append(''.join(current))
            current = []
        current.append(line)
    statements.append(''.join(current))
    return [s.strip() for s in statements if s.strip()]


def translate(statement):
    """T-SQL to SQLite; string literals are kept as they are."""
    literals = []

    def keep(match):
        literals.append(match.group(1))
        return '\0%d\0' % (len(literals) - 1)

    sql = re.sub(r"(?:\bN)?('(?:[^']|'')*')", keep, statement)
    sql = re.sub(r'\[(\w+)\]', r'"\1"', sql)
    sql = sql.replace('+', '||')
    sql = re.sub(r'@@identity\b', 'last_insert_rowid()', sql, flags=re.I)
    sql = re.sub(r'\bgetdate\(\)', lambda m: "'%s'" % getdate(), sql, flags=re.I)
    sql = re.sub(r'(?<!@)@(\w+)', r':\1', sql)
    sql = re.sub(r'^\s*delete\s+(?!from\b)', 'DELETE FROM ', sql, flags=re.I)
    sql = re.sub(r'\bint\s+identity(\s*\(\s*\d+\s*,\s*\d+\s*\))?(\s+not\s+null)?(\s+primary\s+key)?',
                 'INTEGER PRIMARY KEY AUTOINCREMENT', sql, flags=re.I)
    sql = re.sub(r'\bsys\.databases\b', 'temp.sys_databases', sql, flags=re.I)
    sql = re.sub(r'\bsys\.tables\b', "(select name from sqlite_master where type = 'table')", sql, flags=re.I)
    return re.sub('\0(\\d+)\0', lambda m: literals[int(m.group(1))], sql)


class Session:
    """One client connection: its database and what it runs there."""

    def __init__(self, server, database):
        self.server, self.database = server, database
        path = server.catalog.path(database) if database.lower() != 'master' else ':memory:'
        self.db = sqlite3.connect(path, timeout=30, isolation_level=None)

    def execute(self, sql, params):
        """Runs a batch; returns [(columns, rows, count)] and the value of a RETURN (or None)."""
        results = []
        if re.match(r'\s*create\s+proc(edure)?\b', sql, re.I):
            return [self.create_procedure(sql)], None
        for statement in split_statements(sql):
            match = re.match(r'return\b(.*)', statement, re.I | re.S)
            if match:
                return results, self.run(translate('select ' + match.group(1)), params)[1][0][0]
            results.append(self.statement(statement, params))
        return results, None

    def statement(self, statement, params):
        match = re.match(r"create\s+database\s+\[?(\w+)\]?(?:.*?filename\s*=\s*N?'([^']*)')?", statement, re.I | re.S)
        if match:
            self.server.catalog.add(match.group(1), match.group(2))
            return None, [], None
        match = re.match(r"restore\s+database\s+\[?(\w+)\]?\s+from\s+disk\s*=\s*N?'([^']*)'", statement, re.I)
        if match:
            if not os.path.exists(match.group(2)):
                raise SqlError('Cannot open backup device \'%s\'.' % match.group(2), 3201)
            shutil.copyfile(match.group(2), self.server.catalog.add(match.group(1), None))
            return None, [], None
        if re.search(r'\bsys\.databases\b', statement, re.I):
            self.db.execute('create temp table if not exists sys_databases (name text collate nocase)')
            self.db.execute('delete from temp.sys_databases')
            self.db.executemany('insert into temp.sys_databases values (?)', [(n,) for n in self.server.catalog.names()])
        return self.run(translate(statement), params)

    def run(self, sql, params):
        try:
            cursor = self.db.execute(sql, params)
            rows = cursor.fetchall()
        except sqlite3.Error as error:
            raise SqlError(str(error))
        columns = [d[0] for d in cursor.description] if cursor.description else None
        return columns, rows, (len(rows) if columns else cursor.rowcount)

    def create_procedure(self, sql):
        match = re.match(r'\s*create\s+proc(?:edure)?\s+\[?(\w+)\]?.*?\bas\b\s*(?:begin\b(.*)\bend\s*$|(.*))', sql, re.I | re.S)
        self.db.execute('create table if not exists __procedures (name text primary key collate nocase, body text)')
        self.run('insert into __procedures values (?, ?)', (match.group(1), match.group(2) or match.group(3)))
        return None, [], None

    def call(self, name, params):
        found = self.db.execute("select count(*) from sqlite_master where name = '__procedures'").fetchone()[0] and \
            self.db.execute('select body from __procedures where name = ?', (name,)).fetchone()
        if not found:
            raise SqlError("Could not find stored procedure '%s'." % name, 2812)
        return self.execute(found[0], params)


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def value(self):
        """A parameter value with its type info: the datetime, nvarchar and image that the callers send."""
        kind = self.unpack('B')
        if kind == 0x6F:  # datetime
            self.take(1)
            return ticks_to_text(*struct.unpack('<iI', self.take(8))) if self.unpack('B') else None
        if kind == 0xE7:  # nvarchar: max length, collation, value
            self.take(7)
            length = self.unpack('<H')
            return None if length == 0xFFFF else self.take(length).decode('utf-16-le')
        if kind == 0x22:  # image: max length, value
            self.take(4)
            length = self.unpack('<I')
            return None if length == 0xFFFFFFFF else self.take(length)
        raise SqlError('Parameter type %02x is not supported.' % kind)


def token_done(status, count, token=0xFD, select=False):
    counted = 0x10 if count is not None and count >= 0 else 0
    return struct.pack('<BHHQ', token, status | counted, 0xC1 if select else 0xC3, max(count or 0, 0))


def token_error(error):
    text = str(error).encode('utf-16-le')
    body = struct.pack('<iBBH', error.number, 1, error.klass, len(text) // 2) + text + b'\0\0' + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def plp(raw):
    return struct.pack('<QI', len(raw), len(raw)) + raw + b'\0\0\0\0' if raw else struct.pack('<QI', 0, 0)


def result_set(columns, rows):
    kinds = []
    for n in range(len(columns)):
        values = [r[n] for r in rows if r[n] is not None]
        kind = type(values[0]) if values else int
        if kind is str and all(DATETIME_TEXT.match(v) for v in values if isinstance(v, str)):
            kind = datetime.datetime
        kinds.append(kind)
    out = struct.pack('<BH', 0x81, len(columns))
    for name, kind in zip(columns, kinds):
        info = {int: b'\x26\x04', datetime.datetime: b'\x6f\x08', str: b'\xe7\xff\xff' + COLLATION}.get(kind, b'\xa5\xff\xff')
        text = (name or '').encode('utf-16-le')
        out += struct.pack('<IH', 0, 9) + info + bytes([len(text) // 2]) + text
    for row in rows:
        out += b'\xd1'
        for value, kind in zip(row, kinds):
            if kind in (int, datetime.datetime):
                if value is None:
                    out += b'\0'
                elif kind is int:
                    out += b'\x04' + struct.pack('<i', value)
                else:
                    out += b'\x08' + struct.pack('<iI', *text_to_ticks(value))
            elif value is None:
                out += b'\xff' * 8
            else:
                out += plp(value.encode('utf-16-le') if isinstance(value, str) else bytes(value))
    return out


class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        kind, payload = None, b''
        while True:
            header = self.receive(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            payload += self.receive(length - 8) or b''
            if status & 1:
                return kind, payload

    def receive(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        size = 4096 - 8
        for n, pos in enumerate(range(0, max(len(payload), 1), size)):
            part = payload[pos:pos + size]
            last = pos + size >= len(payload)
            self.request.sendall(struct.pack('>BBHHBB', 4, 1 if last else 0, len(part) + 8, 0, (n + 1) % 256, 0) + part)

    def handle(self):
        self.session = None
        try:
            while True:
                kind, payload = self.read_message()
                if kind is None:
                    return
                if kind == 0x12:
                    self.send(bytes.fromhex('00000b0006' '0100110001' 'ff' '0f0000000000' '02'))
                elif kind == 0x10:
                    if not self.login(payload):
                        return
                elif kind in (0x01, 0x03):
                    self.send(self.request_reply(kind, Reader(payload, struct.unpack('<I', payload[:4])[0])))
        except (ConnectionError, OSError):
            return

    def login(self, payload):
        def text(offset):
            start, length = struct.unpack('<HH', payload[offset:offset + 4])
            return payload[start:start + length * 2]

        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in text(44)).decode('utf-16-le')
        database = text(68).decode('utf-16-le') or 'master'
        if password != self.server.password:
            error = SqlError("Login failed for user '%s'." % text(40).decode('utf-16-le'), 18456, 14)
        elif database.lower() != 'master' and not self.server.catalog.path(database):
            error = SqlError("Database '%s' does not exist. Make sure that the name is entered correctly." % database, 911)
        else:
            self.session = Session(self.server, database)
            name = 'Microsoft SQL Server'.encode('utf-16-le')
            ack = b'\x01\x74\x00\x00\x04' + bytes([len(name) // 2]) + name + bytes([15, 0, 0, 0])
            self.send(b'\xe3\x08\x00\x07\x05' + COLLATION + b'\x00' + struct.pack('<BH', 0xAD, len(ack)) + ack + token_done(0, None))
            return True
        self.send(token_error(error) + token_done(2, None))
        return False

    def request_reply(self, kind, reader):
        status = None
        try:
            if kind == 0x01:
                results, _ = self.session.execute(reader.data[reader.pos:].decode('utf-16-le'), {})
            else:
                length = reader.unpack('<H')
                name = 'sp_executesql' if length == 0xFFFF and reader.unpack('<H') == 10 else reader.take(length * 2).decode('utf-16-le')
                reader.take(2)
                params, unnamed = {}, []
                while reader.pos < len(reader.data):
                    param = reader.take(reader.unpack('B') * 2).decode('utf-16-le')
                    reader.take(1)
                    value = reader.value()
                    if param:
                        params[param.lstrip('@')] = value
                    else:
                        unnamed.append(value)
                if name.lower() == 'sp_executesql':
                    results, status = self.session.execute(unnamed[0], params)
                else:
                    results, status = self.session.call(name, params)
        except SqlError as error:
            return token_error(error) + token_done(2, None)
        out = b''
        for n, (columns, rows, count) in enumerate(results):
            if columns:
                out += result_set(columns, rows)
            more = kind == 0x03 or n < len(results) - 1
            out += token_done(1 if more else 0, count, 0xFF if kind == 0x03 else 0xFD, bool(columns))
        if kind == 0x03:
            if status is not None:
                out += struct.pack('<Bi', 0x79, int(status))
            out += token_done(0, None, 0xFE)
        return out or token_done(0, None)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    parser.add_argument('--port', type=int, required=True)
    parser.add_argument('--data', required=True)
    parser.add_argument('--password', required=True)
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    server = Server(('127.0.0.1', args.port), Handler)
    server.catalog, server.password = Catalog(args.data), args.password
    server.serve_forever()


if __name__ == '__main__':
    main()
