using System;
using System.Net.Sockets;

namespace Snarl50 {
    /// <summary>
    /// Reads one socket continuously. It raises DataReceived for each message the transport says is
    /// complete, and Disconnected when the peer closes or reading cannot restart.
    /// </summary>
    public class CommsChannel {
        public delegate void DataReceivedEventHandler(string data);
        public delegate void DisconnectedEventHandler();
        public event DisconnectedEventHandler Disconnected;
        public event DataReceivedEventHandler DataReceived;

        private Transport _transport;
        private Socket _socket;

        public CommsChannel(Socket socket, Transport transport) {
            this._transport = transport;
            this._socket = socket;
            // Without a transport or a socket, no read starts and neither event is ever raised.
            if (this.IsValid) {
                // Used only as read state; its constructor needs a connected socket.
                ConnectionInstance connection = new ConnectionInstance(socket);
                socket.BeginReceive(connection.buffer, 0, ConnectionInstance.BufferSize, SocketFlags.None, new AsyncCallback(this._readCallback), connection);
            }
        }

        public bool IsValid {
            get { return ((this._transport != null) && (this._socket != null)); }
        }

        public bool Send(string dataToSend) {
            // Returns false for an invalid channel, empty data or a closed socket. Errors from
            // Socket.Send propagate to the caller.
            if ((!this.IsValid) || (dataToSend == "") || (this._socket == null)) {
                return false;
            }
            if (!this._socket.Connected) {
                return false;
            }
            byte[] bytesToSend = System.Text.Encoding.UTF8.GetBytes(dataToSend);
            this._socket.Send(bytesToSend, 0, bytesToSend.Length, SocketFlags.None);
            return true;
        }

        private void _readCallback(IAsyncResult ar) {
            string content = string.Empty;

            // retrieve the state object and the handler socket from the async state object...

            ConnectionInstance connection = (ConnectionInstance)ar.AsyncState;
            Socket socket = connection.Socket;

            // read data from the client socket. 
            int bytesRead = 0;
            try {
                bytesRead = socket.EndReceive(ar);
            }
            catch {
            }

            // A failed EndReceive leaves bytesRead at zero, so it counts as a disconnect.
            if (bytesRead < 1) {
                // client disconnected...
                this.Disconnected?.Invoke();
                return;
            }

            if (bytesRead > 0) {
                // there might be more data, so we'll probably add it...
                // convert any data to string and append to our string builder...
                // as UTF-8 (as Send writes it), keeping a character split between reads until its last byte comes
                char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(bytesRead)];
                connection.sb.Append(chars, 0, connection.decoder.GetChars(connection.buffer, 0, bytesRead, chars, 0));
                // now, see if we've read enough data to form our message...
                // note, this doesn't actually decode the message, rather we look for our 'message end' tokens... 
                content = connection.sb.ToString();
                // Handlers run on the receive callback thread, and the next read is posted only
                // after they return.
                if (this._transport.GotMessageEnd(content)) {
                    // and send this to anyone interested...
                    this.DataReceived?.Invoke(content);
                    // empty string builder...
                    connection.sb.Clear();
                }
                // and begin another read if the socket is valid...
                try {
                    this._socket.BeginReceive(connection.buffer, 0, ConnectionInstance.BufferSize, SocketFlags.None, new AsyncCallback(this._readCallback), connection);
                }
                catch (Exception) {
                    this.Disconnected?.Invoke();
                }
            }
        }
    }
}
