# Stand-in for SQL Server: speaks the part of its protocol (TDS) that System.Data.SqlClient uses for
# APIVersion (pre-login, login, parameterised call) and runs each statement on a SQLite file.
# python3 stubs/sqlserver.py [PORT] [FILE]   (defaults 1433 and versiones.db)
import os, socket, socketserver, sqlite3, struct, sys

PUERTO = int(sys.argv[1]) if len(sys.argv) > 1 else 1433
ARCHIVO = sys.argv[2] if len(sys.argv) > 2 else "versiones.db"
ESQUEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "versiones.sql")
COLACION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, code page 1252


def texto(s):  # UTF-16LE
    return s.encode("utf-16-le")


def done(estado, filas=0):
    return struct.pack("<BHHQ", 0xFD, estado, 0, filas)


def error(numero, mensaje):
    cuerpo = struct.pack("<iBBH", numero, 1, 16, len(mensaje)) + texto(mensaje) + b"\0\0" + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(cuerpo)) + cuerpo + done(0x02)


def ejecutar(datos):
    """Runs an RPC call of sp_executesql: the statement, its declaration, then its parameters."""
    i = struct.unpack_from("<I", datos)[0] + 6  # ALL_HEADERS, 0xFFFF, procedure number, option flags
    sql, parametros = None, {}
    while i < len(datos):
        n = datos[i]; nombre = datos[i + 1:i + 1 + 2 * n].decode("utf-16-le"); i += 1 + 2 * n
        estado, tipo = datos[i], datos[i + 1]; i += 2 + 2 + 5  # maximum length, collation
        largo = struct.unpack_from("<H", datos, i)[0]; i += 2
        valor = None
        if largo != 0xFFFF:  # 0xFFFF is NULL
            valor = datos[i:i + largo].decode("utf-16-le" if tipo == 0xE7 else "cp1252"); i += largo
        if sql is None: sql = valor
        elif nombre:
            if estado & 0x02:
                return error(8178, f"The parameterized query '{sql}' expects the parameter '{nombre}', which was not supplied.")
            parametros[nombre[1:]] = valor
    try:
        with sqlite3.connect(ARCHIVO) as base:
            return done(0x10, max(base.execute(sql, parametros).rowcount, 0))
    except sqlite3.Error as e:
        return error(50000, str(e))


class Conexion(socketserver.BaseRequestHandler):
    def leer(self):
        datos, ultimo = b"", False
        while not ultimo:
            cabecera = self.request.recv(8, socket.MSG_WAITALL)
            if len(cabecera) < 8: return None, None
            tipo, estado, largo = struct.unpack(">BBH", cabecera[:4])
            datos += self.request.recv(largo - 8, socket.MSG_WAITALL) if largo > 8 else b""
            ultimo = estado & 0x01
        return tipo, datos

    def handle(self):
        while True:
            tipo, datos = self.leer()
            if tipo is None: return
            if tipo == 0x12:  # pre-login: VERSION and ENCRYPTION (not supported)
                respuesta = bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF]) + bytes([15, 0, 0, 0, 0, 0]) + b"\x02"
            elif tipo == 0x10:  # login: collation, LOGINACK, DONE
                nombre = "Stand-in DB"
                programa = bytes([len(nombre)]) + texto(nombre)
                respuesta = struct.pack("<BHBB", 0xE3, 8, 7, 5) + COLACION + b"\0"
                respuesta += struct.pack("<BHB", 0xAD, 1 + 4 + len(programa) + 4, 1) + bytes([0x74, 0, 0, 4]) + programa + bytes([15, 0, 0, 0])
                respuesta += done(0)
            elif tipo == 0x03:
                respuesta = ejecutar(datos)
            else:
                continue
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 0x01, len(respuesta) + 8, 0, 1, 0) + respuesta)


if not os.path.exists(ARCHIVO):
    with sqlite3.connect(ARCHIVO) as base:
        base.executescript(open(ESQUEMA).read())
socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(("localhost", PUERTO), Conexion).serve_forever()
