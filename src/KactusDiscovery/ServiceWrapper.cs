using System.ServiceModel;

namespace KactusDiscovery
{
    // Canal WCF net.tcp hacia el servidor de aplicaciones Kactus.
    // server: host[:puerto] (ComputerName en Delphi); service: nombre del servicio (ServerName).
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string server, string service)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + server + "/" + service)).CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
