/*
 * Answers UDP service-discovery requests. The constructor binds a datagram socket, and Start runs
 * a background thread that polls for data. The thread checks each datagram for a DISCOVER request,
 * asks the subscribers of OnDiscoverRequest for host and service details, and sends them back as
 * JSON. Stop clears the loop flag and closes the socket, which also ends the thread.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace syvodex.ServiceDiscovery {
    public class SnpdServer {
        private Socket _listener;
        private bool _listen = true;

        public delegate void DiscoverRequest(ref SnpdDiscoveryInfo info);

        public event DiscoverRequest OnDiscoverRequest;

        /// <summary>
        /// Binding happens here, so a port that is already in use fails at construction, before
        /// Start is called.
        /// </summary>
        public SnpdServer(int port = 9523) {
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _listener.Bind(new IPEndPoint(IPAddress.Any, port));
        }

        public void Start() {
            Thread t = new Thread(listenWorker);
            // As a background thread, it does not keep the process alive once the foreground
            // threads end.
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() {
            _listen = false;
            _listener.Close();
        }

        private void listenWorker() {
            try {
                while (_listen) {
                    // get incoming data...
                    int size = _listener.Available;
                    if (size > 0) {
                        EndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                        byte[] buffer = new byte[size];
                        // size is replaced by the count actually received, and only those bytes
                        // are decoded.
                        size = _listener.ReceiveFrom(buffer, 0, size, SocketFlags.None, ref endpoint);
                        string data = Encoding.UTF8.GetString(buffer, 0, size);
                        IPEndPoint client = endpoint as IPEndPoint;
                        if (decodeRequest(data)) {
                            SnpdDiscoveryInfo info = null;
                            if (OnDiscoverRequest != null) {
                                // info starts null and is passed by ref. With several subscribers,
                                // each one sees what earlier ones set and the last value wins; a
                                // null result means no reply is sent.
                                OnDiscoverRequest(ref info);
                                if (info != null) {
                                    JObject container = new JObject();
                                    JObject host = new JObject();
                                    // Missing host info or services still produce an empty host
                                    // object and an empty services array.
                                    if (info.HostInfo != null) {
                                        // host information
                                        host = JObject.FromObject(info.HostInfo);
                                    }
                                    container["host"] = host;
                                    // services
                                    JArray servs = new JArray();
                                    if (info.Services != null) {
                                        foreach (SnpdNetworkService ns in info.Services) {
                                            servs.Add(JObject.FromObject(ns));
                                        }
                                    }
                                    container["services"] = servs;
                                    // and finally, create the complete response...
                                    string packet = string.Format("SNPD/1.0 SERVICES\r\n{0}\r\nEND\r\n", container.ToString());
                                    // and send to the client...
                                    Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                                    // The reply goes to the requester's address but always to port
                                    // 9524, not to the port the request came from.
                                    s.Connect(client.Address, 9524);
                                    s.Send(Encoding.UTF8.GetBytes(packet));
                                    s.Close();
                                }
                            }
                        }
                    }
                    // Waits 100 ms between polls so that an idle loop doesn't spin.
                    Thread.Sleep(100);
                }
            }
            // Stop closed the socket while it was polled
            catch (ObjectDisposedException) { }
        }

        private bool decodeRequest(string data) {
            // Accepts exactly one header line followed by END. For example, "SNPD/1.0
            // DISCOVER\r\nEND\r\n" splits into those two lines and passes. Empty lines are
            // dropped, so extra CRLFs are tolerated, but a double space in the header yields three
            // parts and fails.
            string[] lines = data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length != 2) {
                return false;
            }
            if (lines[1] != "END") {
                return false;
            }
            string header = lines[0];
            if (!header.StartsWith("SNPD/1.0")) {
                return false;
            }
            string[] headerparts = header.Split(' ');
            if (headerparts.Length != 2) {
                return false;
            }
            if (headerparts[1] != "DISCOVER") {
                return false;
            }
            return true;
        }
    }
}
