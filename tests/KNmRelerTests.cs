/*
 * Runs every KNmReler call against a Servidor hosted in this process. xUnit makes a new instance
 * per test, and the constructor picks a free loopback port, starts the host there with user admin
 * and password clave, and logs the client in, so each test starts with an open session. Servidor's
 * SQLite database is static and created once, so tables outlive hosts and tests in one process,
 * and each test uses its own table name. Reiniciar restarts the host on the same port, and server
 * faults reach the tests as COMException.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmRelerServer;
using Xunit;

namespace KNmRelerBD.Tests
{
    /// <summary>
    /// Every test goes through KNmReler as the COM client does, against the stand-in application
    /// server started in this process on a free loopback port.
    /// </summary>
    public class KNmRelerTests : IDisposable
    {
        /// <summary>
        /// Reused by Reiniciar, so a restarted host listens where the client already points.
        /// </summary>
        private readonly int puerto;
        private ServiceHost host;
        private readonly KNmReler reler = new KNmReler();
        private object datos;
        private string error;
        /// <summary>
        /// OwnerData for the AS_* calls; AS_Execute writes the affected row count here.
        /// </summary>
        private object propietario;

        public KNmRelerTests()
        {
            // Port 0 makes the system pick a free port; stopping the listener leaves that port for
            // Iniciar to bind.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            host = Servidor.Iniciar(puerto, "admin", "clave");
            Conectar();
        }

        /// <summary>
        /// Reconexion calls this again to open a new session once a channel is broken.
        /// </summary>
        private void Conectar()
        {
            reler.Set_Appserver("localhost", puerto.ToString());
            Assert.Equal(0, reler.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
        }

        public void Dispose()
        {
            host.Abort();
        }

        private void Sql(string sql, params object[] valores)
        {
            object[] entrada = new object[valores.Length + 1];
            entrada[0] = sql;
            valores.CopyTo(entrada, 1);
            Assert.Equal(0, reler.EjecutarSQL(entrada, out datos, out error));
        }

        private void Reiniciar(string clave)
        {
            host.Abort();
            host = Servidor.Iniciar(puerto, "admin", clave);
        }

        [Fact]
        public void Login()
        {
            Assert.Equal(new object[] { "admin" }, datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void Login_reglas()
        {
            KNmReler otro = new KNmReler();
            otro.Set_Appserver("localhost", puerto.ToString());
            // Before login, the server's fault reaches the caller as a COMException carrying its
            // text.
            COMException antes = Assert.Throws<COMException>(() => otro.BuscarFechaServidor());
            Assert.Contains("Sesión no iniciada", antes.Message);
            // A wrong password returns 1 with the reason in error instead of throwing.
            Assert.Equal(1, otro.ProgramLogin(new object[] { "admin", "mala" }, out datos, out error));
            Assert.Equal("Usuario o clave no válidos", error);

            // Mono's CreateChannel connects at once, so the stand-in stops after Set_Appserver.
            host.Abort();
            // With no server, login still returns 1 rather than throwing.
            Assert.Equal(1, otro.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void AS_GetProviderNames()
        {
            Sql("CREATE TABLE NOMBRES (ID INTEGER)");
            // Every table is listed, including PROGRAMAS, RMT and other tests' tables, so only
            // membership is checked.
            Assert.Contains("NOMBRES", ((string)reler.AS_GetProviderNames()).Split(';'));
        }

        [Fact]
        public void AS_GetRecords()
        {
            Sql("CREATE TABLE REGISTROS (ID INTEGER, NOMBRE TEXT)");
            Sql("INSERT INTO REGISTROS VALUES (@p0, @p1), (@p2, @p3)", 1, "Ana", 2, "Luis");
            int filas;
            object parametros = DBNull.Value;
            string paquete = (string)reler.AS_GetRecords("REGISTROS", -1, out filas, 0, null, ref parametros, ref propietario);
            Assert.Equal(2, filas);
            Assert.Contains("<NOMBRE>Ana</NOMBRE>", paquete);
            Assert.Contains("<NOMBRE>Luis</NOMBRE>", paquete);
        }

        [Fact]
        public void AS_GetRecords_argumentos()
        {
            Sql("CREATE TABLE ARGUMENTOS (ID INTEGER, NOMBRE TEXT)");
            Sql("INSERT INTO ARGUMENTOS VALUES (1, 'Ana'), (2, 'Luis'), (3, 'Eva')");
            int filas;
            object parametros = 2;
            // A single non-array Params value binds as @p0, so ID >= 2 leaves Luis and Eva; the
            // call leaves parametros as an empty string.
            string paquete = (string)reler.AS_GetRecords("", -1, out filas, 0, "SELECT * FROM ARGUMENTOS WHERE ID >= @p0", ref parametros, ref propietario);
            Assert.Equal(2, filas);
            Assert.DoesNotContain("Ana", paquete);
            Assert.Equal("", parametros);
            // Count 1 makes the server remove rows from index 1 until one is left: of the three
            // rows, only Ana remains.
            paquete = (string)reler.AS_GetRecords("ARGUMENTOS", 1, out filas, 0, "", ref parametros, ref propietario);
            Assert.Equal(1, filas);
            Assert.Contains("Ana", paquete);
            Assert.DoesNotContain("Luis", paquete);
        }

        [Fact]
        public void AS_GetParams()
        {
            Sql("CREATE TABLE COLUMNAS (ID INTEGER, NOMBRE TEXT)");
            Assert.Equal("ID;NOMBRE", reler.AS_GetParams("COLUMNAS", ref propietario));
        }

        [Fact]
        public void AS_RowRequest()
        {
            Sql("CREATE TABLE FILAS (NOMBRE TEXT)");
            Sql("INSERT INTO FILAS VALUES ('Ana'), ('Luis')");
            // Row matches SQLite's rowid, which numbers this new table's inserts from 1, so 2
            // selects Luis.
            string paquete = (string)reler.AS_RowRequest("FILAS", 2, 0, ref propietario);
            Assert.Contains("<NOMBRE>Luis</NOMBRE>", paquete);
            Assert.DoesNotContain("Ana", paquete);
        }

        [Fact]
        public void AS_DataRequest()
        {
            Sql("CREATE TABLE CUENTA (ID INTEGER)");
            Sql("INSERT INTO CUENTA VALUES (1), (2), (3)");
            // DBNull.Value as Data gives the count as an int; a plain 5 throws
            // InvalidCastException, not the COMException of a server fault.
            Assert.Equal(3, reler.AS_DataRequest("CUENTA", DBNull.Value));
            Assert.Throws<InvalidCastException>(() => reler.AS_DataRequest("CUENTA", 5));
        }

        [Fact]
        public void AS_ApplyUpdates()
        {
            Sql("CREATE TABLE CAMBIOS (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
            // WriteXml needs a table name.
            DataTable delta = new DataTable("Delta");
            delta.Columns.Add("ID", typeof(long));
            delta.Columns.Add("NOMBRE", typeof(string));
            delta.Rows.Add(1L, "Ana");
            delta.Rows.Add(2L, "Luis");
            int errores;
            // No row fails, so ErrorCount is 0 and the result is DBNull.Value; MaxErrors -1 never
            // stops the loop early.
            Assert.Equal(DBNull.Value, reler.AS_ApplyUpdates("CAMBIOS", Paquete(delta), -1, out errores, ref propietario));
            Assert.Equal(0, errores);
            Assert.Equal(2, reler.AS_DataRequest("CAMBIOS", DBNull.Value));

            // Row 0 keeps ID 1, which now clashes with the primary key, while row 1 becomes ID 3:
            // that gives one error, one insert, 3 rows, and the error text as the result.
            delta.Rows[1][0] = 3L;
            object resultado = reler.AS_ApplyUpdates("CAMBIOS", Paquete(delta), -1, out errores, ref propietario);
            Assert.Equal(1, errores);
            Assert.IsType<string>(resultado);
            Assert.Equal(3, reler.AS_DataRequest("CAMBIOS", DBNull.Value));
        }

        private static string Paquete(DataTable tabla)
        {
            StringWriter texto = new StringWriter();
            tabla.WriteXml(texto, XmlWriteMode.WriteSchema);
            return texto.ToString();
        }

        [Fact]
        public void AS_Execute()
        {
            Sql("CREATE TABLE EJECUTAR (ID INTEGER, NOMBRE TEXT)");
            Sql("INSERT INTO EJECUTAR VALUES (1, 'Ana'), (2, 'Luis')");
            object parametros = 2;
            // 2 binds as @p0, and propietario receives the affected row count, 1.
            reler.AS_Execute("", "UPDATE EJECUTAR SET NOMBRE = 'Eva' WHERE ID = @p0", ref parametros, ref propietario);
            Assert.Equal(1, propietario);
            // Generic returns the row count and the first row; SQLite integers arrive as long,
            // hence 2L.
            Assert.Equal(1, reler.Generic(new object[] { "SELECT ID FROM EJECUTAR WHERE NOMBRE = 'Eva'" }, out datos));
            Assert.Equal(new object[] { 2L }, datos);
        }

        [Fact]
        public void Generic()
        {
            Sql("CREATE TABLE GENERICA (ID INTEGER, NOMBRE TEXT)");
            Sql("INSERT INTO GENERICA VALUES (1, 'Ana'), (2, NULL), (3, 'Eva')");
            // IDs 2 and 3 match, so 2 is returned; datos is the first row by ID, with NULL turned
            // into null.
            Assert.Equal(2, reler.Generic(new object[] { "SELECT ID, NOMBRE FROM GENERICA WHERE ID >= @p0 ORDER BY ID", 2 }, out datos));
            Assert.Equal(new object[] { 2L, null }, datos);
        }

        [Fact]
        public void BuscarFechaServidor()
        {
            Assert.InRange(reler.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_y_BuscarPathProgramaArreglo()
        {
            Sql("INSERT INTO PROGRAMAS (CODIGO, RUTA) VALUES ('NOMINA', '/opt/nomina')");
            reler.ActualizarSalidas("NOMINA");
            reler.ActualizarSalidas("NOMINA");
            // SALIDAS starts at its default 0, so two calls leave 2.
            Sql("SELECT SALIDAS FROM PROGRAMAS WHERE CODIGO = 'NOMINA'");
            Assert.Equal(new object[] { 2L }, datos);
            // Each code maps in order to RUTA, a space and the parameters, or "" when the code is
            // unknown.
            reler.BuscarPathProgramaArreglo(new object[] { "NOMINA", "OTRO" }, "-x", "A", "admin", out datos);
            Assert.Equal(new object[] { "/opt/nomina -x", "" }, datos);
        }

        [Fact]
        public void AsignaEmpresa_y_GenerarRMT()
        {
            // GenerarRMT stores the session's company and the values joined by ';', and returns
            // the new NUMERO.
            reler.AsignaEmpresa(new object[] { "EMP1" });
            int numero = reler.GenerarRMT(new object[] { "a", "b" });
            Sql("SELECT EMPRESA, DATOS FROM RMT WHERE NUMERO = @p0", numero);
            Assert.Equal(new object[] { "EMP1", "a;b" }, datos);
        }

        [Fact]
        public void EjecutarSQL()
        {
            // || concatenates in SQLite, so "a" and "b" give "ab".
            Assert.Equal(0, reler.EjecutarSQL(new object[] { "SELECT @p0 || @p1", "a", "b" }, out datos, out error));
            Assert.Equal(new object[] { "ab" }, datos);
            Assert.Equal("", error);
            // Bad SQL returns 1, an empty datos and the SQLite message instead of throwing.
            Assert.Equal(1, reler.EjecutarSQL(new object[] { "SELEC 1" }, out datos, out error));
            Assert.Empty((object[])datos);
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void Dispose_cierra_la_sesion()
        {
            reler.Dispose();
            Assert.Throws<COMException>(() => reler.BuscarFechaServidor());
        }

        [Fact]
        public void Reconexion()
        {
            Sql("CREATE TABLE RECONEXION (ID INTEGER)");
            Reiniciar("clave");
            int filas;
            object parametros = DBNull.Value;
            // AS_GetRecords still works on the restarted host, and the table survives because the
            // database is static.
            reler.AS_GetRecords("RECONEXION", -1, out filas, 0, null, ref parametros, ref propietario);
            Assert.Equal(0, filas);
            Reiniciar("clave");
            Sql("INSERT INTO RECONEXION VALUES (1)");

            // A channel that failed without a retry stays broken: the client connects again.
            Reiniciar("clave");
            // Generic fails on a restarted host, unlike AS_GetRecords and EjecutarSQL above.
            Assert.Throws<COMException>(() => reler.Generic(new object[] { "SELECT 1" }, out datos));
            Conectar();
            Reiniciar("clave");
            parametros = 1;
            Assert.Throws<COMException>(() => reler.AS_Execute("", "DELETE FROM RECONEXION", ref parametros, ref propietario));
            Conectar();

            Reiniciar("nueva");
            // The client's new login on the restarted host is rejected, and the server's text
            // reaches the COMException.
            COMException rechazo = Assert.Throws<COMException>(() => reler.AS_GetRecords("RECONEXION", -1, out filas, 0, null, ref parametros, ref propietario));
            Assert.Contains("Usuario o clave no válidos", rechazo.Message);
        }
    }
}
