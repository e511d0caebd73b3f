// Stand-in for the application server that KNmImche calls over WCF: the real one is a whole
// business server that this machine cannot have. It hosts the library's own IAppServerWcf over
// net.tcp, one instance a session, and answers from one in-memory SQLite database. Rows travel as
// text: one line a row, fields split by tabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Mono.Data.Sqlite;
using KNmImcheBD.ServiceReference;

namespace AppServer
{
    // Mono sends a FaultException's own message to the client only when exception details are included.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorAplicacion : IAppServerWcf
    {
        static readonly SqliteConnection bd = AbrirBaseDatos();
        static readonly Dictionary<string, string> usuarios = new Dictionary<string, string>();
        string usuario;
        string empresa = "";

        static SqliteConnection AbrirBaseDatos()
        {
            SqliteConnection conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            return conexion;
        }

        /// <summary>Starts the service at net.tcp://localhost:{puerto}/AppServer for the given user:password pairs.</summary>
        public static ServiceHost Iniciar(int puerto, IEnumerable<string> pares)
        {
            foreach (string par in pares)
            {
                int separador = par.IndexOf(':');
                usuarios[par.Substring(0, separador)] = par.Substring(separador + 1);
            }
            ServiceHost host = new ServiceHost(typeof(ServidorAplicacion));
            host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + puerto + "/AppServer");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            Iniciar(int.Parse(args[0]), args.Skip(1));
            Console.WriteLine("Servidor de aplicaciones escuchando en net.tcp://localhost:" + args[0] + "/AppServer");
            Thread.Sleep(Timeout.Infinite);
        }

        #region Base de datos

        void ValidarSesion()
        {
            if (usuario == null)
            {
                throw new FaultException("No hay una sesión abierta: inicie sesión primero");
            }
        }

        static SqliteCommand Comando(string sql, IEnumerable<object> valores)
        {
            SqliteCommand comando = new SqliteCommand(sql, bd);
            foreach (object valor in valores ?? new object[0])
            {
                comando.Parameters.Add(new SqliteParameter { Value = valor });
            }
            return comando;
        }

        /// <summary>Runs the SQL under the session check and the database lock; a database error becomes a fault.</summary>
        T Ejecutar<T>(Func<T> accion)
        {
            ValidarSesion();
            lock (bd)
            {
                try
                {
                    return accion();
                }
                catch (SqliteException e)
                {
                    throw new FaultException(e.Message);
                }
            }
        }

        static List<string> Consultar(string sql, IEnumerable<object> valores)
        {
            List<string> filas = new List<string>();
            using (SqliteCommand comando = Comando(sql, valores))
            using (SqliteDataReader lector = comando.ExecuteReader())
            {
                while (lector.Read())
                {
                    string[] campos = new string[lector.FieldCount];
                    for (int i = 0; i < campos.Length; i++)
                    {
                        campos[i] = Convert.ToString(lector.GetValue(i));
                    }
                    filas.Add(string.Join("\t", campos));
                }
            }
            return filas;
        }

        static List<string> LeerTabla(string proveedor)
        {
            return Consultar("SELECT * FROM \"" + proveedor.Replace("\"", "\"\"") + "\"", null);
        }

        static string Texto(IEnumerable<string> filas)
        {
            return filas.Any() ? string.Join("\n", filas) : null;
        }

        static bool PrimerCampo(string fila, IEnumerable<object> valores)
        {
            string primero = fila.Split('\t')[0];
            return valores.Any(v => Convert.ToString(v) == primero);
        }

        #endregion

        #region IAppServer

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<string> errores = new List<string>();
            Ejecutar(() =>
            {
                foreach (string fila in Convert.ToString(Delta).Split('\n').Where(f => f.Length > 0))
                {
                    string[] campos = fila.Split('\t');
                    string sql = "INSERT INTO \"" + ProviderName.Replace("\"", "\"\"") + "\" VALUES (" +
                        string.Join(", ", campos.Select(c => "?")) + ")";
                    try
                    {
                        Comando(sql, campos).ExecuteNonQuery();
                    }
                    catch (SqliteException e)
                    {
                        errores.Add(fila + ": " + e.Message);
                    }
                }
                return 0;
            });
            ErrorCount = errores.Count;
            return Texto(errores);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] valores = Params;
            List<string> filas = Ejecutar(() => CommandText == "" ? LeerTabla(ProviderName) : Consultar(CommandText, valores));
            if (Count != -1)
            {
                filas = filas.Take(Count).ToList();
            }
            RecsOut = filas.Count;
            return Texto(filas);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Texto(Ejecutar(() => LeerTabla(ProviderName)).Where(f => PrimerCampo(f, Data)));
        }

        public object AS_GetProviderNames()
        {
            return Texto(Ejecutar(() => Consultar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null)));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Ejecutar(() => LeerTabla(ProviderName)).Count;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Ejecutar(() => LeerTabla(ProviderName)).FirstOrDefault(f => PrimerCampo(f, new[] { Row }));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] valores = Params == null || Convert.ToString(Params) == "" ? null : new[] { Params };
            Params = Ejecutar(() => Comando(CommandText, valores).ExecuteNonQuery());
        }

        #endregion

        #region Llamadas propias

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string clave;
            string nombre = Convert.ToString(pDataIN[0]);
            if (usuarios.TryGetValue(nombre, out clave) && clave == Convert.ToString(pDataIN[1]))
            {
                usuario = nombre;
                pDataOUT = new object[] { nombre };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o contraseña incorrectos";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pDataIN.Select(v => (object)Convert.ToString(v)).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ValidarSesion();
            Console.WriteLine("Salida del programa " + pStCodProg + " del usuario " + usuario);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pArrPrograma.Select(c => (object)(empresa + "/" + c + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            ValidarSesion();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            ValidarSesion();
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            ValidarSesion();
            pDataOUT = new object[0];
            pStError = "";
            try
            {
                lock (bd)
                {
                    pDataOUT = Consultar(Convert.ToString(pDataIN[0]), pDataIN.Skip(1)).ToArray<object>();
                }
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }

        #endregion
    }
}
