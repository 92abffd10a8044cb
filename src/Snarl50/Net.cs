/*
 * Sends one UTF-8 string to a TCP host and returns the first block of the reply, mapping each
 * failure stage to a SnarlResult status. The client connects, then writes and flushes the payload,
 * then does a single Read of up to ReceiveBufferSize bytes. Connect errors close the client and
 * return early. Read errors become timed-out or failed results.
 */
using System;
using System.Net.Sockets;
using System.Text;

using SnarlSupport;

namespace Snarl50
{
    public static class Net
    {
        public static SnarlResult Send(string ipAddressOrHost, int port, string data, int timeout, out string reply)
        {
            reply = "";

            TcpClient client = new TcpClient();
            // A timeout of zero or less leaves the socket's default (infinite) timeouts in place.
            // A positive value is in milliseconds and applies to both the write and the read
            // below.
            if (timeout > 0) {
                client.SendTimeout = timeout;
                client.ReceiveTimeout = timeout;
            }

            try {
                client.Connect(ipAddressOrHost, port);
            }
            catch (SocketException e) {
                client.Close();
                // Only a refused connection gets its own status. Every other socket error is
                // reported as a general failure carrying the SocketError name, e.g. "Connection
                // failed: TimedOut".
                switch (e.SocketErrorCode) {
                    case SocketError.ConnectionRefused:
                        return new SnarlResult(
                            SnarlStatusCodes.ConnectionRefused,
                            "Connection was refused by remote host"
                        );
                    default:
                        return new SnarlResult(
                            SnarlStatusCodes.ConnectionFailed,
                            "Connection failed: " + e.SocketErrorCode.ToString()
                        );
                }
            }

            // Starts as not-initialised and is switched to success only after the read completes.
            SnarlResult rv = new SnarlResult(SnarlStatusCodes.NotInitialised);

            NetworkStream netStream;
            netStream = client.GetStream();

            // Translate the passed message into UTF-8 and store it as a Byte array.
            Byte[] sendBytes = Encoding.UTF8.GetBytes(data);

            netStream.Write(sendBytes, 0, sendBytes.Length);
            netStream.Flush();

            Byte[] receiveBytes = new Byte[client.ReceiveBufferSize];

            try {
                // One Read returns whatever has arrived so far, up to the buffer size. If the
                // remote end closes without sending, it returns zero, which gives an empty reply
                // with success.
                int numBytes = netStream.Read(receiveBytes, 0, client.ReceiveBufferSize);
                reply = Encoding.UTF8.GetString(receiveBytes, 0, numBytes);
                rv.StatusCode = SnarlStatusCodes.Success;
            }
            catch (System.IO.IOException) {
                // A receive timeout surfaces from NetworkStream.Read as an IOException, so any
                // IOException here is reported as a timeout.
                rv = new SnarlResult(
                    SnarlStatusCodes.ReplyTimedOut,
                    "Timed out waiting for reply from remote host"
                );
            }
            catch (Exception) {
                rv = new SnarlResult(
                    SnarlStatusCodes.Failed,
                    "Failed to read reply from remote host"
                );
            }

            // Reached after a successful read and after a failed one, so the stream and client are
            // closed in both cases. The reply stays empty unless the read succeeded.
            netStream.Close();
            client.Close();

            return rv;
        }
    }
}
