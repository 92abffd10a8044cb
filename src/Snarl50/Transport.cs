using Newtonsoft.Json;
using System.Linq;
using System.Text;

using syvodex.Oxide;

namespace Snarl50 {
    /// <summary>
    /// Base class for a transport
    /// </summary>
    public class Transport {
        /// <summary>
        /// Called once by the daemon immediately after the transport is instantated, however it's called before anything else, so we can return an easily-handled TransportInfo result that won't involve instances and lifetimes
        /// </summary>
        /// <param name="bridge">API bridge</param>
        /// <returns></returns>
        public virtual TransportInfo Initialise2(OxideApiBridge bridge) {
            // The base returns null, so a subclass that doesn't override this reports no
            // TransportInfo.
            return null;
        }

        /// <summary>
        /// Send a signal to the client
        /// </summary>
        /// <param name="ApiVersion">API version</param>
        /// <param name="args">Signal</param>
        /// <returns>NotImplemented if raising signals is unsupported by the transport</returns>
        public virtual SnarlSupport.SnarlStatusCodes SendSignal(int ApiVersion, SignalArgs args) {
            return SnarlSupport.SnarlStatusCodes.NotImplemented;
        }


        /// <summary>
        /// Short name for the given transport, used in settings etc. Note that
        /// Snarl will not process more than 12 characters of the name
        /// </summary>
        public virtual string Name {
            // Icon also uses this name, so a transport that doesn't override it points at
            // transport/null.png.
            get { return "null"; }
        }


        /// <summary>
        /// Protocol represented by the transport.
        /// 
        /// The protocol is the core element used to determine where a packet lives and should be
        /// set as appropriate in the individual transports, so SNP 1.1, SNP 2.0, SNP 3.0, SNP 4.0 etc
        /// as appropriate. Avoid bracketing elements with markup or other glyph or characters, which
        /// will simply be stripped out before processing and result in invalid source identification
        /// 
        /// Sending sounds:
        /// 
        /// SNP 1.1 users should ensure the sound path is relative to the SOUNDS_PATH folder under
        /// the settings folder
        /// 
        /// SNP 2/3 users should supply the full path, even if it's in the SOUNDS_PATH folder
        /// 
        /// SNP 4 users should supply the full path, but are recommended to use the new application
        /// aliases that can also be embedded within strings
        /// 
        /// via SNP users should ensure they supply the full path, including any known aliases
        /// 
        /// </summary>
        public virtual string Protocol {
            get { return "null"; }
        }


        /// <summary>
        /// Short description of the transport and how it works
        /// </summary>
        public virtual string Description {
            get { return ""; }
        }


        /// <summary>
        /// Transport feature flags; see TransportFlags for details
        /// </summary>
        public virtual TransportFlags Flags {
            get { return TransportFlags.None; }
        }


        /// <summary>
        /// Duplicate the transport instance. This is required because the transports, being COM
        /// components though created from .NET, are specific to the desktop on which they're launched
        /// and as such just copying a reference of the transport might cause trouble
        /// </summary>
        /// <returns>The new copy of the instance</returns>
        public virtual Transport Spawn() {
            // The base returns null, so duplicating a transport that doesn't override this yields
            // no instance.
            return null;
        }


        /// <summary>
        /// Overridable method used to detect whether the supplied message is a completed message
        /// according to this particular transport's protocol control methods
        /// </summary>
        /// <param name="message">Message received</param>
        /// <returns>True if the message is complete and should now be processed</returns>
        public virtual bool GotMessageEnd(string message) {
            // The base never reports a message as complete.
            return false;
        }


        /// <summary>
        /// Create a response appropriate to the transport from the supplied message content, which
        /// in the case of messages will be an XML string
        /// </summary>
        /// <param name="messageType">Message type to send</param>
        /// <param name="message">Full content of the message in CIL format</param>
        /// <returns>blank if encoding fails</returns>
        public virtual string CreateMessage(MessageTypes messageType, MessageContent message) {
            return "";
        }

        public virtual string CreateMessage2( int ApiVersion, MessageTypes messageType, MessageContent2 messageContent)
        {
            return "";
        }


        /// <summary>
        /// Attempt to interpret the given message
        /// </summary>
        /// <param name="messageInfo">Message to interpret</param>
        /// <returns>Information about the message</returns>
        public virtual DecodedMessage DecodeMessage(MessageInfo messageInfo) {
            // The base returns an empty DecodedMessage rather than null.
            return new DecodedMessage();
        }


        /// <summary>
        /// Handle a request message supplied by the transport provider
        /// </summary>
        /// <param name="request">The message from the transport service. This is the same format
        /// that's returned to the Snarl API interface so should be immediately admissable back in
        /// via the API</param>
        /// <returns>The result from the supplied request</returns>
        public virtual ProcessedRequest ProcessRequest(string request) {
            return new ProcessedRequest();
        }


        /// <summary>
        /// Retrieve the icon for the transport. This is presented on the management and about pages
        /// and should be no larger than 24x24 pixels
        /// </summary>
        public virtual string Icon {
            get {
                // Plain concatenation with no separator added. For example, a Name of "udp" gives
                // the current directory string followed by "transport/udp.png".
                return Melon.FilesAndFolders.GetCurrentDirectory() + "transport/" + Name + ".png";
            }
        }


        /// <summary>
        /// Called just after the transport has been requested to start
        /// </summary>
        public virtual void Initialise() {
        }


        /// <summary>
        /// Called before the daemon termiantes
        /// </summary>
        public virtual void TidyUp() {
        }

        /// <summary>
        /// Request that the transport initiate a listener on the specified port. The listener should be accordance with the transport, so for instances where multiple transports use the same port then it's up to you to determine that this is supported
        /// </summary>
        /// <param name="listener"></param>
        public virtual bool AddListener(Listener listener)
        {
            // The base returns false, meaning the listener was not taken on.
            return false;
        }

        /// <summary>
        /// Request removal of the specified listener. The transport will simply ignore that command if it doesn't support the requested port or is otherwise not currently bound to it
        /// </summary>
        /// <param name="listener"></param>
        public virtual void RemListener(Listener listener)
        {
        }

        /// <summary>
        /// Ask the transport to report the status of the listener that had been requested to be bound. This should indicate multiple errors so that the caller can provide correct advice to the user
        /// </summary>
        /// <param name="listener"></param>
        /// <returns></returns>
        public virtual ListenerStatus Status(Listener listener)
        {
            // The base cannot report a state, so it answers Unknown for any listener.
            return ListenerStatus.Unknown;
        }


        /// <summary>
        /// Supplies the transport with an out-of-cycle content that's sent after the next message
        /// that's sent to the remote. If no messages are sent to any remote, this content is then
        /// surplus to requirements
        /// </summary>
        /// <param name="content"></param>
        public virtual void SendOutOfCycleMessage(MessageContent content)
        {
        }


        /// <summary>
        /// Private and not virtual, so subclasses cannot change it, and AdminInfo always shows
        /// Started.
        /// </summary>
        private string adminStatus
        {
            get { return "<font class='ok'><b>Started</b></font>"; }
        }


        private string adminOptions
        {
            // Private and not virtual, so the options part of AdminInfo is always empty.
            get { return ""; }
        }


        /// <summary>
        /// Returned HTML content suitable for management page use
        /// </summary>
        public string AdminInfo
        {
            get
            {
                // Emits a header row and a content row only. The result must be placed inside a
                // table element by whoever renders it.
                StringBuilder sb = new StringBuilder();

                // Protocol, Icon and Description are virtual, so the subclass's overrides decide
                // what this row shows.
                sb.AppendFormat("<tr><th colspan='2'>{0}</th></tr>", Protocol);
                sb.Append("<tr>");
                // The full icon path goes after /imx/. Shown at 48x48, a 24x24 icon is drawn at
                // twice its size.
                sb.AppendFormat("<td class='big' align='center' nowrap width='60px'><img src='/imx/{0}' width='48' height='48'></td>", Icon);
                sb.Append("<td class='big'>");
                sb.AppendFormat("{0}", Description);
                // The two breaks put the status and options on their own line below the
                // description.
                sb.AppendFormat("<br><br><b>{0}</b> {1}", adminStatus, adminOptions);
                sb.Append("</td>");
                sb.Append("</tr>");

                return sb.ToString();
            }
        }
    }
}
