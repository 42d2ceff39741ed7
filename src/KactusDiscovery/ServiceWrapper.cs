using System.ServiceModel;

namespace KNmRelerBD.KactusDiscovery
{
    /// <summary>
    /// Joins the library to the application server: valueA is the server's host name and valueB
    /// its port. Every instance opens a new session channel of T over net.tcp.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
