using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a WCF channel of contract T to the application server at net.tcp://{servidor}/{servicio}:
    /// servidor is the server's host and port, servicio the service's name. NetTcpBinding gives the
    /// session that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private readonly ChannelFactory<T> factory;

        public ServiceWrapper(string servidor, string servicio)
        {
            factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + "/" + servicio));
        }

        public T Channel
        {
            get { return factory.CreateChannel(); }
        }
    }
}
