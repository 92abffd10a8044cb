using System;
using System.Net;

namespace Snarl50.Objects
{
    // where a request came from and how, not what it asked for (the Oxide...Content objects)
    public class RequestMetadata
    {
        /// <summary>
        /// Leaves IsNewAPI false and Password empty.
        /// </summary>
        public RequestMetadata() { }

        /// <summary>
        /// Chains to the full constructor, which sets IsNewAPI to true, then replaces that with the
        /// request's own value.
        /// </summary>
        public RequestMetadata(Request request)
            : this(request.Transport, request.TransportVersion, request.RemoteEndpoint, request.SenderPID, request.Password)
        {
            IsNewAPI = request.IsNewAPI;
        }

        public RequestMetadata(Transport transport, int transportVersion, IPEndPoint endPoint, int pid, string password)
        {
            Transport = transport;
            TransportVersion = transportVersion;
            EndPoint = endPoint;
            SenderPid = pid;
            // Stored as empty rather than null, so Password is never null.
            Password = password ?? "";

            // requests built from Oxide content only arrive through the current API
            IsNewAPI = true;

            // A null endpoint counts as local; only a non-null endpoint that isn't local is
            // remote.
            IsFromRemoteHost = (endPoint != null) && !Melon.Network.IsEndpointLocal(endPoint);
        }

        public Transport Transport { get; private set; }
        public int TransportVersion { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public int SenderPid { get; private set; }
        public string Password { get; private set; } = "";

        // came through an API that supports all current requests
        public bool IsNewAPI { get; private set; }

        public bool IsFromRemoteHost { get; private set; }

        public string RemoteHost
        {
            // Empty when there is no endpoint, so callers never get null.
            get { return EndPoint == null ? "" : EndPoint.Address.ToString(); }
        }
    }
}
