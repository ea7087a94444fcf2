using System.ServiceModel;

namespace KactusDiscovery
{
    // Canal WCF net.tcp hacia el servidor de aplicaciones Kactus.
    // server: host[:puerto] (ComputerName en Delphi); service: nombre del servicio (ServerName).
    // Con TLS: el servidor presenta un certificado de confianza emitido para el nombre de server.
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string server, string service)
        {
            var binding = new NetTcpBinding(SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            Channel = new ChannelFactory<T>(binding, new EndpointAddress("net.tcp://" + server + "/" + service)).CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
