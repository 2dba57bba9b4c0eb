/*
 * Answers UDP discovery pings by telling each pinging client how to reach this server. The
 * constructor stores the server name, the current IP address and a space-separated list of base
 * URLs, then opens the listening socket. From then on ReceiveCallback runs for each datagram and
 * re-arms itself. It reads the client's reply address from the payload, and SendServerPingBack
 * sends the server description there. Close stops the listener, which ends the receive loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BxServiceBroker
{
    public class DiscoveryServer
    {
        protected string myServerName;
        protected string myEndpointAddress;
        protected string myEndpointHostname;
        protected string myServices;
        protected UdpClient myUdpClient;

        public static List<string> GetLocalAddressesAndNames(int port, bool https)
        {
            IPAddress ia = DiscoveryCommon.GetCurrentIPAddress();

            string dnsname = System.Net.Dns.GetHostEntry("LocalHost").HostName;
            string fqdnname = GetLocalhostFQDN();
            string prefix = https ? "https://" : "http://";
            List<string> list = new List<string>();
            if (fqdnname != dnsname) list.Add(String.Format("{0}{1}:{2}/", prefix, dnsname, port.ToString()));
            list.Add(String.Format("{0}{1}:{2}/", prefix, fqdnname, port.ToString()));
            list.Add(String.Format("{0}{1}:{2}/", prefix, ia.ToString(), port.ToString()));
            return list;
        }

        public DiscoveryServer(string servername, int port, bool https)
        {
            IPAddress ia = DiscoveryCommon.GetCurrentIPAddress();
            myEndpointAddress = ia.ToString();
            myServerName = servername;

            string dnsname = System.Net.Dns.GetHostEntry("LocalHost").HostName;
            string fqdnname = GetLocalhostFQDN();
            string prefix = https ? "https://" : "http://";
            List<string> list = new List<string>();
            if (fqdnname != dnsname) list.Add(String.Format("{0}{1}:{2}/", prefix, dnsname, port.ToString()));
            list.Add(String.Format("{0}{1}:{2}/", prefix, fqdnname, port.ToString()));
            list.Add(String.Format("{0}{1}:{2}/", prefix, ia.ToString(), port.ToString()));
            // These are the same two or three URLs that GetLocalAddressesAndNames builds, joined
            // by single spaces into one string that goes out in every ping reply.
            myEndpointHostname = String.Join(" ", list.ToArray());
            myServices = "DUMMY1.0";
            // Listening starts last so that every field read by SendServerPingBack is already set
            // when the first datagram arrives.
            ListenUDP();
        }

        public void Close()
        {
            // Closing the client makes the pending EndReceive throw; ReceiveCallback swallows that
            // and does not re-arm, so the receive loop stops.
            myUdpClient.Close();
        }

        /// <summary>
        /// Provides the FQDN format for current local host.
        /// </summary>
        public static string GetLocalhostFQDN()
        {
            // Stays empty if the domain lookup fails, and then no domain suffix is added.
            string DomainName = string.Empty;
            try
            {
                DomainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception)
            {
                // assume no domain name
            }

            string ret = "localhost";
            try
            {
                ret = Dns.GetHostName();
                if (!String.IsNullOrEmpty(DomainName))
                {
                    // Appends the domain only if the host name doesn't already end with it,
                    // compared case-insensitively: host "srv" with domain "example.org" gives
                    // "srv.example.org", while "SRV.Example.org" is returned unchanged.
                    if (!ret.ToLowerInvariant().EndsWith("." + DomainName.ToLowerInvariant()))
                    {
                        ret += "." + DomainName;
                    }
                }
            }
            catch (Exception)
            {
                // leave the hostname to the short local host name.
            }
            return ret;
        }
        
        #region UDP Listen
        private void ListenUDP()
        {
            var endPoint = new IPEndPoint(IPAddress.Any, DiscoveryCommon.ServerUDPPorts[0]);
            var client = new UdpClient();
            // ReuseAddress and non-exclusive use must be set before Bind so that other sockets can
            // bind the same discovery port.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.ExclusiveAddressUse = false;
            client.Client.Bind(endPoint);
            DiscoveryCommon.UdpState s = new DiscoveryCommon.UdpState(endPoint, client);
            client.BeginReceive(new AsyncCallback(ReceiveCallback), s);
            myUdpClient = client;
        }
        private void ReceiveCallback(IAsyncResult ar)
        {
            DiscoveryCommon.UdpState s = (DiscoveryCommon.UdpState)ar.AsyncState;
            
            UdpClient client = s.UdpClient;
            try
            {
                IPEndPoint endPoint = s.EndPoint;
                Byte[] receiveBytes = client.EndReceive(ar, ref endPoint);
                // Re-arms the receive right after reading and before parsing, so a malformed
                // datagram that throws below doesn't stop later pings from being received.
                client.BeginReceive(new AsyncCallback(ReceiveCallback), s);
                
                DiscoveryCommon.ServiceClientInfo cinfo = DiscoveryCommon.DeserializeObject<DiscoveryCommon.ServiceClientInfo>(receiveBytes);
                Debug.WriteLine("Discovery ping from: {0}:{1}", cinfo.IPAddress, cinfo.Port);
                SendServerPingBack(cinfo);
            }
            catch (Exception)
            {
            }
        }
        private void SendServerPingBack(DiscoveryCommon.ServiceClientInfo client)
        {
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // use the ip and port number in received data.
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(client.IPAddress), client.Port);

                // The reply goes to the address and port named inside the payload, not to the
                // datagram's source endpoint; an unparsable address throws and is ignored by
                // ReceiveCallback.
                byte[] sendbuf = DiscoveryCommon.SerializeObject(new DiscoveryCommon.ServiceInfo(myServerName, myEndpointAddress, myServices, myEndpointHostname));
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Broadcast is enabled so that the client-supplied address may also be a broadcast
                // address.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                s.SendTo(sendbuf, ep);
                s.Close();
            }
        }
        #endregion

    }
}
