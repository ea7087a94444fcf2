using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using KactusServer;
using Xunit;

namespace KactusClient.Tests
{
    // El stand-in del servidor Kactus, en este proceso y en un puerto libre.
    public class ServidorFixture : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so Puerto is already set when
        /// Servidor is built with it.
        /// </summary>
        public readonly int Puerto = PuertoLibre();
        public readonly Servidor Servidor;

        public ServidorFixture()
        {
            Servidor = new Servidor(Puerto);
            Servidor.Start();
        }

        public void Dispose()
        {
            Servidor.Stop();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is read back and then
        /// released so that Servidor can bind it.
        /// </summary>
        static int PuertoLibre()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return puerto;
        }
    }

    /// <summary>
    /// IClassFixture creates one ServidorFixture for all tests of this class and disposes it after
    /// the last one.
    /// </summary>
    public class AppServerClientTests : IClassFixture<ServidorFixture>
    {
        readonly ServidorFixture servidor;

        public AppServerClientTests(ServidorFixture servidor)
        {
            this.servidor = servidor;
        }

        // Como un programa Delphi: Set_Appserver y luego ProgramLogin.
        internal static AppServerClient Conectar(int puerto)
        {
            var cliente = new AppServerClient();
            cliente.Set_Appserver("localhost:" + puerto, "KNmIcqadWCF");
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ADMIN", "ADMIN" }, out datos, out error));
            return cliente;
        }

        /// <summary>
        /// sql[0] is the statement and any further items are bound in order as ?1, ?2 and so on;
        /// the call must return 0, and the rows come back as an object[] of object[].
        /// </summary>
        static object[] Consultar(AppServerClient cliente, params object[] sql)
        {
            object datos;
            string error;
            Assert.Equal(0, cliente.EjecutarSQL(sql, out datos, out error));
            return (object[])datos;
        }

        [Fact]
        public void ProgramLogin_AceptaUsuarioYClaveYRechazaOtra()
        {
            var cliente = new AppServerClient();
            cliente.Set_Appserver("localhost:" + servidor.Puerto, "KNmIcqadWCF");
            object datos;
            string error;
            // A rejected attempt and then a good one on the same client show that a failed login
            // does not block a later login; the login returns the user code and type, here ADMIN
            // and A.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "ADMIN", "MALA" }, out datos, out error));
            Assert.Equal("Usuario o clave no válidos", error);
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ADMIN", "ADMIN" }, out datos, out error));
            Assert.Equal(new object[] { "ADMIN", "A" }, (object[])datos);
        }

        [Fact]
        public void AS_GetRecords_LimitaFilasYUsaCommandTextConParametros()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                Consultar(cliente, "CREATE TABLE T_REC (ID INTEGER, NOMBRE TEXT)");
                Consultar(cliente, "INSERT INTO T_REC VALUES (1, 'uno'), (2, 'dos'), (3, 'tres')");
                int recsOut;
                // With a null CommandText the whole table is read, and a Count of 2 keeps the
                // first two of the three rows; ID comes back as 1L, a long, not as the int 1.
                object parametros = DBNull.Value, owner = null;
                var filas = (object[])cliente.AS_GetRecords("T_REC", 2, out recsOut, 0, null, ref parametros, ref owner);
                Assert.Equal(2, recsOut);
                Assert.Equal(new object[] { 1L, "uno" }, (object[])filas[0]);
                // A single value, not an array, binds to ?1 and selects only the row with ID 3.
                parametros = 3;
                filas = (object[])cliente.AS_GetRecords("T_REC", -1, out recsOut, 0, "SELECT NOMBRE FROM T_REC WHERE ID = ?1", ref parametros, ref owner);
                Assert.Equal(new object[] { "tres" }, (object[])Assert.Single(filas));
            }
        }

        [Fact]
        public void AS_ApplyUpdates_InsertaFilasYCuentaLasQueFallan()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                Consultar(cliente, "CREATE TABLE T_APL (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
                int errores;
                object owner = null;
                // When no row fails, the result arrives as DBNull.Value and errores is 0.
                Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("T_APL", new object[] { new object[] { 1, "uno" } }, 0, out errores, ref owner));
                Assert.Equal(0, errores);
                // Row 1 clashes with the primary key inserted above, and row 2 is new: errores is
                // 1 and the single message mentions UNIQUE.
                var mensajes = (object[])cliente.AS_ApplyUpdates("T_APL", new object[] { new object[] { 1, "otro" }, new object[] { 2, "dos" } }, 0, out errores, ref owner);
                Assert.Equal(1, errores);
                Assert.Contains("UNIQUE", (string)Assert.Single(mensajes));
                // The failed row left 'uno' in place and row 2 was still inserted, so one failing
                // row does not stop the rows after it.
                Assert.Equal(new object[] { "uno", "dos" }, Consultar(cliente, "SELECT NOMBRE FROM T_APL ORDER BY ID").Select(f => ((object[])f)[0]));
            }
        }

        [Fact]
        public void AS_GetProviderNames_DaLasTablas()
        {
            using (var cliente = Conectar(servidor.Puerto))
                Assert.Contains("PROGRAMAS", ((string)cliente.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_GetParams_DaLasColumnas()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                object owner = null;
                // Column names come back in table order.
                Assert.Equal(new object[] { "COD_PROG", "PAT_PROG" }, (object[])cliente.AS_GetParams("PROGRAMAS", ref owner));
            }
        }

        [Fact]
        public void AS_RowRequest_DaLaFila()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                object owner = null;
                // Row is matched against rowid, so 1 is expected to be the first seeded program,
                // KNMNOMIN.
                Assert.Equal("KNMNOMIN", ((object[])cliente.AS_RowRequest("PROGRAMAS", 1, 0, ref owner))[0]);
            }
        }

        [Fact]
        public void AS_DataRequest_DevuelveLosDatos()
        {
            using (var cliente = Conectar(servidor.Puerto))
                Assert.Equal(new object[] { "a", 2 }, (object[])cliente.AS_DataRequest("PROGRAMAS", new object[] { "a", 2 }));
        }

        [Fact]
        public void AS_Execute_EjecutaConSusParametros()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                Consultar(cliente, "CREATE TABLE T_EJE (ID INTEGER)");
                // The parameters are given as an array; the 5 is read back as 5L.
                object parametros = new object[] { 5 }, owner = null;
                cliente.AS_Execute("T_EJE", "INSERT INTO T_EJE VALUES (?1)", ref parametros, ref owner);
                Assert.Equal(new object[] { 5L }, (object[])Assert.Single(Consultar(cliente, "SELECT ID FROM T_EJE")));
            }
        }

        [Fact]
        public void Generic_DevuelveLosDatos()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                object datos;
                Assert.Equal(0, cliente.Generic(new object[] { "hola", 1 }, out datos));
                Assert.Equal(new object[] { "hola", 1 }, (object[])datos);
            }
        }

        [Fact]
        public void BuscarFechaServidor_DaLaFechaDelServidor()
        {
            using (var cliente = Conectar(servidor.Puerto))
                Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_RegistraLaSalida()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                // The exit row is stored with the user who logged in on this session, so COD_USUA
                // must be ADMIN.
                cliente.ActualizarSalidas("T_SAL");
                Assert.Equal(new object[] { "ADMIN" }, (object[])Assert.Single(Consultar(cliente, "SELECT COD_USUA FROM SALIDAS WHERE COD_PROG = ?1", "T_SAL")));
            }
        }

        [Fact]
        public void AsignaEmpresa_GuardaLaEmpresaDelUsuario()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                // This changes COD_EMPR of the shared ADMIN row for any later test that reads it;
                // the value is read back as 7L.
                cliente.AsignaEmpresa(new object[] { 7 });
                Assert.Equal(new object[] { 7L }, (object[])Assert.Single(Consultar(cliente, "SELECT COD_EMPR FROM USUARIOS WHERE COD_USUA = 'ADMIN'")));
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DaLaRutaConParametros()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                object rutas;
                // A known code gives its path plus a space and "/x"; an unknown code gives "" with
                // no parameters appended.
                cliente.BuscarPathProgramaArreglo(new object[] { "KNMNOMIN", "NO_EXISTE" }, "/x", "A", "ADMIN", out rutas);
                Assert.Equal(new object[] { @"C:\Kactus\KNmNomin.exe /x", "" }, (object[])rutas);
            }
        }

        [Fact]
        public void GenerarRMT_DevuelveElNumeroGuardado()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                // The inputs are stored joined by "|" as 'T_RMT|1', and the number returned is the
                // new row's NUM_RMT, compared as a long.
                int numero = cliente.GenerarRMT(new object[] { "T_RMT", 1 });
                Assert.Equal(new object[] { (long)numero }, (object[])Assert.Single(Consultar(cliente, "SELECT NUM_RMT FROM RMT WHERE DAT_RMT = 'T_RMT|1'")));
            }
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasOElErrorDeSQLite()
        {
            using (var cliente = Conectar(servidor.Puerto))
            {
                // A NULL column comes back as null inside the row.
                Assert.Equal(new object[] { "A", null }, (object[])Assert.Single(Consultar(cliente, "SELECT TIP_USUA, NULL FROM USUARIOS WHERE COD_USUA = ?1", "ADMIN")));
                object datos;
                string error;
                // On an SQLite error the call returns 1, with SQLite's message in error.
                Assert.Equal(1, cliente.EjecutarSQL(new object[] { "SELECT * FROM NO_EXISTE" }, out datos, out error));
                Assert.Contains("no such table", error);
            }
        }

        [Fact]
        public void FalloDelServidor_LlegaComoCOMExceptionConSuTexto()
        {
            var cliente = new AppServerClient();
            cliente.Set_Appserver("localhost:" + servidor.Puerto, "KNmIcqadWCF");
            object datos;
            // Before a login, any call other than ProgramLogin fails, and the server's message
            // arrives as a COMException.
            Assert.Equal("Debe ingresar primero", Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out datos)).Message);
            cliente = Conectar(servidor.Puerto);
            object owner = null;
            // After a login, an SQLite error from the server arrives in the same way, with its
            // text kept.
            Assert.Contains("no such table", Assert.Throws<COMException>(() => cliente.AS_RowRequest("NO_EXISTE", 1, 0, ref owner)).Message);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            var cliente = Conectar(servidor.Puerto);
            cliente.Dispose();
            object datos;
            // Once the client is disposed, a call throws a COMException.
            Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out datos));
        }
    }

    /// <summary>
    /// This class uses no shared fixture because it stops the server, which would break the other
    /// tests using it.
    /// </summary>
    public class SesionPerdidaTests
    {
        [Fact]
        public void TrasPerderLaSesion_AvisaYVuelveAIngresar()
        {
            var fixture = new ServidorFixture();
            try
            {
                var cliente = AppServerClientTests.Conectar(fixture.Puerto);
                // Stop closes every open connection, and Start listens again on the same port with
                // the same database; a new connection gets a new session with no user.
                fixture.Servidor.Stop();
                fixture.Servidor.Start();
                object datos;
                // The first call after the session is lost throws this message, and only the end
                // of the message is checked.
                Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out datos)).Message);
                int recsOut;
                object parametros = "", owner = null;
                // This call succeeds on the same client without a new login by the test.
                Assert.NotEmpty((object[])cliente.AS_GetRecords("USUARIOS", -1, out recsOut, 0, "", ref parametros, ref owner));
                // Sin servidor, el nuevo ingreso falla y se informa como COMException.
                fixture.Servidor.Stop();
                // With the server stopped, the renewed login cannot connect, and the call throws a
                // COMException.
                Assert.Throws<COMException>(() => cliente.AS_GetRecords("USUARIOS", -1, out recsOut, 0, "", ref parametros, ref owner));
                cliente.Dispose();
            }
            finally
            {
                // The fixture is disposed even if an assertion fails; calling Stop on a server
                // that is already stopped is part of this path.
                fixture.Dispose();
            }
        }
    }
}
