// Stand-in for the Kactus application server: speaks .NET Message Framing over TCP on 127.0.0.1,
// only after the TLS upgrade (net.tcp Transport security), and dispatches each message to
// ServicioKactus, one session (and service object) a connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KactusClient.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    public class Servidor
    {
        const string Namespace = "http://kactus";
        readonly TcpListener listener;
        readonly List<TcpClient> conexiones = new List<TcpClient>();
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        static readonly X509Certificate2 certificado = Certificado();

        public static void Main(string[] args)
        {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 8523;
            new Servidor(puerto).Start();
            Console.WriteLine("net.tcp://localhost:" + puerto + "/KNmIcqadWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        public Servidor(int puerto)
        {
            listener = new TcpListener(IPAddress.Loopback, puerto);
            db.Open();
            var comando = db.CreateCommand();
            using (var sql = new StreamReader(typeof(Servidor).Assembly.GetManifestResourceStream("kactus.sql")))
                comando.CommandText = sql.ReadToEnd();
            comando.ExecuteNonQuery();
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Aceptar);
        }

        public void Stop()
        {
            listener.Stop();
            lock (conexiones)
            {
                foreach (var conexion in conexiones)
                    conexion.Close();
                conexiones.Clear();
            }
        }

        async Task Aceptar()
        {
            while (true)
            {
                TcpClient conexion;
                try
                {
                    conexion = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (conexiones)
                    conexiones.Add(conexion);
                _ = Task.Run(() => Atender(conexion));
            }
        }

        void Atender(TcpClient conexion)
        {
            var servicio = new ServicioKactus(db);
            var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                Stream flujo = conexion.GetStream();
                while (true)
                {
                    switch (flujo.ReadByte())
                    {
                        case 0x00: Leer(flujo, 2); break;
                        case 0x01: Leer(flujo, 1); break;
                        case 0x02: Leer(flujo, LeerLargo(flujo)); break;
                        case 0x03: Leer(flujo, 1); break;
                        case 0x09:
                            Leer(flujo, LeerLargo(flujo));
                            flujo.WriteByte(0x0A);
                            var ssl = new SslStream(flujo);
                            ssl.AuthenticateAsServer(certificado);
                            flujo = ssl;
                            break;
                        case 0x0C:
                            if (!(flujo is SslStream))
                                return;
                            flujo.WriteByte(0x0B);
                            break;
                        case 0x06:
                            var pedido = encoder.ReadMessage(new ArraySegment<byte>(Leer(flujo, LeerLargo(flujo))), buffers);
                            var respuesta = encoder.WriteMessage(Despachar(pedido, servicio), int.MaxValue, buffers);
                            flujo.WriteByte(0x06);
                            EscribirLargo(flujo, respuesta.Count);
                            flujo.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                            break;
                        case 0x07: flujo.WriteByte(0x07); return;
                        default: return;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                conexion.Close();
            }
        }

        Message Despachar(Message pedido, ServicioKactus servicio)
        {
            Message respuesta;
            try
            {
                var metodo = typeof(IKactusService).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == pedido.Headers.Action);
                if (metodo.Name != "ProgramLogin" && servicio.Usuario == null)
                    throw new Exception("Debe ingresar primero");
                var parametros = metodo.GetParameters();
                var args = new object[parametros.Length];
                var lector = pedido.GetReaderAtBodyContents();
                lector.ReadStartElement();
                foreach (var parametro in parametros.Where(p => !p.IsOut))
                    args[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(lector);
                object resultado;
                lock (db)
                    resultado = metodo.Invoke(servicio, args);
                respuesta = Message.CreateMessage(pedido.Version, metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Cuerpo(metodo, resultado, args));
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException ? ex.InnerException : ex;
                respuesta = Message.CreateMessage(pedido.Version, new FaultCode("Sender"), error.Message, null);
            }
            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
            return respuesta;
        }

        // Certificado para "localhost", creado la primera vez y puesto en el almacen Root del usuario
        // para que el cliente confie en el, como hace un certificado de desarrollo.
        static X509Certificate2 Certificado()
        {
            const string sujeto = "CN=localhost, O=KactusServer stand-in";
            using (var mio = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            using (var raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                mio.Open(OpenFlags.ReadWrite);
                raiz.Open(OpenFlags.ReadWrite);
                var certificado = mio.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, sujeto, false).OfType<X509Certificate2>()
                    .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
                if (certificado == null)
                {
                    var pedido = new CertificateRequest(sujeto, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var nombres = new SubjectAlternativeNameBuilder();
                    nombres.AddDnsName("localhost");
                    pedido.CertificateExtensions.Add(nombres.Build());
                    certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
                    certificado = X509CertificateLoader.LoadPkcs12(certificado.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                    mio.Add(certificado);
                }
                raiz.Add(X509CertificateLoader.LoadCertificate(certificado.RawData));
                return certificado;
            }
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Namespace, new[] { typeof(object[]) });
        }

        // <{Op}Response>: {Op}Result (salvo void) y luego cada parametro out o ref.
        class Cuerpo : BodyWriter
        {
            readonly MethodInfo metodo;
            readonly object resultado;
            readonly object[] args;

            public Cuerpo(MethodInfo metodo, object resultado, object[] args) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(metodo.Name + "Response", Namespace);
                if (metodo.ReturnType != typeof(void))
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(writer, resultado);
                foreach (var parametro in metodo.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Serializador(parametro.ParameterType, parametro.Name).WriteObject(writer, args[parametro.Position]);
                writer.WriteEndElement();
            }
        }

        static byte[] Leer(Stream flujo, int cuenta)
        {
            var datos = new byte[cuenta];
            flujo.ReadExactly(datos);
            return datos;
        }

        // Entero de 7 bits por byte, primero los bits bajos; el bit alto indica que siguen mas.
        static int LeerLargo(Stream flujo)
        {
            int valor = 0;
            for (int corrimiento = 0; ; corrimiento += 7)
            {
                int b = flujo.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                valor |= (b & 0x7F) << corrimiento;
                if ((b & 0x80) == 0)
                    return valor;
            }
        }

        static void EscribirLargo(Stream flujo, int valor)
        {
            for (; valor >= 0x80; valor >>= 7)
                flujo.WriteByte((byte)(valor | 0x80));
            flujo.WriteByte((byte)valor);
        }
    }
}
