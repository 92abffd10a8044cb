using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Melon
{
    public static class Network
    {
        // how long to wait for a reply, in milliseconds
        private const int ReplyTimeout = 5000;

        public static bool SendData(IPEndPoint endPoint, string data)
        {
            // This connects to the endpoint's exact address as a string rather than resolving a
            // name.
            return SendData(endPoint.Address.ToString(), endPoint.Port, data);
        }

        public static bool SendData(string host, int port, string data)
        {
            // Any failure to connect or write is reported as false, not thrown.
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(host, port);
                    byte[] buffer = Encoding.UTF8.GetBytes(data);
                    NetworkStream stream = client.GetStream();
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string SendDataAndGetReply(IPEndPoint endPoint, string data)
        {
            return SendDataAndGetReply(endPoint.Address.ToString(), endPoint.Port, data);
        }

        public static string SendDataAndGetReply(string host, int port, string data)
        {
            StringBuilder reply = new StringBuilder();

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(host, port);
                    // A Read that waits longer than 5 seconds throws. The catch then returns
                    // whatever was collected.
                    client.ReceiveTimeout = ReplyTimeout;

                    NetworkStream stream = client.GetStream();
                    byte[] buffer = Encoding.UTF8.GetBytes(data);
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();

                    // wait for the first part of the reply, then take whatever else follows straight after it
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    byte[] rx = new byte[4096];
                    // The char buffer is sized for a full rx decode, so GetChars cannot overflow
                    // it.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(rx.Length)];
                    int n = stream.Read(rx, 0, rx.Length);
                    // Read returns 0 once the peer closes, which ends the loop.
                    while (n > 0)
                    {
                        int c = decoder.GetChars(rx, 0, n, chars, 0);
                        reply.Append(chars, 0, c);

                        // The 50 ms pause lets the rest of the reply arrive. If nothing is
                        // buffered after it, the reply is taken as complete, so a longer gap ends
                        // it there.
                        Thread.Sleep(50);
                        if (!stream.DataAvailable)
                            break;

                        n = stream.Read(rx, 0, rx.Length);
                    }
                }
            }
            catch (Exception)
            {
            }

            // On failure or no reply this is "".
            return reply.ToString();
        }

        public static IPAddress ResolveHostname(string hostname)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(hostname);
                // An IPv4 address is preferred, then the first address of any family. It is null
                // if the lookup fails or finds nothing.
                foreach (IPAddress a in addresses)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                        return a;
                }

                if (addresses.Length > 0)
                    return addresses[0];
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static bool IsEndpointLocal(this IPEndPoint endPoint)
        {
            IPAddress address = endPoint.Address;
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();

            return IPAddress.IsLoopback(address) || GetLocalIPAddressList().Contains(address.ToString());
        }

        public static List<string> GetLocalIPAddressList()
        {
            List<string> list = new List<string>();
            // The loopbacks are always listed, even if enumerating the interfaces fails.
            list.Add(IPAddress.Loopback.ToString());
            list.Add(IPAddress.IPv6Loopback.ToString());

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        string s = ua.Address.ToString();
                        if (!list.Contains(s))
                            list.Add(s);
                    }
                }
            }
            catch (Exception)
            {
            }

            return list;
        }
    }
}
