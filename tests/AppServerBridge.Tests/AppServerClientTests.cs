using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using AppServerBridge;
using Xunit;

namespace AppServerBridge.Tests
{
    // The stand-in server, opened in-process on a free 127.0.0.1 port.
    public sealed class Servidor : IDisposable
    {
        public readonly string Direccion;
        readonly AppServer.Host host;

        /// <summary>
        /// 1200 seconds of allowed idle time, so sessions in ordinary tests never expire between
        /// calls.
        /// </summary>
        public Servidor() : this(1200) { }

        /// <summary>
        /// The idle limit is in seconds; DroppedSession_ReconnectsAndLogsInAgain passes 1 so that a
        /// sleep of 2.5 s expires the session.
        /// </summary>
        internal Servidor(int inactividad)
        {
            // Binding port 0 lets the OS choose a free port; the listener is stopped only to free
            // that port for the host.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Direccion = "127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The "KSlAdmcb" path must match the service name that Conectar passes to
            // Set_Appserver.
            host = AppServer.Program.Open("net.tcp://" + Direccion + "/KSlAdmcb", inactividad);
        }

        /// <summary>
        /// Logs in and asserts a result of 0, so a test fails at this point when the credentials
        /// are rejected; the caller disposes the client.
        /// </summary>
        public AppServerClient Conectar(string usuario = "ADMIN", string clave = "admin")
        {
            var cliente = new AppServerClient();
            cliente.Set_Appserver(Direccion, "KSlAdmcb");
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { usuario, clave }, out datos, out error));
            return cliente;
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    // Drives AppServerClient as the COM client does, with COM-style values.
    public class AppServerClientTests : IClassFixture<Servidor>
    {
        readonly Servidor servidor;
        /// <summary>
        /// Passed by ref as OwnerData to the AS_ calls.
        /// </summary>
        object owner = null;

        public AppServerClientTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Parses a data packet, which is XML with an inline schema, back into a DataTable whose
        /// name and column types come from that schema.
        /// </summary>
        static DataTable Tabla(object paquete)
        {
            var tabla = new DataTable();
            tabla.ReadXml(new StringReader((string)paquete));
            return tabla;
        }

        /// <summary>
        /// sql[0] is the statement and the remaining items bind in order to its ? placeholders; the
        /// method asserts a result of 0 and returns one object[] for each row.
        /// </summary>
        static object[] Consulta(AppServerClient cliente, params object[] sql)
        {
            object filas;
            string error;
            Assert.Equal(0, cliente.EjecutarSQL(sql, out filas, out error));
            return (object[])filas;
        }

        // Gives a call only this long to answer, as on a slow network.
        static void Plazo(AppServerClient cliente, double segundos)
        {
            // Reads the client's private field "com" by reflection; if that field is renamed,
            // GetField returns null and this line throws NullReferenceException.
            var canal = (IContextChannel)typeof(AppServerClient).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
            // Limits only how long the client waits: the call keeps running on the server, as the
            // row counts checked after the timeouts show.
            canal.OperationTimeout = TimeSpan.FromSeconds(segundos);
        }

        // A statement that keeps the stand-in's database busy for a few seconds.
        const string Lento = "SELECT count(*) FROM (WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 8000000) SELECT x FROM c)";

        [Fact]
        public void ProgramLogin_ReturnsUserDataOrRefuses()
        {
            using var cliente = new AppServerClient();
            cliente.Set_Appserver(servidor.Direccion, "KSlAdmcb");
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ADMIN", "admin" }, out datos, out error));
            // The three values are COD_USUA, NOM_USUA and TIP_USUA of the matching USUARIOS row.
            Assert.Equal(new object[] { "ADMIN", "Administrador", "A" }, datos);
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "ADMIN", "mala" }, out datos, out error));
            Assert.Equal("Usuario o clave no válidos", error);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsServerClock()
        {
            using var cliente = servidor.Conectar();
            var fecha = cliente.BuscarFechaServidor();
            // Server and test share one machine clock, so a one-minute margin either way is
            // enough.
            Assert.InRange(fecha, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresa_ActualizarSalidas_GenerarRMT_WriteRows()
        {
            using var cliente = servidor.Conectar("LUIS", "luis1");
            cliente.AsignaEmpresa(new object[] { "02" });
            cliente.ActualizarSalidas("NM001");
            // GenerarRMT returns the rowid of the new RMT row; its values are the session user,
            // the company and the inputs joined by commas ("A,B").
            int fila = cliente.GenerarRMT(new object[] { "A", "B" });
            Assert.Equal(new object[] { new object[] { "02", "NM001" } }, Consulta(cliente, "SELECT COD_EMPR, COD_PROG FROM SALIDAS WHERE COD_USUA = ?", "LUIS"));
            Assert.Equal(new object[] { new object[] { "LUIS", "02", "A,B" } }, Consulta(cliente, "SELECT * FROM RMT WHERE rowid = ?", fila));
            // The text of the server's FaultException becomes the message of the COMException.
            var ex = Assert.Throws<COMException>(() => cliente.AsignaEmpresa(new object[] { "99" }));
            Assert.Equal("La empresa 99 no existe", ex.Message);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_KnownAndUnknownProgram()
        {
            object rutas;
            using var cliente = servidor.Conectar();
            cliente.BuscarPathProgramaArreglo(new object[] { "NM001", "XX999" }, "/e:01", "A", "ADMIN", out rutas);
            // The parameters are appended after a single space, and an unknown program gives "" at
            // its own index, so the output stays aligned with the input.
            Assert.Equal(new object[] { @"C:\Kactus\Nomina.exe /e:01", "" }, rutas);
        }

        [Fact]
        public void EjecutarSQL_ReturnsRowsOrError()
        {
            using var cliente = servidor.Conectar();
            // SQLite integer columns come back as long, hence 1L and 2L.
            Assert.Equal(new object[] { new object[] { 1L, "01" }, new object[] { 2L, "01" } },
                Consulta(cliente, "SELECT COD_EMPL, COD_EMPR FROM EMPLEADOS WHERE COD_EMPR = ? ORDER BY COD_EMPL", "01"));
            object filas;
            string error;
            // Malformed SQL gives a result of 1 and SQLite's message rather than an exception.
            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "SELECT FROM" }, out filas, out error));
            Assert.Contains("syntax error", error);

            // With 0.5 s to answer, the slow insert times out on the client, yet the count at 482
            // finds exactly one row, so the insert ran once.
            Plazo(cliente, 0.5);
            Assert.Throws<COMException>(() => Consulta(cliente, "INSERT INTO RMT SELECT 'LENTO', '01', (" + Lento + ")"));
            Assert.Equal(new object[] { new object[] { 1L } }, Consulta(cliente, "SELECT count(*) FROM RMT WHERE COD_USUA = 'LENTO'"));
        }

        [Fact]
        public void Generic_ReturnsFirstRowAndCount()
        {
            using var cliente = servidor.Conectar();
            object datos;
            // Returns the number of rows (2) and only the first row.
            Assert.Equal(2, cliente.Generic(new object[] { "SELECT * FROM EMPRESAS ORDER BY COD_EMPR" }, out datos));
            Assert.Equal(new object[] { "01", "Kactus Colombia" }, datos);
            // DBNull.Value in place of an array gives a count of 0 and an empty array.
            Assert.Equal(0, cliente.Generic(DBNull.Value, out datos));
            Assert.Empty((object[])datos);
        }

        [Fact]
        public void AS_GetProviderNames_And_AS_GetParams()
        {
            using var cliente = servidor.Conectar();
            // Table names from sqlite_master in alphabetical order, joined by commas.
            Assert.Equal("EMPLEADOS,EMPRESAS,PROGRAMAS,RMT,SALIDAS,USUARIOS", cliente.AS_GetProviderNames());
            Assert.Equal("COD_EMPR,NOM_EMPR", cliente.AS_GetParams("EMPRESAS", ref owner));
        }

        [Fact]
        public void AS_GetRecords_TakesNullOneOrManyParamsAndCount()
        {
            using var cliente = servidor.Conectar();
            int recs;
            object parametros = DBNull.Value;
            // A null CommandText reads the whole provider table; DBNull.Value passed in as Params
            // is expected back as "" (checked at 514).
            var todos = Tabla(cliente.AS_GetRecords("EMPLEADOS", -1, out recs, 0, null, ref parametros, ref owner));
            Assert.Equal("EMPLEADOS", todos.TableName);
            Assert.Equal(3, recs);
            Assert.Equal("Carlos Ruiz", todos.Rows[0]["NOM_EMPL"]);
            Assert.Equal("", parametros);

            // A single scalar is accepted as the only parameter.
            parametros = "02";
            var uno = Tabla(cliente.AS_GetRecords("EMPLEADOS", -1, out recs, 0, "SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPR = ?", ref parametros, ref owner));
            Assert.Equal(1, recs);
            Assert.Equal("Jorge Díaz", uno.Rows[0]["NOM_EMPL"]);

            // Array items bind in order: "01" to COD_EMPR, 1 to COD_EMPL.
            parametros = new object[] { "01", 1 };
            var varios = Tabla(cliente.AS_GetRecords("EMPLEADOS", -1, out recs, 0, "SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPR = ? AND COD_EMPL > ?", ref parametros, ref owner));
            Assert.Equal("María López", varios.Rows[0]["NOM_EMPL"]);
            Assert.Equal(1, recs);

            parametros = DBNull.Value;
            // With Count = 2, Paquete stops reading after 2 rows, so both the table and RecsOut
            // hold 2.
            Assert.Equal(2, Tabla(cliente.AS_GetRecords("EMPLEADOS", 2, out recs, 0, "", ref parametros, ref owner)).Rows.Count);
            Assert.Equal(2, recs);
        }

        [Fact]
        public void AS_ApplyUpdates_ThenAS_RowRequestReadsTheRow()
        {
            using var cliente = servidor.Conectar();
            var delta = new DataTable("PROGRAMAS");
            delta.Columns.Add("COD_PROG");
            delta.Columns.Add("RUTA");
            delta.Rows.Add("AU001", @"C:\Kactus\Auditoria.exe");
            var xml = new StringWriter();
            delta.WriteXml(xml, XmlWriteMode.WriteSchema);
            int errores;
            // A delta that applies without errors is expected to return DBNull.Value with
            // ErrorCount 0.
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("PROGRAMAS", xml.ToString(), -1, out errores, ref owner));
            Assert.Equal(0, errores);
            // AS_RowRequest matches Row against the table's first column, here COD_PROG.
            var fila = Tabla(cliente.AS_RowRequest("PROGRAMAS", "AU001", 0, ref owner));
            Assert.Equal(@"C:\Kactus\Auditoria.exe", fila.Rows[0]["RUTA"]);

            using var ocupado = servidor.Conectar();
            // The second session holds the database lock with the slow query; the 300 ms sleep
            // gives it time to start first.
            var espera = Task.Run(() => Consulta(ocupado, Lento));
            Thread.Sleep(300);
            var rmt = new DataTable("RMT");
            rmt.Columns.Add("COD_USUA");
            rmt.Rows.Add("APLICADO");
            xml = new StringWriter();
            rmt.WriteXml(xml, XmlWriteMode.WriteSchema);
            Plazo(cliente, 0.5);
            // The update waits behind the lock and times out on the client after 0.5 s, yet after
            // the slow query ends the count shows that the row was written once.
            Assert.Throws<COMException>(() => cliente.AS_ApplyUpdates("RMT", xml.ToString(), -1, out errores, ref owner));
            espera.Wait();
            Assert.Equal(new object[] { new object[] { 1L } }, Consulta(cliente, "SELECT count(*) FROM RMT WHERE COD_USUA = 'APLICADO'"));
        }

        [Fact]
        public void AS_DataRequest_And_AS_Execute()
        {
            using var cliente = servidor.Conectar();
            // Counts rows whose first column equals the value; DBNull.Value counts the whole
            // table; SQLite returns both counts as long.
            Assert.Equal(1L, cliente.AS_DataRequest("EMPRESAS", new object[] { "02" }));
            Assert.Equal(2L, cliente.AS_DataRequest("EMPRESAS", DBNull.Value));
            object parametros = "02";
            cliente.AS_Execute("EMPRESAS", "UPDATE EMPRESAS SET NOM_EMPR = upper(NOM_EMPR) WHERE COD_EMPR = ?", ref parametros, ref owner);
            // Params comes back holding the number of rows affected.
            Assert.Equal(1, parametros);
        }

        [Fact]
        public void ServerFault_ReachesCallerAsCOMException()
        {
            using var cliente = servidor.Conectar();
            var ex = Assert.Throws<COMException>(() => cliente.AS_GetParams("NO_EXISTE", ref owner));
            // SQLite's own error text reaches the caller inside the COMException message.
            Assert.Contains("no such table: NO_EXISTE", ex.Message);
        }

        [Fact]
        public void DroppedSession_ReconnectsAndLogsInAgain()
        {
            // A separate host with a 1-second idle limit, still on the same static database.
            using (var corto = new Servidor(1))
            {
                using var cliente = corto.Conectar("ANA", "ana1");
                // The test expects the first call after the expiry to fail with a message ending
                // in "por favor ingrese nuevamente" and the next call to succeed, so the client
                // must log in again with the credentials of its last login.
                Thread.Sleep(2500);
                var ex = Assert.Throws<COMException>(() => Consulta(cliente, "SELECT 1"));
                Assert.EndsWith("por favor ingrese nuevamente", ex.Message);
                Assert.Equal(new object[] { new object[] { "Ana Pérez" } }, Consulta(cliente, "SELECT NOM_USUA FROM USUARIOS WHERE COD_USUA = ?", "ANA"));
                Consulta(cliente, "UPDATE USUARIOS SET CLAVE = 'otra' WHERE COD_USUA = ?", "ANA");
                Thread.Sleep(2500);
                // Once the password has changed, the client's automatic login again fails, and the
                // message of that failed login is expected as the exception text.
                ex = Assert.Throws<COMException>(() => Consulta(cliente, "SELECT 1"));
                Assert.Equal("Usuario o clave no válidos", ex.Message);
                Thread.Sleep(2500);
                object datos;
                string error;
                Assert.Equal(1, cliente.ProgramLogin(new object[] { "ANA", "otra" }, out datos, out error));
            }
        }

        [Fact]
        public void AfterDispose_CallRaisesCOMException()
        {
            using var cliente = servidor.Conectar();
            // The using declaration disposes the client a second time at the end of the test, so a
            // repeated Dispose must not throw; calls after Dispose must raise COMException.
            cliente.Dispose();
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }
    }
}
