using System.ServiceModel;

namespace KactusDiscovery
{
    // Opens a channel of contract T to the service on the server (host or host:port).
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string server, string service)
        {
            var binding = new NetTcpBinding();
            // If server has no port, net.tcp falls back to its default port, 808.
            var address = new EndpointAddress("net.tcp://" + server + "/" + service);
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
