using System.Net;
using System.Net.NetworkInformation;

namespace PMS105CL.IpHlpApiDotnet
{
    public class IPHelper
    {
        /// <summary>
        /// True when no TCP listener of this machine holds the port, on any local address.
        /// </summary>
        public bool IsTcpPortAvailable(int port)
        {
            foreach (IPEndPoint listener in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
            {
                if (listener.Port == port)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
