// Stand-in for the service of the KSlAdmcbWCF application server: every answer is computed
// from the call and an in-memory SQLite database seeded from datos.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using AppServerBridge.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IAppServerService
    {
        static readonly SqliteConnection Db = Seed();
        string usuario;
        object empresa;
        DateTime ultimaLlamada = DateTime.MaxValue;

        static SqliteConnection Seed()
        {
            var db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            using (var cmd = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.sql")), db))
                cmd.ExecuteNonQuery();
            return db;
        }

        // Drops the session when it was idle too long, as the real server does; else requires a login.
        void Inicio(bool login = false)
        {
            if (DateTime.Now - ultimaLlamada > ((Host)OperationContext.Current.Host).Inactividad)
            {
                OperationContext.Current.Channel.Abort();
                throw new CommunicationException("Sesión inactiva");
            }
            ultimaLlamada = DateTime.Now;
            if (!login && usuario == null)
                throw new FaultException("Sesión no iniciada");
        }

        static T Leer<T>(string sql, IEnumerable<object> args, Func<SqliteDataReader, T> leer)
        {
            lock (Db)
                using (var cmd = Comando(sql, args))
                using (var r = cmd.ExecuteReader())
                    return leer(r);
        }

        static SqliteCommand Comando(string sql, IEnumerable<object> args)
        {
            var cmd = new SqliteCommand(sql, Db);
            foreach (var a in args)
                cmd.Parameters.Add(new SqliteParameter { Value = a });
            return cmd;
        }

        static int Ejecutar(string sql, params object[] args)
        {
            lock (Db)
                using (var cmd = Comando(sql, args))
                    return cmd.ExecuteNonQuery();
        }

        static List<object[]> Filas(string sql, params object[] args)
        {
            return Leer(sql, args, r =>
            {
                var filas = new List<object[]>();
                while (r.Read())
                    filas.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray());
                return filas;
            });
        }

        static string[] Columnas(string tabla)
        {
            return Leer("SELECT * FROM " + tabla + " LIMIT 0", new object[0],
                r => Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray());
        }

        // A data packet: the XML of a DataTable named after the provider, at most count rows when count >= 0.
        static string Paquete(string tabla, string sql, object[] args, int count, out int recsOut)
        {
            var t = Leer(sql, args, r =>
            {
                var resultado = new DataTable(tabla);
                for (int i = 0; i < r.FieldCount; i++)
                    resultado.Columns.Add(r.GetName(i), r.GetFieldType(i));
                while ((count < 0 || resultado.Rows.Count < count) && r.Read())
                    resultado.Rows.Add(Enumerable.Range(0, r.FieldCount).Select(r.GetValue).ToArray());
                return resultado;
            });
            recsOut = t.Rows.Count;
            var w = new StringWriter();
            t.WriteXml(w, XmlWriteMode.WriteSchema);
            return w.ToString();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Inicio(true);
            var filas = Filas("SELECT COD_USUA, NOM_USUA, TIP_USUA FROM USUARIOS WHERE COD_USUA = ? AND CLAVE = ?", pDataIN[0], pDataIN[1]);
            if (filas.Count == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            usuario = (string)filas[0][0];
            pDataOUT = filas[0];
            pStError = "";
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Inicio();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Inicio();
            if (Filas("SELECT COD_EMPR FROM EMPRESAS WHERE COD_EMPR = ?", pDataIN[0]).Count == 0)
                throw new FaultException("La empresa " + pDataIN[0] + " no existe");
            empresa = pDataIN[0];
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Inicio();
            Ejecutar("INSERT INTO SALIDAS VALUES (?, ?, ?, ?)", usuario, empresa, pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Inicio();
            pDataOUT = pArrPrograma.Select(p => Filas("SELECT RUTA FROM PROGRAMAS WHERE COD_PROG = ?", p)
                .Select(f => f[0] + " " + pStParams).FirstOrDefault() ?? "").ToArray<object>();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Inicio();
            return Convert.ToInt32(Filas("INSERT INTO RMT VALUES (?, ?, ?); SELECT last_insert_rowid()", usuario, empresa, string.Join(",", pDataIN))[0][0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Inicio();
            try
            {
                pDataOUT = Filas((string)pDataIN[0], pDataIN.Skip(1).ToArray()).ToArray<object>();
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

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Inicio();
            var filas = (string)pDataIN[0] == "" ? new List<object[]>() : Filas((string)pDataIN[0], pDataIN.Skip(1).ToArray());
            pDataOUT = filas.Count > 0 ? filas[0] : new object[0];
            return filas.Count;
        }

        public object AS_GetProviderNames()
        {
            Inicio();
            return string.Join(",", Filas("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(f => f[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Inicio();
            return string.Join(",", Columnas(ProviderName));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Inicio();
            return Paquete(ProviderName, CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params, Count, out RecsOut);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Inicio();
            int recsOut;
            return Paquete(ProviderName, "SELECT * FROM " + ProviderName + " WHERE " + Columnas(ProviderName)[0] + " = ?", new[] { Row }, -1, out recsOut);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Inicio();
            var sql = "SELECT COUNT(*) FROM " + ProviderName;
            return Data[0] as string == "" ? Filas(sql)[0][0] : Filas(sql + " WHERE " + Columnas(ProviderName)[0] + " = ?", Data[0])[0][0];
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Inicio();
            var delta = new DataTable();
            delta.ReadXml(new StringReader((string)Delta));
            var columnas = delta.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            var sql = "INSERT OR REPLACE INTO " + ProviderName + " (" + string.Join(", ", columnas) + ") VALUES (" + string.Join(", ", columnas.Select(c => "?")) + ")";
            var errores = new List<string>();
            foreach (DataRow fila in delta.Rows)
            {
                try
                {
                    Ejecutar(sql, fila.ItemArray);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : string.Join("\n", errores);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Inicio();
            Params = Ejecutar(CommandText, Params == null || Params as string == "" ? new object[0] : new[] { Params });
        }
    }
}
