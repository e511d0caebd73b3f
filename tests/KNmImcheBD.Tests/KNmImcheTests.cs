/*
 * Runs the KNmImche client against the in-process application server over net.tcp on loopback,
 * checking call results and how server faults and client timeouts reach the caller as
 * COMException. All tests share one host, started once on a free port, and the server's one
 * in-memory database, so tests create tables under their own names and check lists with Contains.
 * The helpers stack: Conectar opens a session logged in as ana, ConTabla adds a three-row table,
 * Lenta makes inserts slow and shortens the client timeout, and Contar counts rows from a fresh
 * session. The reconnection test runs a host of its own so it can abort and restart it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KNmImcheBD;
using Xunit;

namespace KNmImcheBD.Tests
{
    public class KNmImcheTests
    {
        static readonly int puerto = PuertoLibre();
        /// <summary>
        /// Static fields initialize in textual order, so puerto is already set when the host starts
        /// here.
        /// </summary>
        static readonly ServiceHost host = ServidorAplicacion.Iniciar(puerto, new[] { "ana:secreta" });

        /// <summary>
        /// Binding to port 0 lets the system pick a free port; stopping the listener releases it
        /// for the host to take.
        /// </summary>
        static int PuertoLibre()
        {
            TcpListener oyente = new TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            int libre = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            return libre;
        }

        /// <summary>
        /// Server state such as the logged-in user and the company is kept per session, so it lives
        /// with this KNmImche; pass ingresar false to get a session with no login.
        /// </summary>
        static KNmImche Conectar(int enPuerto, bool ingresar = true)
        {
            KNmImche servidor = new KNmImche();
            servidor.Set_Appserver("localhost:" + enPuerto, "AppServer");
            object salida;
            string error;
            if (ingresar)
            {
                Assert.Equal(0, servidor.ProgramLogin(new object[] { "ana", "secreta" }, out salida, out error));
            }
            return servidor;
        }

        /// <summary>Makes a table named nombre holding the rows (1, uno), (2, dos), (3, tres).</summary>
        static KNmImche ConTabla(string nombre)
        {
            KNmImche servidor = Conectar(puerto);
            object filas;
            string error;
            // CREATE TABLE has no IF NOT EXISTS, so a table name reused by two tests makes
            // EjecutarSQL return 1 and the assert fail; the first element is the SQL and the rest
            // bind to the question marks in order.
            Assert.Equal(0, servidor.EjecutarSQL(new object[] { "CREATE TABLE " + nombre + " (codigo INTEGER, nombre TEXT)" }, out filas, out error));
            Assert.Equal(0, servidor.EjecutarSQL(new object[] { "INSERT INTO " + nombre + " VALUES (?, ?), (?, ?), (?, ?)", 1, "uno", 2, "dos", 3, "tres" }, out filas, out error));
            return servidor;
        }

        /// <summary>
        /// Makes every insert into the table nombre take seconds on the server (a trigger counts a
        /// cross join) and gives servidor's channel a half-second timeout, so the client times out
        /// while the server goes on and completes the call.
        /// </summary>
        static void Lenta(KNmImche servidor, string nombre)
        {
            object filas;
            string error;
            // IF NOT EXISTS because two tests call Lenta on the same shared database; the
            // recursive query fills numeros with 1 to 600.
            Assert.Equal(0, servidor.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS numeros AS WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < 600) SELECT x FROM n" }, out filas, out error));
            // The triple cross join counts 600 × 600 × 600 = 216,000,000 rows for each inserted
            // row, which takes seconds.
            Assert.Equal(0, servidor.EjecutarSQL(new object[] { "CREATE TRIGGER " + nombre + "_lenta AFTER INSERT ON " + nombre + " BEGIN SELECT count(*) FROM numeros a, numeros b, numeros c; END" }, out filas, out error));
            // Reflection reaches the client's private channel field com; the shorter
            // OperationTimeout applies only to this KNmImche.
            object canal = typeof(KNmImche).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(servidor);
            ((IContextChannel)canal).OperationTimeout = TimeSpan.FromMilliseconds(500);
        }

        /// <summary>Counts the rows of the table nombre whose codigo is codigo, once the server is free.</summary>
        static object Contar(string nombre, int codigo)
        {
            object filas;
            string error;
            // The server takes the database lock for EjecutarSQL, so this count waits until the
            // slow insert ends; the count comes back as the string "1", because the server
            // converts every field with Convert.ToString.
            Assert.Equal(0, Conectar(puerto).EjecutarSQL(new object[] { "SELECT count(*) FROM " + nombre + " WHERE codigo = ?", codigo }, out filas, out error));
            return ((object[])filas)[0];
        }

        [Fact]
        public void ProgramLogin_AceptaUsuarioConocidoYRechazaClaveErrada()
        {
            KNmImche servidor = Conectar(puerto, false);
            object salida;
            string error;
            Assert.Equal(0, servidor.ProgramLogin(new object[] { "ana", "secreta" }, out salida, out error));
            // A successful login returns the user name in pDataOUT.
            Assert.Equal(new object[] { "ana" }, (object[])salida);
            Assert.Equal(1, servidor.ProgramLogin(new object[] { "ana", "mala" }, out salida, out error));
            Assert.Contains("incorrectos", error);
        }

        [Fact]
        public void AS_GetRecords_LeeTablaConParametrosVaciosYConsultaConParametros()
        {
            KNmImche servidor = ConTabla("registros");
            int filas;
            object parametros = DBNull.Value;
            object ownerData = null;
            // The server reads the whole table only when the command text it receives is empty, so
            // this result shows the null CommandText arrived as ""; the DBNull parameters come
            // back through ref as "".
            Assert.Equal("1\tuno\n2\tdos\n3\ttres", servidor.AS_GetRecords("registros", -1, out filas, 0, null, ref parametros, ref ownerData));
            Assert.Equal(3, filas);
            Assert.Equal("", parametros);

            parametros = new object[] { 1 };
            // codigo > 1 matches 2 and 3, and Count 2 keeps both, so RecsOut is 2.
            Assert.Equal("dos\ntres", servidor.AS_GetRecords("registros", 2, out filas, 0, "SELECT nombre FROM registros WHERE codigo > ?", ref parametros, ref ownerData));
            Assert.Equal(2, filas);
        }

        [Fact]
        public void AS_ApplyUpdates_DevuelveDBNullCuandoTodoEntraYElTextoDeLosErrores()
        {
            KNmImche servidor = ConTabla("cambios");
            int errores;
            object ownerData = null;
            // With every row inserted, the server's error text is null, which the client returns
            // as DBNull.Value.
            Assert.Equal(DBNull.Value, servidor.AS_ApplyUpdates("cambios", "4\tcuatro\n5\tcinco", -1, out errores, ref ownerData));
            Assert.Equal(0, errores);
            Assert.Equal("4\tcuatro", servidor.AS_RowRequest("cambios", "4", 0, ref ownerData));

            // Three fields for a two-column table make SQLite reject the row; the server's error
            // text begins with the row itself.
            Assert.Contains("6\tseis\textra", (string)servidor.AS_ApplyUpdates("cambios", "6\tseis\textra", -1, out errores, ref ownerData));
            Assert.Equal(1, errores);

            // A timeout is not retried: the server may have applied the delta already.
            Lenta(servidor, "cambios");
            // With a 500 ms timeout the client gives up while the trigger runs; Contar then finds
            // codigo 7 once, where a second sending of the delta would give "2".
            COMException tiempo = Assert.Throws<COMException>(() => servidor.AS_ApplyUpdates("cambios", "7\tsiete", -1, out errores, ref ownerData));
            Assert.Contains("El tiempo de inactividad ha sido superado", tiempo.Message);
            Assert.Equal("1", Contar("cambios", 7));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLasFilasPedidasYAceptaDBNull()
        {
            KNmImche servidor = ConTabla("pedidos");
            // The server keeps rows whose first field, as text, equals one of the values: codigo 1
            // and 3.
            Assert.Equal("1\tuno\n3\ttres", servidor.AS_DataRequest("pedidos", new object[] { "1", "3" }));
            // DBNull as Data matches no row, so the result is null.
            Assert.Null(servidor.AS_DataRequest("pedidos", DBNull.Value));
        }

        [Fact]
        public void Proveedores_NombresParametrosFilaYComando()
        {
            KNmImche servidor = ConTabla("proveedor");
            object ownerData = null;
            // The list holds every table in the shared database, so the test checks membership
            // rather than the whole list.
            Assert.Contains("proveedor", ((string)servidor.AS_GetProviderNames()).Split('\n'));
            // The server answers AS_GetParams with the table's row count.
            Assert.Equal(3, servidor.AS_GetParams("proveedor", ref ownerData));
            // The int 2 matches because the server compares first fields as text.
            Assert.Equal("2\tdos", servidor.AS_RowRequest("proveedor", 2, 0, ref ownerData));

            object parametros = 2;
            // The server binds the single value to the question mark and writes the number of
            // affected rows back into Params, so parametros goes from 2 to 1.
            servidor.AS_Execute("proveedor", "DELETE FROM proveedor WHERE codigo = ?", ref parametros, ref ownerData);
            Assert.Equal(1, parametros);
            Assert.Null(servidor.AS_RowRequest("proveedor", 2, 0, ref ownerData));
        }

        [Fact]
        public void Generic_DevuelveLasEntradasComoTextoYAceptaDBNull()
        {
            KNmImche servidor = Conectar(puerto);
            object salida;
            Assert.Equal(2, servidor.Generic(new object[] { 7, "a" }, out salida));
            Assert.Equal(new object[] { "7", "a" }, (object[])salida);
            // DBNull counts as one input and comes back as "", which is what Convert.ToString
            // gives for DBNull.
            Assert.Equal(1, servidor.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, (object[])salida);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaFechaDelServidor()
        {
            DateTime fecha = Conectar(puerto).BuscarFechaServidor();
            Assert.InRange(fecha, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void SalidasRutasEmpresaYRMT()
        {
            KNmImche servidor = Conectar(puerto);
            servidor.ActualizarSalidas("P01");
            // The company is kept for this session, so each path below is company + "/" + program
            // + " " + params.
            servidor.AsignaEmpresa(new object[] { "E07" });
            object rutas;
            servidor.BuscarPathProgramaArreglo(new object[] { "P01", "P02" }, "-x", "A", "ana", out rutas);
            Assert.Equal(new object[] { "E07/P01 -x", "E07/P02 -x" }, (object[])rutas);
            Assert.Equal(3, servidor.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasYElMensajeDeLaBaseDeDatos()
        {
            KNmImche servidor = ConTabla("sentencias");
            object filas;
            string error;
            Assert.Equal(0, servidor.EjecutarSQL(new object[] { "SELECT nombre FROM sentencias WHERE codigo = ?", 3 }, out filas, out error));
            Assert.Equal(new object[] { "tres" }, (object[])filas);
            // A bad statement raises a SqliteException that EjecutarSQL turns into return code 1
            // and an error text, not into a fault.
            Assert.Equal(1, servidor.EjecutarSQL(new object[] { "SELEC mal" }, out filas, out error));
            Assert.Contains("syntax error", error);

            // A timeout is not retried: the server may have run the statement already.
            Lenta(servidor, "sentencias");
            COMException tiempo = Assert.Throws<COMException>(() => servidor.EjecutarSQL(new object[] { "INSERT INTO sentencias VALUES (?, ?)", 7, "siete" }, out filas, out error));
            Assert.Contains("El tiempo de inactividad ha sido superado", tiempo.Message);
            Assert.Equal("1", Contar("sentencias", 7));
        }

        [Fact]
        public void Errores_LleganComoCOMExceptionConElMensajeDelServidor()
        {
            object salida;
            // Without a login the server's session check throws a fault, which the client raises
            // as COMException with the fault's message.
            COMException sinSesion = Assert.Throws<COMException>(() => Conectar(puerto, false).Generic(new object[] { 1 }, out salida));
            Assert.Contains("No hay una sesión abierta", sinSesion.Message);

            int filas;
            object parametros = DBNull.Value;
            object ownerData = null;
            // An empty command text makes the server read the table, and SQLite's "no such table"
            // reaches the caller through the fault.
            COMException sinTabla = Assert.Throws<COMException>(() => Conectar(puerto).AS_GetRecords("no_existe", -1, out filas, 0, "", ref parametros, ref ownerData));
            Assert.Contains("no such table", sinTabla.Message);
        }

        [Fact]
        public void Reconexion_TrasReiniciarElServidorRepiteElIngreso()
        {
            // A separate port and host let this test abort and restart the server without touching
            // the shared one.
            int otroPuerto = PuertoLibre();
            ServiceHost otroHost = ServidorAplicacion.Iniciar(otroPuerto, new[] { "ana:secreta" });
            KNmImche servidor = Conectar(otroPuerto);
            object salida;
            string error;
            int filas;
            object parametros = DBNull.Value;
            object ownerData = null;

            otroHost.Abort();
            // Started with no pairs, the server still knows ana, because Iniciar adds to a static
            // dictionary that outlives the aborted host.
            otroHost = ServidorAplicacion.Iniciar(otroPuerto, new string[0]);
            // A new session without login would fail the server's session check, so success here
            // shows the client logged in again; no table is named 'ninguna', so the result is
            // null.
            Assert.Null(servidor.AS_GetRecords("", -1, out filas, 0, "SELECT name FROM sqlite_master WHERE name = 'ninguna'", ref parametros, ref ownerData));

            otroHost.Abort();
            otroHost = ServidorAplicacion.Iniciar(otroPuerto, new string[0]);
            Assert.Equal(0, servidor.EjecutarSQL(new object[] { "SELECT ?", 5 }, out salida, out error));
            Assert.Equal(new object[] { "5" }, (object[])salida);

            otroHost.Abort();
            otroHost = ServidorAplicacion.Iniciar(otroPuerto, new string[0]);
            // After this restart the test expects Generic to fail without a retry, reported with
            // the timeout message.
            COMException sinReintento = Assert.Throws<COMException>(() => servidor.Generic(new object[] { 1 }, out salida));
            Assert.Contains("El tiempo de inactividad ha sido superado", sinReintento.Message);
            otroHost.Abort();
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            KNmImche servidor = Conectar(puerto);
            servidor.Dispose();
            // After Dispose any call on the client raises COMException.
            Assert.Throws<COMException>(() => servidor.BuscarFechaServidor());
        }
    }
}
