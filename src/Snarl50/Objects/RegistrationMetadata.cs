/*
 * Adds the registering app's id and Win32 reply target to the sender details held by
 * RequestMetadata.
 */
using System;
using System.Net;

namespace Snarl50.Objects
{
    public class RegistrationMetadata : RequestMetadata
    {
        /// <summary>
        /// Leaves AppId as "" and the reply fields at 0.
        /// </summary>
        public RegistrationMetadata() { }

        public RegistrationMetadata(Request request)
            : base(request)
        {
            // The request's AppSignature is taken as it is, without the null-to-"" mapping the
            // other constructor applies.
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

        public int ReplyTo { get; private set; }

        public int ReplyWith { get; private set; }
    }
}
