using System.ServiceModel;

namespace KNmRelerBD.KactusDiscovery
{
    /// <summary>
    /// Joins the library to the application server: servidor is the server's host name and
    /// puerto its port. Every instance opens a new session channel of T over net.tcp.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
