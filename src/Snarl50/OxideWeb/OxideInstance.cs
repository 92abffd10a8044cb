/*
 * Hosts one HTTP listener for a configured port and routes each request, by its first path
 * segment, to one of three versioned API handlers. It first binds on all addresses and retries on
 * localhost only if that start fails. Status then reports Ok for the all-address server, Limited
 * for the localhost fallback, and NotRunning when the server is not running.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using System.Net;

using Melon;
using Snarl50;

using SnarlSupport;

using syvodex.HttpServer;

namespace Snarl50.OxideWeb
{
    public class OxideInstance
    {
        Transport _transport;
        Listener _listener;
        HttpServer _server;

        /// <summary>
        /// Holds the result of the last Run attempt, so it reflects the fallback when one was
        /// needed.
        /// </summary>
        bool _valid;

        OxideWebRequestHandler _v0;
        OxideWebRequestHandler _v1;
        OxideWebRequestHandler _v2;

        public OxideInstance(Listener listener, Transport us, OxideApiBridge bridge)
        {
            _transport = us;
            _listener = listener;

            _v0 = new V0ApiHandler(this, _transport);
            _v1 = new V1ApiHandler(this, _transport);
            // Only the v2 handler receives the API bridge.
            _v2 = new V2ApiHandler(this, _transport, bridge);

            List<string> prefixes = new List<string>();

            if (listener.UseSecureConnection)
            {
                prefixes.Add(String.Format("https://+:{0}/", listener.Port.ToString()));
            }
            else
            {
                prefixes.Add(String.Format("http://+:{0}/", listener.Port.ToString()));
            }

            _server = new HttpServer(listener.Guid, prefixes);
            // LocalOnly false marks the all-address server; Status reads it back to report Ok.
            _server.LocalOnly = false; 

            _server.HandleRequest += handleRequest;
            _valid = _server.Run();

            // If we failed to start on + (all ip addresses - generally required
            // to support cross-LAN requests), we fall back to localhost...
            
            if (!_valid)
            {
                Trace.WriteLine("OxideInstance(): failed to start on ip address; falling back to localhost...");
                Trace.WriteLine("OxideInstance(): try running 'netsh http add urlacl url=http://+:81/ user=Everyone listen=yes' from an adminstrative Command Prompt");

                // The fallback repeats the same setup bound to localhost with LocalOnly true, so
                // Status then reports Limited; if this also fails, _valid stays false.
                prefixes = new List<string>();

                if (listener.UseSecureConnection)
                {
                    prefixes.Add(String.Format("https://localhost:{0}/", listener.Port.ToString()));
                }
                else
                {
                    prefixes.Add(String.Format("http://localhost:{0}/", listener.Port.ToString()));
                }

                _server = new HttpServer(listener.Guid, prefixes);
                _server.LocalOnly = true;

                _server.HandleRequest += handleRequest;
                _valid = _server.Run();
            }

        }

        private void handleRequest(HttpServer server, HttpListenerContext context)
        {
            HttpServerReply reply = null;
            HttpServerRequest request = new HttpServerRequest(context);

            // Favicon requests get a 404 before any handler runs.
            if (request.RawUrl == "favicon.ico")
            {
                server.Send404(context);
                return;
            }
            
            // Big change here: we allow browsing at root now (a lot less fuss)
            // but no actions allowed at this level.  Only reads...

            switch (request.Uri.Next)
            {
                case "v2":
                    // A known version segment is popped, so the handler sees only the path after
                    // the version.
                    request.Uri.Pop();
                    reply = _v2.Handle(request);
                    break;

                case "v1":
                    request.Uri.Pop();
                    reply = _v1.Handle(request);
                    break;

                case "v0":
                    request.Uri.Pop();
                    reply = _v0.Handle(request);
                    break;

                default:
                    // Any unrecognised first segment, or none, goes to v0 without popping, so root
                    // browsing reaches the v0 handler with the full path.
                    reply = _v0.Handle(request);
                    break;
            }
            
            // A handler that returns null produces a 404.
            if (reply == null) reply = new HttpServerReply(HttpStatusCode.NotFound);

            server.SendReply(context, reply);
        }

        /// <summary>
        /// Stops the server and clears both references; Status and Guid dereference them, so they
        /// must not be read afterwards.
        /// </summary>
        public void TidyUp()
        {
            if (_server != null) _server.Quit();
            _server = null;
            _listener = null;
        }

        public bool Valid
        {
            get { return _valid; }
        }

        public string Guid
        {
            get { return _listener.Guid; }
        }

        public ListenerStatus Status
        {
            get
            {
                if (_server.IsRunning)
                {
                    if (!_server.LocalOnly)
                    {
                        return ListenerStatus.Ok;
                    }
                    else
                    {
                        return ListenerStatus.Limited;
                    }
                }
                else
                {
                    return ListenerStatus.NotRunning;
                }
            }
        }
    }
}
