using System;
using System.IO;
using System.Text;
using syvodex.HttpServer;
using syvodex.Oxide;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Snarl50.Objects;
using Snarl50.Objects.Oxide;


namespace Snarl50.OxideWeb
{
    /// <summary>
    /// Base for each API version's request handler. It holds the version number, transport and
    /// bridge that sub classes put into request metadata.
    /// </summary>
    public abstract class OxideWebRequestHandler
    {
        private OxideInstance _instance = null;
        private Transport _transport = null;
        private OxideApiBridge _bridge = null;
        private int _apiVersion = -1;

        public OxideWebRequestHandler(int apiVersion, OxideInstance instance, Transport transport, OxideApiBridge bridge)
        {
            _apiVersion = apiVersion;
            _instance = instance;
            _transport = transport;
            _bridge = bridge;
        }

        public int ApiVersion { get { return _apiVersion; } }

        public Transport Transport { get { return _transport; } }

        /// <summary>
        /// The V0 and V1 handlers pass null for the bridge, so only V2 services can rely on this
        /// being set.
        /// </summary>
        public OxideApiBridge Oxide { get { return _bridge; } }

        public virtual HttpServerReply Handle(HttpServerRequest request)
        {
            // sub classes that don't implement this method return no reply
            return null;
        }
   }

    /// <summary>
    /// Routes /v2 requests to one of the registered services by the first remaining path segment.
    /// </summary>
    internal class V2ApiHandler : OxideWebRequestHandler
    {
        private List<OxideV2Service> _services = new List<OxideV2Service>();

        public V2ApiHandler(OxideInstance instance, Transport us, OxideApiBridge bridge) : base(2, instance, us, bridge)
        {
            // add each of our endpoints
            _services.Add(new DiagnosticsHandler(this));
            _services.Add(new InfoEndpoint(this));
            _services.Add(new ForwardsHandler(this));
            _services.Add(new RegistrationsHandler(this));
            _services.Add(new EventsHandler(this));
            _services.Add(new NotificationsHandler(this));            

            // Sorting only sets the order names appear in the 404 message. Lookup is by exact
            // name, so service names must stay unique.
            _services.Sort(delegate (OxideV2Service x, OxideV2Service y)
            {
                return x.Name.CompareTo(y.Name);
            });
        }

        /// <summary>
        /// Pop consumes the service name, so each service sees only the segments after it. For POST
        /// /v2/registrations/{AppId} the registrations handler gets Path.Count 1. Names match
        /// case-sensitively, and the 404 reply is built first and replaced only when a service
        /// matches.
        /// </summary>
        public override HttpServerReply Handle(HttpServerRequest request)
        {
            // an empty path with the service being root... 
            if (request.Uri.Path.Count == 0)
                return new HttpServerReply(HttpStatusCode.OK, "Welcome to the Oxide/Web API!\n\nNote that this API is in development and, as such, should only be used for testing purposes.\n\nFind out more about Oxide here: https://oxide.example/developer-guide", "");

            // which service are we targeting? (guaranteed to be at least 1 item)
            string endpoint = request.Uri.Pop();

            // find the service that will handle this request
            OxideV2Service service = _services.Find(r => r.Name == endpoint);

            // send back a 404 if we have no service to handle it
            HttpServerReply response = Response.NotFound(String.Format("Unknown service '{0}'; valid services are: {1}", endpoint, services));

            // let the handler provide the response
            if (service != null)
                response = service.Handle(request);

            return response;
        }

        // returns the list of available services
        private string services
        {
            get
            {
                // Builds a comma list with "and" before the last name, e.g. "'diagnostics',
                // 'events', 'forwards', 'info', 'notifications', and 'registrations'". The last
                // item is found by reference comparison with Last().
                StringBuilder builder = new StringBuilder();

                foreach (OxideV2Service service in _services)
                {
                    string single = string.Format("'{0}'", service.Name);
                    builder.AppendFormat("{0}", service == _services.Last() ? "and " + single : single + ", ");
                }

                return builder.ToString();
            }
        }
    }

    // Every service (i.e. /v2/...) must implement this
    public abstract class OxideV2Service
    {
        private OxideWebRequestHandler _handler = null;
        private string _name = "";

        /// <summary>
        /// The name must be the exact path segment the service answers to under /v2.
        /// </summary>
        public OxideV2Service(string name, OxideWebRequestHandler handler)
        {
            _name = name;
            _handler = handler;
        }

        public string Name { get { return _name; } }

        public OxideWebRequestHandler Handler { get { return _handler; } }

        /// <summary>
        /// The base returns null, and V2ApiHandler passes that straight back as the reply.
        /// </summary>
        public virtual HttpServerReply Handle(HttpServerRequest request)
        {
            return null;
        }
    }

    public class ForwardsHandler : OxideV2Service
    {
        public ForwardsHandler(OxideWebRequestHandler handler) : base("forwards", handler)
        {
        }

        public override HttpServerReply Handle(HttpServerRequest request)
        {
            HttpServerReply reply = Response.MethodNotAllowed();

            switch (request.Method)
            {
                case "POST":
                    reply = forward(request);
                    break;
            }

            return reply;
        }

        /// <summary>
        /// At most one segment after 'forwards' is accepted, and it becomes the forward source. The
        /// metadata is built before the body is read and carries this process's id and the
        /// oxide-password header.
        /// </summary>
        private HttpServerReply forward(HttpServerRequest request)
        {
            // we should just be left with the scheme id...
            if (request.Uri.Path.Count > 1)
                return Response.BadRequest("Use 'POST /v2/forwards[/{Source}]'");

            if (request.ContentType != "application/json")
                return Response.ContentTypeWrong();

            NotificationMetadata meta = new NotificationMetadata("", "", "", Handler.Transport, 2, request.EndPoint, System.Diagnostics.Process.GetCurrentProcess().Id, request.Headers["oxide-password"], false);
            meta.SetAsForward(request.Uri.Pop());

            // everything else should be the notification...
            OxideNotificationContent notificationContent = null;
            // Any deserialisation exception is swallowed, so malformed JSON and a literal null
            // body both end in the same BadJson reply.
            try
            {
                notificationContent = Newtonsoft.Json.JsonConvert.DeserializeObject<OxideNotificationContent>(request.Content);
            }
            catch (Exception)
            {
            }
            // Forwards go to SnarlGlobals.Notify directly rather than through the handler's
            // bridge. The guid is read only from a successful result.
            if (notificationContent == null)
                return Response.BadJson("Was expecting a NotificationContent object in request body");

            // send it on to Snarl for processing
            SnarlSupport.SnarlResult result = SnarlGlobals.Notify(notificationContent, meta);

            // note that we need some special handling here since we don't know the notification guid until after the above is complete...
            if (result.Success)
                return Response.FromSnarlResult(result, new OxideGuidObject(result.Notification.Guid));
            else
                return Response.FromSnarlResult(result);
        }
    }

    public class DiagnosticsHandler : OxideV2Service
    {
        public DiagnosticsHandler(OxideWebRequestHandler handler) : base("diagnostics", handler)
        {
        }

        /// <summary>
        /// Only GET is accepted, including for reload_settings, which re-runs SystemSettings.Init.
        /// </summary>
        public override HttpServerReply Handle(HttpServerRequest request)
        {
            if (request.Method != "GET")
                return Response.MethodNotAllowed();

            HttpServerReply reply = null;

            // Only the first remaining segment is read and anything after it is ignored. Unknown
            // names get a 404 with an empty message.
            switch (request.Uri.Pop())
            {
                // GET /v2/diagnostics
                case "":
                    reply = Response.Success(new OxideDiagnosticsObject());
                    break;

                // GET /v2/diagnostics/reload_settings
                // reloads the system settings
                case "reload_settings":
                    SystemSettings.Init();
                    reply = Response.Success();
                    break;

                // GET /v2/diagnostics/rules
                // return a list of all current rules, the default rule has an empty guid and source+dest info
                case "rules":
                    List<JObject> rules = new List<JObject>();
                    foreach (Rule rule in SnarlGlobals.RulesRoster.Rules)
                    {
                        JObject record = new JObject();
                        record["guid"] = rule.Guid;
                        record["source"] = rule.Source.Text;
                        record["dest"] = rule.Target.Text;

                        rules.Add(record);
                    }
                    reply = Response.Success(rules);
                    break;

                default:
                    reply = Response.NotFound("");
                    break;
            }

            return reply;
        }
    }

    public class InfoEndpoint : OxideV2Service
    {
        public InfoEndpoint(OxideWebRequestHandler handler) : base("info", handler)
        {

        }

        /// <summary>
        /// Non-GET methods get 406 Not Acceptable. The path is read with Path[0] without popping.
        /// GET /v2/info alone returns a bare success, and unknown names keep the default 404.
        /// </summary>
        public override HttpServerReply Handle(HttpServerRequest request)
        {
            if (request.Method != "GET")
                return new HttpServerReply(HttpStatusCode.NotAcceptable);

            // set a default outcome
            HttpServerReply reply = new HttpServerReply(HttpStatusCode.NotFound, "", "");

            // special result?
            if (request.Uri.Path.Count == 0)
                reply = Response.Success();
            else
            {
                // what's the first thing we have to pop off?
                switch (request.Uri.Path[0])
                {
                    // GET /v2/info/version
                    // returns the current version of Snarl
                    case "version":
                        reply = Response.Success(SnarlGlobals.Version);
                        break;
                }
            }

            return reply;
        }
    }

    // test handler for Oxide/Web API
    public class RegistrationsHandler : OxideV2Service
    {
        public RegistrationsHandler(OxideWebRequestHandler handler) : base("registrations", handler)
        {
        }

        /// <summary>
        /// GET addresses an app by its registration guid, while POST and DELETE take the AppId the
        /// app registered with.
        /// </summary>
        public override HttpServerReply Handle(HttpServerRequest request)
        {
            // default to 405 (i.e. method not allowed) if we don't handle it
            HttpServerReply reply = Response.MethodNotAllowed();

            switch (request.Method)
            {
                // GET /v2/registrations/{appid}
                // GET /v2/registrations
                case "GET":
                    reply = registrations(request);
                    break;

                // POST /v2/registrations/{appid}
                case "POST":
                    reply = register(request);
                    break;

                // DELETE /v2/registrations/{appid}
                case "DELETE":
                    reply = unregister(request);
                    break;
            }

            return reply;
        }

        // registers the application
        private HttpServerReply register(HttpServerRequest request)
        {
            // Exactly one segment, the AppId, is required, and Title is required in the body. The
            // registration guid is returned only on success, because reg is read only then.
            if (request.Uri.Path.Count != 1)
                return Response.BadRequest("Use 'POST /v2/registrations/{AppId}'");

            if (request.ContentType != "application/json")
                return Response.ContentTypeWrong();

            OxideRegistrationContent regContent = null;
            try
            {
                regContent = Newtonsoft.Json.JsonConvert.DeserializeObject<OxideRegistrationContent>(request.Content);
            }
            catch (Exception)
            {
            }
            if (regContent == null)
                return Response.BadJson("Was expecting a RegistrationContent object in request body");

            string appId = request.Uri.Pop();
            if (String.IsNullOrEmpty(appId) || String.IsNullOrEmpty(regContent.Title))
                return Response.BadRequest("Must supply 'AppId' in URI and 'Title' in request body");

            // is there a password supplied?
            string password = request.Headers["oxide-password"];

            RegistrationMetadata metadata = new RegistrationMetadata(appId, Handler.Transport, 2, request.EndPoint, System.Diagnostics.Process.GetCurrentProcess().Id, password);

            // we need to pass back the registration guid
            Registration reg = null;

            SnarlSupport.SnarlResult result = SnarlGlobals.AppRoster.Register(regContent, metadata, out reg);
            if (result.Success)
                return Response.FromSnarlResult(result, new OxideGuidObject(reg.guid));
            else
                return Response.FromSnarlResult(result);
        }

        // removes an application from the app list
        private HttpServerReply unregister(HttpServerRequest request)
        {
            if (request.Uri.Path.Count != 1)
                return Response.BadRequest("Use 'DELETE /v2/registrations/{AppId}'");

            string appId = request.Uri.Pop();
            if (String.IsNullOrEmpty(appId))
                return Response.BadRequest("Must supply 'AppId' in URI");

            // is validation enabled?
            string password = request.Headers["oxide-password"];

            return Response.FromSnarlResult(SnarlGlobals.AppRoster.DeleteRegistration(appId, password));
        }

        // returns a list of one or more registered apps
        private HttpServerReply registrations(HttpServerRequest request)
        {
            // Zero segments list every registration, one segment is looked up as a registration
            // guid, and more gives a 400.
            switch (request.Uri.Path.Count)
            {
                // no other parameter(s) so return info on all apps
                case 0:
                    return Response.Success(SnarlGlobals.AppRoster.AsOxideList);

                // on parameter so must be a guid
                case 1:
                    // get the guid...
                    string guid = request.Uri.Pop();
                    OxideRegistrationInfo record = SnarlGlobals.AppRoster.AsOxideList.Find(r => r.Guid == guid);

                    return record != null ? Response.Success(record) : Response.NotFound(String.Format("Application with guid '{0}' not found", guid));

                default:
                    return Response.BadRequest("Use 'GET /v2/registrations[/{Guid}]'");
            }
        }
    }

    // test handler for Oxide/Web API
    public class EventsHandler : OxideV2Service
    {
        public EventsHandler(OxideWebRequestHandler handler) : base("events", handler)
        {
        }

        /// <summary>
        /// Like registrations, GET uses guids, while POST and DELETE use the AppId and pass the
        /// oxide-password header to the app lookup.
        /// </summary>
        public override HttpServerReply Handle(HttpServerRequest request)
        {
            HttpServerReply reply = Response.MethodNotAllowed();

            switch (request.Method)
            {
                // POST /v2/events/<AppId>
                case "POST":
                    reply = createOrUpdate(request);
                    break;

                // DELETE /v2/events/<AppId>
                // DELETE /v2/events/<AppId>/<EventId>
                case "DELETE":
                    reply = delete(request);
                    break;

                // GET /v2/events/<AppGuid>
                // GET /v2/events/<AppGuid>/<EventGuid>
                case "GET":
                    reply = getEvents(request);
                    break;
            }

            return reply;
        }

        // returns one or all of the events of a registered app
        private HttpServerReply getEvents(HttpServerRequest request)
        {
            // Up to two segments. With only the app guid, eventGuid fails the IsNullOrEmpty test
            // and the app's whole event list is returned.
            if (request.Uri.Path.Count > 2)
                return Response.BadRequest("Use 'GET /v2/events/AppGuid[/EventGuid]'");

            string appGuid = request.Uri.Pop();
            string eventGuid = request.Uri.Pop();

            if (String.IsNullOrEmpty(appGuid))
                return Response.BadRequest("Missing AppGuid from URI");

            OxideRegistrationInfo app = SnarlGlobals.AppRoster.AsOxideList.Find(r => r.Guid == appGuid);
            if (app == null)
                return Response.NotFound(String.Format("Application with guid '{0}' not found", appGuid));

            // return info on all events
            if (String.IsNullOrEmpty(eventGuid))
                return Response.Success(app.Events);

            OxideEventInfo eventInfo = app.Events.Find(r => r.Guid == eventGuid);
            if (eventInfo == null)
                return Response.NotFound(String.Format("Event with guid '{0}' not found", eventGuid));

            return Response.Success(eventInfo);
        }

        // removes all non-standard events for an app or just one event
        private HttpServerReply delete(HttpServerRequest request)
        {
            // Up to two segments. If the app lookup fails, its failure result is returned and
            // nothing is deleted.
            if (request.Uri.Path.Count > 2)
                return Response.BadRequest("Use 'DELETE /v2/events/AppId[/EventId]'");

            string appId = request.Uri.Pop();
            string eventId = request.Uri.Pop();

            if (String.IsNullOrEmpty(appId))
                return Response.BadRequest("Missing AppId from URI");

            // see if the app is registered
            Registration reg = null;
            SnarlSupport.SnarlResult result = SnarlGlobals.AppRoster.FindByAppId(appId, request.Headers["oxide-password"], out reg);
            if (result.Success)
            {
                // if no event id was specified remove ALL events
                if (String.IsNullOrEmpty(eventId))
                    result = reg.ClearEvents();

                // otherwise remove just the one (will cause SnarlResult to fail if the event is standard or doesn't exist)
                else
                    result = reg.DeleteEvent(eventId);
            }

            // return the outcome
            return Response.FromSnarlResult(result);
        }

        // creates or updates an existing event for an app
        private HttpServerReply createOrUpdate(HttpServerRequest request)
        {
            // The body must be a JSON array of event objects, not a single object. An empty array
            // passes both loops and still returns the lookup's success.
            if (request.Uri.Path.Count != 1)
                return Response.BadRequest("Use 'POST /v2/events/{AppId}'");

            string appId = request.Uri.Pop();
            if (String.IsNullOrEmpty(appId))
                return Response.BadRequest("Missing AppId from URI");

            if (request.ContentType != "application/json")
                return Response.ContentTypeWrong();

            List<OxideEventContent> content = null;
            try
            {
                content = Newtonsoft.Json.JsonConvert.DeserializeObject<List<OxideEventContent>>(request.Content);
            } catch (Exception)
            {
            }
            if (content == null)
                return Response.BadJson("Was expecting a list of one or more EventContent objects in request body");

            // see if the app is registered
            Registration reg = null;
            SnarlSupport.SnarlResult result = SnarlGlobals.AppRoster.FindByAppId(appId, request.Headers["oxide-password"], out reg);
            if (result.Success)
            {
                // prevalidate any events that we want to add/update
                // we don't want to add any of them if one of them fails so we do this first
                foreach (OxideEventContent item in content)
                {
                    // if the event is invalid, abort
                    if (!item.IsValid)
                        return Response.BadRequest(String.Format("Event '{0}' is invalid", item.Id));

                    // if the event is a default one, abort
                    if (item.IsDefault)
                        return Response.BadRequest("Cannot modify default event");
                }

                // Reached only when every item passed validation. Events are added in request
                // order.
                foreach (OxideEventContent item in content)
                {
                    reg.AddEvent(item);
                }
            }

            // return the outcome
            return Response.FromSnarlResult(result);
        }
    }

    // test handler for Oxide/Web API
    public class NotificationsHandler : OxideV2Service
    {
        public NotificationsHandler(OxideWebRequestHandler handler) : base("notifications", handler)
        {
        }

        public override HttpServerReply Handle(HttpServerRequest request)
        {
            HttpServerReply reply = Response.MethodNotAllowed();

            switch (request.Method)
            {
                // GET /v2/notifications
                case "GET":
                    reply = notifications(request);
                    break;

                // POST /v2/notifications/<guid>
                case "POST":
                    reply = notify(request);
                    break;

                // DELETE /v2/notifications/<guid>
                // We need to use the exact {Uid} as specified at notification time
                case "DELETE":
                    reply = delete(request);
                    break;
            }

            return reply;
        }

        // returns a list of current notifications
        private HttpServerReply notifications(HttpServerRequest request)
        {
            // At most one segment. None lists every notification in history with a pluralised
            // count message, and one looks up a single guid.
            if (request.Uri.Path.Count > 1)
                return Response.BadRequest("Use 'GET /v2/notifications[/Guid]'");

            string guid = request.Uri.Pop();
            List<syvodex.Oxide.NotificationInfo> current = SnarlGlobals.NotificationHistory.AsOxideList;

            // no notification guid so return all
            if (String.IsNullOrEmpty(guid))
                return Response.Success(String.Format("{0}", Melon.Formatting.MakePlural(" notification", current.Count)), current);

            // try to find the notification...
            syvodex.Oxide.NotificationInfo found = current.Find(r => r.Guid == guid);
            if (found == null)
                return Response.NotFound(String.Format("Notification with guid '{0}' not found", guid));

            return Response.Success(found);
        }

        // removes a notification
        private HttpServerReply delete(HttpServerRequest request)
        {
            // Two segments mean AppId then Uid, matching the Uid given at notify time. One segment
            // means the notification guid. Both forms pass the password header on.
            string password = request.Headers["oxide-password"];

            // this means DELETE /v2/notifications/<appid>/<uid>
            if (request.Uri.Path.Count == 2)
            {
                string appId = request.Uri.Pop();
                string uid = request.Uri.Pop();

                if (String.IsNullOrEmpty(appId) || String.IsNullOrEmpty(uid))
                    return Response.BadRequest("Missing {AppId} and/or {Uid}");

                return Response.FromSnarlResult(SnarlGlobals.NotificationRoster.Hide(appId, uid, password));
            }

            // this means DELETE /v2/notifications/<guid>
            else if (request.Uri.Path.Count == 1)
            {
                string guid = request.Uri.Pop();
                if (String.IsNullOrEmpty(guid))
                    return Response.BadRequest("Missing {guid}");

                return Response.FromSnarlResult(SnarlGlobals.NotificationRoster.Hide(guid, password));
            }

            // nothing recognised so 400
            else
                return Response.BadRequest("Use 'DELETE /v2/notifications[/{AppId}[/{Uid}]]'");
        }

        // issues a notification through Snarl to the core handler
        private HttpServerReply notify(HttpServerRequest request)
        {
            // Up to three segments, read as AppId, EventId and Uid. C# evaluates arguments left to
            // right, so the three Pop calls fill them in path order. Example: POST
            // /v2/notifications/myapp/done gives AppId 'myapp', EventId 'done' and no Uid.
            if (request.Uri.Path.Count > 3)
                return Response.BadRequest("Use 'POST /v2/notifications[/{AppId}[/{EventId}[/{Uid}]]]'");
            
            if (request.ContentType != "application/json")
                return Response.ContentTypeWrong();

            NotificationMetadata meta = new NotificationMetadata(
                request.Uri.Pop(),
                request.Uri.Pop(),
                request.Uri.Pop(),
                Handler.Transport, 
                2, request.EndPoint, 
                System.Diagnostics.Process.GetCurrentProcess().Id, 
                request.Headers["oxide-password"],
                false);

            // validate the uri contents
            if (String.IsNullOrEmpty(meta.AppId) && !String.IsNullOrEmpty(meta.EventId))
                return Response.BadRequest("Cannot specify an event without an app identifier");
            // A Uid needs both an AppId and an EventId. With the check above, the only accepted
            // shapes are none, AppId, AppId/EventId and AppId/EventId/Uid.
            if (!String.IsNullOrEmpty(meta.Uid)) {
                if (String.IsNullOrEmpty(meta.AppId) || String.IsNullOrEmpty(meta.EventId))
                    return Response.BadRequest("Cannot specify a uid without an event or app identifier");
            }

            // everything else should be the notification...
            OxideNotificationContent notificationContent = null;
            try
            {
                notificationContent = Newtonsoft.Json.JsonConvert.DeserializeObject<OxideNotificationContent>(request.Content);
            }
            catch (Exception)
            {
            }
            // Unlike forwards, this goes through the bridge given to V2ApiHandler rather than
            // SnarlGlobals.Notify. The guid is read only on success, since it exists only after
            // Notify returns.
            if (notificationContent == null)
                return Response.BadJson("Was expecting a NotificationContent object in request body");

            // send it on to the server for processing
            SnarlSupport.SnarlResult result = Handler.Oxide.Notify(notificationContent, meta);

            // note that we need some special handling here since we don't know the notification guid until after the above is complete...
            if (result.Success)
                return Response.FromSnarlResult(result, new OxideGuidObject(result.Notification.Guid));
            else
                return Response.FromSnarlResult(result);
        }
    }
}
