/*
 * Shared pieces of the UDP discovery exchange: the port list, the local address a server reports,
 * JSON-over-UTF-8 encoding of messages, and the two message types. One type is a client's ping
 * naming where to reply; the other is a server's answer describing itself.
 */
using Newtonsoft.Json;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BxServiceBroker
{
    public static class DiscoveryCommon
    {
        /// <summary>
        /// The UDP ports that discovery pings go to; DiscoveryServer listens on the first.
        /// </summary>
        public static readonly int[] ServerUDPPorts = { 8086 };

        /// <summary>
        /// This host's first IPv4 address that is not loopback, else loopback.
        /// </summary>
        public static IPAddress GetCurrentIPAddress()
        {
            // Takes the first IPv4 address that is not loopback, in the order DNS returns them;
            // IPv6 addresses are never chosen.
            return Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) ?? IPAddress.Loopback;
        }

        public static byte[] SerializeObject(object o)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o));
        }

        public static T DeserializeObject<T>(byte[] data)
        {
            // Bytes that are not valid JSON make Json.NET throw here.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        public class UdpState
        {
            public UdpState(IPEndPoint endPoint, UdpClient udpClient)
            {
                EndPoint = endPoint;
                UdpClient = udpClient;
            }

            public IPEndPoint EndPoint { get; }
            public UdpClient UdpClient { get; }
        }

        /// <summary>
        /// A discovery ping: where the client wants its answer.
        /// </summary>
        public class ServiceClientInfo
        {
            public string IPAddress { get; set; }
            public int Port { get; set; }
        }

        public class ServiceInfo
        {
            /// <summary>
            /// With only getter properties, Json.NET builds a received ServiceInfo through this
            /// constructor by matching its parameter names to the JSON property names, so renaming
            /// a parameter breaks deserialisation.
            /// </summary>
            public ServiceInfo(string serverName, string endpointAddress, string services, string endpointHostname)
            {
                ServerName = serverName;
                EndpointAddress = endpointAddress;
                Services = services;
                EndpointHostname = endpointHostname;
            }

            public string ServerName { get; }
            public string EndpointAddress { get; }
            public string Services { get; }
            public string EndpointHostname { get; }
        }
    }
}
