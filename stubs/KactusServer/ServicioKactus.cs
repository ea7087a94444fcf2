// Stand-in for the Kactus application server: its operations, on the in-memory SQLite database
// made from kactus.sql. One object a session; Usuario is the user that logged in on it.
using System;
using System.Collections.Generic;
using System.Linq;
using KactusClient.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    public class ServicioKactus : IKactusService
    {
        readonly SqliteConnection db;

        public ServicioKactus(SqliteConnection db)
        {
            this.db = db;
        }

        public string Usuario { get; private set; }

        // Los parametros se enlazan como ?1, ?2, ... en orden.
        SqliteCommand Comando(string sql, IEnumerable<object> parametros)
        {
            var comando = db.CreateCommand();
            comando.CommandText = sql;
            int i = 1;
            foreach (var parametro in parametros)
                comando.Parameters.AddWithValue("?" + i++, parametro ?? DBNull.Value);
            return comando;
        }

        // Cada fila es un object[] de sus columnas; NULL va como null.
        object[] Filas(SqliteCommand comando, int cuenta = -1)
        {
            var filas = new List<object>();
            using (var lector = comando.ExecuteReader())
                while ((cuenta < 0 || filas.Count < cuenta) && lector.Read())
                {
                    var fila = new object[lector.FieldCount];
                    for (int i = 0; i < fila.Length; i++)
                        fila[i] = lector.IsDBNull(i) ? null : lector.GetValue(i);
                    filas.Add(fila);
                }
            return filas.ToArray();
        }

        object[] Columna(string sql, params object[] parametros)
        {
            return Filas(Comando(sql, parametros)).Select(f => ((object[])f)[0]).ToArray();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Comando("INSERT INTO " + ProviderName + " VALUES (" + string.Join(", ", fila.Select((v, i) => "?" + (i + 1))) + ")", fila).ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var filas = Filas(Comando(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + ProviderName : CommandText, Params), Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", Columna("SELECT name FROM sqlite_master WHERE type = 'table'"));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columna("SELECT name FROM pragma_table_info(?1)", ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Filas(Comando("SELECT * FROM " + ProviderName + " WHERE rowid = ?1", new[] { Row })).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Comando(CommandText, Params as object[] ?? new[] { Params }).ExecuteNonQuery();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var filas = Filas(Comando("SELECT COD_USUA, TIP_USUA FROM USUARIOS WHERE COD_USUA = ?1 AND CLA_USUA = ?2", pDataIN));
            if (filas.Length == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            pDataOUT = (object[])filas[0];
            pStError = "";
            Usuario = (string)pDataOUT[0];
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Comando("INSERT INTO SALIDAS VALUES (?1, ?2, datetime('now', 'localtime'))", new object[] { pStCodProg, Usuario }).ExecuteNonQuery();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(codigo =>
            {
                var ruta = Columna("SELECT PAT_PROG FROM PROGRAMAS WHERE COD_PROG = ?1", codigo).FirstOrDefault();
                return (object)(ruta == null ? "" : ruta + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams));
            }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return (int)(long)Comando("INSERT INTO RMT (DAT_RMT) VALUES (?1); SELECT last_insert_rowid()", new[] { string.Join("|", pDataIN) }).ExecuteScalar();
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Comando("UPDATE USUARIOS SET COD_EMPR = ?1 WHERE COD_USUA = ?2", new[] { pDataIN[0], Usuario }).ExecuteNonQuery();
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Filas(Comando((string)pDataIN[0], pDataIN.Skip(1)));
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
    }
}
