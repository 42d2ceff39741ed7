// Stand-in for the application server that KNmReler relays to, which can't be had here. It serves
// IKNmRelerWCF over net.tcp, one session per client, on one in-memory SQLite database.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KNmRelerBD.ServiceReference;
using Mono.Data.Sqlite;

namespace KNmRelerServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servidor : IKNmRelerWCF
    {
        private static string Usuario;
        private static string Clave;
        private static SqliteConnection Base;

        private bool iniciada;
        private string empresa;

        /// <summary>
        /// mono KNmRelerServer.exe PORT USER PASSWORD: serves until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            Iniciar(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Escuchando en net.tcp://localhost:" + args[0] + "/IKNmRelerWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Iniciar(int puerto, string usuario, string clave)
        {
            Usuario = usuario;
            Clave = clave;
            if (Base == null)
            {
                Base = new SqliteConnection("Data Source=:memory:");
                Base.Open();
                Ejecutar("CREATE TABLE PROGRAMAS (CODIGO TEXT PRIMARY KEY, RUTA TEXT, SALIDAS INTEGER DEFAULT 0);" +
                         "CREATE TABLE RMT (NUMERO INTEGER PRIMARY KEY, EMPRESA TEXT, DATOS TEXT)");
            }
            ServiceHost host = new ServiceHost(typeof(Servidor));
            host.AddServiceEndpoint(typeof(IKNmRelerWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/IKNmRelerWCF");
            host.Open();
            return host;
        }

        private static SqliteCommand Comando(string sql, object[] valores)
        {
            SqliteCommand cmd = new SqliteCommand(sql, Base);
            for (int i = 0; valores != null && i < valores.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, valores[i]);
            return cmd;
        }

        private static int Ejecutar(string sql, params object[] valores)
        {
            lock (Base)
                return Comando(sql, valores).ExecuteNonQuery();
        }

        private static DataTable Consultar(string sql, params object[] valores)
        {
            DataTable tabla = new DataTable("Datos");
            lock (Base)
                using (IDataReader lector = Comando(sql, valores).ExecuteReader())
                    tabla.Load(lector);
            return tabla;
        }

        private static string Paquete(DataTable tabla)
        {
            StringWriter texto = new StringWriter();
            tabla.WriteXml(texto, XmlWriteMode.WriteSchema);
            return texto.ToString();
        }

        private static object[] PrimeraFila(DataTable tabla)
        {
            if (tabla.Rows.Count == 0)
                return new object[0];
            return tabla.Rows[0].ItemArray.Select(v => v is DBNull ? null : v).ToArray();
        }

        private void Verificar()
        {
            if (!iniciada)
                throw new FaultException("Sesión no iniciada");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            iniciada = Equals(pDataIN[0], Usuario) && Equals(pDataIN[1], Clave);
            pDataOUT = iniciada ? new object[] { Usuario } : new object[0];
            pStError = iniciada ? "" : "Usuario o clave no válidos";
            return iniciada ? 0 : 1;
        }

        public object AS_GetProviderNames()
        {
            Verificar();
            return string.Join(";", Consultar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Rows.Cast<DataRow>().Select(f => f[0]));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Verificar();
            DataTable tabla = Consultar(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params);
            while (Count >= 0 && tabla.Rows.Count > Count)
                tabla.Rows.RemoveAt(Count);
            RecsOut = tabla.Rows.Count;
            return Paquete(tabla);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Verificar();
            return string.Join(";", Consultar("SELECT * FROM " + ProviderName + " LIMIT 0").Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Verificar();
            return Paquete(Consultar("SELECT * FROM " + ProviderName + " WHERE rowid = @p0", Row));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Verificar();
            return Convert.ToInt32(Consultar("SELECT COUNT(*) FROM " + ProviderName).Rows[0][0]);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Verificar();
            DataTable delta = new DataTable();
            delta.ReadXml(new StringReader((string)Delta));
            string columnas = string.Join(", ", delta.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            string valores = string.Join(", ", delta.Columns.Cast<DataColumn>().Select(c => "@p" + c.Ordinal));
            string errores = null;
            ErrorCount = 0;
            foreach (DataRow fila in delta.Rows)
            {
                try
                {
                    Ejecutar("INSERT INTO " + ProviderName + " (" + columnas + ") VALUES (" + valores + ")", fila.ItemArray);
                }
                catch (SqliteException ex)
                {
                    ErrorCount++;
                    errores += ex.Message + "\n";
                    if (MaxErrors >= 0 && ErrorCount > MaxErrors)
                        break;
                }
            }
            return errores;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Verificar();
            OwnerData = Ejecutar(CommandText, Params as object[] ?? new object[] { Params });
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Verificar();
            DataTable tabla = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray());
            pDataOUT = PrimeraFila(tabla);
            return tabla.Rows.Count;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                Generic(pDataIN, out pDataOUT);
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }

        public DateTime BuscarFechaServidor()
        {
            Verificar();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Verificar();
            Ejecutar("UPDATE PROGRAMAS SET SALIDAS = SALIDAS + 1 WHERE CODIGO = @p0", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Verificar();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                object[] fila = PrimeraFila(Consultar("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @p0", pArrPrograma[i]));
                pDataOUT[i] = fila.Length == 0 ? "" : fila[0] + " " + pStParams;
            }
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Verificar();
            empresa = (string)pDataIN[0];
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Verificar();
            return Convert.ToInt32(Consultar("INSERT INTO RMT (EMPRESA, DATOS) VALUES (@p0, @p1); SELECT last_insert_rowid()", empresa, string.Join(";", pDataIN)).Rows[0][0]);
        }
    }
}
