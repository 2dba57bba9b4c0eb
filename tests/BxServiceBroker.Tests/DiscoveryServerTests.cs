/*
 * Starts a discovery server, pings it over loopback from a client bound to a free port, and checks
 * the reply. The server is closed in finally, so its UDP port is freed even when an assertion
 * fails.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BxServiceBroker.Tests
{
    public class DiscoveryServerTests
    {
        [Fact]
        public void AnswersPingWithServiceInfo()
        {
            DiscoveryServer server = new DiscoveryServer("Test Broker", 8085, false);
            try
            {
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // Without a reply, Receive throws after five seconds instead of hanging.
                    client.Client.ReceiveTimeout = 5000;
                    byte[] ping = DiscoveryCommon.SerializeObject(new DiscoveryCommon.ServiceClientInfo { IPAddress = IPAddress.Loopback.ToString(), Port = ((IPEndPoint)client.Client.LocalEndPoint).Port });
                    // A one-byte datagram that is not JSON goes first, so the test also shows that
                    // a bad packet doesn't stop the server answering.
                    client.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, DiscoveryCommon.ServerUDPPorts[0]));
                    client.Send(ping, ping.Length, new IPEndPoint(IPAddress.Loopback, DiscoveryCommon.ServerUDPPorts[0]));
                    IPEndPoint from = null;
                    DiscoveryCommon.ServiceInfo info = DiscoveryCommon.DeserializeObject<DiscoveryCommon.ServiceInfo>(client.Receive(ref from));
                    Assert.Equal("Test Broker", info.ServerName);
                    Assert.Equal(DiscoveryCommon.GetCurrentIPAddress().ToString(), info.EndpointAddress);
                    Assert.Equal(String.Join(" ", DiscoveryServer.GetLocalAddressesAndNames(8085, false)), info.EndpointHostname);
                }
            }
            finally
            {
                server.Close();
            }
        }
    }
}
