/*
 * HTTP transport that keeps one OxideInstance per listener and hands each the bridge it was given.
 * Initialise2 must run first, because AddListener passes _bridge to each new instance. Version 1
 * signals are posted to the sender's address and reply port on a background thread. Version 2
 * callback messages are turned into indented JSON.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using SnarlSupport;
using syvodex.Oxide;
using Newtonsoft.Json;

namespace Snarl50.Transports {
    public class SNPHTTP : Transport {
        private List<OxideWeb.OxideInstance> _instances = new List<OxideWeb.OxideInstance>();
        private OxideApiBridge _bridge;

        /// <summary>
        /// Stores the bridge for listeners added later, and describes the transport to the caller.
        /// </summary>
        public override TransportInfo Initialise2(OxideApiBridge bridge) {
            _bridge = bridge;

            return new TransportInfo {
                Description = "Handles requests over HTTP",
                Flags = TransportFlags.SupportsCallbacks | TransportFlags.CustomTransport,
                Id = "snphttp",
                Name = "Snarl/Web",
                Ok = true,
                Type = TransportTypes.UnmanagedNetwork
            };
		}

        // this is called when we receive a signal message from Snarl internals
        public override SnarlStatusCodes SendSignal(int ApiVersion, SignalArgs args) {
            var v = SnarlSupport.SnarlStatusCodes.NotInitialised;

            // Only version 1 sends anything. Version 0 and any other value report NotImplemented.
            switch (ApiVersion) {
                case 0:
                    v = SnarlSupport.SnarlStatusCodes.NotImplemented;
                    break;

                case 1:
                    // Success means only that the send thread was started; a later delivery
                    // failure is not reported back.
                    if (args.IsValid) {
                        v = SnarlSupport.SnarlStatusCodes.Success;
                        var thread = new Thread(threadSignalSender) {
                            IsBackground = true
                        };
                        thread.Start(args);
                    } else {
                        v = SnarlSupport.SnarlStatusCodes.InvalidArg;
                    }
                    break;

                default:
                    v = SnarlSupport.SnarlStatusCodes.NotImplemented;
                    break;
            }

            return v;
        }

        private void threadSignalSender(object o) {
            var args = o as SignalArgs;

            using (WebClient client = new WebClient()) {
                client.Encoding = Encoding.UTF8;
                try {
                    var reply = new Snarl50.Transports.SnpHttpV1.SnpHttpV1Response(args.SignalNumber, args.Content);

                    client.UploadString(string.Format(
                        "http://{0}:{1}",
                        args.EndPoint.Address.ToString(),
                        args.ReplyPort
                    ), reply.ToString());

                } catch (WebException) { }
            }
        }

        // this is called from Snarl internals when we need to respond to a signal from an end application
        public override string CreateMessage2(int ApiVersion, MessageTypes messageType, MessageContent2 messageContent) {
            // Any version other than 2, or any message type other than Callback, returns an empty
            // string.
            string v = "";

            if (ApiVersion == 2) {
                switch (messageType) {
                    case MessageTypes.Callback:
                        v = Newtonsoft.Json.JsonConvert.SerializeObject(
                            new RootObject(messageContent.StatusCode, messageContent.Message, messageContent.Info),
                            Newtonsoft.Json.Formatting.Indented
                        );
                        break;
                }
            }

            return v;
        }

        public override string Name {
            get { return "snphttp"; }
        }

        public override string Protocol {
            get { return "Snarl/Web"; }
        }

        public override string Description {
            get { return "Handles requests over HTTP"; }
        }

        public override TransportFlags Flags {
            get { return TransportFlags.SupportsCallbacks | TransportFlags.CustomTransport; }
        }

        public override void TidyUp() {
            foreach (var item in _instances) {
                item.TidyUp();
            }
        }

        /// <summary>
        /// Invalid instances are thrown away, and the result tells the caller whether the listener
        /// was taken.
        /// </summary>
        public override bool AddListener(Listener listener) {
            var item = new OxideWeb.OxideInstance(listener, this, _bridge);
            if (item.Valid) _instances.Add(item);
            return item.Valid;
        }

        public override void RemListener(Listener listener) {
            // Matched by listener Guid. The instance is tidied up before it leaves the list, and
            // an unknown listener is ignored.
            var item = _instances.Find(r => r.Guid == listener.Guid);
            if (item != null) {
                item.TidyUp();
                _instances.Remove(item);
            }
        }

        public override ListenerStatus Status(Listener listener) {
            // A listener with no matching instance reports Invalid.
            ListenerStatus v = ListenerStatus.Invalid;
            var item = _instances.Find(r => r.Guid == listener.Guid);
            if (item != null) v = item.Status;
            return v;
        }

        class v2 {

        }
    }
}
