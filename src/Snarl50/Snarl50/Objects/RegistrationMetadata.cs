using System;
using System.Net;

namespace Snarl50.Objects
{
    /// <summary>
    /// Who registered an application and how to reach it
    /// </summary>
    public class RegistrationMetadata : RequestMetadata
    {
        public RegistrationMetadata() { }

        public RegistrationMetadata(Request request)
            : base(request)
        {
            AppId = request.AppSignature;
            ReplyTo = request.ReplyTo;
            ReplyWith = request.ReplyWith;
        }

        public RegistrationMetadata(string appId, Transport transport, int transportVersion, IPEndPoint endPoint, int pid, string password)
            : base(transport, transportVersion, endPoint, pid, password)
        {
            AppId = appId ?? "";
        }

        public string AppId { get; private set; } = "";

        /// <summary>
        /// Window that Win32 callbacks are posted to (0 if none)
        /// </summary>
        public int ReplyTo { get; private set; }

        /// <summary>
        /// Message that Win32 callbacks are posted with (0 if none)
        /// </summary>
        public int ReplyWith { get; private set; }
    }
}
